using Keyence.VSSdk.Framework;

namespace Keyence.VSSdk
{
    /// <summary>
    /// Parameters for privilege acquisition.
    /// </summary>
    public class VSLoginParam : ValueObjectBase<VSLoginParam>
    {
        /// <summary>
        /// Initializes this value object.
        /// </summary>
        public VSLoginParam(string userName, string password)
        {
            // Null credentials become empty strings so equality and hashing never meet null.
            UserName = userName ?? string.Empty;
            Password = password ?? string.Empty;
        }

        /// <summary>
        /// User name.
        /// </summary>
        public string UserName { get; }

        /// <summary>
        /// Password.
        /// </summary>
        public string Password { get; }

        /// <summary>
        /// Compares all properties that configure this value object as part of implementing value object equality comparison.
        /// </summary>
        /// <param name="other">Parameter object with which to compare</param>
        /// <returns><c>true</c> if all property values match; otherwise <c>false</c></returns>
        protected override bool EqualsCore(VSLoginParam other)
        {
            // Both user name and password must match ordinally, so two params for the same user
            // with different passwords are not equal.
            return UserName == other.UserName && Password == other.Password;
        }

        /// <summary>
        /// Generates a hash code used as part of implementing value object equality comparison.
        /// </summary>
        /// <returns>Hash code</returns>
        protected override int GetHashCodeCore()
        {
            // Combines both parts, in step with the two-part equality check.
            return CombineHashes(UserName.GetHashCode(), Password.GetHashCode());
        }
    }
}
