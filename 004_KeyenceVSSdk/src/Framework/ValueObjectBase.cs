/*
 * Base for value objects: subclasses supply the value comparison and the hash, and the base builds
 * Equals, GetHashCode and the == and != operators from them.
 */
namespace Keyence.VSSdk.Framework
{
    /// <summary>
    /// Base of the value objects: two instances are equal when their type matches and EqualsCore
    /// says their values match.
    /// </summary>
    public abstract class ValueObjectBase<T> where T : ValueObjectBase<T>
    {
        protected abstract bool EqualsCore(T other);

        protected abstract int GetHashCodeCore();

        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            // The exact-type check stops an instance of a subclass of T from equaling a plain T,
            // even when EqualsCore would match.
            return obj is T other && GetType() == other.GetType() && EqualsCore(other);
        }

        public override int GetHashCode()
        {
            return GetHashCodeCore();
        }

        public static bool operator ==(ValueObjectBase<T>? lhs, ValueObjectBase<T>? rhs)
        {
            if (ReferenceEquals(lhs, rhs)) return true;
            // Two nulls have already matched by reference above, so a single null side is always
            // unequal.
            if (lhs is null || rhs is null) return false;
            return lhs.Equals(rhs);
        }

        public static bool operator !=(ValueObjectBase<T>? lhs, ValueObjectBase<T>? rhs)
        {
            return !(lhs == rhs);
        }

        protected static int CombineHashes(params int[] hashes)
        {
            var hash = 17;
            foreach (var h in hashes)
            {
                // Example: a single hash of 5 gives 17*31+5 = 532. unchecked lets overflow wrap
                // instead of throwing.
                hash = unchecked(hash * 31 + h);
            }
            return hash;
        }
    }
}
