using Keyence.VSSdk.Framework;

namespace Keyence.VSSdk
{
    /// <summary>
    /// Cell address and formula pair for bulk cell editing.
    /// </summary>
    public class VSCellFormulaEntry : ValueObjectBase<VSCellFormulaEntry>
    {
        /// <summary>
        /// Initializes this value object.
        /// </summary>
        /// <param name="address">Cell address (e.g., "A0", "BA10")</param>
        /// <param name="formula">Cell formula (empty string to remove the cell)</param>
        public VSCellFormulaEntry(VSCellAddress address, VSCellFormula formula)
        {
            // Null parts are replaced with empty value objects so Address.Value and Formula.Value
            // can be read without null checks. An empty formula means the cell is removed.
            Address = address ?? new VSCellAddress(string.Empty);
            Formula = formula ?? new VSCellFormula(string.Empty);
        }

        /// <summary>
        /// Cell address
        /// </summary>
        public VSCellAddress Address { get; }

        /// <summary>
        /// Cell formula (empty string removes the cell)
        /// </summary>
        public VSCellFormula Formula { get; }

        /// <summary>
        /// Compares all properties that configure this value object as part of implementing value object equality comparison.
        /// </summary>
        /// <param name="other">Parameter object with which to compare</param>
        /// <returns><c>true</c> if all property values match; otherwise <c>false</c></returns>
        protected override bool EqualsCore(VSCellFormulaEntry other)
        {
            return Address == other.Address && Formula == other.Formula;
        }

        /// <summary>
        /// Generates a hash code used as part of implementing value object equality comparison.
        /// </summary>
        /// <returns>Hash code</returns>
        protected override int GetHashCodeCore()
        {
            // Both parts feed the hash, matching the two-part equality check above.
            return CombineHashes(Address.GetHashCode(), Formula.GetHashCode());
        }
    }
}
