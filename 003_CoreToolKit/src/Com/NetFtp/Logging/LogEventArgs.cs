using CoreToolKit.Logging;
using System;

namespace CoreToolKit.Com.NetFtp.Logging
{
    /// <summary>
    /// Permet de structurer les information qui seront envoyées aux abonnées de l'event
    /// </summary>
    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(LogLevel level, String message, Exception? exception = null)
        {
            Level = level;
            Message = message;
            Exception = exception;
            // The timestamp is taken in UTC when the event is built, just after the line is
            // written, not copied from the line itself.
            Timestamp = DateTimeOffset.UtcNow;
        }

        public LogLevel Level { get; }
        public String Message { get; }
        public Exception? Exception { get; }
        public DateTimeOffset Timestamp { get; }
    }
}
