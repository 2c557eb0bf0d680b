/*
 * Integer index of a service, compared by value and hashed as the number itself. -1 is held by
 * None and tested with IsNone, and ServiceIdentifier assigns None to kinds that need no index.
 */
using Keyence.VSSdk.Framework;

namespace Keyence.VSSdk.Comm.Domain
{
    internal class ServiceIndex : ValueObjectBase<ServiceIndex>
    {
        private const int NoneIndex = -1;
        public static readonly ServiceIndex None = new ServiceIndex(NoneIndex);

        public ServiceIndex(int index)
        {
            Value = index;
        }

        public bool IsNone()
        {
            return this == None;
        }

        public int Value { get; }

        protected override bool EqualsCore(ServiceIndex other)
        {
            return Value == other.Value;
        }

        protected override int GetHashCodeCore()
        {
            return Value;
        }
    }
}
