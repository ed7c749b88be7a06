/*
 * Data contracts for a point-condition file: a version number and an array of point records. Each
 * record holds a scene, key, item, three direction counts, a cold flag, requirement strings and a
 * list of solutions. The DataMember names fix the serialized field names, so a property can be
 * renamed without changing the format, but changing a Name does change it.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace PharloomCore.Data
{
    [DataContract]
    public class PointConditionFile
    {
        [DataMember(Name = "version")]
        public int Version { get; set; }

        [DataMember(Name = "points")]
        public PointConditionData[] Points { get; set; }
    }

    [DataContract]
    public class PointConditionData
    {
        [DataMember(Name = "Type")]            public string Type { get; set; }
        [DataMember(Name = "Scene")]           public string Scene { get; set; }
        [DataMember(Name = "Key")]             public string Key { get; set; }
        [DataMember(Name = "Item")]            public string Item { get; set; }
        /// <summary>
        /// Under a data contract serializer, fields absent from the input stay at 0, false or null,
        /// so Solutions and the string members can be null.
        /// </summary>
        [DataMember(Name = "Vertical")]        public int Vertical { get; set; }
        [DataMember(Name = "HorizLeft")]       public int HorizLeft { get; set; }
        [DataMember(Name = "HorizRight")]      public int HorizRight { get; set; }
        [DataMember(Name = "Cold")]            public bool Cold { get; set; }
        [DataMember(Name = "ItemRequirement")] public string ItemRequirement { get; set; }
        [DataMember(Name = "AbilityRequirement")] public string AbilityRequirement { get; set; }
        [DataMember(Name = "Solutions")]       public List<PointSolutionData> Solutions { get; set; }
    }
}
