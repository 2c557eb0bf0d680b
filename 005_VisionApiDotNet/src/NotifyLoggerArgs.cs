/*
 * Declares the handler signature and event arguments used to pass an exception to logger
 * callbacks.
 */
using System;

namespace VisionApiDotNet
{
    public delegate void NotifyLoggerHandler(object sender, NotifyLoggerArgs e);

    /// <summary>
    /// ロガーへ通知する例外.
    /// </summary>
    public class NotifyLoggerArgs : EventArgs
    {
        public Exception Exception { get; }

        public NotifyLoggerArgs(Exception exception)
        {
            this.Exception = exception;
        }
    }
}
