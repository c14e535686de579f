/*
 * Combines a machine policy file and a workspace policy file into one set of rules, and decides
 * whether a tool call may run before it does. Single-valued settings take the first file that sets
 * them, falling back to a built-in default. List rules (deny/allow tools, confirmation, path
 * roots) are checked against each loaded file in turn through Files(), machine before workspace.
 * Check runs every rule in a fixed order and returns the first refusal, while Hidden runs a
 * lighter subset to decide which tools to hide; both share ToolRules. Describe and ToJson render
 * the resolved settings, with SourceOf naming the file each value came from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Policy
{
    /// <summary>
    /// The machine policy and the workspace policy, resolved. Tool lists and path roots of both
    /// files apply; a single-valued field is taken from the machine's file first and from the
    /// workspace's only where the machine's does not set it.
    /// </summary>
    public sealed class EffectivePolicy
    {
        /// <summary>
        /// Quoted inside the allow_online refusal built by CheckOnline, so the person reading it
        /// sees the commands that write an allow_online policy.
        /// </summary>
        public const string AllowOnlineCommand =
            "'torvenex-agent policy init --allow-online --machine' (elevated prompt) or " +
            "'torvenex-agent policy init --allow-online --workspace <folder>'";

        /// <summary>
        /// Null when the file is absent or failed to load; every setting reads these through ?. so
        /// a null file contributes nothing.
        /// </summary>
        public PolicyFile Machine { get; private set; }
        public PolicyFile Workspace { get; private set; }
        /// <summary>
        /// The paths are kept even when their file is null, for ProtectedPaths and the messages;
        /// ProtectedPaths skips a null or empty one, e.g. Defaults() without a machine path.
        /// </summary>
        public string MachinePath { get; private set; }
        public string WorkspacePath { get; private set; }

        /// <summary>Why a policy file could not be read or parsed.</summary>
        public string Error { get; private set; }
        /// <summary>
        /// Path of the file that failed, machine before workspace; Check falls back to "a policy
        /// file" when it is null.
        /// </summary>
        public string ErrorSource { get; private set; }

        /// <summary>
        /// Stores its arguments as given, without checking them; Error being non-null is what
        /// switches Check, Hidden, Describe and ToJson into their error behaviour.
        /// </summary>
        public EffectivePolicy(PolicyFile machine, PolicyFile workspace, string machinePath,
                               string workspacePath, string error = null, string errorSource = null)
        {
            Machine = machine;
            Workspace = workspace;
            MachinePath = machinePath;
            WorkspacePath = workspacePath;
            Error = error;
            ErrorSource = errorSource;
        }

        /// <summary>No policy files at all — every tool, every write, every online call.</summary>
        public static EffectivePolicy Defaults(string machinePath = null)
            => new EffectivePolicy(null, null, machinePath, null, null, null);

        // --- Effective settings: the machine file first, then the workspace file ---

        public bool ReadOnly => Machine?.ReadOnly ?? Workspace?.ReadOnly ?? false;

        /// <summary>
        /// Defaults to true. If the machine file sets true and the workspace file sets false, the
        /// result is true, because a machine value that is set wins even when it is the more
        /// permissive one.
        /// </summary>
        public bool AllowOnline => Machine?.AllowOnline ?? Workspace?.AllowOnline ?? true;

        /// <summary>
        /// Compared with exactly "off" and "read" in Hidden and Check; the default "write" passes
        /// both script rules.
        /// </summary>
        public string AllowScripts => Machine?.AllowScripts ?? Workspace?.AllowScripts ?? "write";

        /// <summary>
        /// Null means no hourly limit; Describe prints it as "unlimited" and ToJson writes a JSON
        /// null.
        /// </summary>
        public int? MaxWritesPerHour => Machine?.MaxWritesPerHour ?? Workspace?.MaxWritesPerHour;

        /// <summary>
        /// Null here means automatic confirmation, as printed by Describe and ToJson.
        /// </summary>
        public string ConfirmMode => Machine?.ConfirmMode ?? Workspace?.ConfirmMode;

        /// <summary>Which file a single-valued field came from, for the messages.</summary>
        private string SourceOf<T>(Func<PolicyFile, T?> field) where T : struct
        {
            // A file counts as the source when it sets the field at all, so a machine file that
            // explicitly sets false is still reported as the source ahead of the workspace.
            if (Machine != null && field(Machine) != null)
                return "machine policy " + Machine.Source;
            if (Workspace != null && field(Workspace) != null)
                return "workspace policy " + Workspace.Source;
            return "the built-in default";
        }

        /// <summary>
        /// Same lookup for string-valued fields; a separate overload is needed because the generic
        /// one requires a nullable value type.
        /// </summary>
        private string SourceOf(Func<PolicyFile, string> field)
        {
            if (Machine != null && field(Machine) != null)
                return "machine policy " + Machine.Source;
            if (Workspace != null && field(Workspace) != null)
                return "workspace policy " + Workspace.Source;
            return "the built-in default";
        }

        /// <summary>
        /// Yields machine then workspace, skipping absent files, together with the label that every
        /// list-rule message uses; this order makes a machine refusal the one reported when both
        /// files refuse.
        /// </summary>
        private IEnumerable<(PolicyFile File, string Source)> Files()
        {
            if (Machine != null)
                yield return (Machine, "machine policy " + Machine.Source);
            if (Workspace != null)
                yield return (Workspace, "workspace policy " + Workspace.Source);
        }

        // --- Classification of a call, before anything runs -------------------

        /// <summary>The tools that run, check, save or query scripts.</summary>
        public static readonly string[] ScriptTools =
        {
            "script_check", "script_run", "extension_run", "extension_save", "cache_query",
        };

        /// <summary>Tools that go online to a real PLC.</summary>
        public static readonly string[] OnlineTools = { "plc_download", "plc_online", "plc_compare_online" };

        /// <summary>read or write, for a script tool; null for any other tool. cache_query and
        /// script_check are always read. Without a mode only extension_run is write; with one,
        /// anything that is not literally "read" is write so a misspelling is not taken for read.</summary>
        public static string ScriptLevel(string tool, string mode)
        {
            // Null for a non-script tool is what Check reads as "no script rule applies".
            if (Array.IndexOf(ScriptTools, tool) < 0)
                return null;
            if (tool == "cache_query" || tool == "script_check")
                return "read";
            // Trace: script_run with no mode gives read, extension_run with no mode gives write,
            // script_run with " READ " is trimmed and matched case-insensitively to read, and
            // script_run with "raed" gives write.
            if (string.IsNullOrWhiteSpace(mode))
                return tool == "extension_run" ? "write" : "read";
            return string.Equals(mode.Trim(), "read", StringComparison.OrdinalIgnoreCase) ? "read" : "write";
        }

        /// <summary>
        /// This goes by tool name only; Check also honours PolicyCall.GoesOnline for calls that
        /// reach a PLC through other tools.
        /// </summary>
        public static bool IsOnline(string tool) => Array.IndexOf(OnlineTools, tool) >= 0;

        // --- Which file an "effective" value came from -----------------------

        public string SourceFor(string field)
        {
            // Maps the snake_case field names to the same lookup as SourceOf; list fields throw
            // because they can come from both files at once.
            switch (field)
            {
                case "read_only":            return SourceOf(f => f.ReadOnly);
                case "allow_online":         return SourceOf(f => f.AllowOnline);
                case "allow_scripts":        return SourceOf(f => f.AllowScripts);
                case "max_writes_per_hour":  return SourceOf(f => f.MaxWritesPerHour);
                case "confirm_mode":         return SourceOf(f => f.ConfirmMode);
                default:
                    throw new ArgumentException("not a single-valued policy field: " + field, nameof(field));
            }
        }

        /// <summary>The files a write must never land in: both policies and the approval store,
        /// after normalisation.</summary>
        public List<string> ProtectedPaths()
        {
            var paths = new List<string>();
            foreach (var p in new[] { MachinePath, WorkspacePath, ApprovalStore.DefaultDir() })
            {
                if (string.IsNullOrEmpty(p))
                    continue;
                // Any exception from normalisation drops only that entry, so one unusable path
                // does not abort the whole check.
                try { paths.Add(PolicyPaths.Normalize(p)); }
                catch (Exception) { /* not a path; nothing to protect */ }
            }
            return paths;
        }

        // --- The tool list: what may be called at all -------------------------

        /// <summary>Whether a tool may be called at all, for the callers that hide the tools the
        /// policy forbids rather than refuses them. While a policy file is in error only the tool
        /// rules apply here; the error itself is refused per call.</summary>
        public PolicyDecision Hidden(string tool, bool alwaysWrites)
        {
            // While a file is in error, only the tool lists are applied, so tools stay visible and
            // Check refuses the affected calls one by one.
            var rule = ToolRules(tool);
            if (Error != null)
                return rule;
            if (!rule.Allowed)
                return rule;
            // The caller supplies alwaysWrites because Hidden has no call arguments to inspect.
            if (ReadOnly && alwaysWrites)
                return PolicyDecision.Deny(tool, "read_only", SourceOf(f => f.ReadOnly),
                    "the policy is read-only and this tool always changes the project");
            // Only "off" hides script tools; "read" cannot be decided here because it depends on
            // each call's mode.
            if (AllowScripts == "off" && Array.IndexOf(ScriptTools, tool) >= 0)
                return PolicyDecision.Deny(tool, "allow_scripts", SourceOf(f => f.AllowScripts),
                    "scripts are switched off (allow_scripts: off)");
            return PolicyDecision.Allow;
        }

        /// <summary>
        /// Deny lists of both files are tried before any allow list, so a deny in the workspace
        /// file overrides an allow in the machine file. A tool must then match the allow list of
        /// every file that has one, and a null list imposes no restriction.
        /// </summary>
        private PolicyDecision ToolRules(string tool)
        {
            foreach (var (f, source) in Files())
            {
                var hit = ToolGlob.FirstMatch(f.DenyTools, tool);
                if (hit != null)
                    return PolicyDecision.Deny(tool, "deny_tools", source, "it matches deny_tools '" + hit + "'");
            }
            foreach (var (f, source) in Files())
            {
                if (f.AllowTools == null)
                    continue;
                if (ToolGlob.FirstMatch(f.AllowTools, tool) == null)
                    return PolicyDecision.Deny(tool, "allow_tools", source, "it matches no allow_tools entry");
            }
            // Online tools also pass through CheckOnline here, so Hidden hides them as well when
            // allow_online is false.
            if (IsOnline(tool))
                return CheckOnline(tool);
            return PolicyDecision.Allow;
        }

        public PolicyDecision CheckOnline(string tool)
        {
            // The message names the machine path, adds the workspace path only when there is a
            // workspace, and ends with the command text.
            if (!AllowOnline)
                return PolicyDecision.Deny(tool, "allow_online", SourceOf(f => f.AllowOnline),
                    "it goes online to a real PLC and allow_online is false. An administrator enables it " +
                    "with \"allow_online\": true in the machine policy " + MachinePath +
                    (WorkspacePath != null ? " or the workspace policy " + WorkspacePath : "") + "; a person " +
                    "(not the assistant) can write one with " + AllowOnlineCommand);
            return PolicyDecision.Allow;
        }

        // --- A call: every rule, in order. First refusal wins. ----------------

        public PolicyDecision Check(PolicyCall c)
        {
            var tool = c.Tool;

            // While a file is in error, a call that neither writes, goes online nor runs a script
            // is not refused here and continues to the rules below. Those rules see only the file
            // that did load, since the failed one is null.
            if (Error != null && (c.WritesProject || IsOnline(tool) || c.GoesOnline || c.ScriptLevel != null))
                return PolicyDecision.Deny(tool, "policy_error", ErrorSource ?? "a policy file", Error + " — " +
                    "every write, online call and script is refused until the file is fixed");

            var rule = ToolRules(tool);
            if (!rule.Allowed)
                return rule;

            // Catches calls that go online through a tool outside OnlineTools; tools inside
            // OnlineTools were already checked by ToolRules.
            if (c.GoesOnline)
            {
                rule = CheckOnline(tool);
                if (!rule.Allowed)
                    return rule;
            }

            if (c.ScriptLevel != null)
            {
                if (AllowScripts == "off")
                    return PolicyDecision.Deny(tool, "allow_scripts", SourceOf(f => f.AllowScripts),
                        "scripts are switched off (allow_scripts: off)");
                // With allow_scripts "read", read-level scripts pass and only write-level ones are
                // refused.
                if (AllowScripts == "read" && c.ScriptLevel == "write")
                    return PolicyDecision.Deny(tool, "allow_scripts", SourceOf(f => f.AllowScripts),
                        "only read-mode scripts are allowed (allow_scripts: read)");
            }

            // A write-level script is refused even when the call itself reports no project write.
            if (ReadOnly && (c.WritesProject || c.ScriptLevel == "write"))
                return PolicyDecision.Deny(tool, "read_only", SourceOf(f => f.ReadOnly),
                    "the policy is read-only and this call would change the project");

            // With a limit of 10, a project write after 10 writes in the last hour is refused and
            // one after 9 passes. A limit of 0 refuses every project write, and calls that do not
            // write the project never count against it.
            if (MaxWritesPerHour is int limit && c.WritesProject && c.WritesLastHour >= limit)
                return PolicyDecision.Deny(tool, "max_writes_per_hour", SourceOf(f => f.MaxWritesPerHour),
                    $"{c.WritesLastHour} project write(s) in the last hour; the limit is {limit}");

            // Built once for the whole call; only output paths are checked against it.
            var protectedPaths = ProtectedPaths();

            foreach (var named in c.ProjectPaths)
            {
                // Project paths pass null for the protected list, so they are checked against
                // project roots only.
                var refusal = PathRule(tool, named.Key, named.Value, c.BaseFolder,
                    f => f.AllowedProjectRoots, "allowed_project_roots", null);
                if (refusal != null)
                    return refusal;
            }
            foreach (var named in c.OutputPaths)
            {
                var refusal = PathRule(tool, named.Key, named.Value, c.BaseFolder,
                    f => f.AllowedOutputRoots, "allowed_output_roots", protectedPaths);
                if (refusal != null)
                    return refusal;
            }

            return PolicyDecision.Allow;
        }

        private PolicyDecision PathRule(string tool, string argument, string raw, string baseFolder,
                                        Func<PolicyFile, List<string>> roots, string rule, List<string> protectedPaths)
        {
            // An empty or blank argument is not checked and never refused.
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            // Only files that set this root list take part; with none, the device and relative
            // checks are skipped and only the protected-path checks can refuse.
            var files = Files().Where(f => roots(f.File) != null).ToList();
            var holder = "argument '" + argument + "'";

            if (files.Count > 0 && PolicyPaths.IsDevicePath(raw))
                return PolicyDecision.Deny(tool, rule, files[0].Source,
                    holder + " is a device path (\\\\?\\ or \\\\.\\), which skips normalisation", argument);

            if (!PolicyPaths.IsAbsolute(raw) && baseFolder == null && files.Count > 0)
                return PolicyDecision.Deny(tool, rule, files[0].Source,
                    holder + " '" + raw + "' is relative; with path roots set, pass an absolute path", argument);

            string full;
            try
            {
                full = PolicyPaths.Normalize(PolicyPaths.IsAbsolute(raw) || baseFolder == null
                    ? raw : System.IO.Path.Combine(baseFolder, raw));
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is System.IO.PathTooLongException)
            {
                return PolicyDecision.Deny(tool, rule, files.Count > 0 ? files[0].Source : "the built-in rules",
                    holder + " is not a valid path (" + e.Message + ")", argument);
            }

            if (protectedPaths != null)
            {
                foreach (var protectedPath in protectedPaths)
                {
                    if (PolicyPaths.IsUnder(full, protectedPath))
                        return PolicyDecision.Deny(tool, "protected_path", "the built-in rules",
                            holder + " points at " + protectedPath + ", which holds a policy or the approvals — " +
                            "no tool may write there", argument);
                }
                // Refuses a file named policy.json anywhere, in any letter case, not only at the
                // two known policy paths.
                if (string.Equals(System.IO.Path.GetFileName(full), "policy.json", StringComparison.OrdinalIgnoreCase))
                    return PolicyDecision.Deny(tool, "protected_path", "the built-in rules",
                        holder + " names a policy.json; no tool may write one", argument);
            }

            // Each file with roots must contain the path, so the machine and workspace roots both
            // constrain it. With a machine root C:\proj and a workspace root C:\proj\a, the path
            // C:\proj\b\x passes the machine roots but is refused with the workspace file named as
            // the source.
            foreach (var named in files)
            {
                if (roots(named.File).Any(r => PolicyPaths.IsUnder(full, r)))
                    continue;
                return PolicyDecision.Deny(tool, rule, named.Source,
                    holder + " '" + full + "' is outside " + rule + " (" + string.Join(", ", roots(named.File)) + ")", argument);
            }
            // Null means no refusal; the callers go on to the next argument.
            return null;
        }

        /// <summary>The reason a tool is in any require_confirmation list, or null.</summary>
        public string ConfirmationRule(string tool)
        {
            // The first matching file wins, machine before workspace; the returned text names the
            // matched pattern and the file it came from.
            foreach (var (f, source) in Files())
            {
                var hit = ToolGlob.FirstMatch(f.RequireConfirmation, tool);
                if (hit != null)
                    return "require_confirmation '" + hit + "' in the " + source;
            }
            return null;
        }

        // --- Every rule and its source -----------------------------------------

        public string Describe()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Policy:");
            sb.AppendLine("  machine    " + (MachinePath ?? "(none)") + " — " + (Machine != null ? "loaded" : "not present"));
            // The load status is shown only when there is a workspace path.
            sb.AppendLine("  workspace  " + (WorkspacePath ?? "(no workspace)") + (WorkspacePath == null
                ? "" : Workspace != null ? " — loaded" : " — not present"));
            // After an error, the report ends without listing any settings.
            if (Error != null)
            {
                sb.AppendLine("  ERROR: " + Error);
                sb.AppendLine("  Every project write, online call and script is refused until the file is fixed.");
                return sb.ToString();
            }
            sb.AppendLine("  read_only            " + Lower(ReadOnly) + " (" + SourceOf(f => f.ReadOnly) + ")");
            sb.AppendLine("  allow_online         " + Lower(AllowOnline) + " (" + SourceOf(f => f.AllowOnline) + ")" +
                (AllowOnline ? "" : " — plc_download / plc_online / plc_compare_online, scripts that go online and " +
                    "openness_invoke CompareToOnline are refused (torvenex-agent policy init --allow-online)"));
            sb.AppendLine("  allow_scripts        " + AllowScripts + " (" + SourceOf(f => f.AllowScripts) + ")");
            sb.AppendLine("  max_writes_per_hour  " + (MaxWritesPerHour?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unlimited") +
                          " (" + SourceOf(f => f.MaxWritesPerHour) + ")");
            sb.AppendLine("  confirm_mode         " + (ConfirmMode ?? "automatic (the call runs; nobody is asked)") +
                          " (" + SourceOf(f => f.ConfirmMode) + ")");
            // List settings are printed per file with their source rather than merged, unlike
            // ToJson.
            foreach (var (f, source) in Files())
            {
                if (f.DenyTools != null)
                    sb.AppendLine("  deny_tools           " + string.Join(", ", f.DenyTools) + " (" + source + ")");
                if (f.AllowTools != null)
                    sb.AppendLine("  allow_tools          " + string.Join(", ", f.AllowTools) + " (" + source + ")");
                if (f.RequireConfirmation != null)
                    sb.AppendLine("  require_confirmation " + string.Join(", ", f.RequireConfirmation) + " (" + source + ")");
                if (f.AllowedProjectRoots != null)
                    sb.AppendLine("  project roots        " + string.Join(", ", f.AllowedProjectRoots) + " (" + source + ")");
                if (f.AllowedOutputRoots != null)
                    sb.AppendLine("  output roots         " + string.Join(", ", f.AllowedOutputRoots) + " (" + source + ")");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes booleans in lower case, matching how they are written in the policy files,
        /// instead of the "True"/"False" that bool.ToString gives.
        /// </summary>
        private static string Lower(bool b) => b ? "true" : "false";

        public JObject ToJson()
        {
            // Joins one list across both files, machine entries first, dropping exact duplicates;
            // a file without the list adds nothing.
            JArray Union(Func<PolicyFile, List<string>> f)
                => new JArray(Files().SelectMany(x => f(x.File) ?? new List<string>()).Distinct().ToArray());

            var o = new JObject
            {
                ["machine"] = new JObject { ["path"] = MachinePath, ["loaded"] = Machine != null },
                ["workspace"] = new JObject { ["path"] = WorkspacePath, ["loaded"] = Workspace != null },
            };
            // An error result carries only the file paths, their load flags and the error text.
            if (Error != null)
            {
                o["error"] = Error;
                return o;
            }
            o["read_only"] = ReadOnly;
            o["allow_online"] = AllowOnline;
            o["allow_scripts"] = AllowScripts;
            // An explicit JSON null stands for no limit.
            o["max_writes_per_hour"] = MaxWritesPerHour != null ? (JToken)MaxWritesPerHour.Value : JValue.CreateNull();
            // An unset confirm_mode is written as "automatic", the same meaning Describe prints.
            o["confirm_mode"] = ConfirmMode ?? "automatic";
            o["deny_tools"] = Union(f => f.DenyTools);
            o["require_confirmation"] = Union(f => f.RequireConfirmation);
            return o;
        }
    }
}
