namespace CoreToolKit.Com.Mail
{
    /// <summary>
    /// What is known of a send: the server took it, refused it, or the answer was lost.
    /// </summary>
    public enum MailSendOutcome
    {
        Accepted,
        Rejected,
        Unknown
    }
}
