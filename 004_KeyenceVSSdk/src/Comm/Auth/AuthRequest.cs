/*
 * Pairs an account with a password as one value object, so the credentials of a connect compare by
 * value.
 */
using Keyence.VSSdk.Framework;

namespace Keyence.VSSdk.Comm.Auth
{
    /// <summary>
    /// Credentials sent with a connect. Default is the empty account and password.
    /// </summary>
    internal class AuthRequest : ValueObjectBase<AuthRequest>
    {
        public static readonly AuthRequest Default = new AuthRequest(new Account(string.Empty), new Password(string.Empty));

        public AuthRequest(Account account, Password password)
        {
            Account = account;
            Password = password;
        }

        public Account Account { get; }
        public Password Password { get; }

        protected override bool EqualsCore(AuthRequest other)
        {
            // The == here is the value-object operator, so two null accounts match, and a null
            // account never matches one that is set.
            return Account == other.Account && Password == other.Password;
        }

        protected override int GetHashCodeCore()
        {
            return CombineHashes(Account.GetHashCode(), Password.GetHashCode());
        }
    }
}
