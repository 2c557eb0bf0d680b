using System;

namespace CoreToolKit.Com.Mqtt.Abstractions
{
    /// <summary>
    /// Represents an exception that occurs within the Mqtt service infrastructure.
    /// </summary>
    public sealed class MqttServiceException : Exception
    {
        /// <summary>
        /// Carries only a message, for failures that have no underlying exception to wrap.
        /// </summary>
        public MqttServiceException(string message) : base(message) { }

        /// <summary>
        /// Keeps the original failure as InnerException so its cause and stack trace survive.
        /// </summary>
        public MqttServiceException(string message, Exception innerException) : base(message, innerException) { }
    }
}
