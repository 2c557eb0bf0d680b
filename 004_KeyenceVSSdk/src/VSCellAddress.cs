using Keyence.VSSdk.Framework;

namespace Keyence.VSSdk
{
    /// <summary>
    /// Cell address of the spreadsheet application (e.g., "A0", "BA10").
    /// </summary>
    public class VSCellAddress : ValueObjectBase<VSCellAddress>
    {
        /// <summary>
        /// Initializes this value object.
        /// </summary>
        /// <param name="value">Cell address string (e.g., "A0", "BA10")</param>
        public VSCellAddress(string value)
        {
            // Null is turned into an empty string so Value is never null; the equality and hash
            // overrides below read it without checks.
            Value = value ?? string.Empty;
        }

        /// <summary>
        /// Cell address string
        /// </summary>
        public string Value { get; }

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
        protected override bool EqualsCore(VSCellAddress other)
        {
            // String equality here is ordinal and case-sensitive, so "a0" and "A0" count as
            // different addresses.
            return Value == other.Value;
        }

        /// <summary>
        /// Generates a hash code used as part of implementing value object equality comparison.
        /// </summary>
        /// <returns>Hash code</returns>
        protected override int GetHashCodeCore()
        {
            // Hashes the same string that EqualsCore compares, so equal addresses always share a
            // hash code.
            return Value.GetHashCode();
        }
    }
}
