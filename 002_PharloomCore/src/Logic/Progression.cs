using System;

namespace PharloomCore.Logic
{
    /// <summary>
    /// Dense int state table: the Terms of the logic system. Every access /
    /// waypoint / event / check is one int id; lookups are array indexing, never
    /// hashing. The <see cref="Temp"/> flag marks a temp-probe state.
    /// </summary>
    public sealed class Progression
    {
        private readonly int[] _value;

        /// <summary>True when this table is a temp-probe scratchpad.</summary>
        public bool Temp { get; set; }

        /// <summary>Fired with a term id whenever Set changes its value
        /// (the updater wires this to its queue push).</summary>
        public Action<int> TermChanged;

        public Progression(int termCount)
        {
            // A negative count gives an empty table on which every Get reads 0.
            if (termCount < 0)
                termCount = 0;
            _value = new int[termCount];
        }

        public int Capacity { get { return _value.Length; } }

        public int Get(int id)
        {
            // Out-of-range ids read as 0, so Has is false for them.
            if (id < 0 || id >= _value.Length)
                return 0;
            return _value[id];
        }

        /// <summary>True when the value is greater than zero.</summary>
        public bool Has(int id)
        {
            return Get(id) > 0;
        }

        public bool Has(int id, int threshold)
        {
            return Get(id) >= threshold;
        }

        /// <summary>
        /// Raw assignment. Fires <see cref="TermChanged"/> only on an actual change.
        /// </summary>
        public void Set(int id, int value)
        {
            // Out-of-range writes are dropped without firing TermChanged.
            if (id < 0 || id >= _value.Length)
                return;
            // No callback fires when the value is unchanged, so re-granting a held term does not
            // requeue it.
            if (_value[id] == value)
                return;
            _value[id] = value;
            Action<int> cb = TermChanged;
            if (cb != null)
                cb(id);
        }

        /// <summary>Adds <paramref name="delta"/> to the term's value.</summary>
        public void Incr(int id, int delta)
        {
            if (delta == 0)
                return;
            // Get(id) + delta wraps on int overflow under the default unchecked arithmetic.
            Set(id, Get(id) + delta);
        }

        /// <summary>Zero every slot (fresh attempt). Does NOT enqueue.</summary>
        public void Clear()
        {
            for (int i = 0; i < _value.Length; i++)
                _value[i] = 0;
        }

        /// <summary>Bulk restore: raw-assign from a snapshot, firing the same
        /// TermChanged protocol (used by the temp snapshot/restore).</summary>
        public void CopyFrom(Progression other)
        {
            // A null or differently sized snapshot is ignored, and this table is left untouched.
            if (other == null || other._value.Length != _value.Length)
                return;
            for (int i = 0; i < _value.Length; i++)
            {
                if (_value[i] != other._value[i])
                {
                    _value[i] = other._value[i];
                    Action<int> cb = TermChanged;
                    if (cb != null)
                        cb(i);
                }
            }
            // Temp is copied as well, so restoring a snapshot taken outside a probe clears it.
            Temp = other.Temp;
        }
    }
}
