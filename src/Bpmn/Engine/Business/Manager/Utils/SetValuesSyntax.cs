/*
 * Validates a multi-line set of assignments and reports the first line that fails. TryValidate
 * strips carriage returns, splits and trims the lines, and matches each line against LineRx to get
 * a key, an operator and a value. It then rejects any operator other than '=', a blank key, or a
 * value that IsAllowedValue does not recognise. The only shared state is the compiled static
 * regexes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bpmn.Engine.Business.Manager.Utils;

public static class SetValuesSyntax
{
    /// <summary>
    /// Compound operators are matched here so that they get a specific "not allowed" message
    /// instead of "cannot parse"; the lazy value group leaves trailing spaces outside the value.
    /// </summary>
    private static readonly Regex LineRx =
        new Regex(@"^(?<key>[A-Za-z_][A-Za-z0-9_.-]*)\s*(?<op>\+=|-=|\*=|/=|%=|=)\s*(?<val>.+?)\s*$",
            RegexOptions.Compiled);

    private static readonly Regex PlaceholderRx =
        new Regex(@"^@([A-Za-z_][A-Za-z0-9_]*)(\.[A-Za-z_][A-Za-z0-9_]*)*$", RegexOptions.Compiled);

    private static readonly Regex FuncCallRx =
        new Regex(@"^[A-Za-z_][A-Za-z0-9_]*\(\s*\)$", RegexOptions.Compiled);

    public static bool TryValidate(string? setValuesText, out string reason)
    {
        reason = string.Empty;

        if (string.IsNullOrWhiteSpace(setValuesText))
        {
            reason = "Empty SetValues.";
            return false;
        }

        var lines = setValuesText.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim());

        int lineNo = 0;
        foreach (var raw in lines)
        {
            lineNo++;
            if (raw.Length == 0) continue;

            var m = LineRx.Match(raw);
            if (!m.Success)
            {
                reason = $"Line {lineNo}: cannot parse.";
                return false;
            }

            var op = m.Groups["op"].Value;
            if (op != "=")
            {
                reason = $"Line {lineNo}: operator '{op}' is not allowed (only '=').";
                return false;
            }

            var key = m.Groups["key"].Value;
            if (!IsValidKey(key))
            {
                reason = $"Line {lineNo}: invalid key '{key}'.";
                return false;
            }

            var val = m.Groups["val"].Value.Trim();
            if (!IsAllowedValue(val))
            {
                reason = $"Line {lineNo}: value '{val}' is not allowed.";
                return false;
            }
        }

        return true;
    }

    private static bool IsValidKey(string key)
    {
        return !string.IsNullOrWhiteSpace(key);
    }

    private static bool IsAllowedValue(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return false;

        // A quoted value must have non-blank content, so '' and ' ' are rejected.
        if (IsQuoted(raw))
        {
            var inside = Unquote(raw);
            return !string.IsNullOrWhiteSpace(inside);
        }

        // Matches an '@' reference with optional dotted segments, such as @order.total.
        if (PlaceholderRx.IsMatch(raw)) return true;

        switch (raw.ToLowerInvariant())
        {
            case "true":
            case "false":
            case "null":
                return true;
        }

        // NumberStyles.Number accepts a sign, thousands commas and a decimal point, so "-1,000.5"
        // passes but "1e5" fails.
        if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
            return true;

        // Only calls with no arguments pass, such as now().
        if (FuncCallRx.IsMatch(raw)) return true;

        return false;
    }

    private static bool IsQuoted(string s) => s.Length >= 2 && ((s[0] == '\'' && s[^1] == '\'') ||
                                                                (s[0] == '"' && s[^1] == '"'));

    private static string Unquote(string s) => s[1..^1];
}
