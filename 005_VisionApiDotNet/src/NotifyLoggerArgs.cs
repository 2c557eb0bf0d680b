namespace VisionApiDotNet
{
    /// <summary>
    /// Signature shared by the three handler properties of IVisionEngineServerLogger.
    /// </summary>
    public delegate void NotifyLoggerHandler(object sender, NotifyLoggerArgs e);
}
