using Keyence.VSSdk.Framework;

namespace Keyence.VSSdk
{
    /// <summary>
    /// Device model name.
    /// </summary>
    public class VSDeviceModel : ValueObjectBase<VSDeviceModel>
    {
        internal VSDeviceModel(string value)
        {
            // Underscores become hyphens, so the "VS-G" prefix check in IsController also matches
            // names reported with underscores.
            Value = (value ?? string.Empty).Replace('_', '-');
        }

        /// <summary>
        /// Device model name.
        /// </summary>
        public string Value { get; }

        /// <summary>
        /// Whether is vision sensing.
        /// </summary>
        public bool IsCamera => !IsController;

        /// <summary>
        /// Whether is sensing controller.
        /// </summary>
        public bool IsController => Value.StartsWith("VS-G", System.StringComparison.Ordinal);

        /// <summary>
        /// Returns a string representation of this value object.
        /// </summary>
        /// <returns>String representation of this value object</returns>
        public override string ToString()
        {
            return Value;
        }

        /// <summary>
        /// Compares all properties that configure this value object as part of implementing value object equality comparison.
        /// </summary>
        /// <param name="other">Parameter object with which to compare</param>
        /// <returns><c>true</c> if all property values match; otherwise <c>false</c></returns>
        protected override bool EqualsCore(VSDeviceModel other)
        {
            // Compares the normalized value, so names that differ only in '_' versus '-' are
            // equal.
            return Value == other.Value;
        }

        /// <summary>
        /// Generates a hash code used as part of implementing value object equality comparison.
        /// </summary>
        /// <returns>Hash code</returns>
        protected override int GetHashCodeCore()
        {
            // Hashes the normalized value, in step with EqualsCore.
            return Value.GetHashCode();
        }
    }
}
