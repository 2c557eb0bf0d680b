using Keyence.VSSdk.Framework;

namespace Keyence.VSSdk
{
    /// <summary>
    /// Cell formula of the spreadsheet application.
    /// </summary>
    public class VSCellFormula : ValueObjectBase<VSCellFormula>
    {
        /// <summary>
        /// Initializes this value object.
        /// </summary>
        /// <param name="value">Cell formula string</param>
        public VSCellFormula(string value)
        {
            // Null becomes an empty string, which SetCellFormula and SetCellFormulas treat as a
            // request to remove the cell.
            Value = value ?? string.Empty;
        }

        /// <summary>
        /// Cell formula string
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
        protected override bool EqualsCore(VSCellFormula other)
        {
            // Ordinal, case-sensitive comparison, so formulas that differ only in case or spacing
            // are not equal.
            return Value == other.Value;
        }

        /// <summary>
        /// Generates a hash code used as part of implementing value object equality comparison.
        /// </summary>
        /// <returns>Hash code</returns>
        protected override int GetHashCodeCore()
        {
            // Hashes the same string that EqualsCore compares.
            return Value.GetHashCode();
        }
    }
}
