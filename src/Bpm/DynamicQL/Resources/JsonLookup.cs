using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Bpm.DynamicQL.Resources
{
    public static class JsonLookup
    {
        /// <summary>
        /// The value under key, a dotted key walking into nested objects; null when absent.
        /// </summary>
        public static JToken GetValueForKey(string key, IDictionary<string, JToken> document)
        {
            if (document == null || string.IsNullOrEmpty(key))
                return null;

            if (document.TryGetValue(key, out var value))
                return value;

            var parts = key.Split('.');
            if (!document.TryGetValue(parts[0], out value))
                return null;

            for (int i = 1; i < parts.Length && value != null; i++)
                value = (value as JObject)?[parts[i]];

            return value;
        }
    }
}
