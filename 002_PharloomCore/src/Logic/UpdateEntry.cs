using System.Collections.Generic;

namespace PharloomCore.Logic
{
    /// <summary>State of an update entry: not yet fired, fired inside a temp probe, or fired for good.</summary>
    public enum TempState
    {
        None,
        Temporary,
        Permanent
    }

    /// <summary>
    /// One rule of the incremental solver. It fires once: when its Terms change and CanGet holds,
    /// OnAdd writes its result into the progression.
    /// </summary>
    public abstract class UpdateEntry
    {
        /// <summary>Term ids whose change must re-check this entry.</summary>
        public abstract IEnumerable<int> Terms { get; }
        public abstract bool CanGet(Progression pm);
        public abstract void OnAdd(Progression pm);

        public TempState State { get; set; }

        /// <summary>Fires the entry if it has not fired yet and can now; a temp progression marks it Temporary.</summary>
        public void Update(Progression pm)
        {
            if (State != TempState.None) return;
            if (!CanGet(pm)) return;
            State = pm.Temp ? TempState.Temporary : TempState.Permanent;
            OnAdd(pm);
        }

        public virtual void Reset()
        {
            State = TempState.None;
        }
    }
}
