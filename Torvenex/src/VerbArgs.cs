/*
 * Splits an argument array, from a start index, into positional arguments and named options, then
 * serves typed lookups on the options. Parse walks the array once. An argument starting with "--",
 * or with a single dash and not a number, is an option. Its value comes from "=", from the next
 * argument unless that looks like an option, or else is the text "true". Names lose all leading
 * dashes and match case-insensitively, and a repeated option keeps its last value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Torvenex
{
    /// <summary>
    /// Hand-rolled argument parsing. Flags are GNU-style: --name value,
    /// --name=value, or bare --flag. A dash followed by a number is never an
    /// option name; it is an option's value or a positional argument.
    /// </summary>
    public sealed class VerbArgs
    {
        private readonly List<string> _positional = new List<string>();
        private readonly Dictionary<string, string> _options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public IReadOnlyList<string> Positional => _positional;

        /// <summary>Every option name present, for spotting misspellings.</summary>
        public IEnumerable<string> OptionNames => _options.Keys;

        public static VerbArgs Parse(string[] args, int startIndex)
        {
            var parsed = new VerbArgs();

            for (int i = startIndex; i < args.Length; i++)
            {
                var arg = args[i];
                // Empty arguments met here are dropped and never become positionals.
                if (string.IsNullOrEmpty(arg)) continue;

                // Example: "-5" and "-1.5" parse as numbers and stay positional, while "-v" and
                // "--5" are options.
                bool optionLike = arg.StartsWith("--", StringComparison.Ordinal) ||
                                  (arg.Length > 1 && arg[0] == '-' && !IsNumeric(arg));

                if (optionLike)
                {
                    var body = arg.TrimStart('-');
                    var eq = body.IndexOf('=');
                    // "--", "---" and "--=x" leave no name, so they are rejected.
                    if (body.Length == 0 || eq == 0)
                        throw new ArgumentException($"malformed option '{arg}'");

                    if (eq > 0)
                    {
                        // Only the first '=' splits, so "--out=a=b" stores out as "a=b".
                        parsed._options[body.Substring(0, eq)] = body.Substring(eq + 1);
                    }
                    else if (i + 1 < args.Length && (!args[i + 1].StartsWith("-", StringComparison.Ordinal) || IsNumeric(args[i + 1])))
                    {
                        // The next argument is taken as the value when it has no leading dash or
                        // is numeric, so "--depth -3" stores "-3".
                        parsed._options[body] = args[++i];
                    }
                    else
                    {
                        // HasFlag checks only presence, so "--x=false" still counts as a set flag.
                        parsed._options[body] = "true";
                    }
                }
                else
                {
                    parsed._positional.Add(arg);
                }
            }

            return parsed;
        }

        private static bool IsNumeric(string s)
        {
            double d;
            // NumberStyles.Any with the invariant culture also accepts "-1,000" and "-1e3", so
            // these count as values too.
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d);
        }

        public string PositionalAt(int index, string nameForError)
        {
            if (index >= _positional.Count)
                throw new ArgumentException($"missing required argument <{nameForError}>");
            return _positional[index];
        }

        public bool HasFlag(string name) => _options.ContainsKey(name);

        public string GetString(string name, string fallback = null)
        {
            string v;
            return _options.TryGetValue(name, out v) ? v : fallback;
        }

        public bool GetBool(string name, bool fallback = false)
        {
            string v;
            if (!_options.TryGetValue(name, out v)) return fallback;
            if (string.Equals(v, "true", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(v, "false", StringComparison.OrdinalIgnoreCase)) return false;
            // Any value other than true or false falls back to the default instead of throwing,
            // unlike GetInt.
            return fallback;
        }

        public int GetInt(string name, int fallback)
        {
            string v;
            if (!_options.TryGetValue(name, out v)) return fallback;
            int result;
            // Example: "--count 3.5" is not a whole number, so it throws with the option name and
            // value.
            if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                throw new ArgumentException($"option --{name} expects a whole number, got '{v}'");
            return result;
        }
    }
}
