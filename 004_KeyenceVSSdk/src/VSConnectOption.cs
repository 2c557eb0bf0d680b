using Keyence.VSSdk.Framework;

namespace Keyence.VSSdk
{
    /// <summary>
    /// Option for the connection
    /// </summary>
    public class VSConnectOption : ValueObjectBase<VSConnectOption>
    {
        /// <summary>
        /// Initializes this value object.
        /// </summary>
        public VSConnectOption(bool autoReconnect = false)
        {
            // Reconnection stays off unless the caller asks for it.
            AutoReconnect = autoReconnect;
        }

        /// <summary>
        /// Whether to automatically reconnect to the device or not.
        /// </summary>
        public bool AutoReconnect { get; }

        /// <summary>
        /// Compares all properties that configure this value object as part of implementing value object equality comparison.
        /// </summary>
        /// <param name="other">Parameter object with which to compare</param>
        /// <returns><c>true</c> if all property values match; otherwise <c>false</c></returns>
        protected override bool EqualsCore(VSConnectOption other)
        {
            // The flag is the only component, so all options with the same setting are equal and
            // share a hash code.
            return AutoReconnect == other.AutoReconnect;
        }

        /// <summary>
        /// Generates a hash code used as part of implementing value object equality comparison.
        /// </summary>
        /// <returns>Hash code</returns>
        protected override int GetHashCodeCore()
        {
            return AutoReconnect.GetHashCode();
        }
    }
}
