namespace CoreToolKit.Logging
{
    /// <summary>
    /// A component that exposes its event and exception loggers.
    /// </summary>
    public interface ILoggers
    {
        EventLogger EventLogger { get; }
        ExceptionLogger ExceptionLogger { get; }
    }
}
