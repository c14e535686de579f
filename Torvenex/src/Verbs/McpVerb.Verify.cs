/*
 * Adds the evidence and workspace tools to the MCP verb as two pairs of members: a static
 * definitions method that builds the JSON tool schemas, and a call method that dispatches by tool
 * name. The verify gate, audit and verdict paths read the served cache index and, when present,
 * the shared Workspace property, persisting results to workspace files and appending each outcome
 * to the workspace journal. The workspace tools create or open that workspace; finding_verdict and
 * decision_add need one to exist first, while explain_error needs only the knowledge base.
 */
using System;
using System.IO;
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
    // The evidence/quality tools: the verify gate, the project audit with verdicts and the error lookup in the knowledge base;
    // and the project workspace tools (workspace, plan tasks, assumptions, decisions, baselines).
    public sealed partial class McpVerb : IVerb
    {
        /// <summary>
        /// Builds the schemas for the four evidence tools; the trailing strings after each property
        /// set name the arguments listed as required, and audit_project passes an empty list
        /// because every argument is optional.
        /// </summary>
        private static JArray VerifyToolDefinitions()
        {
            var tools = new JArray();
            tools.Add(Tool("explain_error",
                "Look up an error message (TIA Portal, Openness, compiler, import, torvenex) in the field-proven knowledge base and return " +
                "the matching entries with their rule and fix. Call this FIRST when a tool or TIA fails, before guessing a cause.",
                Props(("text", "string", "The error text, verbatim (a few lines is best)."),
                    ("limit", "integer", "Maximum entries. Default 5.")), "text"));

            // Its schema is written out by hand rather than through Props because three of its
            // properties are string arrays, which need an items clause.
            tools.Add(Tool("verify_change",
                "The verify gate between a baseline cache and the cache taken after a change: 1 blast radius vs the declared targets " +
                "(instance DBs of a target allowed), 2 block attributes (author, family, version, language, safety, memory layout), " +
                "3 interface (start value changes = warning), 4 scan shape (counts, failure ledger, readable %, fidelity regressions), " +
                "5 remanence and External* per member. Verdict pass | fail | inconclusive (a check that cannot run is NEVER a pass). " +
                "With a workspace: writes verify.json, journals the result and moves the task built → verified / verify_failed. " +
                "Re-export + refresh_scan first so the candidate is current.",
                new JObject { ["targets"] = new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = "string" },
                    ["description"] = "Blocks meant to change (names or ids; * wildcards, e.g. FB_Pump, IDB_Pump_*)." },
                    ["interface_delta"] = new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = "string" },
                    ["description"] = "Blocks whose interface may change." },
                    ["allow_attribute_changes"] = new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = "string" },
                    ["description"] = "Blocks or Block.Section.member paths whose header/remanence/External* may change." },
                    ["baseline"] = new JObject { ["type"] = "string", ["description"] = "Baseline cache (default: the workspace's active baseline)." },
                    ["candidate"] = new JObject { ["type"] = "string", ["description"] = "Candidate cache (default: the served cache)." },
                    ["task"] = new JObject { ["type"] = "string", ["description"] = "Plan task this verifies (moves built → verified / verify_failed)." } },
                "targets"));

            tools.Add(Tool("audit_project",
                "Audit the scanned project: multiple writers, declared-never-written and written-never-read members, unwired FB inputs at " +
                "call sites, POKE/PEEK/BLKMOV with literal offsets, retain in volatile DBs and mixed lifetimes, external HMI tags with no " +
                "PLC match (by name), lossy renderings, and the Modbus register-map self-check on Standard-layout DBs. profile=style-scl-v1 " +
                "adds the naming convention (prefixes, VERSION 0.1, %I/%Q outside Inputs/Outputs, untitled networks). With a workspace, " +
                "findings persist in findings.json and verdicts given with finding_verdict survive every re-audit.",
                Props(("profile", "string", "base (default) | style-scl-v1 (default when the workspace standards_profile is style)."),
                    ("rule", "string", "Only this rule id."),
                    ("show_settled", "boolean", "Also list findings that already have a verdict.")), Array.Empty<string>()));

            tools.Add(Tool("finding_verdict",
                "Record a verdict on an audit finding (by fingerprint from audit_project): accepted (real, will fix or live with), " +
                "false_positive, wont_fix, or open again. Verdicts survive re-audits.",
                Props(("fingerprint", "string", "Finding fingerprint."),
                    ("verdict", "string", "accepted | false_positive | wont_fix | open."),
                    ("note", "string", "Why.")), "fingerprint", "verdict"));

            return tools;
        }

        /// <summary>
        /// Handles the evidence tools by name and returns null for any name outside these four; id
        /// and progressToken are accepted but not used here.
        /// </summary>
        private JObject VerifyCallTool(string name, JObject a, JToken id, JToken progressToken)
        {
            switch (name)
            {
                case "explain_error":
                {
                    // Need throws before the knowledge base is touched, so a blank error text
                    // fails as a missing argument rather than as an empty search.
                    var text = Need(a, "text");
                    var knowledge = KnowledgeIndex.Default();
                    if (knowledge == null)
                        return Text("Knowledge base not installed (no 'knowledge' folder beside torvenex, set JALROLIN_KNOWLEDGE).", true);
                    // A missing or non-numeric limit falls back to 5 entries.
                    var hits = knowledge.Explain(text, (int?)a["limit"] ?? 5);
                    if (hits.Count == 0)
                        return Text("No knowledge-base entry matches this error. Treat it as new: capture the exact text, the tool and " +
                            "arguments, and the TIA version; then search_project / get_block for context.", false);
                    var sb = new System.Text.StringBuilder();
                    // The plural is built by hand: one hit reads "1 matching knowledge-base
                    // entry", three read "3 matching knowledge-base entries".
                    sb.AppendLine($"{hits.Count} matching knowledge-base entr{(hits.Count == 1 ? "y" : "ies")} (read the full entry via its resource URI):");
                    sb.AppendLine(KnowledgeIndex.Render(hits, false));
                    return Text(sb.ToString(), false);
                }

                case "verify_change":
                    return VerifyChange(a);

                case "audit_project":
                {
                    // Without a served cache there is nothing to audit, so the tool returns
                    // guidance as a non-error result.
                    if (_index == null) return Text(NoCacheGuidance(), false);
                    var ws = Workspace;
                    // The profile from the call, else the workspace standard — a style-convention project gets audited accordingly.
                    var profile = (string)a["profile"] ?? ((string)ws?.Config["standards_profile"] == "style" ? "style-scl-v1" : "base");
                    // The audit always runs the full profile; the rule filter below is applied
                    // afterwards, case-insensitively, on each finding's rule field.
                    var findings = ProjectAudit.Run(_index, profile);
                    var only = (string)a["rule"];
                    if (!string.IsNullOrEmpty(only))
                        findings = findings.Where(f => string.Equals(f["rule"]?.ToString(), only, StringComparison.OrdinalIgnoreCase)).ToList();
                    FindingsStore store = null;
                    // Counters stay zero when there is no workspace, so the rendered summary and
                    // structured result still have values to show.
                    var (added, reopened, fixed_) = (0, 0, 0);
                    if (ws != null)
                    {
                        store = ws.LoadFindings();
                        (added, reopened, fixed_) = store.Merge(findings, string.IsNullOrEmpty(only) ? "audit:" + profile : "audit:" + profile + ":" + only);
                        store.Save();
                        // Only the counts are journaled, not the findings themselves, which live
                        // in findings.json.
                        ws.Journal.Append("audit", new JObject
                        {
                            ["profile"] = profile, ["findings"] = findings.Count, ["new"] = added, ["fixed"] = fixed_,
                        });
                    }
                    // Passing a null store to Render lists settled findings too; this also happens
                    // whenever there is no workspace, because store is then null.
                    var show = IsTrue(a["show_settled"]) ? null : store;
                    var text = ProjectAudit.Render(findings, show, (added, reopened, fixed_), profile);
                    // A non-empty staleness warning is put in front of the report so an outdated
                    // cache is visible before the findings.
                    var stale = _index.StalenessWarning();
                    var result = Text((string.IsNullOrEmpty(stale) ? "" : stale + "\n") + text, false);
                    return WithStructured(result, new JObject
                    {
                        ["profile"] = profile, ["findings_total"] = findings.Count, ["new"] = added, ["reopened"] = reopened, ["fixed"] = fixed_,
                        ["findings"] = new JArray(findings.Take(200).Select(f =>
                        {
                            if (store != null)
                            {
                                f["verdict"] = store.VerdictOf(f["fingerprint"]?.ToString());
                                f["settled"] = store.IsSettled(f["fingerprint"]?.ToString());
                            }
                            return f;
                        })),
                        ["truncated"] = findings.Count > 200,
                    });
                }

                case "finding_verdict":
                {
                    // Verdicts need a workspace because they are kept in its findings store;
                    // NeedWorkspace throws with setup guidance otherwise.
                    var ws = NeedWorkspace();
                    var store = ws.LoadFindings();
                    // SetVerdict returns the stored finding, and its fields, not the raw
                    // arguments, feed the journal entry and the confirmation line below.
                    var f = store.SetVerdict(Need(a, "fingerprint"), Need(a, "verdict"), (string)a["note"]);
                    store.Save();
                    ws.Journal.Append("finding_verdict", new JObject { ["fingerprint"] = (string)f["fingerprint"], ["verdict"] = (string)f["verdict"], ["note"] = (string)a["note"] });
                    return Text((string)f["fingerprint"] + " [" + (string)f["rule"] + "] " + (string)f["subject"] + ": verdict " + (string)f["verdict"] + ".", false);
                }
            }
            return null;
        }

        // ---------------------------------------------------------------------------------------------------------------------------------
        // verify_change: baseline from the workspace (active baseline unless given), candidate from the served cache.
        // ---------------------------------------------------------------------------------------------------------------------------------
        private JObject VerifyChange(JObject a)
        {
            // Runs the verify gate, then with a workspace records the result and advances the
            // named plan task; the declaration carries targets, allowed changes and the task id
            // parsed from the arguments.
            var decl = VerifyDeclaration.FromJson(a);
            var ws = Workspace;
            var basePath = (string)a["baseline"];
            if (string.IsNullOrEmpty(basePath) && ws?.ActiveBaseline != null)
            {
                // The active baseline is looked up by name in the config's baselines array, and
                // its cache path is resolved against the workspace root, so a relative entry such
                // as snapshots/as-found becomes an absolute path.
                var entry = (ws.Config["baselines"] as JArray)?.OfType<JObject>().FirstOrDefault(x => (string)x["name"] == ws.ActiveBaseline);
                if (entry != null) basePath = Path.GetFullPath(Path.Combine(ws.Root, (string)entry["cache"]));
            }
            // This point is reached with no path when neither an argument nor a matching baseline
            // entry exists; the call then fails as an error result.
            if (string.IsNullOrEmpty(basePath))
                return Text("verify_change: no baseline — pass baseline=<cache> or set one with baseline_set (before the change).", true);
            // TryOpen returns null with a reason instead of throwing, and the gate is still run
            // with that null baseline.
            var baseline = TorvenexIndex.TryOpen(basePath, out var baseErr);
            var candidatePath = (string)a["candidate"];
            // Without a candidate argument the served index is compared, which may itself be null
            // if no cache is loaded.
            var candidate = string.IsNullOrEmpty(candidatePath) ? _index : TorvenexIndex.TryOpen(candidatePath, out var candErr);

            var result = VerifyGate.Run(baseline, candidate, decl);
            // When the baseline could not be opened, its field in the result is overwritten with
            // the path and the open error so the report shows why.
            if (baseline == null) result["baseline"] = basePath + " (" + baseErr + ")";
            var verdict = (string)result["verdict"];

            var sb = new System.Text.StringBuilder(VerifyGate.Render(result));
            if (ws != null)
            {
                // verify.json holds the full, untrimmed result; it is replaced on every run.
                AtomicFile.WriteAllText(Path.Combine(ws.Root, "verify.json"), result.ToString(Formatting.Indented) + "\n");
                // The journal entry returns its sequence number, which links the plan change set
                // and the final message to this run.
                var journaled = ws.Journal.Append("verify", new JObject
                {
                    ["verdict"] = verdict, ["task"] = decl.Task, ["baseline"] = ws.Relative(basePath),
                    ["targets"] = new JArray(decl.Targets),
                });
                if (!string.IsNullOrEmpty(decl.Task))
                {
                    var plan = ws.LoadPlan();
                    var task = plan.Find(decl.Task);
                    if (task != null)
                    {
                        // The change set is recorded whatever the verdict, so an inconclusive run
                        // still leaves a trace on the task.
                        plan.AddChangeSet(decl.Task, new JObject { ["verify"] = verdict, ["journal_seq"] = journaled["seq"] });
                        var before = (string)task["status"];
                        // Only pass and fail map to a status; any other verdict gives null and
                        // leaves the task where it is. For example, a task in built with verdict
                        // fail moves to verify_failed if Plan.CanMove allows it.
                        var to = verdict == "pass" ? "verified" : verdict == "fail" ? "verify_failed" : null;
                        // When the move is not allowed, for example from a status that cannot
                        // reach the target, nothing is said and the status stays, but the plan is
                        // still saved with the new change set.
                        if (to != null && Plan.CanMove(before, to))
                        {
                            plan.Move(decl.Task, to, "verify_change " + verdict);
                            sb.AppendLine("Task " + decl.Task + ": " + before + " → " + to + ".");
                        }
                        else if (to == null) sb.AppendLine("Task " + decl.Task + " stays " + before + " (inconclusive).");
                        plan.Save();
                    }
                }
                sb.AppendLine("Written: verify.json (journal #" + journaled["seq"] + ").");
            }
            var textResult = Text(sb.ToString(), false);
            // The verdict is repeated in _meta so it can be read without parsing the report text.
            textResult["_meta"] = new JObject { ["verdict"] = verdict };
            // Trimming works on a deep clone so the result object the gate returned is left
            // unchanged.
            var structured = (JObject)result.DeepClone();
            foreach (var c in (structured["checks"] as JArray ?? new JArray()).OfType<JObject>())
                foreach (var key in new[] { "findings", "warnings" })
                {
                    // Lists of 25 or fewer pass through untouched; a check with 40 findings keeps
                    // the first 25 and gains findings_total = 40.
                    if (!(c[key] is JArray list) || list.Count <= 25) continue;
                    c[key + "_total"] = list.Count;
                    c[key] = new JArray(list.Take(25).ToArray());
                }
            return WithStructured(textResult, structured);
        }

        /// <summary>
        /// Reads a required string argument; a null argument object, a missing key or a value made
        /// only of whitespace all raise MissingToolArgumentException naming the key.
        /// </summary>
        internal static string Need(JObject a, string key)
        {
            var v = (string)a?[key];
            if (string.IsNullOrWhiteSpace(v)) throw new MissingToolArgumentException(key);
            return v;
        }

        /// <summary>
        /// The open workspace shared by the tools in this file: set by WorkspaceInit and null until
        /// then, in which case tools either skip their workspace steps or fail through
        /// NeedWorkspace.
        /// </summary>
        internal ProjectWorkspace Workspace { get; set; }

        /// <summary>
        /// Builds the schemas for the five workspace tools; workspace_status takes no arguments, so
        /// it gets an empty property object and no required names.
        /// </summary>
        private static JArray WorkspaceToolDefinitions()
        {
            var tools = new JArray();
            tools.Add(Tool("workspace_init",
                "Create the project workspace (the per-project work folder: jalrolin.workspace.json, journal.jsonl, plan.json, assumptions.md, decisions.md, findings.json — plain text, git-friendly). Call once per project; then every write is journaled with its backup path, and workspace_status summarises the state in one call.",
                Props(("folder", "string", "Workspace folder (created). Usually the folder holding the exports, e.g. C:\\Projects\\Line1\\JalroLin."),
                    ("project", "string", "The .apXX project this workspace is for."),
                    ("name", "string", "Workspace name (default: project file name)."),
                    ("exports", "string", "Exports folder relative to the workspace (default 'exports')."),
                    ("cache", "string", "Cache relative to the workspace (default 'exports/.torvenex')."),
                    ("customer", "string", "Customer or end user."),
                    ("site", "string", "Plant, line or site name."),
                    ("serial", "string", "Serial or unit number."),
                    ("standard", "string", "Applicable standard or rule set, when one applies (e.g. IEC 60204-1).")), "folder"));

            tools.Add(Tool("workspace_status",
                "One-call situation report: workspace, cache freshness and format, active baseline, licence, plan task counts, last writes with their verify results, open assumptions and findings, and the suggested next step. Call it at the start of every session.",
                new JObject(), Array.Empty<string>()));

            tools.Add(Tool("task",
                "The change plan (plan.json). action=add creates a task (proposed, or status=approved to start it right away); action=update moves it through proposed → approved → staged → built → verified → done (or rejected / blocked / verify_failed / reverted) — illegal moves are refused; action=list shows tasks. Pass the task id as 'task' to any write tool to tie the write to the task.",
                Props(("action", "string", "add | update | list."),
                    ("id", "string", "Task id (update), e.g. T3."),
                    ("title", "string", "Task title (add)."),
                    ("detail", "string", "What exactly changes and the pass gate (add/update)."),
                    ("status", "string", "add: proposed (default) or approved; update: the new status; list: a filter."),
                    ("note", "string", "Why (recorded in the task history).")), "action"));

            tools.Add(Tool("assumption",
                "The numbered assumptions register (assumptions.md; knowledge/standards/assumptions-register.md). action=add records what was assumed, why, the cost to change and who confirms it; follow_up_of=1 inserts 1b; action=resolve marks it RESOLVED with the resolution; action=list shows open points.",
                Props(("action", "string", "add | resolve | list."),
                    ("title", "string", "What was assumed or decided (add)."),
                    ("status", "string", "to confirm (default) | action required | design choice | added, not requested | not implemented | worth checking with the customer."),
                    ("why", "string", "Which document / drawing / rung it was settled against."),
                    ("impact", "string", "Tags, blocks and lines touched if it changes."),
                    ("next_action", "string", "Who confirms it and by when."),
                    ("follow_up_of", "string", "Parent entry number for an inserted follow-up (1 → 1b)."),
                    ("number", "string", "Entry number (resolve), e.g. 2 or 1b."),
                    ("resolution", "string", "How it was resolved (resolve)."),
                    ("all", "boolean", "list: include resolved entries.")), "action"));

            tools.Add(Tool("decision_add",
                "Append a decision to decisions.md (what was decided, why, by whom). Decisions are never edited, only added.",
                Props(("title", "string", "The decision."),
                    ("text", "string", "Why, and what it rules out."),
                    ("by", "string", "Who decided.")), "title"));

            tools.Add(Tool("baseline_set",
                "Freeze the current cache as a named baseline (copied to snapshots/<name>) and make it the active baseline that verify_change and project_diff compare against. Take 'as-found' before the first change.",
                Props(("name", "string", "Baseline name, e.g. as-found, batch-3."),
                    ("note", "string", "What state the project was in.")), "name"));

            return tools;
        }

        /// <summary>
        /// Dispatches the workspace tools, delegating most to helper methods, and returns null for
        /// any other name.
        /// </summary>
        private JObject WorkspaceCallTool(string name, JObject a, JToken id, JToken progressToken)
        {
            switch (name)
            {
                case "workspace_init":
                    return WorkspaceInit(a);

                case "workspace_status":
                    return Text(WorkspaceStatusText(), false);

                case "task":
                    return TaskTool(a);

                case "assumption":
                    return AssumptionTool(a);

                case "decision_add":
                {
                    var ws = NeedWorkspace();
                    // Decisions.Add returns the new decision's identifier, which is journaled with
                    // the title and echoed in the reply.
                    var d = ws.Decisions.Add(Need(a, "title"), (string)a["text"], (string)a["by"]);
                    ws.Journal.Append("decision_add", new JObject { ["id"] = d, ["title"] = (string)a["title"] });
                    return Text("Recorded " + d + " in " + ws.Relative(ws.DecisionsPath) + ".", false);
                }

                case "baseline_set":
                    return BaselineSet(a);
            }
            return null;
        }

        /// <summary>
        /// Fails the call with a missing-argument error that tells the caller to run workspace_init
        /// first, rather than returning null.
        /// </summary>
        private ProjectWorkspace NeedWorkspace()
        {
            return Workspace ?? throw new MissingToolArgumentException("workspace (no workspace yet — call workspace_init folder=<work folder> project=<.apXX> first)");
        }

        private JObject WorkspaceInit(JObject a)
        {
            var folder = Need(a, "folder");
            // Paths are compared case-insensitively with trailing separators removed, so C:\W\ and
            // c:\w name the same workspace and the call just reports its status.
            if (Workspace != null && string.Equals(Path.GetFullPath(folder).TrimEnd('\\', '/'), Workspace.Root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                return Text("Workspace '" + Workspace.Name + "' already exists at " + Workspace.Root + ".\n\n" + WorkspaceStatusText(), false);

            // An existing jalrolin.workspace.json is opened as is, so the init arguments are
            // ignored for that folder.
            var existing = File.Exists(Path.Combine(folder, "jalrolin.workspace.json"))
                ? ProjectWorkspace.Open(folder)
                : null;
            // Unset exports defaults to "exports"; the cache defaults under whatever exports was
            // given, so exports=out gives out/.torvenex and no exports gives exports/.torvenex.
            var ws = existing ?? ProjectWorkspace.Init(folder, new ProjectWorkspace.InitOptions
                {
                    Name = (string)a["name"],
                    ProjectPath = (string)a["project"],
                    Exports = (string)a["exports"] ?? "exports",
                    Cache = (string)a["cache"] ?? ((string)a["exports"] != null ? (string)a["exports"] + "/.torvenex" : "exports/.torvenex"),
                    Customer = (string)a["customer"], Site = (string)a["site"], Serial = (string)a["serial"], Standard = (string)a["standard"],
                });
            // Becomes the workspace for later tool calls, replacing any workspace that was open
            // before.
            Workspace = ws;

            // Pick up the workspace's cache when none is served yet.
            if (_index == null)
            {
                // The cache path comes from the workspace config, so an opened workspace supplies
                // its own recorded cache location.
                var cache = ws.PathOf("cache");
                var idx = TorvenexIndex.TryOpen(cache, out var e);
                // On success the cache is served at once; on failure its path and the reason are
                // kept, leaving _index null for the guidance shown by later calls.
                if (idx != null) { _index = idx; _cachePath = cache; }
                else { _cachePath = cache; _noCacheReason = e; }
            }
            // The opening word tells the caller whether the init arguments were applied or an
            // existing workspace was opened unchanged.
            return Text((existing != null ? "Opened the existing workspace" : "Created workspace") + " '" + ws.Name + "' at " + ws.Root + ".\n\n" + WorkspaceStatusText(), false);
        }
    }
}
