using System.Collections.Generic;

namespace PharloomCore.Logic
{
    /// <summary>
    /// Result of DeadSeedDetector.Evaluate: dead or live, the first cause, and the reach lists.
    /// </summary>
    public class SeedVerdict
    {
        public bool IsDead { get; set; }
        public string Reason { get; set; }
        public bool RoomMode { get; set; }
        public int ReachedCount { get; set; }
        public int TotalCount { get; set; }
        public List<string> ReachedRegions { get; } = new List<string>();
        public List<string> UnreachedRegions { get; } = new List<string>();
        public List<string> ReachedRooms { get; } = new List<string>();
        public List<string> UnreachedRooms { get; } = new List<string>();
        /// <summary>Unreached data-gap rooms, which do not make a seed dead.</summary>
        public List<string> ExemptRooms { get; } = new List<string>();
        public List<string> BlockedSlotIds { get; } = new List<string>();
        public IReadOnlyList<string> GapRoomIds { get; set; }
    }
}
