using Keyence.VSSdk.Framework;

namespace Keyence.VSSdk
{
    /// <summary>
    /// Command string of communication command.
    /// </summary>
    public class VSCommandRequest : ValueObjectBase<VSCommandRequest>
    {
        /// <summary>
        /// Initializes this value object.
        /// </summary>
        /// <param name="command">Command string (with the CR attached at the end)</param>
        public VSCommandRequest(string command)
        {
            // Null becomes an empty string. No CR is appended here, so the caller must supply the
            // trailing CR.
            Command = command ?? string.Empty;
        }

        /// <summary>
        /// Command string (with the CR attached at the end)
        /// </summary>
        public string Command { get; }

        /// <summary>
        /// Compares all properties that configure this value object as part of implementing value object equality comparison.
        /// </summary>
        /// <param name="other">Parameter object with which to compare</param>
        /// <returns><c>true</c> if all property values match; otherwise <c>false</c></returns>
        protected override bool EqualsCore(VSCommandRequest other)
        {
            // The trailing CR takes part in the comparison, so the same command with and without
            // it is not equal.
            return Command == other.Command;
        }

        /// <summary>
        /// Generates a hash code used as part of implementing value object equality comparison.
        /// </summary>
        /// <returns>Hash code</returns>
        protected override int GetHashCodeCore()
        {
            return Command.GetHashCode();
        }
    }
}
