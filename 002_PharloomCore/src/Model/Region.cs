using System.Collections.Generic;

namespace PharloomCore.Model
{
    /// <summary>
    /// A map region: scene-name prefixes, neighbours (filled from the scene links) and the gate to
    /// enter it. Regions keep reference identity.
    /// </summary>
    public class Region
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public bool IsStart { get; set; }
        /// <summary>Dream regions are reachable from the outset.</summary>
        public bool IsDream { get; set; }
        public List<string> ScenePrefixes { get; } = new List<string>();
        public List<string> AdjacentRegionIds { get; } = new List<string>();
        public List<string> Exits { get; } = new List<string>();
        /// <summary>null = open.</summary>
        public Gate EntryGate { get; set; }
    }
}
