using System;
using System.Collections.Generic;
using System.Linq;
using Castle.Core.Logging;
using Newtonsoft.Json.Linq;

namespace Bpmn.Engine.Essential.Message;

/// <summary>
/// Standalone helper class for message consume resolution.
/// No heavy dependencies - just JSON parsing and expression evaluation.
/// </summary>
internal static class MessageConsumeHelper
{
    /// <summary>
    /// Both spellings are accepted, tried in this order; the first key found wins.
    /// </summary>
    private static readonly string[] TargetUserKeys = { "targetUser_id", "targetUserId" };

    /// <summary>
    /// Resolves target user ID with priority: child JSON → child document → null
    /// </summary>
    /// <param name="parentKey">Parent JSON key (e.g., "fina_journal")</param>
    /// <param name="parent">Parent JSON object from the message</param>
    /// <param name="child">Child JSON object from the parent</param>
    /// <param name="logger">Logger for debug output</param>
    /// <returns>Resolved user ID or null if not found</returns>
    public static long? ResolveTargetUserId(string parentKey, JObject parent, JObject child, ILogger logger)
    {
        // 1. Try child JSON (e.g., fina_approval.targetUser_id)
        if (TryFindCaseInsensitive(child, TargetUserKeys, out var tok))
        {
            // A key that is present but yields null or 0 falls through to the document lookup.
            var id = ExtractUserIdFromToken(tok, parentKey, parent, child, logger);
            if (id.HasValue) return id;
        }

        // 2. Try child document (e.g., document.fina_approval.targetUser_id)
        if (TryFindCaseInsensitive(child, new[] { "document" }, out var docTok) &&
            docTok is JObject docObj &&
            TryFindCaseInsensitive(docObj, TargetUserKeys, out var tokDoc))
        {
            var id = ExtractUserIdFromToken(tokDoc, parentKey, parent, child, logger);
            if (id.HasValue) return id;
        }

        return null;
    }

    /// <summary>
    /// Extracts user ID from a JSON token, handling integer, string, and expression formats.
    /// Supports expressions like "@fina_journal.user_aid + 1" or "@user_id + 1"
    /// </summary>
    public static long? ExtractUserIdFromToken(JToken? tok, string parentKey, JObject parent, JObject child, ILogger logger)
    {
        if (tok == null || tok.Type == JTokenType.Null) return null;

        switch (tok.Type)
        {
            case JTokenType.Integer:
                var intVal = tok.Value<long>();
                // 0 is treated as unset.
                return intVal == 0 ? null : intVal;

            case JTokenType.String:
                var raw = (tok.Value<string>() ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(raw)) return null;

                // First try: direct numeric parse
                var resolved = ResolveExpressionWithContext(raw, parentKey, parent, child, logger);
                if (long.TryParse(resolved, out var numeric) && numeric != 0)
                    return numeric;

                // Second try: extract numeric part from result
                var numericPart = new string(resolved.Where(char.IsDigit).ToArray());
                if (long.TryParse(numericPart, out var extracted) && extracted != 0)
                    return extracted;

                return null;

            default:
                // Other token types, such as floats or booleans, are parsed from their string
                // form.
                var s = (tok.ToString() ?? string.Empty).Trim();
                if (long.TryParse(s, out var l) && l != 0) return l;
                return null;
        }
    }

    /// <summary>
    /// Resolves expressions like "@fina_journal.user_aid + 1" or "@user_id + 1"
    /// Tries child first, then child document lookup for nested keys.
    /// </summary>
    private static string ResolveExpressionWithContext(string raw, string parentKey, JObject parent, JObject child, ILogger logger)
    {
        // This splits on every '+', including any inside quoted literals.
        var parts = raw.Split('+')
                       .Select(p => p.Trim())
                       .ToArray();

        for (int i = 0; i < parts.Length; i++)
        {
            var p = parts[i];

            // The parent-key prefix is matched case-sensitively, while the property lookup below
            // is not.
            if (p.StartsWith($"@{parentKey}.", StringComparison.Ordinal))
            {
                // Explicit parent reference: @fina_journal.user_aid
                // Key is one level: look in parent
                var key = p.Substring(parentKey.Length + 2).Trim('\"');
                if (TryGetCaseInsensitive(parent, key, out var ptok))
                {
                    parts[i] = ptok?.ToString() ?? string.Empty;
                }
                else
                {
                    // A missing parent property contributes an empty part.
                    parts[i] = string.Empty;
                }
            }
            else if (p.StartsWith("@", StringComparison.Ordinal))
            {
                // Child reference: @user_id
                var key = p.Substring(1).Trim('\"');

                // 1) child root, 2) child document
                if (!TryGetCaseInsensitive(child, key, out var ctok) &&
                    TryFindCaseInsensitive(child, new[] { "document" }, out var childDocTok) &&
                    childDocTok is JObject childDocObj)
                {
                    TryGetCaseInsensitive(childDocObj, key, out ctok);
                }

                parts[i] = ctok?.ToString() ?? string.Empty;
            }
            else if (p.Length >= 2 && p.StartsWith("\"") && p.EndsWith("\""))
            {
                // Quoted literal: keep as is
                parts[i] = p.Trim('\"');
            }
        }

        // Parts that are all numbers are added up ("@user_id + 1"). Otherwise parts without '@' or
        // quotes are kept verbatim, and empty parts leave extra spaces, which only the outer Trim removes.
        if (parts.All(x => long.TryParse(x, out _)))
            return parts.Sum(x => long.Parse(x)).ToString();
        return string.Join(" ", parts).Trim();
    }

    private static bool TryFindCaseInsensitive(JObject obj, IEnumerable<string> keys, out JToken? value)
    {
        foreach (var k in keys)
            if (TryGetCaseInsensitive(obj, k, out value)) return true;
        value = null;
        return false;
    }

    private static bool TryGetCaseInsensitive(JObject obj, string key, out JToken? value)
    {
        // An exact match wins. Otherwise the first case-insensitive match in property order is
        // used.
        if (obj.TryGetValue(key, out value)) return true;
        var prop = obj.Properties().FirstOrDefault(p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));
        if (prop != null) { value = prop.Value; return true; }
        value = null;
        return false;
    }
}
