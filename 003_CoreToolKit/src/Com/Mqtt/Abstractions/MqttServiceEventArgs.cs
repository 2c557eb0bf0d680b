/*
 * Event argument types that the MQTT service uses to report state changes, received messages,
 * errors and log lines. Each one only carries values set once in its constructor and exposed
 * through get-only properties.
 */
using System;
using CoreToolKit.Logging;

namespace CoreToolKit.Com.Mqtt.Abstractions
{
    /// <summary>
    /// State transition notification.
    /// </summary>
    public sealed class ConnectionStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Both states are given by the code that raises the event, so a listener can react to a
        /// specific transition, such as Reconnecting to Connected.
        /// </summary>
        public ConnectionStateChangedEventArgs(ConnectionState previous, ConnectionState current)
        {
            Previous = previous;
            Current = current;
        }

        public ConnectionState Previous { get; }
        public ConnectionState Current { get; }
    }

    /// <summary>
    /// Message arrived event wrapper.
    /// </summary>
    public sealed class MqttMessageReceivedEventArgs : EventArgs
    {
        public MqttMessageReceivedEventArgs(MqttReceivedMessage message)
        {
            Message = message;
        }

        public MqttReceivedMessage Message { get; }
    }

    /// <summary>
    /// Error event wrapper.
    /// </summary>
    public sealed class MqttErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Context names where the error arose: the public method name, or "ReconnectLoop" for
        /// background retries.
        /// </summary>
        public MqttErrorEventArgs(Exception exception, string context)
        {
            Exception = exception;
            Context = context;
        }

        public Exception Exception { get; }
        public string Context { get; }
    }

    /// <summary>
    /// Log event wrapper for optional external logging.
    /// </summary>
    public sealed class MqttLogEventArgs : EventArgs
    {
        /// <summary>
        /// Exception is null for plain log lines and set when a failure accompanies the message.
        /// </summary>
        public MqttLogEventArgs(LogLevel level, string message, Exception? exception)
        {
            Level = level;
            Message = message;
            Exception = exception;
        }

        public LogLevel Level { get; }
        public string Message { get; }
        public Exception? Exception { get; }
    }
}
