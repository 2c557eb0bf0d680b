/*
 * Holds a pool slot number as a comparable value object; any negative number counts as invalid,
 * not only the shared Invalid instance.
 */
using System;
using Keyence.VSSdk.Framework;

namespace Keyence.VSSdk.Comm.Connection.Data
{
    /// <summary>
    /// Slot number of a connection in the pool; Invalid (-1) means no slot.
    /// </summary>
    internal class ConnectionId : ValueObjectBase<ConnectionId>, IComparable<ConnectionId>
    {
        public static readonly ConnectionId Invalid = new ConnectionId(-1);

        public ConnectionId(int value)
        {
            Value = value;
        }

        public int Value { get; }

        public bool IsValid()
        {
            return Value >= 0;
        }

        public bool IsInvalid()
        {
            return !IsValid();
        }

        public int CompareTo(ConnectionId? other)
        {
            // Orders ids by plain slot number, so Invalid (-1) sorts before every valid slot.
            return Value.CompareTo(other.Value);
        }

        protected override bool EqualsCore(ConnectionId other)
        {
            return Value == other.Value;
        }

        protected override int GetHashCodeCore()
        {
            // The number itself is the hash, so equal ids always hash alike.
            return Value;
        }
    }
}
