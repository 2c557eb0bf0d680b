/*
 * Integer index of a domain, compared by value and hashed as the number itself.
 */
using Keyence.VSSdk.Framework;

namespace Keyence.VSSdk.Comm.Domain
{
    internal class DomainIndex : ValueObjectBase<DomainIndex>
    {
        /// <summary>
        /// -1 marks the absence of an index; None holds it, and IsNone compares against None.
        /// </summary>
        private const int NoneIndex = -1;
        public static readonly DomainIndex None = new DomainIndex(NoneIndex);
        public static readonly DomainIndex Zero = new DomainIndex(0);

        public DomainIndex(int index)
        {
            Value = index;
        }

        public bool IsNone()
        {
            return this == None;
        }

        public int Value { get; }

        protected override bool EqualsCore(DomainIndex other)
        {
            return Value == other.Value;
        }

        protected override int GetHashCodeCore()
        {
            return Value;
        }
    }
}
