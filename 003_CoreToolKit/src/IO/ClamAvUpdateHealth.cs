namespace CoreToolKit.IO
{
    /// <summary>État de fraîcheur des signatures ClamAV.</summary>
    public enum ClamAvUpdateHealth
    {
        Unavailable,
        Healthy,
        Warning,
        Blocked,
        VersionMismatch,
        ManualReset
    }

    /// <summary>Verdict d'une analyse antivirus.</summary>
    public enum MalwareScanVerdict
    {
        Clean,
        Suspect,
        Unavailable
    }
}
