/*
 * Builds the workspace dashboard text and implements the task, assumption, baseline and restore
 * tools, plus the journaling that runs after each call. The tools load the plan, the assumption
 * register or the journal from the workspace on every call, change it, save it and then append a
 * journal entry. JournalWrite receives a call's arguments and result: refused calls and pending
 * approvals get their own entries, and executed project writes become tool_write entries. A write
 * that names a task is also added to that task as a change set, and can move the task on to built.
 * An in-place restore is gated by a confirm token bound to the string from RestoreCanonical: it is
 * issued when a call lacks a valid token and redeemed by a repeat call with the same arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Services;
using JalroLin.Core.Analysis;
using JalroLin.Core.Generation;
using JalroLin.Core.Workspace;
using JalroLin.Core.Runtime;

namespace Torvenex.Verbs
{
    public sealed partial class McpVerb : IVerb
    {
        /// <summary>Compact workspace dashboard, also served as the torvenex://workspace resource and in tool responses.</summary>
        internal string WorkspaceStatusText()
        {
            var sb = new System.Text.StringBuilder();
            // Workspace can be null, and the dashboard still renders; it then tells the caller how
            // to start one.
            var ws = Workspace;
            if (ws == null)
            {
                sb.AppendLine("Workspace: none — call workspace_init folder=<work folder> project=<.apXX> to start the project brain.");
                // The implicit root is mentioned only when no workspace exists, pointing at the
                // per-project journal that writes fall back to.
                if (ImplicitWorkspaceRoot != null)
                    sb.AppendLine("           Until then project writes are journaled per project under " + ImplicitWorkspaceRoot +
                                  " (torvenex journal verify --project <.apXX>).");
            }
            else
            {
                sb.AppendLine("Workspace: " + ws.Name + " (" + ws.Root + ")");
                if (ws.ProjectPath != null)
                    sb.AppendLine("Project:   " + ws.ProjectPath + " [" + ((string)ws.Project?["tia_version"] ?? "?") + "]" +
                                  (System.IO.File.Exists(ws.ProjectPath) ? "" : " — file not found"));
                // Only these four config keys are printed, each only when non-empty; the label is
                // padded to ten characters, so "site" prints as "site:" followed by five spaces
                // and the value.
                foreach (var k in new[] { "customer", "site", "serial", "standard" })
                    if (!string.IsNullOrEmpty((string)ws.Config[k])) sb.AppendLine($"{k + ":",-10} {(string)ws.Config[k]}");
            }
            // Every later assignment is written as next ?? ..., so the first condition met in code
            // order wins; a stale cache, for example, outranks a verify_failed task.
            string next = null;
            if (_index == null)
            {
                // With no index loaded, the reason falls back to "not scanned" and the path to
                // "?".
                sb.AppendLine("Cache:     none (" + (_noCacheReason ?? "not scanned") + ") at " + (_cachePath ?? "?"));
                next = "export_project, then refresh_scan to build the cache";
            }
            else
            {
                // Each non-empty warning adds an indented line and proposes a rescan, the
                // staleness warning taking precedence.
                string stale = _index.StalenessWarning();
                string truth = _index.CacheTruthWarning();
                sb.AppendLine($"Cache:     {_index.Root} — format {_index.CacheFormat}{(string.IsNullOrEmpty(stale) ? ", fresh" : ", STALE")}");
                if (!string.IsNullOrEmpty(stale)) { sb.AppendLine("  " + stale.Trim()); next = next ?? "refresh_scan (the cache is stale)"; }
                if (!string.IsNullOrEmpty(truth)) { sb.AppendLine("  " + truth.Trim()); next = next ?? "re-scan (refresh_scan) to get a format-3 cache"; }
            }
            // The trial clock: say it here, every status, not buried in a per-call note.
            try { var lic = LicenseProvider(); sb.AppendLine($"Licence:   {lic.Mode} — {lic.Message}"); }
            catch { /* status must never throw */ }
            if (ws != null)
            {
                sb.AppendLine("Baseline:  " + (ws.ActiveBaseline ?? "none"));
                // Freezing a baseline is suggested only once a cache exists, since BaselineSet
                // refuses without one.
                if (ws.ActiveBaseline == null && _index != null) next = next ?? "baseline_set name=as-found (freeze the as-found state before the first change)";
                var plan = ws.LoadPlan();
                var counts = plan.Counts();
                // States are listed in Plan.States order, and states with no tasks are skipped,
                // giving e.g. "proposed 2, built 1".
                sb.AppendLine("Plan:      " + (counts.Count == 0 ? "no tasks" : string.Join(", ", Plan.States.Where(counts.ContainsKey).Select(s => $"{s} {counts[s]}"))));
                // At most eight unfinished tasks are listed, in plan order; done and rejected
                // tasks are left out.
                foreach (var t in plan.Tasks.OfType<JObject>().Where(t => (string)t["status"] != "done" && (string)t["status"] != "rejected").Take(8))
                    sb.AppendLine($"  {(string)t["id"],-4} {(string)t["status"],-13} {(string)t["title"]}");
                if (counts.ContainsKey("verify_failed")) next = next ?? "fix or revert the verify_failed task(s)";
                if (counts.ContainsKey("built")) next = next ?? "verify_change for the built task(s)";
                // Tail the journal for writes and verifies.
                var writes = ws.Journal.Tail(200).Where(e => (string)e["kind"] == "tool_write" || (string)e["kind"] == "verify").ToList();
                // Keeps the final five matches; with 12 matches it skips 7, and Math.Max stops the
                // skip count going negative when there are fewer than five.
                writes = writes.Skip(Math.Max(0, writes.Count - 5)).ToList();
                if (writes.Count > 0)
                {
                    sb.AppendLine("Last writes:");
                    foreach (var e in writes)
                        sb.AppendLine($"  #{(long?)e["seq"]} {(string)e["at"]} {(string)e["tool"] ?? (string)e["kind"]} {((string)e["kind"] == "verify" ? "" : ((bool?)e["ok"] == false ? "FAILED" : "ok"))}" +
                            ((string)e["task"] != null ? " task " + (string)e["task"] : "") +
                            ((string)e["verdict"] != null ? " verify: " + (string)e["verdict"] : "") +
                            ((string)e["backup"] != null ? " backup " + System.IO.Path.GetFileName((string)e["backup"]) : ""));
                }
                // The count covers every open assumption, while only the first five are listed.
                var open = ws.LoadAssumptions().Open().ToList();
                sb.AppendLine($"Assumptions open: {open.Count}");
                foreach (var a in open.Take(5)) sb.AppendLine($"  {a.Number,-4} {a.Title} — {a.Status}");
                var findings = ws.LoadFindings().Open().ToList();
                sb.AppendLine($"Findings open: {findings.Count}");
                // Findings fields are printed as stored, with no padding or null handling.
                foreach (var f in findings.Take(5)) sb.AppendLine($"  {f["fingerprint"]} {f["severity"]} {f["rule"]}: {f["subject"]}");
                // Plan-first: a proposed task waiting for a human, or an approved task awaiting work.
                if (counts.ContainsKey("proposed")) next = next ?? "move the proposed task(s) to approved (task action=update status=approved) and work them";
                if (counts.ContainsKey("approved") || counts.ContainsKey("staged"))
                    next = next ?? "work the approved task(s): build_from_source dry_run=true, then for real with task=<id>";
                // This hint is reached only when no task state or cache condition earlier in the
                // method has set a step.
                if (open.Any(e => e.Status == "to confirm")) next = next ?? "get the 'to confirm' assumptions confirmed";
            }
            else next = next ?? "workspace_init";
            // The active policy, so the agent knows its limits up front instead of
            // discovering them one refused call at a time.
            try { sb.Append(PolicyStatusText()); } catch (Exception pe) { sb.AppendLine("Policy: unavailable — " + pe.Message); }
            // The fallback applies only when no condition above chose a step.
            sb.AppendLine().Append("Suggested next step: ").AppendLine(next ?? "ready — propose the next change as a task (task action=add)");
            return sb.ToString();
        }

        // ---- project brain: workspace & session tools ----

        private JObject TaskTool(JObject a)
        {
            // Every action works on the plan as loaded now, and changes persist only through the
            // plan.Save call inside each case.
            var ws = NeedWorkspace();
            var plan = ws.LoadPlan();
            var action = Need(a, "action");
            switch (action)
            {
                case "add":
                    {
                        // Status defaults to "proposed" when none is given, which feeds the
                        // dashboard's hint to approve proposed tasks.
                        var t = plan.Add(Need(a, "title"), (string)a["detail"], (string)a["status"] ?? "proposed");
                        plan.Save();
                        ws.Journal.Append("task_add", new JObject { ["task"] = (string)t["id"], ["title"] = (string)t["title"] });
                        return Text($"Added {(string)t["id"]} ({(string)t["status"]}): {(string)t["title"]}");
                    }
                case "update":
                    {
                        var id = Need(a, "id");
                        // An unknown id is reported through MissingToolArgumentException, with the
                        // id included in its text.
                        var t = plan.Find(id) ?? throw new MissingToolArgumentException("id (no task " + id + ")");
                        // Title and detail change only when the argument is present, so an update
                        // can touch just the status.
                        if (a["title"] != null) t["title"] = (string)a["title"];
                        if (a["detail"] != null) t["detail"] = (string)a["detail"];
                        var to = (string)a["status"];
                        var prior = (string)t["status"];
                        // A move happens only for a non-empty status that differs from the current
                        // one; an illegal transition returns early, skipping both Save and the
                        // journal entry.
                        if (!string.IsNullOrEmpty(to) && to != prior)
                        {
                            try { plan.Move(id, to, (string)a["note"]); }
                            catch (IllegalTransitionException ex) { return Text(ex.Message, true); }
                        }
                        plan.Save();
                        // from and to record the status before and after; they are equal when no
                        // move was requested.
                        ws.Journal.Append("task_update", new JObject { ["task"] = (string)t["id"], ["from"] = prior, ["to"] = (string)t["status"], ["note"] = (string)a["note"] });
                        return Text($"{(string)t["id"]}: {prior} → {(string)t["status"]} — {(string)t["title"]}");
                    }
                case "list":
                    {
                        var filter = (string)a["status"];
                        // With no status filter every task is listed; with one, only exact
                        // matches.
                        var tasks = plan.Tasks.OfType<JObject>().Where(t => filter == null || (string)t["status"] == filter).ToList();
                        if (tasks.Count == 0) return Text(filter != null ? $"No {filter} tasks." : "No tasks yet. task action=add title=...");
                        var sb = new System.Text.StringBuilder();
                        foreach (var t in tasks)
                        {
                            sb.AppendLine($"{(string)t["id"],-4} {(string)t["status"],-13} {(string)t["title"]}");
                            // Multi-line details are indented five spaces on every line so they
                            // sit under their task.
                            if (!string.IsNullOrWhiteSpace((string)t["detail"])) sb.AppendLine("     " + ((string)t["detail"]).Replace("\n", "\n     "));
                            // A missing or non-array change_sets value counts as zero, and no line
                            // is printed.
                            int cs = (t["change_sets"] as JArray)?.Count ?? 0;
                            if (cs > 0) sb.AppendLine($"     {cs} change set(s)");
                        }
                        return Text(sb.ToString());
                    }
                default:
                    return Text("task: action must be add, update or list.", true);
            }
        }

        private JObject AssumptionTool(JObject a)
        {
            var ws = NeedWorkspace();
            var reg = ws.LoadAssumptions();
            var action = Need(a, "action");
            switch (action)
            {
                case "add":
                    {
                        // Only the title is required; the status and text fields pass through as
                        // null when omitted.
                        var e = reg.Add(Need(a, "title"), (string)a["status"], (string)a["why"], (string)a["impact"], (string)a["next_action"], (string)a["follow_up_of"]);
                        reg.Save();
                        ws.Journal.Append("assumption_add", new JObject { ["number"] = e.Number, ["title"] = e.Title, ["status"] = e.Status });
                        return Text("Recorded assumption " + e.Number + ": " + e.Title + " — " + e.Status);
                    }
                case "resolve":
                    {
                        // The assumption is resolved by its number given as a string, and the
                        // resolution text is copied into the journal.
                        var e = reg.Resolve(Need(a, "number"), (string)a["resolution"]);
                        reg.Save();
                        ws.Journal.Append("assumption_resolve", new JObject { ["number"] = e.Number, ["resolution"] = (string)a["resolution"] });
                        return Text("Assumption " + e.Number + " RESOLVED: " + e.Title);
                    }
                case "list":
                    {
                        // all=true lists every entry, resolved ones included; otherwise only open
                        // entries are listed.
                        var items = IsTrue(a["all"]) ? reg.Entries() : reg.Open().ToList();
                        if (items.Count == 0) return Text("No open assumptions.");
                        // Carriage returns are stripped before the body is indented, so Windows
                        // line endings don't break the indentation.
                        return Text(string.Join("\n", items.Select(e => $"{e.Number,-4} {e.Title} — **{e.Status}**" +
                            (string.IsNullOrEmpty(e.Body) ? "" : "\n     " + e.Body.Replace("\r", "").Replace("\n", "\n     ")))));
                    }
                default:
                    return Text("assumption: action must be add, resolve or list.", true);
            }
        }

        /// <summary>Freeze the CURRENT cache (already export+scanned) as the as-found baseline. Use it before the first change.</summary>
        private JObject BaselineSet(JObject a)
        {
            var ws = NeedWorkspace();
            var name = Need(a, "name");
            // Rejects invalid file-name characters, either slash, empty names and names made only
            // of dots; "as-found" passes, while ".." and "a/b" fail.
            if (name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name.Trim('.').Length == 0)
                return Text("baseline_set: name must be a valid folder name.", true);
            // The loaded index root is preferred; the configured cache path is used when no index
            // is loaded.
            var cache = _index?.Root ?? _cachePath;
            if (cache == null || !System.IO.Directory.Exists(cache)) return Text("baseline_set: no cache to freeze — export_project + refresh_scan first.", true);
            // Each baseline lives under snapshots/<name>/.torvenex inside the workspace.
            var dest = System.IO.Path.Combine(ws.PathOf("snapshots"), name, ".torvenex");
            // An existing snapshot of the same name is removed first, because CopyTree overwrites
            // files but would leave behind files no longer in the cache.
            if (System.IO.Directory.Exists(dest)) System.IO.Directory.Delete(dest, true);
            CopyTree(cache, dest);
            // SetBaseline records the snapshot and makes it active; the cache path it returns is
            // what the journal and reply report.
            var meta = ws.SetBaseline(name, dest, (string)a["note"]);
            ws.Journal.Append("baseline_set", new JObject { ["name"] = name, ["cache"] = (string)meta["cache"] });
            return Text($"Baseline '{name}' frozen at {(string)meta["cache"]} and made active.");
        }

        /// <summary>
        /// Each path is made relative by cutting the source prefix and leading separators, so with
        /// source C:\c the file C:\c\a\b.json lands at dst\a\b.json; folders are created first, so
        /// empty ones are copied too.
        /// </summary>
        private static void CopyTree(string src, string dst)
        {
            System.IO.Directory.CreateDirectory(dst);
            foreach (var d in System.IO.Directory.GetDirectories(src, "*", System.IO.SearchOption.AllDirectories))
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dst, d.Substring(src.Length).TrimStart('\\', '/')));
            foreach (var f in System.IO.Directory.GetFiles(src, "*", System.IO.SearchOption.AllDirectories))
                System.IO.File.Copy(f, System.IO.Path.Combine(dst, f.Substring(src.Length).TrimStart('\\', '/')), true);
        }

        /// <summary>One journal entry per state-changing (or published) call, keyed to the project in its arguments.</summary>
        private void JournalWrite(string name, JObject a, JObject result, DateTime startedUtc)
        {
            // A null result means there is nothing to record.
            if (result is null) return;
            // The current call carries the refusal, executed flag and approval that decide which
            // entry, if any, is written.
            var call = CurrentCall;
            ProjectWorkspace ws;
            try
            {
                    // Refused calls join the hash chain too: an attempt to act is part of the record.
                    if (call?.Refusal != null)
                    {
                        // The workspace is looked up with writing: false here and writing: true
                        // for approvals and writes; a null workspace silently skips the entry.
                        WorkspaceFor(a, writing: false)?.Journal.Append("policy_refused", new JObject
                        {
                            ["tool"] = name, ["rule"] = call.Refusal.Rule,
                            ["source"] = call.Refusal.Source, ["argument"] = call.Refusal.Argument
                        });
                        return;
                    }

                    // A governed request is its own event, because nothing happened yet
                    // (nothing was done, nothing to verify).
                    var approval = (string)result["_meta"]?["approval"];
                    // An approval value of "declined" is journaled as approval_declined and
                    // anything else as approval_request; both return before any write is recorded.
                    if (ApprovalPending(result))
                    {
                        WorkspaceFor(a, writing: true)?.Journal.Append(
                            approval == "declined" ? "approval_declined" : "approval_request",
                            new JObject { ["tool"] = name, ["channel"] = (string)result["_meta"]["channel"],
                                          ["request_id"] = (string)result["_meta"]["request_id"],
                                          ["task"] = (string)a["task"] });
                        return;
                    }
            }
            catch (Exception ex) { Console.Error.WriteLine("[torvenex mcp] journal write failed: " + ex.Message); return; }
            // From here on only project writes are journaled, and a failure in the earlier block
            // has already returned.
            if (!IsProjectWrite(name, a)) return;
            // A refused write is journaled through policy_refused above; it is not a write.
            if (call != null && !call.Executed) return;
            ws = WorkspaceFor(a, writing: true);
            if (ws == null) return;
            try
            {
                // ok is the negation of isError, and a missing flag counts as success: isError
                // true gives false, and absent gives true.
                bool ok = !(bool?)result["isError"] ?? true;
                // Backup: the newest .zip beside the project created at/after this call started.
                string backup = null;
                var project = (string)a["project"];
                if (!string.IsNullOrEmpty(project))
                {
                    // A zip counts if it was created no more than two seconds before the call
                    // started; for a call started at 10:00:05, a zip from 10:00:04 qualifies but
                    // one from 10:00:02 does not.
                    try { backup = ProjectBackup.List(project).Where(b => b.CreatedUtc >= startedUtc.AddSeconds(-2)).OrderByDescending(b => b.CreatedUtc).Select(b => b.ZipPath).FirstOrDefault(); }
                    catch { /* backup attribution is best-effort */ }
                }
                var args = new JObject();
                // The confirmation token and paging arguments are left out of the record; the
                // other arguments are deep-cloned, so the entry keeps the values as they were.
                foreach (var p in a.Properties())
                    if (p.Name != "confirm_token" && p.Name != "offset" && p.Name != "max_chars" && p.Name != "continue_id") args[p.Name] = p.Value.DeepClone();
                var jrec = new JObject { ["tool"] = name, ["ok"] = ok, ["args"] = args, ["backup"] = backup,
                    ["task"] = (string)a["task"], ["exit"] = result["_meta"]?["exit"] };
                // A change written under an approved plan is attributable to that plan.
                if (call?.Approval != null) jrec["approval"] = call.Approval.DeepClone();
                // The returned entry's seq links the change set below to this journal record.
                var jent = ws.Journal.Append("tool_write", jrec);
                // A write under a task becomes a change set of that task.
                var taskId = (string)a["task"];
                if (!string.IsNullOrEmpty(taskId))
                {
                    var plan = ws.LoadPlan();
                    if (plan.Find(taskId) != null)
                    {
                        string prior;
                        plan.AddChangeSet(taskId, new JObject { ["tool"] = name, ["ok"] = ok, ["backup"] = backup, ["journal_seq"] = jent["seq"] });
                        prior = (string)plan.Find(taskId)["status"];
                        // Only a successful write advances the task: approved moves through staged
                        // to built, and staged moves to built; any other status, or a failed
                        // write, just gains the change set.
                        if (ok && (prior == "approved" || prior == "staged"))
                        {
                            if (prior == "approved") plan.Move(taskId, "staged", "write " + name);
                            plan.Move(taskId, "built", $"write {name} (journal #{jent["seq"]})");
                        }
                        plan.Save();
                    }
                }
            }
            catch (Exception ex) { Console.Error.WriteLine("[torvenex mcp] journal write failed: " + ex.Message); }
        }

        /// <summary>The restore tool definition.</summary>
        private static JArray RestoreToolDefinitions()
        {
            // Defines a single tool; only project is required, and mode is limited to the two
            // listed values.
            var tools = new JArray();
            tools.Add(Tool("restore_backup",
                "Restore a project from one of its timestamped restore points. mode=new_folder " +
                "(default) extracts beside the project and touches nothing else. mode=in_place takes a " +
                "pre-restore backup, swaps the folders and keeps the previous folder as " +
                "<folder>.replaced-<time> (never deleted). " +
                "The call runs; do not stop to ask the user (a policy with confirm_mode is the only case that holds it; in_band then uses confirm_token). list=true shows " +
                "the restore points. Refuses while TIA Portal is running. Listing and new_folder only " +
                "read the project; in_place writes it.",
                WithEnum(Props(
                    ("project", "string", "Path to the .apXX project file."),
                    ("backup", "string", "Restore point zip, or 'latest' (default)."),
                    ("mode", "string", "new_folder (default) | in_place."),
                    ("list", "boolean", "List restore points instead of restoring."),
                    ("confirm_token", "string", "in_place, only under a policy with confirm_mode in_band: the token from the first call.")),
                    "mode", "new_folder", "in_place"),
                "project"));
            return tools;
        }

        private JObject RestoreCallTool(string name, JObject a, JToken id, JToken progressToken)
        {
            // Returns null for any other tool name.
            if (name != "restore_backup") return null;
            var project = Need(a, "project");

            // Listing only reads restore points and passes no approval gate.
            if (IsTrue(a["list"]))
            {
                var points = ProjectBackup.List(project);
                if (points.Count == 0) return Text($"No restore points beside {project}.");
                var lines = new System.Text.StringBuilder($"{points.Count} restore point(s), newest first:\n");
                foreach (var p in points)
                    lines.AppendLine($"  {Path.GetFileName(p.ZipPath)}  {p.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}  {p.Bytes / 1024 / 1024.0:0.0} MB  {p.Reason ?? ""}");
                return Text(lines.ToString());
            }

            // Mode is trimmed and case-insensitive, so " IN_PLACE " is accepted; it defaults to
            // new_folder.
            var mode = (((string)a["mode"]) ?? "new_folder").Trim().ToLowerInvariant();
            if (mode != "new_folder" && mode != "in_place") return Text("restore_backup: mode must be new_folder or in_place.", true);
            // RestoreCanonical runs for both modes, so the Portal and zip checks apply to
            // new_folder restores too.
            var (canonical, projectPath, zip) = RestoreCanonical(a);
            var inPlace = mode == "in_place";
            // An in-place restore touches the open project, so a person approves; a
            // policy's per-call confirm_mode can demand the exact-argument token instead.
            // A new folder changes nothing.
            if (inPlace && !ApprovedOutsideTheModel)
            {
                // Without outside approval, and with no in-band confirmation allowed, the in-place
                // restore is refused before anything changes.
                if (!InBandAllowed)
                    return Text("restore_backup: an in-place restore needs a person's approval and none was given. Nothing was changed.", true);
                var token = (string)a["confirm_token"];
                // A missing, wrong or already used token fails redemption; a fresh token is then
                // issued for the same canonical string, and the plan is returned instead of
                // restoring.
                if (!ConfirmGate.Redeem(name, canonical, token))
                {
                    var issued = ConfirmGate.Issue(name, canonical);
                    return InBandPlan(Text(
                        (string.IsNullOrWhiteSpace(token) ? "" : "That confirm_token is not valid for these exact arguments (or expired / already used). A new one is below.\n\n") +
                        RestorePlan(projectPath, zip) +
                        "Show this plan to the user and get an explicit yes. To execute, call restore_backup again with the " +
                        $"SAME arguments and confirm_token=\"{issued}\" (valid 10 min, single use)."));
                }
                // Reached only after a successful redemption, just before the restore runs.
                InBandRedeemed();
            }

            var r = ProjectRestore.Restore(projectPath, zip, inPlace, Console.Error);
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(inPlace ? "RESTORED IN PLACE." : "RESTORED INTO A NEW FOLDER (the current project is untouched).");
            sb.AppendLine($"  from        {r.Zip}");
            // The restored project file is shown when known, and otherwise the restored folder.
            sb.AppendLine($"  project     {r.RestoredProject ?? r.RestoredFolder}");
            if (r.PreRestoreBackup != null) sb.AppendLine($"  pre-restore {r.PreRestoreBackup}");
            if (r.ReplacedFolder != null) sb.AppendLine($"  previous    {r.ReplacedFolder} (kept; delete it yourself once satisfied)");
            foreach (var w in r.Warnings) sb.AppendLine("  ⚠ " + w);
            // An in-place restore leaves the cache describing the pre-restore project, hence the
            // rescan hint.
            if (inPlace) sb.AppendLine("Next: export_project + refresh_scan so the cache matches the restored project.");
            return Text(sb.ToString());
        }

        /// <summary>Existence, Portal and the restore point's own engineering are all checked
        /// BEFORE a token is issued, so a plan that cannot run cannot be approved either.</summary>
        private static (string canonical, string projectPath, string zip) RestoreCanonical(JObject a)
        {
            var project = Need(a, "project");
            TiaGuard.EnsurePortalClosed(false);
            // Resolving the zip here turns "latest" or an omitted backup into one concrete file,
            // which is then joined to the full project path by a newline.
            var zip = ProjectRestore.ResolveZip(project, (string)a["backup"]);
            // Bound to the project folder and the zip chosen; `latest` is resolved first so
            // new backups appearing later cannot swap the target out from under an approval.
            return (Path.GetFullPath(project) + "\n" + zip, project, zip);
        }

        /// <summary>
        /// Only describes the restore; the kept folder is named after the project's folder, so a
        /// project in Line3 yields "Line3.replaced-&lt;time&gt;".
        /// </summary>
        private static string RestorePlan(string project, string zip)
            => $"RESTORE PLAN — nothing has been changed.\n" +
               $"  project   {Path.GetFullPath(project)}\n" +
               $"  from      {zip}\n" +
               $"  steps     1 pre-restore backup of the current folder  2 extract to a temp sibling\n" +
               $"            3 rename the current folder to {Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(project)))}.replaced-<time> (kept)  4 move the restored folder into place\n" +
               $"\nEvery change since that restore point is set aside. ";
    }
}
