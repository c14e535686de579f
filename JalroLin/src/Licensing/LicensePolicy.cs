using System;
using System.Collections.Generic;

namespace JalroLin.Licensing
{
    /// <summary>Paid write decisions shared by the CLI and MCP surfaces.</summary>
    public static class LicensePolicy
    {
        public const string ActivateOrBuy = "Activate a key with: torvenex-agent license activate <key> — or buy a license (EUR 99.99/month or EUR 999.99/year) at https://vendor.example/#pricing.";

        /// <summary>Catalog tools that need no licence.</summary>
        public static readonly string[] FreeTools = {
            "project_stats", "list_blocks", "get_block", "who_writes_tag", "who_reads_tag",
            "who_calls", "what_block_calls", "unreachable_blocks", "search_project",
            "list_screens", "get_screen", "hmi_tag_map", "where_is_tag_used_on_hmi",
            "explain_error", "project_diff", "export_docs", "generate_equipment",
            "io_list_import", "generate_alarms", "tia_status", "refresh_scan",
            "backup_project", "list_devices", "library_list", "plc_online",
            "project_archive", "project_retrieve", "plc_compare_online", "scl_lint",
            "workspace_init", "workspace_status", "task", "assumption", "decision_add",
            "baseline_set", "verify_change", "audit_project", "finding_verdict", "find_tool",
            "template_list", "template_show", "model_validate", "model_generate",
            "model_from_io_list", "template_extract",
            "openness_browse", "openness_get", "script_check", "extension_save", "extension_list", "extension_show", "cache_query", "knowledge_add"
        };

        /// <summary>
        /// Paid tools need no special case; they fall to the default in RequiresLicense because
        /// they are absent from FreeTools.
        /// </summary>
        public static readonly string[] PaidTools = {
            "compile_project", "build_from_source", "import_block", "hmi_import_screens",
            "hmi_import_tags", "add_project_languages", "clean_sources", "hardware_import",
            "library_use", "unified_build", "plc_download", "plcsim_test", "openness_set",
            "project_create", "scl_apply"
        };

        /// <summary>
        /// Each of these has a case in RequiresLicense; a new conditional tool needs one too, or it
        /// defaults to paid.
        /// </summary>
        public static readonly string[] ConditionalTools = {
            "export_project", "alarm_texts", "plcsim", "restore_backup", "openness_invoke",
            "script_run", "extension_run"
        };

        private static readonly string[] FreeAlarmTextActions =
            { "export" };
        private static readonly string[] FreePlcSimActions =
            { "list", "read" };
        private static readonly string[] FreeRestoreActions =
            { "list", "new_folder" };
        public static readonly string[] ReadOnlyOpennessActions = { "GetAttributes" };

        /// <summary>
        /// A preview run of these tools is free when the named argument is set; RequiresLicense
        /// checks this first.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> PreviewArguments =
            new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
                new Dictionary<string, string>(StringComparer.Ordinal) {
                    ["build_from_source"] = "dry_run",
                    ["clean_sources"] = "dry_run",
                    ["io_list_import"] = "dry_run",
                    ["unified_build"] = "what_if"
                });

        public static readonly string[] FreeVerbs = {
            "scan", "scl", "query", "report", "mcp", "devices", "engine", "doctor", "setup",
            "help", "version", "license", "journal"
        };

        private static readonly string[] ReadOnlyProActions = { "library-list", "online-state", "online-compare", "alarm-texts-export" };
        private static readonly string[] FreeProjectActions = { "archive", "retrieve" };
        /// <summary>Verbs the agent needs before any licence exists (diagnostics and activation).</summary>
        public static readonly string[] UnlicensedVerbs = { "doctor", "setup", "help", "version", "license", "mcp", "engine" };

        /// <summary>
        /// Tools needing a feature beyond 'write'. extension_save is listed in FreeTools yet still
        /// needs 'scripts' through Denial.
        /// </summary>
        private static readonly Dictionary<string, string> ToolFeatures = new Dictionary<string, string>(StringComparer.Ordinal) {
            ["script_run"] = "scripts",
            ["extension_save"] = "scripts",
        };

        /// <summary>
        /// Openness browse and get are non-writing; invoke is non-writing only for the
        /// read-only methods. Any other action counts as a write.
        /// </summary>
        public static bool IsWriteOpennessAction(string action, string invokeName) {
            if (action == "browse" || action == "get") return false;
            // Any action other than browse, get or invoke counts as a write, and so does a null
            // action.
            return action != "invoke" || Array.IndexOf(ReadOnlyOpennessActions, invokeName ?? "") < 0;
        }

        public static string PreviewArgument(string tool) =>
            tool != null && PreviewArguments.TryGetValue(tool, out var argument) ? argument : null;

        public static bool RequiresLicense(string tool, bool exportWithCompile, string action,
                                           bool dryRun = false, bool whatIf = false) {
            // A missing tool name is treated as paid.
            if (string.IsNullOrEmpty(tool)) return true;
            var preview = PreviewArgument(tool);
            if ((dryRun && preview == "dry_run") || (whatIf && preview == "what_if")) return false;
            switch (tool) {
                case "export_project":
                    return exportWithCompile;
                case "alarm_texts":
                    return Array.IndexOf(FreeAlarmTextActions, action ?? "") < 0;
                case "plcsim":
                    return Array.IndexOf(FreePlcSimActions, action ?? "") < 0;
                case "restore_backup":
                    return Array.IndexOf(FreeRestoreActions, action ?? "") < 0;
                case "openness_invoke":
                    // Here the action is matched against the read-only method names, not against
                    // browse or get.
                    return Array.IndexOf(ReadOnlyOpennessActions, action ?? "") < 0;
                case "script_run":
                case "extension_run":
                    // Only the exact action "write" is paid; any other action, null included, is
                    // free.
                    return string.Equals(action, "write", StringComparison.Ordinal);
                default:
                    // Unknown tools default to paid.
                    return Array.IndexOf(FreeTools, tool) < 0;
            }
        }

        /// <summary>Single source of truth for paid MCP catalog tools.</summary>
        public static bool IsWriteTool(string tool, bool exportWithCompile, string action) =>
            RequiresLicense(tool, exportWithCompile, action);

        /// <summary>Two-argument form without an action.</summary>
        public static bool IsWriteTool(string tool, bool exportWithCompile = false) =>
            RequiresLicense(tool, exportWithCompile, null);

        /// <summary>
        /// 'paid' / 'free' / 'conditional' / 'unclassified'. unclassified means the tool name is
        /// in none of the three lists.
        /// </summary>
        public static string Classify(string tool)
        {
            if (Array.IndexOf(FreeTools, tool) >= 0) return "free";
            if (Array.IndexOf(PaidTools, tool) >= 0) return "paid";
            if (Array.IndexOf(ConditionalTools, tool) >= 0) return "conditional";
            return "unclassified";
        }

        public static bool IsWriteProAction(string action) =>
            Array.IndexOf(ReadOnlyProActions, action ?? "") < 0;

        /// <summary>
        /// True if this CLI invocation can modify a TIA project or throw away project
        /// state.
        /// </summary>
        public static bool IsWriteVerb(string verb, bool hasCompileFlag = false,
                                       bool hmiReadOnly = false, string action = null)
        {
            // Missing or unknown verbs count as writes.
            if (string.IsNullOrEmpty(verb)) return true;
            if (Array.IndexOf(FreeVerbs, verb) >= 0) return false;
            switch (verb)
            {
                case "export": return hasCompileFlag;      // export --compile means PLC compile (paid)
                case "hmi": return !hmiReadOnly;           // hmi read-* reads HMI data (free)
                case "plcsim": return Array.IndexOf(FreePlcSimActions, action ?? "") < 0;
                case "pro": return IsWriteProAction(action);
                case "restore": return Array.IndexOf(FreeRestoreActions, action ?? "") < 0;
                // Only the exact "read" action is free.
                case "script": return !string.Equals(action, "read", StringComparison.Ordinal);
                case "project": return Array.IndexOf(FreeProjectActions, action ?? "") < 0;
                default: return true;                      // any other verb writes
            }
        }

        /// <summary>
        /// Preview flag for a mutating verb: builds get --dry-run, 'pro unified-build'
        /// gets --what-if. Null = the verb has no preview form.
        /// </summary>
        public static string PreviewFlag(string verb, string action = null)
        {
            switch (verb)
            {
                case "build":
                case "clean-sources":
                    return "dry-run";
                case "pro":
                    return action == "unified-build" ? "what-if" : null;
                default:
                    return null;
            }
        }

        /// <summary>Human-readable refusal for an action that needs a paid write licence.</summary>
        public static string BlockedMessage(string what, LicenseStatus s)
        {
            // An active licence without 'write' gets an upgrade hint instead of an activation
            // hint.
            if (s != null && s.IsActive && !s.CanWrite)
                return FeatureMessage(what, "write", s);
            return NoLicenseMessage(what, s);
        }

        /// <summary>Refusal text for a missing licence, with the activation hint once.</summary>
        public static string NoLicenseMessage(string what, LicenseStatus s)
        {
            var why = s?.Message ?? "No license activated.";
            // the activation hint is appended once by this message; don't print it twice
            var tos = why.IndexOf(" Activate a key with:", StringComparison.Ordinal);
            if (tos >= 0) why = why.Substring(0, tos);
            return "'" + what + "' needs an active JalroLin license. " + why.Trim() +
                   " Activate a key with: torvenex-agent license activate <key> — or buy a license (EUR 99.99/month or EUR 999.99/year) at https://vendor.example/#pricing.";
        }

        /// <summary>True for verbs that need no licence at all (diagnostics, activation, help).</summary>
        public static bool RunsWithoutLicense(string verb) =>
            Array.IndexOf(UnlicensedVerbs, verb ?? "") >= 0;

        /// <summary>
        /// Entitlement needed for a mutating tool: 'write' (project writes) plus one
        /// optional paid feature.
        /// </summary>
        public static string[] RequiredFeatures(string tool, bool writesProject = true)
        {
            // With writesProject false only the extra feature is needed, so a non-writing script
            // run needs just 'scripts'.
            if (tool != null && ToolFeatures.TryGetValue(tool, out var feature))
                return writesProject ? new[] { feature, "write" } : new[] { feature };
            return new[] { "write" };
        }

        /// <summary>
        /// Same decision for every MCP tool: an active licence and every required
        /// feature. Null = allowed.
        /// </summary>
        public static string Denial(string tool, LicenseStatus status, bool writesProject = true)
        {
            // A null status is treated as unlicensed, so the message still gets a reason.
            if (status == null || !status.IsActive)
                return BlockedMessage(tool, status ?? new LicenseStatus { Mode = LicenseMode.Unlicensed, Message = "No license activated." });
            foreach (var feature in RequiredFeatures(tool, writesProject))
                if (!status.HasFeature(feature))
                    return FeatureMessage(tool, feature, status);
            return null;
        }

        public static string FeatureMessage(string what, string feature, LicenseStatus status)
        {
            var plan = status?.Claims?.Plan;
            return "'" + what + "' needs the '" + feature + "' feature, which this " +
                (string.IsNullOrEmpty(plan) ? "" : plan + " ") +
                "licence does not include. Upgrade at https://vendor.example/#pricing, then run: torvenex-agent license refresh";
        }
    }
}
