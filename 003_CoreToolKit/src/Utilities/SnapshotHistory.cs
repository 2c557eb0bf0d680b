/*
 * Keeps a bounded undo/redo history of snapshots and offers a three-way comparison of one value.
 * SnapshotHistory stores snapshots in a list with a cursor on the current one. Record drops any
 * redo entries past the cursor, appends the new value and trims the oldest entry once capacity is
 * exceeded. ThreeWayValue compares a local and a remote value against a common basis and proposes
 * the changed side, refusing when both changed differently.
 */
using System;
using System.Collections.Generic;
namespace CoreToolKit.Utilities
{
    public sealed class SnapshotHistory<T>
    {
        private readonly int capacity;
        private readonly IEqualityComparer<T> comparer;
        private readonly List<T> entries = new List<T>();

        /// <summary>
        /// Index of Current in entries; Reset always leaves one entry, so it stays between 0 and
        /// entries.Count - 1.
        /// </summary>
        private int position;

        public SnapshotHistory(T initial, int capacity = 100, IEqualityComparer<T> comparer = null)
        {
            if (capacity < 2 || capacity > 10000)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }

            this.capacity = capacity;
            this.comparer = comparer ?? EqualityComparer<T>.Default;

            Reset(initial);
        }

        public T Current
        {
            get { return entries[position]; }
        }

        public bool CanUndo
        {
            get { return position > 0; }
        }

        public bool CanRedo
        {
            get { return position < entries.Count - 1; }
        }

        public void Reset(T initial)
        {
            entries.Clear();
            entries.Add(initial);
            position = 0;
        }

        public void Record(T value)
        {
            // A value equal to Current is ignored, so repeats neither add an undo step nor clear
            // the redo entries.
            if (comparer.Equals(Current, value))
            {
                return;
            }

            if (CanRedo)
            {
                // Example: entries [a, b, c] with position 0 after two undos; recording d removes
                // b and c, giving [a, d] with position 1.
                entries.RemoveRange(position + 1, entries.Count - position - 1);
            }

            entries.Add(value);
            // Only one entry is added per call, so a single removal brings the count back to
            // capacity.
            if (entries.Count > capacity)
            {
                entries.RemoveAt(0);
            }

            position = entries.Count - 1;
        }

        public T Undo()
        {
            if (!CanUndo)
            {
                throw new InvalidOperationException("HistoryCannotUndo");
            }

            position--;
            return entries[position];
        }

        public T Redo()
        {
            if (!CanRedo)
            {
                throw new InvalidOperationException("HistoryCannotRedo");
            }

            position++;
            return entries[position];
        }
    }

    public sealed class ThreeWayValue<T>
    {
        public ThreeWayValue(T basis, T local, T remote, IEqualityComparer<T> comparer = null)
        {
            comparer = comparer ?? EqualityComparer<T>.Default;

            Basis = basis;
            Local = local;
            Remote = remote;
            LocalChanged = !comparer.Equals(basis, local);
            RemoteChanged = !comparer.Equals(basis, remote);
            // Example: basis 1, local 2, remote 2 gives two changes but no conflict, and
            // ProposedValue is 2.
            HasConflict = LocalChanged && RemoteChanged && !comparer.Equals(local, remote);
        }

        public T Basis { get; }
        public T Local { get; }
        public T Remote { get; }
        public bool LocalChanged { get; }
        public bool RemoteChanged { get; }
        public bool HasConflict { get; }

        public T ProposedValue
        {
            get
            {
                if (HasConflict)
                {
                    throw new InvalidOperationException("ThreeWayConflict");
                }

                // When neither side changed, Remote equals Basis, so the basis value is returned.
                return LocalChanged ? Local : Remote;
            }
        }
    }
}
