namespace PharloomCore.Model
{
    /// <summary>
    /// A place that holds one item. Slots are dictionary keys by reference; RoomId, when set,
    /// takes precedence over Region.
    /// </summary>
    public class ItemSlot
    {
        public string Id { get; set; }
        /// <summary>Point key the slot was read from; fallback id.</summary>
        public string SourceKey { get; set; }
        public Region Region { get; set; }
        /// <summary>Scene name of the slot.</summary>
        public string RoomId { get; set; }
        /// <summary>Condition of the point itself; null = none.</summary>
        public Gate AccessGate { get; set; }
        public bool IsFixed { get; set; }
        /// <summary>Distance from the start; negative = not yet filled, int.MaxValue = unknown.</summary>
        public int Depth { get; set; } = -1;
    }
}
