/*
 * Defines the MCP tools for error lookup, change verification, project audit, finding verdicts and
 * the project workspace, and handles calls to them. The definition methods build JSON tool
 * descriptors with Tool and Props. The CallTool methods dispatch on the tool name and return null
 * for names they do not handle. Handlers read their arguments from a JObject and take required
 * ones through Need. When a Workspace is set, they persist results (findings store, verify.json,
 * plan) and append a journal entry. workspace_init attaches the workspace and may adopt its cache
 * as the served index; finding_verdict and decision_add fail until a workspace exists.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;
using JalroLin.Core.Audit;
using JalroLin.Core.Knowledge;
using JalroLin.Core.Verification;
using JalroLin.Core.Workspace;

namespace Torvenex.Verbs
{
    // torvenex mcp - serve the cache as Model Context Protocol tools.
    public sealed partial class McpVerb : IVerb
    {
        // ---- Definitions --------------------------------------------------

        private static JArray VerifyToolDefinitions()
        {
            // Collects the four verification-side tool descriptors in a fixed order; each Tool
            // call takes a name, a description, a property schema and the list of required
            // argument names.
            var tools = new JArray();

            // Only text is required; limit falls back to 5 in the handler when it is omitted.
            tools.Add(Tool("explain_error",
                "Look up an error message (TIA Portal, Openness, compiler, import, torvenex) in the field-proven " +
                "knowledge base and return the matching entries with their rule and fix. Call this FIRST when a " +
                "tool or TIA fails, before guessing a cause.",
                Props(new[] { ("text", "string", "The error text, verbatim (a few lines is best)."), ("limit", "integer", "Maximum entries. Default 5.") }),
                new[] { "text" }));

            // The schema is written out by hand rather than through Props because targets,
            // interface_delta and allow_attribute_changes are string arrays, which the tuple form
            // used elsewhere does not express.
            tools.Add(Tool("verify_change",
                "The verify gate between a baseline cache and the cache taken after a change: 1 blast radius vs the declared " +
                "targets (instance DBs of a target allowed), 2 block attributes (author, family, version, language, safety, " +
                "memory layout), 3 interface (start value changes = warning), 4 scan shape (counts, failure ledger, readable %, " +
                "fidelity regressions), 5 remanence and External* per member. Verdict pass | fail | inconclusive (a check that " +
                "cannot run is NEVER a pass). With a workspace: writes verify.json, journals the result and moves the task " +
                "built → verified / verify_failed. Re-export + refresh_scan first so the candidate is current.",
                new JObject
                {
                    ["targets"] = new JObject {
                        ["type"] = "array", ["items"] = new JObject { ["type"] = "string" },
                        ["description"] = "Blocks meant to change (names or ids; * wildcards, e.g. FB_Pump, IDB_Pump_*)." },
                    ["interface_delta"] = new JObject {
                        ["type"] = "array", ["items"] = new JObject { ["type"] = "string" },
                        ["description"] = "Blocks whose interface may change." },
                    ["allow_attribute_changes"] = new JObject {
                        ["type"] = "array", ["items"] = new JObject { ["type"] = "string" },
                        ["description"] = "Blocks or Block.Section.member paths whose header/remanence/External* may change." },
                    ["baseline"] = new JObject { ["type"] = "string", ["description"] = "Baseline cache (default: the workspace's active baseline)." },
                    ["candidate"] = new JObject { ["type"] = "string", ["description"] = "Candidate cache (default: the served cache)." },
                    ["task"] = new JObject { ["type"] = "string", ["description"] = "Plan task this verifies (moves built → verified / verify_failed)." }
                },
                new[] { "targets" }));

            // An empty required list means every argument is optional, so a bare call audits with
            // the default profile and all rules.
            tools.Add(Tool("audit_project",
                "Audit the scanned project: multiple writers, declared-never-written and written-never-read members, " +
                "unwired FB inputs at call sites, POKE/PEEK/BLKMOV with literal offsets, retain in volatile DBs and mixed " +
                "lifetimes, external HMI tags with no PLC match (by name), lossy renderings, and the Modbus register-map " +
                "self-check on Standard-layout DBs. profile=style-scl-v1 adds the " +
                "naming convention (prefixes, VERSION 0.1, %I/%Q outside Inputs/Outputs, untitled networks). " +
                "With a workspace, findings persist in findings.json and verdicts given with finding_verdict survive every re-audit.",
                Props(new[] {
                    ("profile", "string", "base (default) | style-scl-v1 (default when the workspace standards_profile is style)."),
                    ("rule", "string", "Only this rule id."),
                    ("show_settled", "boolean", "Also list findings that already have a verdict.")
                }),
                new string[0]));

            // fingerprint and verdict are required and go through Need in the handler; note is
            // optional and passed through as given, possibly null.
            tools.Add(Tool("finding_verdict",
                "Record a verdict on an audit finding (by fingerprint from audit_project): accepted (real, will fix " +
                "or live with), false_positive, wont_fix, or open again. Verdicts survive re-audits.",
                Props(new[] {
                    ("fingerprint", "string", "Finding fingerprint."),
                    ("verdict", "string", "accepted | false_positive | wont_fix | open."),
                    ("note", "string", "Why.")
                }),
                new[] { "fingerprint", "verdict" }));

            return tools;
        }

        /// <summary>
        /// Handles one tool call by name; id and progressToken are accepted but not read by any of
        /// these cases.
        /// </summary>
        private JObject VerifyCallTool(string name, JObject a, JToken id, JToken progressToken)
        {
            switch (name)
            {
                case "explain_error":
                {
                    // Need throws MissingToolArgumentException when text is missing or only
                    // whitespace, so an empty query never reaches the knowledge base.
                    var text = Need(a, "text");
                    // When Default returns null, the reply passes true as the second Text
                    // argument; the no-match case below passes false.
                    var kb = KnowledgeIndex.Default();
                    if (kb == null)
                        return Text("Knowledge base not installed (no 'knowledge' folder beside torvenex, set JALROLIN_KNOWLEDGE).", true);
                    // A missing limit, or a limit that is not an integer-convertible value, falls
                    // back to 5 through the nullable cast.
                    var hits = kb.Explain(text, (int?)a["limit"] ?? 5);
                    if (hits.Count == 0)
                        return Text("No knowledge-base entry matches this error. Treat it as new: capture the exact text, the tool and arguments, and the TIA version; then search_project / get_block for context.", false);
                    var sb = new System.Text.StringBuilder();
                    // Chooses the plural ending from the hit count: 1 gives "1 matching
                    // knowledge-base entry", 3 gives "3 matching knowledge-base entries".
                    sb.AppendLine(hits.Count + " matching knowledge-base entr" + (hits.Count == 1 ? "y" : "ies") + " (read the full entry via its resource URI):");
                    sb.AppendLine(KnowledgeIndex.Render(hits, false));
                    return Text(sb.ToString(), false);
                }

                case "verify_change":
                    return VerifyChange(a);

                case "audit_project":
                {
                    // Without a loaded index there is nothing to audit, so the reply is guidance
                    // text and nothing is stored or journaled.
                    if (_index == null) return Text(NoCacheGuidance(), false);
                    var ws = Workspace;
                    // An explicit profile argument wins; otherwise a workspace whose
                    // standards_profile is "style" selects style-scl-v1, and every other case,
                    // including no workspace, selects base.
                    string profile = (string)a["profile"]
                        ?? ((string)ws?.Config["standards_profile"] == "style" ? "style-scl-v1" : "base");
                    var findings = ProjectAudit.Run(_index, profile);
                    // A non-empty rule filters the findings by exact rule id after the audit has
                    // run, so the full audit still runs on each call.
                    string only = (string)a["rule"];
                    if (!string.IsNullOrEmpty(only))
                        findings = findings.Where(x => (string)x["rule"] == only).ToList();

                    FindingsStore store = null;
                    // Stays (new, reopened, fixed) = (0, 0, 0) when there is no workspace, because
                    // no merge takes place.
                    var stats = (0, 0, 0);
                    if (ws != null)
                    {
                        // Merge against the selected profile scope only, so a base audit never
                        // marks style findings as fixed (and vice versa).
                        string scope = string.IsNullOrEmpty(only) ? "audit:" + profile : "audit:" + profile + ":" + only;
                        // The scope gains the rule id when a filter is set, for example
                        // "audit:base:R1", so a single-rule audit merges only against findings
                        // under that narrower scope.
                        store = ws.LoadFindings();
                        // Merge returns the counts as a tuple: Item1 new, Item2 reopened, Item3
                        // fixed, matching the keys of the structured reply below. The store is
                        // saved right after so the merge persists.
                        stats = store.Merge(findings, scope);
                        store.Save();
                        ws.Journal.Append("audit", new JObject {
                            ["profile"] = profile, ["findings"] = findings.Count, ["new"] = stats.Item1, ["fixed"] = stats.Item3 });
                    }

                    // When show_settled is true, Render receives null in place of the store, so it
                    // is given no stored verdicts; without a workspace the store is null either
                    // way.
                    string text = ProjectAudit.Render(findings, IsTrue(a["show_settled"]) ? null : store, stats, profile);
                    // A non-empty staleness warning is put on its own line ahead of the report
                    // text.
                    string stale = _index.StalenessWarning();
                    // The structured part carries at most 200 findings: with 250 findings,
                    // findings_total is 250, the array holds the first 200 and truncated is true.
                    return WithStructured(
                        Text((string.IsNullOrEmpty(stale) ? "" : stale + "\n") + text, false),
                        new JObject {
                            ["profile"] = profile, ["findings_total"] = findings.Count,
                            ["new"] = stats.Item1, ["reopened"] = stats.Item2, ["fixed"] = stats.Item3,
                            ["findings"] = new JArray(findings.Take(200)), ["truncated"] = findings.Count > 200 });
                }

                case "finding_verdict":
                {
                    // Verdicts live in the workspace's findings store, so this throws through
                    // NeedWorkspace when no workspace has been created.
                    var ws = NeedWorkspace();
                    var store = ws.LoadFindings();
                    // Both the fingerprint and the verdict must be non-blank; note may be null.
                    // The journal entry and the reply use the fields of the returned finding, not
                    // the raw arguments.
                    var f = store.SetVerdict(Need(a, "fingerprint"), Need(a, "verdict"), (string)a["note"]);
                    store.Save();
                    ws.Journal.Append("finding_verdict", new JObject {
                        ["fingerprint"] = (string)f["fingerprint"], ["verdict"] = (string)f["verdict"], ["note"] = (string)a["note"] });
                    return Text((string)f["fingerprint"] + " [" + (string)f["rule"] + "] " + (string)f["subject"] + ": verdict " + (string)f["verdict"] + ".", false);
                }
            }

            // Returns null for a name this method does not recognise, so the call is left
            // unhandled here.
            return null;
        }

        /// <summary>
        /// Runs the verify gate between a baseline cache and a candidate cache. It writes the
        /// result and journals it when a workspace exists, may move the linked plan task, and
        /// returns a text summary together with a structured copy.
        /// </summary>
        private JObject VerifyChange(JObject a)
        {
            var decl = VerifyDeclaration.FromJson(a);
            var ws = Workspace;
            // An explicit baseline argument takes precedence; the workspace's active baseline is
            // looked up only when it is absent or empty.
            string baselinePath = (string)a["baseline"];
            if (string.IsNullOrEmpty(baselinePath) && ws?.ActiveBaseline != null)
            {
                // Finds the entry in the config's baselines array whose name equals
                // ActiveBaseline; a missing array or no matching name leaves baselinePath empty,
                // which ends in the error below.
                var b = (ws.Config["baselines"] as JArray)?.OfType<JObject>().FirstOrDefault(x => (string)x["name"] == ws.ActiveBaseline);
                // The baseline's cache path is stored relative to the workspace root and is
                // resolved to a full path here.
                if (b != null) baselinePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(ws.Root, (string)b["cache"]));
            }
            if (string.IsNullOrEmpty(baselinePath))
                return Text("verify_change: no baseline — pass baseline=<cache> or set one with baseline_set (before the change).", true);

            string why;
            var baseline = TorvenexIndex.TryOpen(baselinePath, out why);
            string candidatePath = (string)a["candidate"];
            string why2;
            // Without a candidate argument the currently served index is used; that index may
            // itself be null when no cache is loaded.
            var candidate = string.IsNullOrEmpty(candidatePath) ? _index : TorvenexIndex.TryOpen(candidatePath, out why2);

            // Run is called even when a cache failed to open and is passed as null; the verdict
            // comes from the result it returns.
            var result = VerifyGate.Run(baseline, candidate, decl);
            // If the baseline did not open, the result's baseline field is replaced with the path
            // and the reason reported by TryOpen, so the output shows why.
            if (baseline == null) result["baseline"] = baselinePath + " (" + why + ")";
            string verdict = (string)result["verdict"];

            var sb = new System.Text.StringBuilder(VerifyGate.Render(result));
            if (ws != null)
            {
                // verify.json is overwritten on each run with the full, untruncated result.
                AtomicFile.WriteAllText(System.IO.Path.Combine(ws.Root, "verify.json"),
                    result.ToString(Newtonsoft.Json.Formatting.Indented) + "\n");
                // The journal entry's seq is kept so that the plan change set and the summary line
                // can refer back to this run.
                var entry = ws.Journal.Append("verify", new JObject {
                    ["verdict"] = verdict, ["task"] = decl.Task, ["baseline"] = ws.Relative(baselinePath),
                    ["targets"] = new JArray(decl.Targets) });
                // Plan updates happen only for a named task that exists in the plan; an unknown
                // task id is passed over without a message.
                if (!string.IsNullOrEmpty(decl.Task))
                {
                    var plan = ws.LoadPlan();
                    var t = plan.Find(decl.Task);
                    if (t != null)
                    {
                        // The change set is recorded whatever the verdict, which is why the plan
                        // is saved below even when the status does not move.
                        plan.AddChangeSet(decl.Task, new JObject { ["verify"] = verdict, ["journal_seq"] = entry["seq"] });
                        string current = (string)t["status"];
                        // Maps the verdict to a target status: pass gives verified, fail gives
                        // verify_failed, and any other value gives null, meaning no move.
                        string to = verdict == "pass" ? "verified" : verdict == "fail" ? "verify_failed" : null;
                        // A pass or fail that Plan.CanMove refuses from the current status leaves
                        // the task unchanged and adds no line to the summary.
                        if (to != null && Plan.CanMove(current, to))
                        {
                            plan.Move(decl.Task, to, "verify_change " + verdict);
                            sb.AppendLine("Task " + decl.Task + ": " + current + " → " + to + ".");
                        }
                        else if (to == null) sb.AppendLine("Task " + decl.Task + " stays " + current + " (inconclusive).");
                        plan.Save();
                    }
                }
                sb.AppendLine("Written: verify.json (journal #" + entry["seq"] + ").");
            }

            var summary = Text(sb.ToString(), false);
            // The verdict is also placed under _meta so it can be read without parsing the text.
            summary["_meta"] = new JObject { ["verdict"] = verdict };
            // Cap the check findings and warnings at 25 so a wide fail stays readable.
            var structured = (JObject)((JToken)result).DeepClone();
            foreach (var ch in ((structured["checks"] as JArray) ?? new JArray()).OfType<JObject>())
                foreach (var key in new[] { "findings", "warnings" })
                    if (ch[key] is JArray arr && arr.Count > 25)
                    {
                        ch[key + "_total"] = arr.Count;
                        ch[key] = new JArray(arr.Take(25).ToArray());
                    }
            return WithStructured(summary, structured);
        }

        /// <summary>
        /// Returns the named argument as a string, or throws MissingToolArgumentException naming
        /// the key when the object is null or the value is missing, empty or only whitespace. A
        /// non-blank value is returned untrimmed.
        /// </summary>
        internal static string Need(JObject a, string key)
        {
            string v = (string)a?[key];
            if (string.IsNullOrWhiteSpace(v)) throw new MissingToolArgumentException(key);
            return v;
        }

        // ---- Workspace & plan tools --------------------------------------
        //
        // The per-project work folder (jalrolin.workspace.json + journal.jsonl,
        // plan.json, assumptions.md, decisions.md, findings.json): started once with
        // workspace_init, every later call only needs workspace_status.

        internal ProjectWorkspace Workspace { get; set; }

        /// <summary>
        /// Builds the six workspace and plan tool descriptors; workspace_status takes no arguments,
        /// and each of the others requires exactly one.
        /// </summary>
        private static JArray WorkspaceToolDefinitions()
        {
            var tools = new JArray();

            tools.Add(Tool("workspace_init",
                "Create the project workspace (the per-project work folder: jalrolin.workspace.json, " +
                "journal.jsonl, plan.json, assumptions.md, decisions.md, findings.json — plain text, " +
                "git-friendly). Call once per project; then every write is journaled with its " +
                "backup path, and workspace_status summarises the state in one call.",
                Props(new[] {
                    ("folder", "string", "Workspace folder (created). Usually the folder holding the exports, e.g. C:\\Projects\\Line1\\JalroLin."),
                    ("project", "string", "The .apXX project this workspace is for."),
                    ("name", "string", "Workspace name (default: project file name)."),
                    ("exports", "string", "Exports folder relative to the workspace (default 'exports')."),
                    ("cache", "string", "Cache relative to the workspace (default 'exports/.torvenex')."),
                    ("customer", "string", "Customer or end user."),
                    ("site", "string", "Plant, line or site name."),
                    ("serial", "string", "Serial or unit number."),
                    ("standard", "string", "Applicable standard or rule set, when one applies (e.g. IEC 60204-1).")
                }),
                new[] { "folder" }));

            tools.Add(Tool("workspace_status",
                "One-call situation report: workspace, cache freshness and format, active baseline, " +
                "licence, plan task counts, last writes with their verify results, open assumptions " +
                "and findings, and the suggested next step. Call it at the start of every session.",
                new JObject(),
                Array.Empty<string>()));

            // Only action is required here; the rules for which status moves are legal are applied
            // by the plan code reached through TaskTool.
            tools.Add(Tool("task",
                "The change plan (plan.json). action=add creates a task (proposed, or status=approved " +
                "to start it right away); action=update moves it through proposed → approved → staged → " +
                "built → verified → done (or rejected / blocked / verify_failed / reverted) — illegal moves are refused; action=list shows tasks. " +
                "Pass the task id as 'task' to any write tool to tie the write to the task.",
                Props(new[] {
                    ("action", "string", "add | update | list."),
                    ("id", "string", "Task id (update), e.g. T3."),
                    ("title", "string", "Task title (add)."),
                    ("detail", "string", "What exactly changes and the pass gate (add/update)."),
                    ("status", "string", "add: proposed (default) or approved; update: the new status; list: a filter."),
                    ("note", "string", "Why (recorded in the task history).")
                }),
                new[] { "action" }));

            tools.Add(Tool("assumption",
                "The numbered assumptions register (assumptions.md; knowledge/standards/assumptions-register.md). " +
                "action=add records what was assumed, why, the cost to change and who confirms it; " +
                "follow_up_of=1 inserts 1b; action=resolve marks it RESOLVED with the resolution; " +
                "action=list shows open points.",
                Props(new[] {
                    ("action", "string", "add | resolve | list."),
                    ("title", "string", "What was assumed or decided (add)."),
                    ("status", "string", "to confirm (default) | action required | design choice | added, not requested | not implemented | worth checking with the customer."),
                    ("why", "string", "Which document / drawing / rung it was settled against."),
                    ("impact", "string", "Tags, blocks and lines touched if it changes."),
                    ("next_action", "string", "Who confirms it and by when."),
                    ("follow_up_of", "string", "Parent entry number for an inserted follow-up (1 → 1b)."),
                    ("number", "string", "Entry number (resolve), e.g. 2 or 1b."),
                    ("resolution", "string", "How it was resolved (resolve)."),
                    ("all", "boolean", "list: include resolved entries.")
                }),
                new[] { "action" }));

            tools.Add(Tool("decision_add",
                "Append a decision to decisions.md (what was decided, why, by whom). Decisions are never edited, only added.",
                Props(new[] { ("title", "string", "The decision."), ("text", "string", "Why, and what it rules out."), ("by", "string", "Who decided.") }),
                new[] { "title" }));

            // name is required; the copy into snapshots and the change of active baseline happen
            // in BaselineSet.
            tools.Add(Tool("baseline_set",
                "Freeze the current cache as a named baseline (copied to snapshots/<name>) and make it the " +
                "active baseline that verify_change and project_diff compare against. Take 'as-found' before the first change.",
                Props(new[] { ("name", "string", "Baseline name, e.g. as-found, batch-3."), ("note", "string", "What state the project was in.") }),
                new[] { "name" }));

            return tools;
        }

        /// <summary>
        /// Dispatches the workspace tools by name and returns null for any other name; as above, id
        /// and progressToken are not used.
        /// </summary>
        private JObject WorkspaceCallTool(string name, JObject a, JToken id, JToken progressToken)
        {
            switch (name)
            {
                case "workspace_init":
                    return WorkspaceInit(a);

                case "workspace_status":
                {
                    return Text(WorkspaceStatusText(), false);
                }

                case "task":
                    return TaskTool(a);

                case "assumption":
                    return AssumptionTool(a);

                case "decision_add":
                {
                    // Needs an existing workspace; the id returned by Decisions.Add is both
                    // journaled and quoted back in the reply.
                    var ws = NeedWorkspace();
                    string did = ws.Decisions.Add(Need(a, "title"), (string)a["text"], (string)a["by"]);
                    ws.Journal.Append("decision_add", new JObject { ["id"] = did, ["title"] = (string)a["title"] });
                    return Text($"Recorded {did} in {ws.Relative(ws.DecisionsPath)}.", false);
                }

                case "baseline_set":
                    return BaselineSet(a);
            }

            return null;
        }

        /// <summary>
        /// Gives the current workspace, or throws MissingToolArgumentException whose text tells the
        /// caller to run workspace_init first.
        /// </summary>
        private ProjectWorkspace NeedWorkspace()
        {
            return Workspace ?? throw new MissingToolArgumentException("workspace (no workspace yet — call workspace_init folder=<work folder> project=<.apXX> first)");
        }

        private JObject WorkspaceInit(JObject a)
        {
            // Need requires folder to be non-blank; the other init options are all optional.
            string folder = Need(a, "folder");
            // Compares full paths with trailing slashes and backslashes trimmed and case ignored,
            // so "C:\W\" and "c:\w" count as the folder already open; in that case nothing is
            // re-created.
            if (Workspace != null && string.Equals(
                System.IO.Path.GetFullPath(folder).TrimEnd('\\', '/'),
                Workspace.Root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                return Text($"Workspace '{Workspace.Name}' already exists at {Workspace.Root}.\n\n" + WorkspaceStatusText(), false);

            // If the folder already holds jalrolin.workspace.json it is opened as is. In that case
            // every init option passed (name, project, exports, cache, customer and so on) is
            // ignored.
            var existing = System.IO.File.Exists(System.IO.Path.Combine(folder, "jalrolin.workspace.json"))
                ? ProjectWorkspace.Open(folder)
                : null;
            // Init runs only when the folder has no jalrolin.workspace.json; the values below are
            // the defaults applied to a new workspace.
            var ws = existing
                ?? ProjectWorkspace.Init(folder, new ProjectWorkspace.InitOptions
                {
                    Name = (string)a["name"],
                    ProjectPath = (string)a["project"],
                    Exports = (string)a["exports"] ?? "exports",
                    Cache = (string)a["cache"] ?? ((string)a["exports"] != null ? (string)a["exports"] + "/.torvenex" : "exports/.torvenex"),
                    Customer = (string)a["customer"],
                    Site = (string)a["site"],
                    Serial = (string)a["serial"],
                    Standard = (string)a["standard"]
                });
            // Replaces any workspace held before, so later tool calls act on this folder.
            Workspace = ws;

            // Adopt the workspace's cache when none is served yet; an already served
            // cache is never replaced here.
            if (_index == null)
            {
                // Tries the workspace's cache path; on failure _index stays null, but the path and
                // the reason are kept in _cachePath and _noCacheReason.
                string cachePath = ws.PathOf("cache");
                string why;
                var idx = TorvenexIndex.TryOpen(cachePath, out why);
                if (idx != null) { _index = idx; _cachePath = cachePath; }
                else { _cachePath = cachePath; _noCacheReason = why; }
            }
            // The reply says whether an existing workspace was opened or a new one created,
            // followed by the status report.
            return Text((existing != null ? "Opened the existing workspace" : "Created workspace") + $" '{ws.Name}' at {ws.Root}.\n\n" + WorkspaceStatusText(), false);
        }
    }
}
