/*
 * Shared Newtonsoft.Json settings that produce indented output and omit null and default-valued
 * members.
 */
using Newtonsoft.Json;

namespace NativeUIMaker
{
    internal static class SlimJson
    {
        /// <summary>
        /// For example, a toggleIndex of 0 or a clickable of false is left out when written.
        /// </summary>
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore
        };
    }
}
