/*
 * Immutable record of a locked revision and an original revision, both 64-bit, plus whether the
 * result is complete. It is set once at construction.
 */
using System;

namespace Keyence.VSSdk.Comm.Domain
{
    internal class ResultRevision
    {
        public Int64 LockedRevision { get; }
        public Int64 OriginalRevision { get; }
        public bool IsCompleted { get; }

        internal ResultRevision(Int64 lockedRevision, Int64 originalRevision, bool isCompleted)
        {
            LockedRevision = lockedRevision;
            OriginalRevision = originalRevision;
            IsCompleted = isCompleted;
        }
    }
}
