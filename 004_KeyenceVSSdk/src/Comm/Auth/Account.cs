/*
 * Holds an account name as a value object: a null name becomes empty, and two accounts are equal
 * only when their names match exactly.
 */
using Keyence.VSSdk.Framework;

namespace Keyence.VSSdk.Comm.Auth
{
    internal class Account : ValueObjectBase<Account>
    {
        public Account(string name)
        {
            Name = name ?? string.Empty;
        }

        public string Name { get; }

        protected override bool EqualsCore(Account other)
        {
            return Name == other.Name;
        }

        protected override int GetHashCodeCore()
        {
            return Name.GetHashCode();
        }
    }
}
