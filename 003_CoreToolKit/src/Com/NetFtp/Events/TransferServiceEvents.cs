/*
 * Event argument types for the transfer service: a state change carries both the previous and the
 * current ServiceState, a completed request its duration, and a failed request the exception that
 * ended it.
 */
using CoreToolKit.Com.NetFtp.Requests;
using System;

namespace CoreToolKit.Com.NetFtp.Events
{
    public enum ServiceState
    {
        Stopped,
        Starting,
        Active,
        Connected,
        Disconnected,
        Error
    }

    /// <summary>
    /// Both states are passed, so a handler can tell the transition, for example Connected to
    /// Disconnected, without tracking the prior state itself.
    /// </summary>
    public sealed class ServiceStateChangedEventArgs : EventArgs
    {
        public ServiceStateChangedEventArgs(ServiceState previous, ServiceState current)
        {
            Previous = previous;
            Current = current;
        }

        public ServiceState Previous { get; }
        public ServiceState Current { get; }
    }

    public sealed class RequestCompletedEventArgs : EventArgs
    {
        public RequestCompletedEventArgs(ITransferRequest request, TimeSpan duration)
        {
            Request = request;
            Duration = duration;
        }

        public ITransferRequest Request { get; }
        public TimeSpan Duration { get; }
    }

    public sealed class RequestFailedEventArgs : EventArgs
    {
        public RequestFailedEventArgs(ITransferRequest request, Exception exception)
        {
            Request = request;
            Exception = exception;
        }

        public ITransferRequest Request { get; }
        public Exception Exception { get; }
    }
}
