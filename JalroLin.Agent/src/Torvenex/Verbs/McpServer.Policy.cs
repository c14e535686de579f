/*
 * Decides whether a tool call may go ahead, and records on the call how it was approved.
 * ApprovalGate is the entry point. It lets the call through when no confirmation is needed, or
 * when it is unattended or in-band. Otherwise it checks for a live session grant, then asks the
 * client's approver, and finally hands off to OutOfBand, which works through pending request files
 * that a person answers with a terminal command. Per-call state lives in a CallState held in an
 * AsyncLocal. Session grants sit in the shared _grants list, under a lock, keyed by tool, project
 * and code hash. The rest of the partial class reads the result through ApprovedOutsideTheModel
 * and ApprovedCodeSha256.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Json = Newtonsoft.Json.Linq.JObject;
using JalroLin.Core.Policy;
using JalroLin.Core.Runtime;
using JalroLin.Core.Serialization;
using JalroLin.Core.Workspace;
using JalroLin.Licensing;

namespace Torvenex.Verbs;

/// <summary>The approval rails: the confirmation gate, out-of-band requests, and session grants.</summary>
public sealed partial class McpVerb
{
    /// <summary>
    /// The native confirmation path. The elicitation request rides the tool call itself, so the prompt
    /// is the approval, and the answer is good for this one call only.
    /// Returns null when the call may proceed; otherwise the result that stops it.
    /// </summary>
    private Json ApprovalGate(string name, Json a, EffectivePolicy policy, CallState state)
    {
        // The mode passed on comes from ScriptModeResolver when it is set and returns a value;
        // otherwise it comes from ExtensionModeOf. A null reason means no confirmation is needed,
        // so the gate does nothing and records no approval.
        string? because = ConfirmationReason(name, a, policy, ScriptModeResolver?.Invoke(name, a) ?? ExtensionModeOf(name, a));
        if (because is null) return null;

        string mode = policy.ConfirmMode;

        // Both conditions must hold: no confirm mode is set and no rule names this tool. The call
        // then proceeds, but with an Approval recorded and InBand false, so
        // ApprovedOutsideTheModel is true for it.
        if (string.IsNullOrEmpty(mode) && policy?.ConfirmationRule(name) is null)
        {
            // The unattended lane: there is no one who could answer, so the call is recorded as such.
            state.Approval = new Json { ["channel"] = "unattended", ["at"] = CacheJson.FormatUtc(UtcNow()) };
            return null;
        }

        // In-band confirmation only where the tool's schema accepts a confirm_token.
        bool redeemable = ToolSchemas().TryGetValue(name, out Json schema)
            && schema["properties"]?["confirm_token"] is not null;
        // When the mode is "in_band" but the schema has no confirm_token property, the call is not
        // let through here. It falls through to the elicitation and out-of-band path below.
        if (mode == "in_band" && redeemable)
        {
            state.InBand = true;
            return null;                      // HandleWrite demands the two-step below
        }

        // The code hash is bound to the call before any prompt, so it is set even when the call is
        // later refused or left waiting. TrySession may replace it with the grant's own hash.
        var (canonical, plan) = ApprovalPlan(name, a, out string codeSha256);
        state.BoundCodeSha256 = codeSha256;

        // Before the question goes to the person: a run they already allowed — this exact code on this
        // project, while the grant lives — needs no prompt.
        bool carried = SessionCovers(name, policy, codeSha256);
        // TrySession fills state.Approval from the stored grant, so the call proceeds as already
        // approved.
        if (carried && TrySession(name, a, codeSha256, state)) return null;
        // A call that could be session-covered but has no live grant gets a note added to its
        // plan, telling the person that approving widens to later calls.
        if (carried) plan = plan.TrimEnd() + SessionNote(name, codeSha256);

        string fallback = null;
        // "out_of_band" skips the client prompt entirely, and so does a call with no approver. In
        // both cases fallback stays null and the request goes straight to the files.
        if (mode != "out_of_band" && state.Approver is not null)
        {
            // The binding is the same hash of name and canonical arguments that OutOfBand uses, so
            // both lanes identify the request the same way.
            var answer = state.Approver(new ApprovalPrompt
            {
                Tool = name,
                Reason = because,
                Plan = plan,
                Binding = ApprovalStore.Hash(name, canonical),
            });
            if (answer is { Deferred: true })
            {
                // The client delivers the answer later; nothing has been done yet.
                var wait = Text("Waiting for the user's answer in the client — nothing has been done.", false);
                wait["_meta"] = new Json { ["approval"] = "input_required", ["channel"] = "elicitation" };
                return wait;
            }
            // An approval through the client also opens a session grant when the tool and code
            // qualify.
            if (answer is { Approved: true })
            {
                state.Approval = new Json { ["channel"] = "elicitation", ["approver"] = answer.Detail,
                    ["at"] = CacheJson.FormatUtc(UtcNow()) };
                if (carried) RememberSession(name, a, codeSha256, state);
                return null;
            }
            // A definite refusal ends the call. A null answer, or one marked Unavailable, drops
            // through to the out-of-band files.
            if (answer is not null && !answer.Unavailable)
                return Declined(name, "elicitation", answer.Detail ?? "the user did not approve");
            fallback = answer?.Detail;          // the client will never prompt; the files will
        }
        return OutOfBand(name, a, canonical, plan, because, state, fallback, carried, codeSha256);
    }

    /// <summary>
    /// The files are the approval of last resort: a pending request that a person approves or denies
    /// outside the conversation, consumed once by the repeated call with the same binding.
    /// </summary>
    private Json OutOfBand(string name, Json a, string canonical, string plan, string reason,
        CallState state, string fallback, bool session, string codeSha)
    {
        ApprovalStore approvals = Approvals;
        string bind = ApprovalStore.Hash(name, canonical);
        // A pending request is looked up by tool name and binding, so any change to the arguments
        // produces a different binding and a new request.
        ApprovalStore.Request pending = approvals.Pending(name, bind);

        // TryConsume uses a decision once. If there is no decision yet, the existing request is
        // reused below and the caller is told again to wait.
        if (pending is not null && approvals.TryConsume(pending, bind, out ApprovalStore.Decision answer))
        {
            // A denial is reported with the request id and the approver's user and host, and
            // nothing runs.
            if (!answer.Approved) return Declined(name, "out_of_band", $"request {pending.Id} was denied by {answer.OsUser}@{answer.Host}");
            state.Approval = new Json { ["channel"] = "out_of_band", ["request_id"] = pending.Id,
                ["approver"] = answer.OsUser + "@" + answer.Host, ["at"] = CacheJson.FormatUtc(answer.AtUtc) };
            // The session flag passed in is the carried value from ApprovalGate, so only
            // qualifying tools and code gain a grant.
            if (session) RememberSession(name, a, codeSha, state);
            return null;
        }

        bool fresh = pending is null;
        // A request still waiting for the same binding is reused; otherwise a new one is created.
        ApprovalStore.Request request = pending ?? approvals.Create(
            name, bind, reason, plan, JournalActor.Current(), session);

        var text = new System.Text.StringBuilder();
        text.AppendLine("APPROVAL REQUIRED — nothing has been done.");
        text.AppendLine(reason);
        if (fallback is not null) text.AppendLine($"(The client could not ask the user directly: {fallback})");
        text.AppendLine();
        text.AppendLine(plan.TrimEnd());
        text.AppendLine();
        text.AppendLine("A person must approve this outside the conversation. Ask the user to run, in a terminal on this PC:");
        text.AppendLine($"    {ApproveCommand} {request.Id}");
        // The expiry is shown in local time as hours and minutes, and the lifetime is shown as
        // whole minutes; a 15-minute lifetime prints "15 min". A reused request ends with a note
        // that it is still waiting instead of a full stop.
        text.AppendLine($"then call {name} again with exactly the same arguments. Do not run that command yourself. " +
                        $"The request expires {request.ExpiresUtc.ToLocalTime():HH:mm} ({ApprovalStore.Lifetime.TotalMinutes:0} min)"
                        + (fresh ? "." : "; it is still waiting for an answer."));

        var wait = Text(text.ToString(), false);
        // The "required" value here is one that ApprovalPending treats as still waiting.
        wait["_meta"] = new Json { ["approval"] = "required", ["channel"] = "out_of_band",
            ["request_id"] = request.Id };
        return wait;
    }

    /// <summary>
    /// Whether a granted approval may cover further calls of this tool on this project without asking
    /// again. Refused for a tool some project's policy names by a confirmation rule; script and extension
    /// runs are only covered when bound to their code.
    /// </summary>
    internal static bool SessionCovers(string name, EffectivePolicy policy, string codeSha)
    {
        // A confirmation rule always wins. A tool that a rule names asks every time, even when the
        // tool is listed below.
        if (policy?.ConfirmationRule(name) is not null) return false;
        switch (name)
        {
            // Openness writes can be covered per tool and project, whatever arguments follow.
            case "openness_set" or "openness_invoke":
                return true;
            case "script_run" or "extension_run":
                // Script and extension runs are covered only when bound to a code hash; an empty
                // or null hash gives false, so unbound code never gets a session.
                return !string.IsNullOrEmpty(codeSha);
            default:
                // Every other tool returns false and gets no session grant.
                return false;
        }
    }

    private static string SessionNote(string name, string codeSha)
    {
        // Invariant culture with format "0" prints whole minutes, for example 30 for a half-hour
        // lifetime.
        string minutes = ApprovalStore.Lifetime.TotalMinutes.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        // A non-empty hash picks the wording about the same code; otherwise the note speaks of
        // further calls of the named tool.
        if (!string.IsNullOrEmpty(codeSha))
            return "\n\nApproving this also covers further runs of this same code on this project for "
                + minutes + " minutes, including different arguments. Different code asks again. A PLC download and an in-place restore still ask every time.";
        return "\n\nApproving this also covers further " + name + " calls on this project for "
            + minutes + " minutes, including different paths and values. A PLC download and an in-place restore still ask every time.";
    }

    /// <summary>
    /// The session grant's key: the normalized project path, or the trimmed argument when it cannot be normalized.
    /// </summary>
    private static string ProjectKey(Json a)
    {
        string raw = Str(a?["project"]);
        // A missing or blank project gives "", so all calls without a project share one grant key.
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // When normalization throws one of these exceptions, the raw value is trimmed and used as
        // the key.
        try { return PolicyPaths.Normalize(raw); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return raw.Trim(); }
    }

    /// <summary>
    /// Null is treated as "". Paths compare case-insensitively when PolicyPaths.IsWindows is true,
    /// and case-sensitively otherwise.
    /// </summary>
    private static bool SameProject(string a, string b) => string.Equals(a ?? "", b ?? "",
        PolicyPaths.IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// Carries a live session grant onto this call: the approval as granted, with the bound code.
    /// Returns false when no grant covers this tool, project and code.
    /// </summary>
    private bool TrySession(string name, Json a, string codeSha, CallState state)
    {
        string project = ProjectKey(a);
        // A null hash becomes "" to match how RememberSession stores grants for code-free tools.
        string sha = codeSha ?? "";
        DateTime now = UtcNow();
        SessionGrant grant;
        // Expired grants are skipped here but not removed; RememberSession replaces a grant with
        // the same key.
        lock (_grants) grant = _grants.FirstOrDefault(
            g => g.Tool == name && SameProject(g.Project, project) && g.CodeSha == sha && g.ExpiresUtc > now);
        if (grant is null) return false;
        // A deep copy keeps later changes to the call's approval from altering the stored grant.
        state.Approval = (Json)grant.Approval.DeepClone();
        // A grant stored with "" gives a null bound hash, the same as a call with no code.
        state.BoundCodeSha256 = string.IsNullOrEmpty(grant.CodeSha) ? null : grant.CodeSha;
        return true;
    }

    private void RememberSession(string name, Json a, string codeSha, CallState state)
    {
        // Nothing is stored unless an approval was actually recorded on this call.
        if (state.Approval is null) return;
        string project = ProjectKey(a);
        string sha = codeSha ?? "";
        // The grant lasts one ApprovalStore.Lifetime from now, the same span the session note
        // shows to the person.
        DateTime window = UtcNow() + ApprovalStore.Lifetime;
        var kept = (Json)state.Approval.DeepClone();
        // The copy is marked so that calls carried by the grant show it as a session approval with
        // its end time.
        kept["scope"] = "session";
        kept["until"] = CacheJson.FormatUtc(window);
        lock (_grants)
        {
            // Any grant with the same tool, project and hash is replaced, so there is at most one
            // per key and its expiry is renewed.
            _grants.RemoveAll(g => g.Tool == name && SameProject(g.Project, project) && g.CodeSha == sha);
            _grants.Add(new SessionGrant { Tool = name, Project = project, CodeSha = sha,
                ExpiresUtc = window, Approval = kept });
        }
    }

    private static Json Declined(string name, string channel, string detail)
    {
        // The true flag marks the text result as an error.
        var result = Text(name + ": NOT APPROVED (" + detail + "). Nothing was done. Do not retry unless the user asks for it.", true);
        result["_meta"] = new Json { ["refused"] = "not_approved", ["approval"] = "declined", ["channel"] = channel };
        return result;
    }

    /// <summary>Either approval lane is still wanted: a ticket is waiting, or its answer is.</summary>
    internal static bool ApprovalPending(Json result) =>
        (string)result?["_meta"]?["approval"] is "required" or "declined" or "input_required"
        || ((bool?)result?["_meta"]?["confirm_required"] ?? false);

    /// <summary>Marks a result as waiting for the in-band two-step confirmation.</summary>
    private static Json InBandPlan(Json result)
    {
        // This replaces any _meta the result already carried.
        result["_meta"] = new Json { ["approval"] = "required", ["channel"] = "in_band" };
        return result;
    }

    /// <summary>Records on the current call that the in-band confirmation was redeemed.</summary>
    private static void InBandRedeemed()
    {
        // The method is static, so it reads the AsyncLocal current call and uses the system clock
        // rather than the replaceable UtcNow. With no current call, nothing is recorded.
        CallState s = CurrentCall;
        if (s is not null) s.Approval = new Json { ["channel"] = "in_band", ["at"] = CacheJson.FormatUtc(DateTime.UtcNow) };
    }

    /// <summary>
    /// True for unattended, elicitation, out-of-band and session approvals; false for in-band
    /// confirmations and for calls with no approval.
    /// </summary>
    private static bool ApprovedOutsideTheModel => CurrentCall?.Approval is not null && !CurrentCall.InBand;

    /// <summary>
    /// A code hash is reported only when the approval came from outside the model.
    /// </summary>
    private static string ApprovedCodeSha256 => ApprovedOutsideTheModel ? CurrentCall.BoundCodeSha256 : null;

    /// <summary>The policy files a call must not be allowed to write.</summary>
    internal IEnumerable<string> ProtectedPolicyFiles(Json a)
    {
        var files = new List<string>();
        // The policy resolved for this call's root supplies its machine and workspace files;
        // either may be null.
        EffectivePolicy policy = CurrentPolicy(PolicyRootFor(a));
        files.Add(policy?.MachinePath);
        files.Add(policy?.WorkspacePath);
        files.Add(PolicyEngine.DefaultMachinePath());
        files.Add(PolicyEngine.OsMachinePath());
        // An open workspace adds its own policy.json.
        if (Workspace is not null) files.Add(Path.Combine(Workspace.Root, "policy.json"));
        string project = Str(a?["project"]);
        if (ImplicitWorkspaceRoot is not null && !string.IsNullOrWhiteSpace(project))
        {
            // An implicit workspace folder is derived for the project only when a root is
            // configured and a project is given.
            try { files.Add(Path.Combine(ProjectWorkspace.ImplicitFolderFor(project, ImplicitWorkspaceRoot), "policy.json")); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // An unusable project path has no implicit workspace to protect.
            }
        }
        // Null and blank entries, from a missing policy or workspace, are dropped.
        return files.Where(f => !string.IsNullOrWhiteSpace(f));
    }

    /// <summary>
    /// Outside any tool call the in-band path is allowed. Inside a call it is allowed only when
    /// ApprovalGate chose the in-band lane.
    /// </summary>
    private static bool InBandAllowed => CurrentCall is null || CurrentCall.InBand;

    internal string ImplicitWorkspaceRoot { get; set; }

    private ProjectWorkspace WorkspaceFor(Json a, bool create)
    {
        // An explicit workspace always wins over an implicit one.
        if (Workspace is not null) return Workspace;
        string project = Str(a?["project"]);
        if (ImplicitWorkspaceRoot is null || string.IsNullOrWhiteSpace(project)) return null;
        try
        {
            // The create flag chooses between opening or creating the implicit workspace and only
            // finding an existing one.
            return create
                ? ProjectWorkspace.OpenOrCreateImplicit(project, ImplicitWorkspaceRoot)
                : ProjectWorkspace.FindImplicit(project, ImplicitWorkspaceRoot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // These failures are logged to standard error and treated as having no workspace.
            Console.Error.WriteLine("[torvenex mcp] implicit workspace for " + project + " unavailable: " + ex.Message);
            return null;
        }
    }

    private readonly ToolResultStore _results = new ToolResultStore(32, null);

    internal Func<LicenseStatus> LicenseProvider { get; set; } = DefaultLicense;

    private readonly object _scriptGate = new object();
    private readonly List<ScriptRunRecord> _scriptRuns = new List<ScriptRunRecord>();
    private readonly List<DateTime> _writes = new List<DateTime>();

    /// <summary>
    /// A replaceable clock, used by the gate, the grant expiry checks and the approval timestamps.
    /// </summary>
    internal Func<DateTime> UtcNow = () => DateTime.UtcNow;

    /// <summary>
    /// Shared across calls and guarded by lock on the list itself in TrySession and
    /// RememberSession.
    /// </summary>
    private readonly List<SessionGrant> _grants = new List<SessionGrant>();

    private static readonly string[] ExtraCacheLaneTools =
        { "project_diff", "explain_error", "find_tool", "script_check", "extension_save", "scl_lint" };

    private static readonly string[] CommonProperties =
        { "offset", "max_chars", "continue_id", "task", "verify", "verify_targets" };

    private static readonly HashSet<string> StopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "to", "of", "in", "on", "for", "and", "or", "with", "from", "into", "my", "me", "i",
        "how", "do", "can", "what", "which", "is", "are", "be", "it", "this", "that", "all", "tool", "tools", "want",
    };

    private static readonly object _stdoutLock = new object();

    private static readonly string[] WorkspaceToolNames =
        { "workspace_init", "workspace_status", "task", "assumption", "decision_add", "baseline_set" };

    private static readonly string[] NoPipelineTools =
        { "restore_backup", "export_project", "plc_download", "plcsim", "plcsim_test", "alarm_texts", "project_create" };

    internal static readonly HashSet<string> FreeTextArguments = new HashSet<string>(StringComparer.Ordinal)
    {
        "search_project.text", "explain_error.text", "list_blocks.name_contains", "list_screens.name_contains",
        "hmi_tag_map.filter", "project_diff.filter", "export_docs.filter", "task.title", "task.detail", "task.note",
        "assumption.title", "assumption.why", "assumption.impact", "assumption.next_action", "assumption.resolution",
        "decision_add.title", "decision_add.text", "decision_add.by", "baseline_set.note", "finding_verdict.note",
        "workspace_init.customer", "workspace_init.site", "workspace_init.serial", "workspace_init.standard",
    };

    /// <summary>
    /// A switch name, and an approval-related one at that.
    /// </summary>
    internal static readonly string[] RailSwitches =
        { "no-backup", "allow-tia-running", "backup-dir", "in-place", "confirmed", "allow-stop", "allow-reinit", "insecure" };

    internal static readonly string[] OnlineActions = { "CompareToOnline", "GoOnline", "Download", "Upload" };

    private static readonly string[] PagingArgs = { "offset", "max_chars", "continue_id" };

    private static readonly string[] WriteRailArgs = { "task", "verify", "verify_targets" };

    /// <summary>
    /// Each asynchronous call flow sees its own CallState.
    /// </summary>
    private static readonly AsyncLocal<CallState> _call = new AsyncLocal<CallState>();

    /// <summary>
    /// Display titles keyed by tool name; lookups are case-sensitive.
    /// </summary>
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

    private static readonly Dictionary<string, (bool, bool, bool)> HintOverrides = new Dictionary<string, (bool, bool, bool)>(StringComparer.Ordinal)
    {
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

    internal static readonly string[] OutputArguments = { "output_folder", "output_file", "out", "out_dir", "folder" };

    private static readonly string[] WorkspaceRelativeTools = { "model_generate", "model_from_io_list", "template_extract" };

    /// <summary>
    /// This is the command printed in the out-of-band text for the person to run with the request
    /// id. It is a static field that can be changed.
    /// </summary>
    internal static string ApproveCommand = "torvenex-agent approve";

    internal static readonly string[] OpennessWriteTools = { "openness_set", "openness_invoke" };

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
    /// One call's approval state. Approver asks the client, Approval records how the call was
    /// approved, InBand marks the in-band two-step, and BoundCodeSha256 is the code the approval is
    /// bound to.
    /// </summary>
    private sealed class CallState
    {
        public Func<ApprovalPrompt, ApprovalAnswer> Approver;
        public bool Executed;
        public Json Approval;
        public bool InBand;
        public PolicyDecision Refusal;
        public string BoundCodeSha256;
    }

    /// <summary>
    /// One session grant. CodeSha is "" for tools not bound to code, and Approval is the stored
    /// copy marked with session scope.
    /// </summary>
    private sealed class SessionGrant
    {
        public string Tool;
        public string Project;
        public string CodeSha;
        public DateTime ExpiresUtc;
        public Json Approval;
    }
}
