/*
 * Splits the command-line tokens that follow a verb into positional values and named options, then
 * answers typed lookups against them. Parse walks the array once, filling a positional list and an
 * option map. The lookup methods only read that state afterwards. A repeated option keeps its last
 * value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Torvenex;

/// <summary>
/// Hand-rolled argument parser for verb implementations, with zero external
/// dependencies.
/// </summary>
public sealed class VerbArgs
{
    private readonly List<string> _positional = new();
    /// <summary>
    /// Keys compare ordinally and ignore case, so "--Project" and "--project" set the same entry.
    /// </summary>
    private readonly Dictionary<string, string> _options = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<string> Positional => _positional;
    public IEnumerable<string> OptionNames => _options.Keys;

    /// <summary>
    /// Parses everything after the verb name (e.g. for <c>torvenex bind tags
    /// --project foo</c> passed args <c>["--project","foo"]</c>). Supports
    /// <c>--flag</c>, <c>--flag value</c>, <c>--flag=value</c>, mixed with
    /// positional args in any order.
    /// </summary>
    public static VerbArgs Parse(string[] args, int startIndex)
    {
        var a = new VerbArgs();
        for (int i = startIndex; i < args.Length; i++)
        {
            var raw = args[i];
            if (string.IsNullOrEmpty(raw)) continue;

            // A single-dash token counts as an option only if it isn't a number, so "-v" is an
            // option while "-5" stays positional; a lone "-" also stays positional.
            if (raw.StartsWith("--", StringComparison.Ordinal)
                || (raw.Length > 1 && raw[0] == '-' && !IsNumeric(raw)))
            {
                // All leading dashes are stripped, so "---x" names "x"; "--" and "--=v" leave an
                // empty name and throw.
                var nameRaw = raw.TrimStart('-');
                var eq = nameRaw.IndexOf('=');
                if (nameRaw.Length == 0 || eq == 0)
                    throw new ArgumentException($"malformed option '{raw}'");

                if (eq > 0)
                {
                    // Splits on the first '=' only, so "--k=a=b" stores "a=b".
                    a._options[nameRaw.Substring(0, eq)] = nameRaw.Substring(eq + 1);
                }
                else if (i + 1 < args.Length
                         && (!args[i + 1].StartsWith("-", StringComparison.Ordinal) || IsNumeric(args[i + 1])))
                {
                    // The next token becomes the value unless it looks like an option, so "--depth
                    // -3" stores "-3".
                    a._options[nameRaw] = args[++i];
                }
                else
                {
                    // A bare flag stores "true", which GetBool reads back as true.
                    a._options[nameRaw] = "true";
                }
            }
            else
            {
                a._positional.Add(raw);
            }
        }
        return a;
    }

    private static bool IsNumeric(string s) =>
        double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out _);

    public string PositionalAt(int index, string nameForError)
    {
        if (index >= _positional.Count)
            throw new ArgumentException($"missing required argument <{nameForError}>");
        return _positional[index];
    }

    public bool HasFlag(string name) => _options.ContainsKey(name);

    public string? GetString(string name, string? fallback = null) =>
        _options.TryGetValue(name, out var v) ? v : fallback;

    public bool GetBool(string name, bool fallback = false)
    {
        if (!_options.TryGetValue(name, out var v)) return fallback;
        // Any other text yields the fallback instead of throwing, unlike GetInt.
        return string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) ? true
             : string.Equals(v, "false", StringComparison.OrdinalIgnoreCase) ? false
             : fallback;
    }

    public int GetInt(string name, int fallback)
    {
        if (!_options.TryGetValue(name, out var v)) return fallback;
        // "--n=3.5" throws here, because only whole numbers parse.
        if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
            throw new ArgumentException($"option --{name} expects a whole number, got '{v}'");
        return n;
    }
}
