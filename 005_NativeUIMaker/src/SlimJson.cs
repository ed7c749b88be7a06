/*
 * Shared Newtonsoft.Json settings that write indented JSON and leave out members that are null or
 * equal to their type's default, such as 0 or false.
 */
using Newtonsoft.Json;

namespace NativeUIMaker
{
    internal static class SlimJson
    {
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore
        };
    }
}
