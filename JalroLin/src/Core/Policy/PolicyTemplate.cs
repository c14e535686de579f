/*
 * Builds the text of a starter policy file as indented JSON. It holds the active settings the
 * caller asked for, plus inactive examples whose keys begin with an underscore. Render checks the
 * requested confirm mode, picks Windows or POSIX example roots and stamps the creation day. It
 * adds keys in order, so the explanations come first, the active keys next and the examples last.
 * The output uses newline line endings and ends with one newline.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Policy
{
    /// <summary>
    /// The policy file written by <c>torvenex-agent policy init</c> (machine or workspace scope),
    /// rendered as human-editable JSON with a <c>_</c>-prefixed comment key per example.
    /// </summary>
    public static class PolicyTemplate
    {
        /// <summary>
        /// The keys a template writes as <c>_</c>-prefixed examples.
        /// </summary>
        public static readonly string[] ExampleKeys = {
            "read_only", "allow_scripts", "deny_tools", "require_confirmation",
            "allowed_project_roots", "allowed_output_roots", "max_writes_per_hour", "confirm_mode"
        };

        public sealed class Options
        {
            /// <summary>Machine scope switches the comments to the whole-machine view.</summary>
            public bool Machine;
            /// <summary>
            /// When true, Render writes allow_online: true as an active key.
            /// </summary>
            public bool AllowOnline;
            public string ConfirmMode;          // null = leave confirm_mode unset
            public DateTime? CreatedUtc;        // tests; default DateTime.UtcNow
            /// <summary>The platform the root examples target; null = <c>PolicyPaths.IsWindows</c>.</summary>
            public bool? WindowsPaths;
        }

        /// <summary>
        /// With default Options (workspace scope, AllowOnline false, ConfirmMode null), the output
        /// has no allow_online key, no note and no confirm_mode. It ends with a _confirm_mode
        /// example set to out_of_band.
        /// </summary>
        public static string Render(Options o)
        {
            if (o == null) throw new ArgumentNullException(nameof(o));
            // A blank or whitespace-only mode counts as unset. Otherwise surrounding spaces are
            // trimmed, so " in_band " is checked and written as in_band.
            string confirm = string.IsNullOrWhiteSpace(o.ConfirmMode) ? null : o.ConfirmMode.Trim();
            // Only values listed in PolicyFile.ConfirmModes pass. The error quotes the untrimmed
            // input, so the user sees exactly what was typed.
            if (confirm != null && Array.IndexOf(PolicyFile.ConfirmModes, confirm) < 0)
                throw new ArgumentException("--confirm-mode must be one of: " + string.Join(" | ", PolicyFile.ConfirmModes) + $" (got '{o.ConfirmMode}').");
            bool win = o.WindowsPaths ?? PolicyPaths.IsWindows;
            // Only the day is stamped, in the invariant culture, so the stamp reads the same in
            // every locale.
            string created = (o.CreatedUtc ?? DateTime.UtcNow).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string scope = o.Machine ? "machine" : "workspace";
            // JObject keeps insertion order, so _about, _how and _fields appear at the top of the
            // rendered file.
            var j = new JObject {
                ["_about"] = "JalroLin " + scope + " policy, written by 'torvenex-agent policy init' on " + created +
                             ". 'torvenex-agent policy show' prints what applies and which file set each value.",
                ["_how"] = new JArray(
                    "Keys starting with '_' are comments. To switch an example rule on, remove the '_' in front of its key.",
                    "A field left out keeps the built-in default. The machine policy wins over a workspace policy for read_only, allow_online, allow_scripts, max_writes_per_hour and confirm_mode; deny_tools and require_confirmation add up; every allow_tools list and every root list that is set must match.",
                    "An unknown field or a wrong type makes the file invalid: every write, online call and script is then refused until it is fixed (reads keep working). A running MCP server applies a change on its next tool call.",
                    "The policy governs MCP tool calls. The torvenex / torvenex-agent command lines are not policed by it."),
                ["_fields"] = new JObject {
                    ["read_only"] = "true: no tool may change a TIA project (reads, exports and offline tools keep working). Default false.",
                    ["allow_online"] = "true: plc_download, plc_online and plc_compare_online may go online to a real PLC or PLCSIM. Default true. Set false to refuse them, and the scripts and openness_invoke calls that go online. allow_stop / allow_reinit still decide which TIA prompts a download may answer.",
                    ["allow_scripts"] = "off | read | write: model-written C# scripts and extensions (script_run, extension_run, ...). read keeps write scripts out. Default write.",
                    ["allow_tools"] = "Tool-name globs ('*', '?'); when set, only matching tools are listed and callable.",
                    ["deny_tools"] = "Tool-name globs that are refused and hidden from tools/list.",
                    ["require_confirmation"] = "Tool-name globs that need a person's yes before they run, even when confirm_mode is unset.",
                    ["allowed_project_roots"] = "Absolute folders a 'project' argument must lie under.",
                    ["allowed_output_roots"] = "Absolute folders a tool may write output files to.",
                    ["max_writes_per_hour"] = "Project writes allowed per hour (this session and the project journal). 0 refuses every write.",
                    ["confirm_mode"] = "elicitation | out_of_band | in_band. Leave it unset: the call runs and nobody is asked. Set one of these only to hold a call for a person. in_band brings back the model-redeemable confirm_token."
                },
                ["version"] = 1
            };
            // allow_online is written only when requested. Otherwise it is left out and the
            // built-in default applies, as the _how text explains.
            if (o.AllowOnline) j["allow_online"] = true;
            // Machine scope without AllowOnline gets a note instead of a key, pointing out that a
            // machine-level false cannot be switched back on by a workspace policy.
            if (o.Machine && !o.AllowOnline) j["_allow_online_note"] = "Add \"allow_online\": false here to refuse online tools; no workspace policy can then switch them on.";
            // A validated mode becomes a real, active key.
            if (confirm != null) j["confirm_mode"] = confirm;
            // Inactive examples go last, as comments; the root examples follow the target platform.
            j["_read_only"] = true;
            j["_allow_scripts"] = "read";
            j["_deny_tools"] = new JArray("hardware_import", "project_create");
            j["_require_confirmation"] = new JArray("build_from_source", "hmi_import_*");
            // Windows targets get drive-letter paths and others get POSIX paths, so each root
            // example matches its platform as written.
            j["_allowed_project_roots"] = new JArray(win ? @"D:\TIA\Projects" : "/srv/tia/projects");
            j["_allowed_output_roots"] = new JArray(win ? @"D:\TIA\Exports" : "/srv/tia/exports");
            j["_max_writes_per_hour"] = 30;
            // The example is added only when no real confirm_mode was set, so the file never
            // carries both keys.
            if (confirm == null) j["_confirm_mode"] = "out_of_band";
            // Json.NET indents with the platform's newline. Replacing CRLF makes the output
            // identical on Windows and other systems.
            return j.ToString(Formatting.Indented).Replace("\r\n", "\n") + "\n";
        }
    }
}
