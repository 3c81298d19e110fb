/*
 * Applies SetValues text to a JSON document in place. JsonbUpdating checks the syntax and splits
 * the text into lines. For each line, ParseValue turns the right side into a token, which is
 * written at the dotted path, creating objects along the way. The same document object is changed
 * and then returned.
 */
using Abp.UI;
using Bpm.DynamicQL.Resources;
using Bpmn.Engine.Business.Manager.Utils;
using Castle.Core.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Bpm.Npgsql
{
    public static class JsonCrudParser
    {
        /// <summary>
        /// Applies SetValues text, one "key = value" a line, to the document and returns it.
        /// A dotted key writes into nested objects.
        /// </summary>
        public static JObject JsonbUpdating(string setValues, JObject document,
            IDictionary<string, JToken> conditions, string jsonDefinition, ILogger logger)
        {
            if (!SetValuesSyntax.TryValidate(setValues, out var reason))
                throw new UserFriendlyException($"Invalid SetValues: {reason}");

            // Removing carriage returns makes CRLF text split like LF text. Blank and
            // whitespace-only lines are dropped, and the rest are trimmed.
            var lines = setValues.Replace("\r", "").Split('\n',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var line in lines)
            {
                // Only the first '=' separates, so a value may itself contain '='. For example,
                // "note = a=b" gives key "note" and value "a=b".
                var separator = line.IndexOf('=');
                var key = line.Substring(0, separator).Trim();
                var path = key.Split('.');
                var value = ParseValue(line.Substring(separator + 1).Trim(), conditions);

                var target = document;
                for (int i = 0; i < path.Length - 1; i++)
                {
                    // A non-object in the way is replaced by a new object. For example, "a.b = 1"
                    // on {"a":5} gives {"a":{"b":1}}.
                    if (!(target[path[i]] is JObject child))
                        target[path[i]] = child = new JObject();
                    target = child;
                }

                // Lines apply in order, so a later line for the same key overwrites an earlier
                // one.
                target[path[^1]] = value;
                logger.Debug($"SetValues: {key} = {value.ToString(Formatting.None)}");
            }

            return document;
        }

        /// <summary>
        /// The order of checks matters. Quotes come first, so "'true'" stays a string. Keywords
        /// ignore case. An integer parses as long before decimal is tried, so "120" stays an
        /// integer and "12.5" becomes a decimal. Anything else is kept as plain text.
        /// </summary>
        private static JToken ParseValue(string raw, IDictionary<string, JToken> conditions)
        {
            // Length of at least 2 and a matching closing quote are required. For example, 'Order
            // 1 (copy)' yields Order 1 (copy).
            if (raw.Length >= 2 && (raw[0] == '"' || raw[0] == '\'') && raw[^1] == raw[0])
                return raw[1..^1];

            if (raw.StartsWith("@"))
                return JsonLookup.GetValueForKey(raw.Substring(1), conditions)?.DeepClone() ?? JValue.CreateNull();

            switch (raw.ToLowerInvariant())
            {
                case "true":
                    return true;
                case "false":
                    return false;
                case "null":
                    return JValue.CreateNull();
            }

            if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
                return integer;

            if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
                return number;

            return raw;
        }
    }
}
