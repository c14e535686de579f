using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;
using JalroLin.Core.Generation;
using JalroLin.Core.Generation.Model;
using JalroLin.Core.Generation.Templates;
using JalroLin.Core.Knowledge;
using JalroLin.Core.Policy;
using JalroLin.Core.Runtime;
using JalroLin.Core.Serialization;
using JalroLin.Core.Workspace;
using JalroLin.Licensing;
using JalroLin.Scripting;
using JalroLin.Services;

namespace Torvenex.Verbs
{
    /// <summary>
    /// MCP stdio server: newline-delimited JSON-RPC 2.0 (2024-11-05 profile). Each MCP
    /// tool maps to an existing service (read tools → lane caches, write tools → TIA).
    /// stdout is reserved for protocol frames only; diagnostics go to stderr.
    /// </summary>
    public sealed partial class McpVerb : IVerb
    {
        internal Func<LicenseStatus> LicenseProvider { get; set; } = DefaultLicense;

        /// <summary>
        /// Keeps up to ToolResultStore.DefaultCapacity (32) results.
        /// </summary>
        private readonly ToolResultStore _results =
            // No TTL: stale-cache and context-pressure are the host's decision, not a constant.
            new ToolResultStore(ToolResultStore.DefaultCapacity, ttl: null);

        /// <summary>
        /// Guards _scriptRuns and _writes. Both are plain Lists, so any access from more than one
        /// thread should take this lock.
        /// </summary>
        private readonly object _scriptGate = new object();
        private readonly List<ScriptRunRecord> _scriptRuns = new List<ScriptRunRecord>();
        private readonly List<DateTime> _writes = new List<DateTime>();
        /// <summary>
        /// Replaceable clock, so expiry and write timing can be driven from tests. Grant expiry
        /// should read this rather than DateTime.UtcNow so tests can control it.
        /// </summary>
        internal Func<DateTime> UtcNow = () => DateTime.UtcNow;

        /// <summary>
        /// An approval decides the tool, the project and the exact bytes, or until a
        /// time — and nothing else. Never "this tool", which would let one approval
        /// run any program of that kind.
        /// </summary>
        private readonly List<SessionGrant> _grants = new List<SessionGrant>();

        private static readonly string[] ExtraCacheLaneTools = new[]
        {
            "project_diff", "explain_error", "find_tool", "script_check", "extension_save", "scl_lint"
        };

        private static readonly string[] CommonProperties = { "offset", "max_chars", "continue_id", "task", "verify", "verify_targets" };
        private static readonly HashSet<string> StopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "a", "an", "the", "to", "of", "in", "on", "for", "and", "or", "with", "from", "into", "my",
            "me", "i", "how", "do", "can", "what", "which", "is", "are", "be", "it", "this", "that",
            "all", "tool", "tools", "want"
        };
        /// <summary>
        /// Serializes writes to stdout. Interleaved frames would break the newline-delimited
        /// JSON-RPC stream.
        /// </summary>
        private static readonly object _stdoutLock = new object();

        private static readonly string[] WorkspaceToolNames =
        {
            "workspace_init", "workspace_status", "task", "assumption", "decision_add", "baseline_set"
        };

        /// <summary>Destructive/administrative writes observe proof without requiring it.</summary>
        private static readonly string[] NoPipelineTools =
        {
            "restore_backup", "export_project", "plc_download", "plcsim", "plcsim_test", "alarm_texts",
            "project_create"
        };

        /// <summary>
        /// Entries are "tool.argument" and compared ordinally, so case and spelling must match
        /// exactly.
        /// </summary>
        internal static readonly HashSet<string> FreeTextArguments = new HashSet<string>(StringComparer.Ordinal)
        {
            "search_project.text", "explain_error.text", "list_blocks.name_contains",
            "list_screens.name_contains", "hmi_tag_map.filter", "project_diff.filter",
            "export_docs.filter", "task.title", "task.detail", "task.note", "assumption.title",
            "assumption.why", "assumption.impact", "assumption.next_action", "assumption.resolution",
            "decision_add.title", "decision_add.text", "decision_add.by", "baseline_set.note",
            "finding_verdict.note", "workspace_init.customer", "workspace_init.site",
            "workspace_init.serial", "workspace_init.standard"
        };

        /// <summary>
        /// Switches any tool supports. They select an existing protection.
        /// They are the host's parameters, not the model's; a request may carry out-of-band ones only.
        /// </summary>
        internal static readonly string[] RailSwitches =
            { "no-backup", "allow-tia-running", "backup-dir", "in-place", "confirmed", "allow-stop", "allow-reinit",
              "insecure" };

        /// <summary>
        /// The same three rail arguments appear in CommonProperties. Keep the two lists in step
        /// when either changes.
        /// </summary>
        private static readonly string[] WriteRailArgs = { "task", "verify", "verify_targets" };

        internal static readonly string[] OnlineActions = { "CompareToOnline", "GoOnline", "Download", "Upload" };

        /// <summary>
        /// A subset of CommonProperties.
        /// </summary>
        private static readonly string[] PagingArgs = { "offset", "max_chars", "continue_id" };

        /// <summary>Current call's mutable session state.</summary>
        private static readonly AsyncLocal<CallState> _call = new AsyncLocal<CallState>();

        /// <summary>
        /// Held per logical call through AsyncLocal, so concurrent or nested async calls each see
        /// their own state. Code that reads it after an await still sees the same call's object.
        /// </summary>
        private sealed class CallState
        {
            /// <summary>
            /// Set per call. A null approver leaves the call with no interactive channel.
            /// </summary>
            public Func<ApprovalPrompt, ApprovalAnswer> Approver;
            public bool Executed;
            /// <summary>Interactive answer approval. Never an MCP argument, which the model holds.</summary>
            public JObject Approval;
            /// <summary>Approved in the request itself, by the model.</summary>
            public bool InBand;
            public PolicyDecision Refusal;
            /// <summary>
            /// SHA-256 of the code the approval was bound to. ApprovedCodeSha256 hands it out only
            /// when the approval came from outside the model.
            /// </summary>
            public string BoundCodeSha256;
        }

        /// <summary>
        /// Records the in-band redemption as this call's approval, with a timestamp. It still
        /// leaves InBand as set, so ApprovedOutsideTheModel stays false and an in-band approval
        /// never unlocks anything that needs an interactive answer. With no current call it does
        /// nothing.
        /// </summary>
        private static void InBandRedeemed()
        {
            var s = CurrentCall;
            if (s != null) s.Approval = new JObject { ["channel"] = "in_band", ["at"] = CacheJson.FormatUtc(DateTime.UtcNow) };
        }

        /// <summary>
        /// True only when the approval exists and did not come from the request itself. A null
        /// CurrentCall yields false, because the null-conditional comparison with null is false.
        /// </summary>
        private static bool ApprovedOutsideTheModel => CurrentCall?.Approval != null && !CurrentCall.InBand;

        /// <summary>What the loop may carry out: one approved interactive scope, never the model's own request.</summary>
        private static string ApprovedCodeSha256 => !ApprovedOutsideTheModel ? null : CurrentCall.BoundCodeSha256;

        /// <summary>
        /// Policy files that may never be used to authorize a dialect: machine, the
        /// effective workspace file, the canonical user machine file, the OS machine file,
        /// the explicit workspace file and the resolved implicit workspace root.
        /// </summary>
        internal IEnumerable<string> ProtectedPolicyFiles(JObject a)
        {
            var paths = new List<string>();
            // The list may hold nulls and blanks when no policy or workspace is loaded. The filter
            // at the end drops them, so callers only see real paths.
            var p = CurrentPolicy(PolicyRootFor(a));
            paths.Add(p?.MachinePath);
            paths.Add(p?.WorkspacePath);
            paths.Add(PolicyEngine.DefaultMachinePath());
            paths.Add(PolicyEngine.OsMachinePath());
            if (Workspace != null) paths.Add(Path.Combine(Workspace.Root, "policy.json"));
            var project = Str(a?["project"]);
            // A project string that cannot form a path only means there is no implicit policy
            // file. The exception is swallowed so the remaining protected paths are still
            // returned.
            if (ImplicitWorkspaceRoot != null && !string.IsNullOrWhiteSpace(project))
                try { paths.Add(Path.Combine(ProjectWorkspace.ImplicitFolderFor(project, ImplicitWorkspaceRoot), "policy.json")); }
                catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException) { /* unresolvable: no implicit file */ }
            return paths.Where(f => !string.IsNullOrWhiteSpace(f));
        }

        /// <summary>
        /// With no call state, in-band approval is permitted. Inside a call, it is permitted only
        /// when the request was marked in-band.
        /// </summary>
        private static bool InBandAllowed => CurrentCall == null || CurrentCall.InBand;

        internal string ImplicitWorkspaceRoot { get; set; }

        /// <summary>
        /// Explicit workspace wins. Otherwise resolve a project-scoped implicit
        /// workspace (<see cref="ImplicitWorkspaceRoot"/>), created on first
        /// mutation only.
        /// </summary>
        private ProjectWorkspace WorkspaceFor(JObject a, bool writing)
        {
            // An explicit workspace is returned even when writing is false, so it is never replaced
            // by a project-scoped one.
            if (Workspace != null) return Workspace;
            var project = Str(a?["project"]);
            // Without an implicit root or a project name there is nothing to resolve. Null is
            // returned without touching the file system.
            if (ImplicitWorkspaceRoot == null || string.IsNullOrWhiteSpace(project)) return null;
            try
            {
                // Only writing=true may make folders. Read paths use FindImplicit, so a read never
                // leaves a workspace on disk.
                return writing
                    ? ProjectWorkspace.OpenOrCreateImplicit(project, ImplicitWorkspaceRoot)
                    : ProjectWorkspace.FindImplicit(project, ImplicitWorkspaceRoot);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                // The message goes to stderr because stdout carries only protocol frames.
                Console.Error.WriteLine("[torvenex mcp] implicit workspace for " + project + " unavailable: " + e.Message);
                return null; // workspace tools report no_workspace; cache tools are unaffected
            }
        }

        /// <summary>
        /// Ties a script run to the exact code by hash and text, plus the TIA version, mode and
        /// assembly hash. A later run can then be matched against what was approved.
        /// </summary>
        internal sealed class ScriptRunRecord
        {
            public string RunId;
            public string CodeSha256;
            public string Code;
            public string TiaVersion;
            public string Mode;
            public string AssemblySha256;
            public DateTime Utc;
        }

        /// <summary>
        /// A grant matches on tool, project and code hash together, and only until ExpiresUtc.
        /// </summary>
        private sealed class SessionGrant
        {
            public string Tool;
            public string Project;
            /// <summary>
            /// A null CodeSha covers only the non-code channel and never stands in for a specific
            /// program.
            /// </summary>
            public string CodeSha;        // null for the tool's non-code channel
            public DateTime ExpiresUtc;
            public JObject Approval;
        }

        /// <summary>Tool name → title.</summary>
        private static readonly Dictionary<string, string> Titles = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["project_stats"] = "Project statistics",
            ["list_blocks"] = "List blocks",
            ["get_block"] = "Get block",
            ["who_writes_tag"] = "Who writes a tag",
            ["who_reads_tag"] = "Who reads a tag",
            ["who_calls"] = "Who calls a block",
            ["what_block_calls"] = "What a block calls",
            ["unreachable_blocks"] = "Unreachable blocks",
            ["search_project"] = "Search the project",
            ["list_screens"] = "List HMI screens",
            ["get_screen"] = "Get HMI screen",
            ["hmi_tag_map"] = "HMI tag map",
            ["where_is_tag_used_on_hmi"] = "Where a tag is used on the HMI",
            ["tia_status"] = "TIA Portal and policy status",
            ["refresh_scan"] = "Refresh the cache",
            ["backup_project"] = "Back up the project",
            ["export_project"] = "Export the project",
            ["list_devices"] = "List devices",
            ["compile_project"] = "Compile the project",
            ["clean_sources"] = "Clean external sources",
            ["build_from_source"] = "Build from source",
            ["import_block"] = "Import one block",
            ["hmi_import_screens"] = "Import HMI screens",
            ["hmi_import_tags"] = "Import HMI tags",
            ["add_project_languages"] = "Add project languages",
            ["generate_equipment"] = "Generate equipment code",
            ["io_list_import"] = "Import an I/O list",
            ["generate_alarms"] = "Generate alarms",
            ["project_diff"] = "Compare two scans",
            ["export_docs"] = "Export documentation",
            ["hardware_import"] = "Import hardware (AML)",
            ["library_list"] = "List library types",
            ["library_use"] = "Use a library type",
            ["alarm_texts"] = "Alarm texts (Excel)",
            ["plc_online"] = "PLC online state",
            ["plc_download"] = "Download to a PLC",
            ["unified_build"] = "Build WinCC Unified screens",
            ["plcsim"] = "Control PLCSIM Advanced",
            ["plcsim_test"] = "Run a PLCSIM test",
            ["explain_error"] = "Explain an error",
            ["verify_change"] = "Verify a change",
            ["audit_project"] = "Audit the project",
            ["finding_verdict"] = "Record a finding verdict",
            ["workspace_init"] = "Create the workspace",
            ["workspace_status"] = "Workspace status",
            ["task"] = "Plan tasks",
            ["assumption"] = "Assumptions register",
            ["decision_add"] = "Record a decision",
            ["baseline_set"] = "Freeze a baseline",
            ["restore_backup"] = "Restore a backup",
            ["template_list"] = "List templates",
            ["template_show"] = "Show a template",
            ["model_validate"] = "Validate the equipment model",
            ["model_generate"] = "Generate from the model",
            ["model_from_io_list"] = "Draft a model from an I/O list",
            ["template_extract"] = "Extract a template",
        };

        /// <summary>
        /// The tuple is (read-only, destructive, idempotent). Every entry here marks the tool as
        /// not read-only and not destructive. Idempotent is true where repeating the call with the
        /// same input is marked as producing the same result. Tools absent from this map get
        /// default hints decided elsewhere.
        /// </summary>
        private static readonly Dictionary<string, (bool ro, bool destr, bool idem)> HintOverrides = new Dictionary<string, (bool, bool, bool)>(StringComparer.Ordinal)
        {
            // Refresh rescans and rewrites the whole cache.
            ["refresh_scan"] = (false, false, true),
            ["backup_project"] = (false, false, false),
            ["generate_equipment"] = (false, false, true),
            ["io_list_import"] = (false, false, true),
            ["generate_alarms"] = (false, false, true),
            ["export_docs"] = (false, false, true),
            ["verify_change"] = (false, false, true),
            ["audit_project"] = (false, false, true),
            ["finding_verdict"] = (false, false, true),
            ["workspace_init"] = (false, false, true),
            ["task"] = (false, false, false),
            ["assumption"] = (false, false, false),
            ["decision_add"] = (false, false, false),
            ["baseline_set"] = (false, false, true),
            ["model_generate"] = (false, false, true),
            ["model_from_io_list"] = (false, false, true),
            ["template_extract"] = (false, false, true),
            ["export_project"] = (false, false, true),
            ["compile_project"] = (false, false, true),
            ["add_project_languages"] = (false, false, true),
            ["build_from_source"] = (false, false, true),
            ["import_block"] = (false, false, true),
            ["hmi_import_screens"] = (false, false, true),
            ["hmi_import_tags"] = (false, false, true),
            ["clean_sources"] = (false, false, true),
            ["unified_build"] = (false, false, true),
            ["alarm_texts"] = (false, false, true),
            ["hardware_import"] = (false, false, false),
            ["library_use"] = (false, false, false),
            ["project_create"] = (false, false, false),
            ["scl_apply"] = (false, false, true),
            ["plcsim"] = (false, false, false),
            ["plcsim_test"] = (false, false, false),
            ["plc_download"] = (false, false, false),
            ["restore_backup"] = (false, false, false),
            ["script_run"] = (false, false, false),
            ["extension_run"] = (false, false, false),
            ["openness_set"] = (false, false, false),
            ["openness_invoke"] = (false, false, false),
        };
        /// <summary>Arguments that name where a write will go. Explicit paths must
        /// lie inside the sanctioned output folder or they are declined.</summary>
        internal static readonly string[] OutputArguments = { "output_folder", "output_file", "out", "out_dir", "folder" };

        /// <summary>Relative outputs resolve INSIDE the folder, never against the server's CWD.</summary>
        private static readonly string[] WorkspaceRelativeTools = { "model_generate", "model_from_io_list", "template_extract" };

        /// <summary>The built-in answer, used when the embedding host says nothing.</summary>
        internal static string ApproveCommand = "torvenex-agent approve";

        /// <summary>Tools reachable only on an out-of-pipe serve for an interactive person.</summary>
        internal static readonly string[] OpennessWriteTools = { "openness_set", "openness_invoke" };
    }

    /// <summary>
    /// Derives from ArgumentException, so catch blocks for ArgumentException also catch unknown
    /// tool names.
    /// </summary>
    public sealed class UnknownToolException : ArgumentException
    {
        public UnknownToolException(string name) : base("Unknown tool '" + name + "'.") { }
    }
}
