/*
 * Handles the follow-up work around model tool calls: listing and restoring project backups, the
 * post-write verification pipeline, and the offline template catalogue tools. A restore_backup
 * call first canonicalizes its arguments, then passes in-place restores through the confirm-token
 * gate before ProjectRestore runs. After a project write, PostWrite exports into a fresh snapshot
 * folder, incrementally when PreviousExport finds a usable earlier export. It then scans that
 * export into a cache index, runs VerifyGate against the active baseline, and records the verdict
 * in verify.json, the journal and the task plan. The shared _index and _cachePath fields are
 * switched to the new snapshot only at the end, and PreviousExport reads _index on the next write.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;
using JalroLin.Services;

namespace Torvenex.Verbs;

public sealed partial class McpVerb : IVerb
{
    // The restore_backup model tool: wires Backup/list/restore through the same per-call state the gate uses.
    // Returns null when `name` isn't restore_backup.
    private JObject RestoreCallTool(string name, JObject a, JToken id, JToken progressToken)
    {
        if (name != "restore_backup") return null;
        var project = Need(a, "project");
        // List mode returns before the mode check and before RestoreCanonical, so listing never
        // runs the portal guard or touches the confirm gate.
        if (IsTrue(a["list"]))
        {
            var backups = JalroLin.Core.Runtime.ProjectBackup.List(project);
            if (backups.Count == 0) return Text("No restore points beside " + project + ".", false);
            var list = new System.Text.StringBuilder($"{backups.Count} restore point(s), newest first:\n");
            foreach (var b in backups)
                list.AppendLine($"  {Path.GetFileName(b.ZipPath)}  {b.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}  {b.Bytes / 1024L / 1024d:0.0} MB  {b.Reason ?? ""}");
            return Text(list.ToString(), false);
        }

        // A missing mode means new_folder; trimming and lowercasing lets " In_Place " pass.
        var mode = ((string)a["mode"] ?? "new_folder").Trim().ToLowerInvariant();
        if (mode != "new_folder" && mode != "in_place")
            return Text("restore_backup: mode must be new_folder or in_place.", true);

        // Issue and Redeem must both see the same canonical operation string, so it is built
        // before the gate is consulted.
        var (op, proj, zip) = RestoreCanonical(a);

        // Only in-place restores are gated; new_folder and restores already approved outside the
        // model skip the token exchange entirely.
        if (mode == "in_place" && !ApprovedOutsideTheModel)
        {
            if (!InBandAllowed)
                return Text("restore_backup: an in-place restore needs a person's approval and none was given. Nothing was changed.", true);
            var token = (string)a["confirm_token"];
            // When there is no token, or Redeem rejects it for this operation, a fresh token is
            // issued and only a plan is returned as non-error text; nothing is restored on this
            // path.
            if (!ConfirmGate.Redeem("restore_backup", op, token))
            {
                var issued = ConfirmGate.Issue("restore_backup", op);
                return InBandPlan(Text(
                    (string.IsNullOrWhiteSpace(token) ? "" : "That confirm_token is not valid for these exact arguments (or expired / already used). A new one is below.\n\n") +
                    RestorePlan(project, zip) +
                    "Show this plan to the user and get an explicit yes. To execute, call restore_backup again with the SAME arguments and confirm_token=\"" + issued + "\" (valid 10 min, single use).", false));
            }
            // Reached only after a successful Redeem, and before the restore itself runs.
            InBandRedeemed();
        }

        // The bool selects in-place versus new-folder restore, and progress text goes to standard
        // error.
        var result = JalroLin.Core.Runtime.ProjectRestore.Restore(project, zip, mode == "in_place", Console.Error);
        var report = new System.Text.StringBuilder();
        report.AppendLine(mode == "in_place" ? "RESTORED IN PLACE." : "RESTORED INTO A NEW FOLDER (the current project is untouched).");
        report.AppendLine($"  from        {result.Zip}");
        // Falls back to RestoredFolder when the restore result carries no project path.
        report.AppendLine($"  project     {result.RestoredProject ?? result.RestoredFolder}");
        if (result.PreRestoreBackup != null) report.AppendLine($"  pre-restore {result.PreRestoreBackup}");
        if (result.ReplacedFolder != null) report.AppendLine($"  previous    {result.ReplacedFolder} (kept; delete it yourself once satisfied)");
        foreach (var w in result.Warnings) report.AppendLine("  ⚠ " + w);
        // A new-folder restore leaves the current project as it was, so only in-place restores
        // need the cache rebuilt.
        if (mode == "in_place") report.AppendLine("Next: export_project + refresh_scan so the cache matches the restored project.");
        return Text(report.ToString(), false);
    }

    /// <summary>Resolve + canonicalize the args before the gate sees them, so a token stays valid across pick() vs a literal path.</summary>
    private static (string Operation, string Project, string Zip) RestoreCanonical(JObject a)
    {
        // The portal guard runs on every non-list restore call, including the first call that only
        // returns a plan.
        var project = Need(a, "project");
        JalroLin.Core.Runtime.TiaGuard.EnsurePortalClosed(false);
        var zip = JalroLin.Core.Runtime.ProjectRestore.ResolveZip(project, (string)a["backup"]);
        // Because the zip is resolved here, different ways of naming the same backup yield one
        // operation string: the full project path, a newline, then the resolved zip path.
        return (Path.GetFullPath(project) + "\n" + zip, project, zip);
    }

    private static string RestorePlan(string project, string zip) =>
        "RESTORE PLAN — nothing has been changed.\n" +
        $"  project   {Path.GetFullPath(project)}\n  from      {zip}\n" +
        $"  steps     1 pre-restore backup of the current folder  2 extract to a temp sibling\n            3 rename the current folder to {Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(project)))}.replaced-<time> (kept)  4 move the restored folder into place\n" +
        "\nEvery change since that restore point is set aside. ";

    /// <summary>
    /// Runs after a tool has produced its result; every early exit returns that result unchanged,
    /// and otherwise a deep-cloned copy with the pipeline report appended is returned.
    /// </summary>
    private JObject PostWrite(string name, JObject a, JObject result, JToken id, JToken progressToken)
    {
        // Error results pass through untouched, so a failed write never triggers export or
        // verification.
        if (result == null || (bool?)result["isError"] == true) return result;
        // A call that did not execute, or a result still waiting for approval, has nothing to
        // verify yet.
        if ((CurrentCall is { Executed: false }) || ApprovalPending(result)) return result;
        var ws = WorkspaceFor(a);
        if (ws == null) return result;
        if (Array.IndexOf(NoPipelineTools, name) >= 0) return result;
        if (!IsProjectWrite(name, a)) return result;
        // An absent or JSON-null verify argument falls back to the workspace's AutoVerify; an
        // explicit false turns verification off even when AutoVerify is on.
        var verify = a["verify"] == null || a["verify"].Type == JTokenType.Null ? ws.AutoVerify : IsTrue(a["verify"]);
        var project = (string)a["project"];
        if (!verify || string.IsNullOrEmpty(project)) return result;

        var report = new System.Text.StringBuilder();
        report.AppendLine().AppendLine("── post-write pipeline (export → scan → verify) ──");
        try
        {
            // The snapshot tag comes from the task name when one is given, else the tool name,
            // sanitized by SnapshotTag.
            var tag = SnapshotTag(string.IsNullOrEmpty((string)a["task"]) ? name : (string)a["task"]);
            // Each write gets its own snapshot folder, which holds both the export and the scanned
            // cache.
            var dir = ws.NewSnapshotFolder(tag, DateTime.Now);
            var exports = Path.Combine(dir, "exports");
            var cache = Path.Combine(dir, ".torvenex");

            var export = new List<string> { "export", project, exports };
            // Incremental export is on unless the workspace config explicitly sets
            // pipeline.incremental_export.
            if (ws.Config["pipeline"]?["incremental_export"]?.Value<bool?>() ?? true)
            {
                var previous = PreviousExport(project, ws);
                // With no previous export, or a negative count from Seed, --incremental is not
                // added and the export stays full.
                var carried = previous == null ? -1 :
                    JalroLin.Core.Serialization.IncrementalExport.Seed(previous, exports, Path.GetFileName(project));
                if (carried >= 0)
                {
                    export.Add("--incremental");
                    report.AppendLine($"incremental export over {ws.Relative(previous)} ({carried} file(s) carried over)");
                }
            }
            var exportArgv = export.ToArray();
            // A refused argv throws, which lands in the catch below and is reported as an
            // inconclusive verify.
            var argvFault = ArgvProblem(exportArgv, Array.Empty<string>());
            if (argvFault != null) throw new InvalidOperationException("export refused: " + argvFault);
            (int code, string text) = LiveRunner != null
                ? LiveRunner(exportArgv, progressToken)
                : RunChildVerb(exportArgv, id, progressToken, _protocolOut);
            // Exit codes 0 and 2 both continue to the scan; any other code journals an
            // inconclusive verdict and returns without scanning.
            if (code != 0 && code != 2)
            {
                report.AppendLine($"export failed (exit {code}) — VERIFY INCONCLUSIVE. {Last(text)}");
                ws.Journal.Append("verify", new JObject { ["verdict"] = "inconclusive", ["task"] = (string)a["task"],
                    ["reason"] = "export failed", ["tool"] = name });
                return Append(result, report.ToString());
            }

            // Builds the cache index from the exported files, with scanner messages prefixed on
            // standard error.
            JalroLin.Core.Serialization.ProjectScanner.Scan(exports, cache, msg => Console.Error.WriteLine("[scan] " + msg));
            var post = TorvenexIndex.Open(cache);

            var decl = new JalroLin.Core.Verification.VerifyDeclaration { Task = (string)a["task"] };
            // Caller-supplied verify_targets win; an empty list falls back to the targets the
            // operation itself names.
            var exampleTargets = JalroLin.Core.Verification.VerifyDeclaration
                .FromJson(new JObject { ["targets"] = a["verify_targets"] }).Targets;
            decl.Targets = exampleTargets.Count > 0 ? exampleTargets : DefaultTargets(name, a);
            // For openness_set, every target also counts as an attribute change; the list is
            // copied so the two collections stay independent.
            if (name == "openness_set") decl.AttributeChanges = new List<string>(decl.Targets);

            var baselinePath = BaselinePath(ws);
            // With no active baseline, or when TryOpen fails, the gate still runs with a null
            // before-state, and the verdict then records why no baseline was used.
            var before = baselinePath == null ? null : TorvenexIndex.TryOpen(baselinePath, out _);
            var verdict = JalroLin.Core.Verification.VerifyGate.Run(before, post, decl);
            if (before == null) verdict["baseline"] = baselinePath ?? (ws.IsImplicit
                ? "(none yet — implicit workspace: the next write is verified against the state after this one)"
                : "(none — baseline_set before the change)");
            var result1 = (string)verdict["verdict"];
            // verify.json at the workspace root is overwritten on every verified write and holds
            // only the latest verdict.
            JalroLin.Core.Workspace.AtomicFile.WriteAllText(Path.Combine(ws.Root, "verify.json"),
                verdict.ToString(Formatting.Indented) + "\n");

            // The journal entry's seq ties this verdict to the plan change set and to the report
            // line below.
            var entry = ws.Journal.Append("verify", new JObject
            {
                ["verdict"] = result1,
                ["task"] = decl.Task,
                ["tool"] = name,
                ["snapshot"] = ws.Relative(dir),
                ["targets"] = new JArray(decl.Targets),
            });

            report.Append(JalroLin.Core.Verification.VerifyGate.Render(verdict));
            if (!string.IsNullOrEmpty(decl.Task))
            {
                var plan = ws.LoadPlan();
                var task = plan.Find(decl.Task);
                if (task != null)
                {
                    // The change set is recorded even when the task status cannot move.
                    plan.AddChangeSet(decl.Task, new JObject
                    {
                        ["verify"] = result1, ["journal_seq"] = entry["seq"], ["snapshot"] = ws.Relative(dir),
                    });
                    var current = (string)task["status"];
                    // pass maps to verified and fail to verify_failed; any other verdict leaves
                    // the status alone, and CanMove blocks transitions the plan does not allow.
                    var target = result1 == "pass" ? "verified" : result1 == "fail" ? "verify_failed" : null;
                    if (target != null && JalroLin.Core.Workspace.Plan.CanMove(current, target))
                    {
                        plan.Move(decl.Task, target, "post-write verify " + result1);
                        report.AppendLine($"Task {decl.Task}: {current} → {target}.");
                    }
                    plan.Save();
                }
            }

            // The served index and cache switch only after every earlier step has succeeded; any
            // throw above keeps the previous snapshot in service.
            _index = post;
            _cachePath = cache;
            report.AppendLine($"Serving the new snapshot: {ws.Relative(cache)} (journal #{entry["seq"]}).");

            // An implicit workspace gets a rolling baseline, so each write is checked against the
            // state left by the one before it.
            if (ws.IsImplicit)
            {
                ws.SetBaseline("after-previous-write", cache,
                    "the project after the latest verified write (set automatically)");
                report.AppendLine("Rolling baseline 'after-previous-write' → this snapshot: the next write is verified against it.");
            }

            if (ws.KeepSnapshots is { } keep)
            {
                // The folder created by this call is excluded, so pruning never removes the
                // snapshot now being served.
                var pruned = ws.PruneSnapshots(keep, new[] { dir });   // never the folder still being written
                if (pruned > 0) report.AppendLine($"Removed {pruned} older snapshot(s); this workspace keeps the newest {keep} (pipeline.keep_snapshots).");
            }

            var annotated = Append(result, report.ToString());
            // Any existing _meta object is kept, and the verdict is added to it so callers can
            // read the outcome without parsing the text.
            annotated["_meta"] = result["_meta"] as JObject ?? new JObject();
            annotated["_meta"]["verdict"] = result1;
            return annotated;
        }
        catch (Exception failure)
        {
            // Any exception, from export, scan, gate or plan alike, turns the outcome into an
            // inconclusive verify.
            report.AppendLine("post-write pipeline failed — VERIFY INCONCLUSIVE: " + failure.GetBaseException().Message);
            // A failing journal append is swallowed so that the report still reaches the caller.
            try
            {
                ws.Journal.Append("verify", new JObject
                {
                    ["verdict"] = "inconclusive", ["task"] = (string)a["task"],
                    ["reason"] = failure.GetBaseException().Message, ["tool"] = name,
                });
            }
            catch { }
            return Append(result, report.ToString());
        }
    }

    /// <summary>
    /// Resolves the active baseline's cache folder against the workspace root; returns null when
    /// the config has no baselines array or no entry matches the active name.
    /// </summary>
    private static string BaselinePath(JalroLin.Core.Workspace.ProjectWorkspace ws)
    {
        var entry = (ws.Config["baselines"] as JArray)?.OfType<JObject>()
            .FirstOrDefault(b => (string)b["name"] == ws.ActiveBaseline);
        return entry == null ? null : Path.GetFullPath(Path.Combine(ws.Root, (string)entry["cache"]));
    }

    /// <summary>
    /// What to check after a write when the caller named nothing: the objects the operation names.
    /// </summary>
    internal static List<string> DefaultTargets(string tool, JObject a)
    {
        // For import_block the target is the XML file name without its extension, so
        // blocks/Motor_FB.xml gives Motor_FB.
        var list = new List<string>();
        if (tool == "import_block" && a["block_xml"] != null)
            list.Add(Path.GetFileNameWithoutExtension((string)a["block_xml"]));
        else if (tool == "build_from_source")
        {
            var folder = (string)a["source_folder"];
            // Walks all subfolders; only the five listed extensions count, compared
            // case-insensitively.
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                foreach (var file in Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories))
                {
                    switch (Path.GetExtension(file).ToLowerInvariant())
                    {
                        case ".scl":
                        case ".db":
                        case ".udt":
                        case ".xml":
                        case ".awl": list.Add(Path.GetFileNameWithoutExtension(file)); break;
                    }
                }
            // A malformed delete_blocks value throws ArgumentException, which is ignored so that
            // the file-based targets are still returned.
            try { list.AddRange(NameList(a["delete_blocks"], "delete_blocks")); } catch (ArgumentException) { }
        }
        else if (tool == "openness_set" || tool == "openness_invoke")
            list.AddRange(ExplorerVerifyTargets(a));
        else if (tool == "scl_apply")
            list.AddRange(SclUnitNames((string)a["scl_text"]));
        // Duplicates are removed ignoring case, and the first spelling seen is kept.
        return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The export to diff against: the one behind the CURRENT snapshot — that is the project state the last write
    /// left — else the newest snapshot folder holding one, else none (the export falls back to a full one).
    /// </summary>
    internal string PreviousExport(string project, JalroLin.Core.Workspace.ProjectWorkspace ws)
    {
        // A folder qualifies only if it exists, has a readable export manifest, and that manifest
        // names this project's file name, compared ignoring case.
        var name = Path.GetFileName(project);
        bool Usable(string folder)
        {
            var m = Directory.Exists(folder) ? JalroLin.Core.Serialization.ExportManifest.Read(folder) : null;
            return m != null && string.Equals(m.Project ?? "", name, StringComparison.OrdinalIgnoreCase);
        }
        // The source recorded in the index currently being served is tried first.
        var current = (string)_index?.Project?["source"];
        if (!string.IsNullOrWhiteSpace(current) && Usable(current))
            return Path.GetFullPath(current);
        // When the workspace is null, the path stays null, Directory.Exists returns false, and the
        // method returns null.
        var snapshots = ws?.PathOf("snapshots") ?? (ws == null ? null : Path.Combine(ws.Root, "snapshots"));
        if (!Directory.Exists(snapshots)) return null;
        // Folders whose name yields an order key come first, sorted descending by that key;
        // folders without a key follow, sorted descending by name.
        foreach (var folder in Directory.GetDirectories(snapshots)
                     .OrderBy(d => JalroLin.Core.Workspace.ProjectWorkspace.SnapshotOrderKey(Path.GetFileName(d)) == null)
                     .ThenByDescending(d => JalroLin.Core.Workspace.ProjectWorkspace.SnapshotOrderKey(Path.GetFileName(d)) ?? Path.GetFileName(d), StringComparer.Ordinal))
        {
            var candidate = Path.Combine(folder, "exports");
            if (Usable(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>A file-name safe tag: ASCII letters/digits, - and _ stay, everything else becomes _.</summary>
    internal static string SnapshotTag(string tag)
    {
        // && binds tighter than ||, so '-' and '_' are always kept; non-ASCII letters are
        // replaced, so "Task 4/ä" becomes "Task_4__", and null or empty input yields "write".
        var safe = new System.Text.StringBuilder();
        foreach (var c in tag ?? "")
            safe.Append(char.IsLetterOrDigit(c) && c < 128 || c is '-' or '_' ? c : '_');
        return safe.Length == 0 ? "write" : safe.ToString();
    }

    private static string Last(string s)
    {
        // Carriage returns are stripped, the text is trimmed, and the last line is taken; null
        // input yields an empty string.
        var lines = (s ?? "").Replace("\r", "").Trim().Split('\n');
        return lines.LastOrDefault() ?? "";
    }

    private static JObject Append(JObject result, string extra)
    {
        // Works on a deep clone so the caller's result object is never mutated.
        var clone = (JObject)result.DeepClone();
        var content = clone["content"] as JArray;
        // When there is no content array, or its first item has no text, the whole content is
        // replaced by a single text item holding only the appended report.
        if (content != null && content.Count > 0 && content[0]["text"] != null)
            content[0]["text"] = (string)content[0]["text"] + extra;
        else
            clone["content"] = new JArray { new JObject { ["type"] = "text", ["text"] = extra } };
        return clone;
    }

    /// <summary>Definitions for the offline model workflow (templates → equipment model → generation → SimHarness).</summary>
    private static JArray ModelToolDefinitions()
    {
        // Declares two tools; template_show requires id, while template_list has no required
        // arguments.
        var tools = new JArray();
        tools.Add(Tool("template_list",
            "List the equipment templates (built-in, %APPDATA%\\JalroLin\\templates overrides, <workspace>/templates overrides) with version, FB name, signal/alarm counts and where each comes from. Templates are the building blocks of model/equipment.json (model_validate / model_generate).",
            Props(("category", "string", "Filter: equipment | channel | control | comms | system.")), Array.Empty<string>()));
        tools.Add(Tool("template_show",
            "Show one template: signals (role, direction, type, required), parameters with defaults and units, HMI commands and statuses, interlock input, ISA-18.2 alarms, compliance notes (to confirm), SimHarness tests, and the SclSelfCheck result. include_source=true adds fb.scl.",
            Props(("id", "string", "Template id, e.g. motor_dol."),
                  ("include_source", "boolean", "Include fb.scl / udt.scl.")), new[] { "id" }));
        return tools;
    }

    /// <summary>
    /// Templates are reloaded on every call, using the workspace root when a workspace exists and
    /// null otherwise.
    /// </summary>
    private JalroLin.Core.Generation.Templates.TemplateLibrary.LoadResult LoadTemplates() =>
        JalroLin.Core.Generation.Templates.TemplateLibrary.Load(Workspace?.Root);

    /// <summary>Offline model workflow: template catalogue and inspection.</summary>
    private JObject ModelCallTool(string name, JObject a, JToken id, JToken progressToken)
    {
        switch (name)
        {
            case "template_list":  return TemplateList(a);
            case "template_show":  return TemplateShow(a);
            // Names not handled here are passed to ModelCallToolMore.
            default: return ModelCallToolMore(name, a, id, progressToken);
        }
    }

    private JObject TemplateList(JObject a)
    {
        var lib = LoadTemplates();
        // A missing category lists every template; the output is sorted by category and then by
        // id.
        var cat = (string)a?["category"];
        var sb = new System.Text.StringBuilder();
        var list = lib.Templates.Values
            .Where(t => cat == null || string.Equals(t.Category, cat, StringComparison.OrdinalIgnoreCase))
            .OrderBy(t => t.Category).ThenBy(t => t.Id).ToList();
        sb.AppendLine($"{list.Count} template(s):");
        foreach (var t in list)
            sb.AppendLine($"- {t.Id} v{t.Version} [{t.Category}] FB \"{t.Fb}\" — {t.Signals.Count} signals, {t.Alarms.Count} alarms" +
                          (t.Origin != "builtin" ? $" ({t.Origin}: {t.OriginPath})" : "") + "\n    " + t.Description);
        foreach (var o in lib.Overrides) sb.AppendLine("override: " + o);
        foreach (var p in lib.Problems) sb.AppendLine("PROBLEM: " + p);
        sb.AppendLine("\nNext: template_show id=<id>; write model/equipment.json and call model_validate.");
        return Text(sb.ToString(), false);
    }

    private JObject TemplateShow(JObject a)
    {
        var id = Need(a, "id");
        var lib = LoadTemplates();
        // An unknown id returns an error that lists all known ids in sorted order.
        if (!lib.Templates.TryGetValue(id, out var t))
            return Text("No template '" + id + "'. Known: " + string.Join(", ", lib.Templates.Keys.OrderBy(k => k)), true);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{t.Id} v{t.Version} — {t.Title} (FB \"{t.Fb}\"{(t.Udt != null ? ", UDT \"" + t.Udt + "\"" : "")}, {t.Origin})");
        sb.AppendLine(t.Description);
        if (!string.IsNullOrEmpty(t.Docs)) sb.AppendLine(t.Docs);
        sb.AppendLine("\nSignals (io roles):");
        foreach (var s in t.Signals)
            sb.AppendLine($"  {s.Role,-14} %{s.Dir} {s.Type,-5} → {s.Param}  tag <{s.Dir}>_<tag>_{s.TagSuffix}{(s.Required ? "" : " (optional)")}  {s.Comment}");
        if (t.Parameters.Count > 0)
        {
            sb.AppendLine("Parameters:");
            foreach (var p in t.Parameters) sb.AppendLine($"  {p.Name} : {p.Type} := {p.Default}{(p.Unit != null ? " " + p.Unit : "")}  {p.Comment}");
        }
        if (t.Commands.Count > 0) sb.AppendLine("HMI commands: " + string.Join(", ", t.Commands.Select(c => c.Name)));
        if (t.Statuses.Count > 0) sb.AppendLine("HMI statuses: " + string.Join(", ", t.Statuses.Select(c => c.Name)));
        if (t.Interlock != null) sb.AppendLine($"Interlock input: {t.Interlock} (TRUE = permitted; fed from the model's interlocks)");
        if (t.Requires.Count > 0) sb.AppendLine("Requires: " + string.Join(", ", t.Requires));
        if (t.Alarms.Count > 0)
        {
            sb.AppendLine("Alarms (ISA-18.2):");
            foreach (var al in t.Alarms)
                sb.AppendLine($"  {al.Id}: {{idb}}.{al.Trigger} [{al.Priority}, {al.Category}, {al.Class}] \"{al.Text.Values.FirstOrDefault()}\" — cause: {al.Cause}; consequence: {al.Consequence}; action: {al.Action}");
        }
        foreach (var as_ in t.Assumptions) sb.AppendLine("Assumption per instance (to confirm): " + as_);
        foreach (var n in t.ComplianceNotes) sb.AppendLine("Compliance note (to confirm, not an approval): " + n);
        if (!string.IsNullOrEmpty(t.PlantModel)) sb.AppendLine("Plant model: " + t.PlantModel);
        sb.AppendLine($"Tests: {t.Tests.Count} SimHarness case(s)");
        // Problems from the template's own Validate and from SclSelfCheck on its FB source are
        // combined; an empty combined list prints clean.
        var self = t.Validate().Concat(JalroLin.Core.Generation.Templates.SclSelfCheck.Check(t.FbSource, t)).ToList();
        sb.AppendLine(self.Count == 0 ? "SclSelfCheck: clean" : "SclSelfCheck:\n  " + string.Join("\n  ", self));
        // The source is included only when include_source is a JSON true.
        if ((bool?)a["include_source"] == true)
        {
            sb.AppendLine("\n--- fb.scl ---\n" + t.FbSource);
            if (t.UdtSource != null) sb.AppendLine("--- udt.scl ---\n" + t.UdtSource);
        }
        return Text(sb.ToString(), false);
    }
}
