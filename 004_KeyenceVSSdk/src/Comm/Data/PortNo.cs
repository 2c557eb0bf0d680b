/*
 * Port number value object. Two instances are equal when their numbers match, the hash is the
 * number itself, and ToString gives the plain decimal text placed in ConnectParam. The constructor
 * stores any int as given.
 */
using Keyence.VSSdk.Framework;

namespace Keyence.VSSdk.Comm.Data
{
    internal class PortNo : ValueObjectBase<PortNo>
    {
        internal const int MaxPortNo = 65535;

        public static readonly PortNo ClientDefault = new PortNo(8502);

        public PortNo(int portNo)
        {
            Value = portNo;
        }

        public int Value { get; }

        protected override bool EqualsCore(PortNo other)
        {
            return Value == other.Value;
        }

        protected override int GetHashCodeCore()
        {
            return Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
