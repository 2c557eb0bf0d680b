namespace CoreToolKit.Logging
{
    /// <summary>
    /// Niveau de gravité d'une entrée de journal.
    /// </summary>
    public enum LogLevel
    {
        Information,
        Warning,
        Error,
        Critical
    }
}
