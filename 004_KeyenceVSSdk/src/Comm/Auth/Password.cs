/*
 * Holds password text as a value object: a null value becomes an empty string, and two passwords
 * are equal only when their text matches exactly, case included.
 */
using Keyence.VSSdk.Framework;

namespace Keyence.VSSdk.Comm.Auth
{
    internal class Password : ValueObjectBase<Password>
    {
        public Password(string value)
        {
            Value = value ?? string.Empty;
        }

        public string Value { get; }

        protected override bool EqualsCore(Password other)
        {
            return Value == other.Value;
        }

        protected override int GetHashCodeCore()
        {
            return Value.GetHashCode();
        }
    }
}
