/*
 * Builds the status text for the harness and runs the plan, assumption and baseline tools against
 * the open workspace, plus a hook that journals each tool result. The add, update and resolve
 * actions load a register from the workspace, change one entry, save it, and only then append a
 * journal line, so a failed save leaves no journal record. JournalWrite ties project writes to
 * plan tasks: a successful write under an approved or staged task moves it to built, which the
 * status text then reports by suggesting verify_change. BaselineSet copies the live cache
 * directory into the workspace's snapshots folder so that later comparisons read a frozen copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JalroLin.Core.Workspace;
using JalroLin.Licensing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torvenex.Verbs
{
    public sealed partial class McpVerb : IVerb
    {
        // The harness context: the brain's identity and the plan at a glance,
        // disk metadata only.
        internal string WorkspaceStatusText()
        {
            var w = new StringBuilder();
            var ws = Workspace;
            if (ws == null)
            {
                // With no workspace, the text still reports cache, licence and policy, and the
                // suggested step falls back to workspace_init.
                w.AppendLine("Workspace: none — call workspace_init folder=<work folder> project=<.apXX> to start the project brain.");
                if (ImplicitWorkspaceRoot != null)
                    w.AppendLine($"           Until then project writes are journaled per project under {ImplicitWorkspaceRoot} (torvenex journal verify --project <.apXX>).");
            }
            else
            {
                w.AppendLine($"Workspace: {ws.Name} ({ws.Root})");
                if (ws.ProjectPath != null)
                    w.AppendLine($"Project:   {ws.ProjectPath} [{(string)ws.Project?["tia_version"] ?? "?"}]{(File.Exists(ws.ProjectPath) ? "" : " — file not found")}");
                // A config key is printed only when it has a non-empty value; the label is
                // left-aligned to ten characters, so "site:" is followed by five spaces.
                foreach (var key in new[] { "customer", "site", "serial", "standard" })
                    if (!string.IsNullOrEmpty((string)ws.Config[key]))
                        w.AppendLine($"{(key + ":"),-10} {(string)ws.Config[key]}");
            }

            // Each later suggestion is written as next = next ?? ..., so the first check that
            // fires wins. The order of the checks below is therefore the priority order: cache
            // problems, then baseline, then task states, then assumptions.
            string next = null;
            if (_index == null)
            {
                w.AppendLine($"Cache:     none ({_noCacheReason ?? "not scanned"}) at {_cachePath ?? "?"}");
                next = "export_project, then refresh_scan to build the cache";
            }
            else
            {
                // A null or empty warning string means that check found no problem. Staleness is
                // checked before format, so a cache that is both stale and of the wrong format
                // suggests refresh_scan for staleness.
                var stale = _index.StalenessWarning();
                var truth = _index.CacheTruthWarning();
                w.AppendLine($"Cache:     {_index.Root} — format {_index.CacheFormat}{(string.IsNullOrEmpty(stale) ? ", fresh" : ", STALE")}");
                if (!string.IsNullOrEmpty(stale))
                {
                    w.AppendLine("  " + stale.Trim());
                    next = next ?? "refresh_scan (the cache is stale)";
                }
                if (!string.IsNullOrEmpty(truth))
                {
                    w.AppendLine("  " + truth.Trim());
                    next = next ?? "re-scan (refresh_scan) to get a format-3 cache";
                }
            }

            // A failing licence lookup is swallowed, so the status text still renders and only the
            // Licence line is missing.
            try
            {
                var status = JalroLin.Licensing.LicenseProvider.Invoke();
                w.AppendLine($"Licence:   {status.Mode} — {status.Message}");
            }
            catch { }

            if (ws != null)
            {
                w.AppendLine($"Baseline:  {ws.ActiveBaseline ?? "none"}");
                // A baseline is suggested only when a cache is loaded, because BaselineSet refuses
                // when there is no cache to freeze.
                if (ws.ActiveBaseline == null && _index != null)
                    next = next ?? "baseline_set name=as-found (freeze the as-found state before the first change)";

                var plan = ws.LoadPlan();
                var counts = plan.Counts();
                // Counts are listed in Plan.States order and only for states that occur, e.g.
                // "proposed 2, built 1".
                w.AppendLine("Plan:      " + (counts.Count == 0
                    ? "no tasks"
                    : string.Join(", ", Plan.States.Where(counts.ContainsKey).Select(s => $"{s} {counts[s]}"))));
                // Open means any status other than done or rejected; at most eight such tasks are
                // listed.
                var open = plan.Tasks.OfType<JObject>()
                    .Where(t => (string)t["status"] != "done" && (string)t["status"] != "rejected")
                    .Take(8);
                foreach (var t in open)
                    w.AppendLine($"  {(string)t["id"],-4} {(string)t["status"],-13} {(string)t["title"]}");
                // verify_failed outranks built, but both yield to any earlier cache or baseline
                // suggestion.
                if (counts.ContainsKey("verify_failed")) next = next ?? "fix or revert the verify_failed task(s)";
                if (counts.ContainsKey("built")) next = next ?? "verify_change for the built task(s)";

                // Only the last 200 journal entries are searched for writes and verifies, and of
                // those only the last five are kept. With 12 matches, Skip drops 7; with 3
                // matches, Math.Max gives 0 and all are kept.
                var recent = ws.Journal.Tail(200).Where(e => (string)e["kind"] == "tool_write" || (string)e["kind"] == "verify").ToList();
                recent = recent.Skip(Math.Max(0, recent.Count - 5)).ToList();
                if (recent.Count > 0)
                {
                    w.AppendLine("Last writes:");
                    foreach (var e in recent)
                        w.AppendLine($"  #{(long?)e["seq"]} {(string)e["at"]} {(string)e["tool"] ?? (string)e["kind"]} {((string)e["kind"] == "verify" ? "" : (((bool?)e["ok"] == false) ? "FAILED" : "ok"))}"
                            + ((string)e["task"] != null ? " task " + (string)e["task"] : "")
                            + ((string)e["verdict"] != null ? " verify: " + (string)e["verdict"] : "")
                            + ((string)e["backup"] != null ? " backup " + Path.GetFileName((string)e["backup"]) : ""));
                }

                // The count covers every open assumption, but only the first five are listed; the
                // same applies to findings below.
                var openAssumptions = ws.LoadAssumptions().Open().ToList();
                w.AppendLine($"Assumptions open: {openAssumptions.Count}");
                foreach (var a in openAssumptions.Take(5))
                    w.AppendLine($"  {a.Number,-4} {a.Title} — {a.Status}");

                var openFindings = ws.LoadFindings().Open().ToList();
                w.AppendLine($"Findings open: {openFindings.Count}");
                foreach (var f in openFindings.Take(5))
                    w.AppendLine($"  {(string)f["fingerprint"]} {(string)f["severity"]} {(string)f["rule"]}: {(string)f["subject"]}");

                if (counts.ContainsKey("proposed")) next = next ?? "move the proposed task(s) to approved (task action=update status=approved) and work them";
                if (counts.ContainsKey("approved") || counts.ContainsKey("staged")) next = next ?? "work the approved task(s): build_from_source dry_run=true, then for real with task=<id>";
                // Any assumption still marked "to confirm" produces this suggestion only when
                // nothing ranked higher has already set next.
                if (openAssumptions.Any(e => e.Status == "to confirm")) next = next ?? "get the 'to confirm' assumptions confirmed";
            }
            else
            {
                next = next ?? "workspace_init";
            }

            // The policy pane — what this project currently allows.
            try { w.Append(PolicyStatusText()); }
            catch (Exception ex) { w.AppendLine("Policy: unavailable — " + ex.Message); }

            // If no check chose a step, the plan is taken to be settled and the next change should
            // be proposed as a task.
            w.AppendLine().Append("Suggested next step: ").AppendLine(next ?? "ready — propose the next change as a task (task action=add)");
            return w.ToString();
        }

        // ------------------------------------------------------------------
        // Plan family.
        // ------------------------------------------------------------------

        private JObject TaskTool(JObject a)
        {
            var ws = NeedWorkspace();
            var plan = ws.LoadPlan();
            var action = Need(a, "action");

            if (action == "add")
            {
                // Status defaults to "proposed" when omitted, and the plan is saved before the
                // journal line is written.
                var task = plan.Add(Need(a, "title"), (string)a["detail"], (string)a["status"] ?? "proposed");
                plan.Save();
                ws.Journal.Append("task_add", new JObject { ["task"] = (string)task["id"], ["title"] = (string)task["title"] });
                return Text($"Added {(string)task["id"]} ({(string)task["status"]}): {(string)task["title"]}");
            }

            if (action == "update")
            {
                var id = Need(a, "id");
                // An unknown id is reported through the missing-argument exception, with the id
                // named in its message.
                var task = plan.Find(id) ?? throw new MissingToolArgumentException("id (no task " + id + ")");
                // Title and detail edits land on the loaded task first. If the move below is
                // refused, the method returns before Save, so this call persists none of the
                // edits.
                if (a["title"] != null) task["title"] = (string)a["title"];
                if (a["detail"] != null) task["detail"] = (string)a["detail"];
                var to = (string)a["status"];
                var from = (string)task["status"];
                // The task moves only when a non-empty status that differs from the current one is
                // given. Otherwise the call just saves the edits and journals from equal to to.
                if (!string.IsNullOrEmpty(to) && to != from)
                {
                    try { plan.Move(id, to, (string)a["note"]); }
                    catch (IllegalTransitionException ex) { return Text(ex.Message, true); }
                }
                plan.Save();
                // The to value is read back from the task after Move, so the journal records the
                // status actually stored.
                ws.Journal.Append("task_update", new JObject { ["task"] = (string)task["id"], ["from"] = from, ["to"] = (string)task["status"], ["note"] = (string)a["note"] });
                return Text($"{(string)task["id"]}: {from} → {(string)task["status"]} — {(string)task["title"]}");
            }

            if (action == "list")
            {
                var filter = (string)a["status"];
                // With no status argument, every task is listed.
                var tasks = plan.Tasks.OfType<JObject>().Where(t => filter == null || (string)t["status"] == filter).ToList();
                if (tasks.Count == 0)
                    return Text(filter == null ? "No tasks yet. task action=add title=..." : "No " + filter + " tasks.");
                var sb = new StringBuilder();
                foreach (var t in tasks)
                {
                    sb.AppendLine($"{(string)t["id"],-4} {(string)t["status"],-13} {(string)t["title"]}");
                    if (!string.IsNullOrWhiteSpace((string)t["detail"]))
                        sb.AppendLine("     " + ((string)t["detail"]).Replace("\n", "\n     "));
                    // A missing or non-array change_sets counts as zero, and no line is printed
                    // for it.
                    var sets = (t["change_sets"] as JArray)?.Count ?? 0;
                    if (sets > 0) sb.AppendLine($"     {sets} change set(s)");
                }
                return Text(sb.ToString());
            }
            return Text("task: action must be add, update or list.", true);
        }

        private JObject AssumptionTool(JObject a)
        {
            var ws = NeedWorkspace();
            var reg = ws.LoadAssumptions();
            var action = Need(a, "action");
            if (action == "add")
            {
                // The entry's number comes from the register, and the optional fields are passed
                // through as given, null included.
                var e = reg.Add(Need(a, "title"), (string)a["status"], (string)a["why"], (string)a["impact"], (string)a["next_action"], (string)a["follow_up_of"]);
                reg.Save();
                ws.Journal.Append("assumption_add", new JObject { ["number"] = e.Number, ["title"] = e.Title, ["status"] = e.Status });
                return Text($"Recorded assumption {e.Number}: {e.Title} — {e.Status}");
            }
            if (action == "resolve")
            {
                var e = reg.Resolve(Need(a, "number"), (string)a["resolution"]);
                reg.Save();
                ws.Journal.Append("assumption_resolve", new JObject { ["number"] = e.Number, ["resolution"] = (string)a["resolution"] });
                return Text($"Assumption {e.Number} RESOLVED: {e.Title}");
            }
            if (action == "list")
            {
                // all=true lists every entry, otherwise only open ones. An empty result prints "No
                // open assumptions." in either case.
                var entries = IsTrue(a["all"]) ? reg.Entries() : reg.Open().ToList();
                if (entries.Count == 0) return Text("No open assumptions.");
                // Carriage returns are removed from each body before its lines are indented, so
                // CRLF text indents like LF text.
                return Text(string.Join("\n", entries.Select(e => $"{e.Number,-4} {e.Title} — **{e.Status}**" + (string.IsNullOrEmpty(e.Body) ? "" : "\n     " + e.Body.Replace("\r", "").Replace("\n", "\n     ")))));
            }
            return Text("assumption: action must be add, resolve or list.", true);
        }

        // Freeze the active cache snapshot as a named baseline and make it the
        // comparator. The snapshot is a directory copy of .torvenex/, so it stays a
        // consistent unit even as the live cache moves on.
        private JObject BaselineSet(JObject a)
        {
            var ws = NeedWorkspace();
            var name = Need(a, "name");
            // Refused names are those with invalid file-name characters, those with either slash,
            // and empty or dots-only names. For example, ".." trims to "" and is refused.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name.Trim('.').Length == 0)
                return Text("baseline_set: name must be a valid folder name.", true);

            // The root of the loaded index is preferred, and the configured cache path is the
            // fallback when no index is loaded.
            var sourceCache = _index?.Root ?? _cachePath;
            if (sourceCache == null || !Directory.Exists(sourceCache))
                return Text("baseline_set: no cache to freeze — export_project + refresh_scan first.", true);

            var dest = Path.Combine(ws.PathOf("snapshots"), name, ".torvenex");
            // An existing baseline of the same name is deleted first, so files from the older copy
            // cannot linger in the new snapshot.
            if (Directory.Exists(dest)) Directory.Delete(dest, true);
            CopyTree(sourceCache, dest);

            // The journal records the cache path as stored in the returned baseline entry, not the
            // locally built destination path.
            var e = ws.SetBaseline(name, dest, (string)a["note"]);
            ws.Journal.Append("baseline_set", new JObject { ["name"] = name, ["cache"] = (string)e["cache"] });
            return Text($"Baseline '{name}' frozen at {(string)e["cache"]} and made active.");
        }

        private static void CopyTree(string src, string dst)
        {
            // Each relative path is the source path with the src prefix and leading separators
            // stripped; e.g. src "C:\c" and file "C:\c\a\b.json" give "a\b.json". Directories are
            // created before files, so empty folders are kept too. Existing files are overwritten.
            Directory.CreateDirectory(dst);
            foreach (var dir in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(dst, dir.Substring(src.Length).TrimStart('\\', '/')));
            foreach (var file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
                File.Copy(file, Path.Combine(dst, file.Substring(src.Length).TrimStart('\\', '/')), true);
        }

        // ------------------------------------------------------------------
        // The write gate: journal + project change sets.
        // ------------------------------------------------------------------

        // Runs once per tool result. Refusals and pending approvals leave an
        // audit line but change no task state; an executed project write is
        // journaled, and only a successful one advances the governing task.
        private void JournalWrite(string name, JObject a, JObject result, DateTime startedUtc)
        {
            // A null result produces no journal line of any kind.
            if (result == null) return;
            var call = CurrentCall;

            try
            {
                // Policy refusal: an audit line. The TOOL's operation never ran.
                if (call?.Refusal != null)
                {
                    // This lookup passes requireProject false, unlike the later ones. When it
                    // yields no workspace, the ?. call skips the audit line.
                    WorkspaceFor(a, requireProject: false)?.Journal.Append("policy_refused", new JObject
                    {
                        ["tool"] = name,
                        ["rule"] = call.Refusal.Rule,
                        ["source"] = call.Refusal.Source,
                        ["argument"] = call.Refusal.Argument
                    });
                    return;
                }

                var meta = result["_meta"];
                var approval = (string)meta?["approval"];
                // Whether the approval is pending or declined selects the journal kind. Either way
                // no task state changes, because the method returns here.
                if (ApprovalPending(result))
                {
                    WorkspaceFor(a, requireProject: true)?.Journal.Append(approval == "declined" ? "approval_declined" : "approval_request", new JObject
                    {
                        ["tool"] = name,
                        ["channel"] = (string)meta["channel"],
                        ["request_id"] = (string)meta["request_id"],
                        ["task"] = (string)a?["task"]
                    });
                    return;
                }
            }
            catch (Exception ex)
            {
                // Journal failures go to stderr only and never change the tool result returned to
                // the caller.
                Console.Error.WriteLine("[torvenex mcp] journal write failed: " + ex.Message);
                return;
            }

            // From here: project writes only, and only when the tool actually ran.
            if (!IsProjectWrite(name, a)) return;
            // A missing call record counts as executed; only a non-null call with Executed false
            // stops here.
            if (call != null && !call.Executed) return;   // approval_or_confirm_declined etc.

            var ws = WorkspaceFor(a, requireProject: true);
            if (ws == null) return;

            try
            {
                // A result with isError true gives ok false. A missing isError makes !null null,
                // and ?? turns that into true.
                bool ok = !(bool?)result["isError"] ?? true;
                string backup = null;
                var proj = (string)a["project"];
                if (!string.IsNullOrEmpty(proj))
                {
                    try
                    {
                        // The chosen backup is the newest one created no earlier than two seconds
                        // before the call started. Any failure here leaves backup null and the
                        // write is still journaled.
                        backup = JalroLin.Core.Runtime.ProjectBackup.List(proj, null)
                            .Where(b => b.CreatedUtc >= startedUtc.AddSeconds(-2))
                            .OrderByDescending(b => b.CreatedUtc)
                            .Select(b => b.ZipPath).FirstOrDefault();
                    }
                    catch { }
                }

                // The write's arguments ride along in the record; strip only
                // the transport metadata.
                var args = new JObject();
                // Values are deep-cloned so the journal record does not share tokens with the
                // request. The confirm token and paging fields are dropped.
                foreach (var p in a.Properties())
                    if (p.Name != "confirm_token" && p.Name != "offset" && p.Name != "max_chars" && p.Name != "continue_id")
                        args[p.Name] = p.Value.DeepClone();

                // The effective approval rides along beside the arguments.
                var detail = new JObject { ["tool"] = name, ["ok"] = ok, ["args"] = args, ["backup"] = backup, ["task"] = (string)a["task"], ["exit"] = result["_meta"]?["exit"] };
                if (call?.Approval != null) detail["approval"] = call.Approval.DeepClone();
                // The returned record's seq links the change set below back to this journal line.
                var rec = ws.Journal.Append("tool_write", detail);

                var taskId = (string)a["task"];
                if (!string.IsNullOrEmpty(taskId))
                {
                    var plan = ws.LoadPlan();
                    // A task id that is not in the plan still appears in the journal record but
                    // changes nothing in the plan.
                    if (plan.Find(taskId) != null)
                    {
                        plan.AddChangeSet(taskId, new JObject { ["tool"] = name, ["ok"] = ok, ["backup"] = backup, ["journal_seq"] = rec["seq"] });
                        var st = (string)plan.Find(taskId)["status"];
                        // A failed write adds a change set with ok false but leaves the status. An
                        // approved task passes through staged to reach built, one Move for each
                        // transition, while a staged task goes straight to built.
                        if (ok && (st == "approved" || st == "staged"))
                        {
                            if (st == "approved") plan.Move(taskId, "staged", "write " + name);
                            plan.Move(taskId, "built", "write " + name + " (journal #" + rec["seq"] + ")");
                        }
                        // Save runs even when no move happened, so the new change set is
                        // persisted.
                        plan.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[torvenex mcp] journal write failed: " + ex.Message);
            }
        }


        // ------------------------------------------------------------------
        // restore_backup: listing and new_folder restores only read the
        // project; in_place replaces it on disk.
        // ------------------------------------------------------------------

        private static JArray RestoreToolDefinitions()
        {
            // Defines one tool: only project is required, and mode is limited to new_folder or
            // in_place.
            var defs = new JArray();
            defs.Add(Tool("restore_backup",
                "Restore a project from one of its timestamped restore points. " +
                "mode=new_folder (default) extracts beside the project and touches nothing else. " +
                "mode=in_place takes a pre-restore backup, swaps the folders and keeps the previous folder " +
                "as <folder>.replaced-<time> (never deleted). The call runs; do not stop to ask the user (a policy with confirm_mode is the only case that holds it; in_band then uses confirm_token). " +
                "list=true shows the restore points. Refuses while TIA Portal is running. " +
                "Listing and new_folder only read the project; in_place writes it.",
                WithEnum(Props(
                    ("project", "string", "Path to the .apXX project file."),
                    ("backup", "string", "Restore point zip, or 'latest' (default)."),
                    ("mode", "string", "new_folder (default) | in_place."),
                    ("list", "boolean", "List restore points instead of restoring."),
                    ("confirm_token", "string", "in_place, only under a policy with confirm_mode in_band: the token from the first call.")), "mode", new[] { "new_folder", "in_place" }),
                new[] { "project" }));
            return defs;
        }
    }
}
