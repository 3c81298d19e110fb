using Bpm.DynamicQL.Resources;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Bpm.DynamicQL
{
    public static class ConvertHelper
    {
        private static readonly Regex CurlyBracketsRx = new Regex(@"\{([^{}]+)\}", RegexOptions.Compiled);

        /// <summary>
        /// Replaces each {key} of the template by that condition's value, a dotted key walking into
        /// nested objects; an unknown key stays as written. With plainText a string goes in without
        /// its JSON quotes, else every value goes in as JSON.
        /// </summary>
        public static string ReplaceCurlyBracketsRegex(string template, IDictionary<string, JToken> conditions, bool plainText)
        {
            return CurlyBracketsRx.Replace(template, match =>
            {
                var value = JsonLookup.GetValueForKey(match.Groups[1].Value.Trim(), conditions);
                if (value == null)
                    return match.Value;

                return plainText ? value.ToString() : value.ToString(Formatting.None);
            });
        }
    }
}
