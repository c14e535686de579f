/*
 * Reads one policy JSON file into nullable fields and rejects the whole file at the first fault it
 * finds. Load reads the text, parses it with repeated keys treated as an error, and requires a
 * single top-level object. It then walks the properties, skips those starting with '_', and hands
 * each known key to a helper: Bool, OneOf, Strings, or Roots, which runs Strings and then checks
 * each path. Each helper returns null for a JSON null and otherwise throws through Invalid, so
 * every error message begins with the file path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Policy
{
    /// <summary>
    /// One policy.json (machine or workspace), as written by <c>torvenex-agent policy init</c>.
    /// Every field is null when the file does not set it; keys starting with '_' are comments.
    /// An unknown key, a wrong type or a value outside its set makes the whole file invalid.
    /// </summary>
    public sealed class PolicyFile
    {
        /// <summary>The values confirm_mode accepts.</summary>
        public static readonly string[] ConfirmModes =
            { ConfirmChannels.Elicitation, ConfirmChannels.OutOfBand, ConfirmChannels.InBand };

        /// <summary>
        /// Values allowed for allow_scripts, matched case-sensitively by OneOf.
        /// </summary>
        private static readonly string[] ScriptLevels = { "off", "read", "write" };

        /// <summary>The file this was read from, for the messages.</summary>
        public string Source;

        /// <summary>
        /// Each field stays null when its key is absent or set to JSON null, so a caller can tell
        /// "not set" apart from false, 0 or an empty list.
        /// </summary>
        public bool? ReadOnly;
        public bool? AllowOnline;
        public string AllowScripts;
        public int? MaxWritesPerHour;
        public string ConfirmMode;
        public List<string> DenyTools;
        /// <summary>Null puts no limit on tools; an empty list allows none.</summary>
        public List<string> AllowTools;
        public List<string> RequireConfirmation;
        public List<string> AllowedProjectRoots;
        public List<string> AllowedOutputRoots;

        /// <summary>Reads and checks a policy file; throws <see cref="PolicyException"/> naming the
        /// file and the fault.</summary>
        public static PolicyFile Load(string path)
        {
            string text;
            // The filter catches only these exception types; ArgumentException covers a path with
            // invalid characters, and any other exception passes through unwrapped.
            try { text = File.ReadAllText(path); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                || e is ArgumentException || e is NotSupportedException)
            {
                throw new PolicyException("policy file " + path + " cannot be read: " + e.Message);
            }

            JObject j;
            try
            {
                // With DuplicatePropertyNameHandling.Error a key written twice fails the parse
                // instead of the last value silently winning; the 'as' cast turns an array or
                // scalar document into null.
                j = JToken.Parse(text, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }) as JObject;
            }
            catch (JsonException e)
            {
                throw Invalid(path, "not valid JSON (" + e.Message + ")");
            }
            if (j == null)
                throw Invalid(path, "the file must hold one JSON object");

            var f = new PolicyFile { Source = path };
            foreach (var p in j.Properties())
            {
                // Ordinal prefix test; a key such as "_note" is skipped whatever type its value
                // has.
                if (p.Name.StartsWith("_", StringComparison.Ordinal))
                    continue;
                var v = p.Value;
                switch (p.Name)
                {
                    case "version":
                        // Only the integer token 1 passes: "1" as a string or 1.0 as a float is
                        // rejected, and a file with no "version" key is accepted.
                        if (v.Type != JTokenType.Integer || (long)v != 1)
                            throw Invalid(path, "\"version\" must be 1");
                        break;
                    case "read_only": f.ReadOnly = Bool(path, p); break;
                    case "allow_online": f.AllowOnline = Bool(path, p); break;
                    case "allow_scripts": f.AllowScripts = OneOf(path, p, ScriptLevels); break;
                    case "confirm_mode": f.ConfirmMode = OneOf(path, p, ConfirmModes); break;
                    case "max_writes_per_hour":
                        // A JSON null leaves the limit unset, while an explicit 0 is stored as 0.
                        if (v.Type == JTokenType.Null)
                            break;
                        // The range is checked on the long before the int cast, so 3000000000 is
                        // rejected instead of wrapping to a negative number.
                        if (v.Type != JTokenType.Integer || (long)v < 0 || (long)v > int.MaxValue)
                            throw Invalid(path, "\"max_writes_per_hour\" must be a whole number of 0 or more");
                        f.MaxWritesPerHour = (int)v;
                        break;
                    case "deny_tools": f.DenyTools = Strings(path, p); break;
                    case "allow_tools": f.AllowTools = Strings(path, p); break;
                    case "require_confirmation": f.RequireConfirmation = Strings(path, p); break;
                    case "allowed_project_roots": f.AllowedProjectRoots = Roots(path, p); break;
                    case "allowed_output_roots": f.AllowedOutputRoots = Roots(path, p); break;
                    default:
                        // Any other key, including a misspelt one, invalidates the whole file.
                        throw Invalid(path, "unknown field \"" + p.Name + "\" (prefix it with '_' to keep it as a comment)");
                }
            }
            return f;
        }

        private static PolicyException Invalid(string path, string reason)
            => new PolicyException("policy file " + path + " is invalid: " + reason);

        private static bool? Bool(string path, JProperty p)
        {
            if (p.Value.Type == JTokenType.Null)
                return null;
            // Only the literals true and false pass; the string "true" or the number 1 is
            // rejected.
            if (p.Value.Type != JTokenType.Boolean)
                throw Invalid(path, "\"" + p.Name + "\" must be true or false");
            return (bool)p.Value;
        }

        private static string OneOf(string path, JProperty p, string[] allowed)
        {
            if (p.Value.Type == JTokenType.Null)
                return null;
            // Array.IndexOf uses exact string equality, so "Read" does not match "read".
            if (p.Value.Type != JTokenType.String || Array.IndexOf(allowed, (string)p.Value) < 0)
                throw Invalid(path, "\"" + p.Name + "\" must be one of: " + string.Join(" | ", allowed));
            return (string)p.Value;
        }

        private static List<string> Strings(string path, JProperty p)
        {
            if (p.Value.Type == JTokenType.Null)
                return null;
            var list = new List<string>();
            // An empty array gives an empty list, which is distinct from null; for allow_tools it
            // means no tool is allowed.
            if (p.Value is JArray a)
            {
                foreach (var item in a)
                {
                    if (item.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)item))
                        throw Invalid(path, "\"" + p.Name + "\" must be a list of non-empty strings");
                    // Entries are stored trimmed, so " build " is kept as "build"; a
                    // whitespace-only entry was already rejected above.
                    list.Add(((string)item).Trim());
                }
                return list;
            }
            // Reached for any non-null value that is not an array, such as a single string.
            throw Invalid(path, "\"" + p.Name + "\" must be a list of strings");
        }

        private static List<string> Roots(string path, JProperty p)
        {
            var list = Strings(path, p);
            // A JSON null gives a null list, which skips the loop and is returned as null.
            foreach (var root in list ?? new List<string>())
            {
                // A relative root would depend on the folder the server happens to start in.
                if (!PolicyPaths.IsAbsolute(root) || PolicyPaths.IsDevicePath(root))
                    throw Invalid(path, "\"" + p.Name + "\" entry '" + root + "' is not an absolute folder");
                // Normalize is called only to prove the entry is a usable path; its result is
                // discarded, and the trimmed original text is what gets stored.
                try { PolicyPaths.Normalize(root); }
                catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
                {
                    throw Invalid(path, "\"" + p.Name + "\" entry '" + root + "' is not a valid path (" + e.Message + ")");
                }
            }
            return list;
        }
    }
}
