using System.Collections.Generic;

namespace PharloomCore.Logic
{
    /// <summary>One connected component of a RoomGraph.</summary>
    public class RoomComponent
    {
        public List<string> Rooms { get; } = new List<string>();
        /// <summary>True when the component holds the start room or an always-reachable room.</summary>
        public bool IsValid { get; set; }
    }
}
