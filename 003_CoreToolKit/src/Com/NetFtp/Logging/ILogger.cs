using System;

namespace CoreToolKit.Com.NetFtp.Logging
{
    /// <summary>
    /// Logger of the transfer service; every entry is also raised through LogProduced.
    /// </summary>
    public interface ILogger : IDisposable
    {
        event EventHandler<LogEventArgs>? LogProduced;
        void Info(String message);
        void Warn(String message);
        void Error(String message, Exception? exception = null);
    }
}
