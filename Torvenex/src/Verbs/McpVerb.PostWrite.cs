/*
 * Runs a verification pipeline after a tool call has written to a project, and handles the
 * template and equipment-model tools. PostWrite exports the project into a new snapshot folder,
 * scans the export into an index cache and checks it against the active baseline. It then records
 * the verdict in verify.json, the workspace journal and the task plan, and appends a report to the
 * tool result. After a verified write, _index and _cachePath point at the new snapshot, and
 * PreviousExport reads _index to seed the next incremental export. Model tool names pass from
 * ModelCallTool to ModelCallToolMore to ModelHelpersCallTool, each handling its own names and
 * forwarding the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;
using JalroLin.Core.Generation.Model;
using JalroLin.Core.Generation.Templates;
using JalroLin.Core.Serialization;
using JalroLin.Core.Verification;
using JalroLin.Core.Workspace;

namespace Torvenex.Verbs
{
    public sealed partial class McpVerb : IVerb
    {
        /// <summary>
        /// Returns the tool result unchanged when verification does not apply, otherwise a deep
        /// copy with the pipeline report appended; failures in the pipeline make the verdict
        /// inconclusive rather than turning the result into an error.
        /// </summary>
        JObject PostWrite(string name, JObject a, JObject result, JToken id, JToken progressToken)
        {
            // A null result or one flagged isError is passed back as is, so a failed write is
            // never verified.
            if (result == null || ((bool?)result["isError"]).GetValueOrDefault()) return result;
            // && binds tighter than ||, so this returns when the current call exists but has not
            // executed, or when the result is still waiting for approval.
            if (CurrentCall != null && !CurrentCall.Executed || ApprovalPending(result)) return result;

            var ws = WorkspaceFor(a, false);
            if (ws == null) return result;
            if (Array.IndexOf(NoPipelineTools, name) >= 0) return result;
            if (!IsProjectWrite(name, a)) return result;

            // An absent or JSON-null verify argument falls back to the workspace's AutoVerify
            // setting; any other value goes through IsTrue.
            bool verify = a["verify"] == null || a["verify"].Type == JTokenType.Null ? ws.AutoVerify : IsTrue(a["verify"]);
            var project = (string)a["project"];
            // Without a project path there is nothing to export, so verification is skipped even
            // when requested.
            if (!verify || string.IsNullOrEmpty(project)) return result;

            var sb = new StringBuilder();
            sb.AppendLine().AppendLine("── post-write pipeline (export → scan → verify) ──");
            try
            {
                // The snapshot folder is named after the task when one is given, else after the
                // tool, reduced by SnapshotTag to safe characters.
                var tag = SnapshotTag(string.IsNullOrEmpty((string)a["task"]) ? name : (string)a["task"]);
                var snapshot = ws.NewSnapshotFolder(tag, DateTime.Now);
                var exports = Path.Combine(snapshot, "exports");
                var cache = Path.Combine(snapshot, ".torvenex");

                var argv = new List<string> { "export", project, exports };
                // A missing pipeline.incremental_export setting counts as true.
                if (((bool?)ws.Config["pipeline"]?["incremental_export"]).GetValueOrDefault(true))
                {
                    var previous = PreviousExport(project, ws);
                    // -1 stands for no previous export; only a non-negative count from Seed adds
                    // --incremental to the export arguments.
                    var carried = previous == null ? -1 : IncrementalExport.Seed(previous, exports, Path.GetFileName(project));
                    if (carried >= 0)
                    {
                        argv.Add("--incremental");
                        sb.AppendLine($"incremental export over {ws.Relative(previous)} ({carried} file(s) carried over)");
                    }
                }

                var args = argv.ToArray();
                // The argument list is checked before any process runs; a problem becomes an
                // exception and so an inconclusive verdict in the catch below.
                var problem = ArgvProblem(args, Array.Empty<string>());
                if (problem != null) throw new InvalidOperationException("export refused: " + problem);

                int exit;
                string output;
                // LiveRunner, when set, replaces running the export as a child verb.
                if (LiveRunner == null) (exit, output) = RunChildVerb(args, id, progressToken, _protocolOut);
                else (exit, output) = LiveRunner(args, progressToken);

                // Exit codes 0 and 2 both count as a finished export; any other code stops here
                // and leaves _index and the baseline untouched.
                if (exit != 0 && exit != 2)
                {
                    sb.AppendLine($"export failed (exit {exit}) — VERIFY INCONCLUSIVE. {Last(output)}");
                    ws.Journal.Append("verify", new JObject
                    {
                        ["verdict"] = "inconclusive",
                        ["task"] = (string)a["task"],
                        ["reason"] = "export failed",
                        ["tool"] = name
                    });
                    // Only the last line of the export output goes into the report.
                    return Append(result, sb.ToString());
                }

                // The scan reads the exported files and writes the index cache into the snapshot's
                // .torvenex folder, with its messages going to standard error.
                ProjectScanner.Scan(exports, cache, msg => Console.Error.WriteLine("[scan] " + msg));
                var index = TorvenexIndex.Open(cache);

                var decl = new VerifyDeclaration { Task = (string)a["task"] };
                // verify_targets is wrapped in an object so FromJson can parse it; an empty list
                // falls back to targets derived from the tool's own arguments.
                var targets = VerifyDeclaration.FromJson(new JObject { ["targets"] = a["verify_targets"] }).Targets;
                decl.Targets = targets.Count > 0 ? targets : DefaultTargets(name, a);
                // For openness_set, every target is also declared as an attribute change.
                if (name == "openness_set") decl.AttributeChanges = new List<string>(decl.Targets);

                var baselinePath = BaselinePath(ws);
                // A baseline that cannot be opened is treated the same as no baseline, and the
                // report then says why there is none.
                var baseline = baselinePath == null ? null : TorvenexIndex.TryOpen(baselinePath, out _);
                var report = VerifyGate.Run(baseline, index, decl);
                if (baseline == null)
                    report["baseline"] = baselinePath ?? (ws.IsImplicit
                        ? "(none yet — implicit workspace: the next write is verified against the state after this one)"
                        : "(none — baseline_set before the change)");

                var verdict = (string)report["verdict"];
                // verify.json holds only the latest report and is rewritten on every run.
                AtomicFile.WriteAllText(Path.Combine(ws.Root, "verify.json"), report.ToString(Formatting.Indented) + "\n");
                // The journal entry returned here supplies the seq number cited in the plan and in
                // the report.
                var entry = ws.Journal.Append("verify", new JObject
                {
                    ["verdict"] = verdict,
                    ["task"] = decl.Task,
                    ["tool"] = name,
                    ["snapshot"] = ws.Relative(snapshot),
                    ["targets"] = new JArray(decl.Targets)
                });
                sb.Append(VerifyGate.Render(report));

                // The plan is touched only when a task was named and the plan contains it.
                if (!string.IsNullOrEmpty(decl.Task))
                {
                    var plan = ws.LoadPlan();
                    var item = plan.Find(decl.Task);
                    if (item != null)
                    {
                        plan.AddChangeSet(decl.Task, new JObject
                        {
                            ["verify"] = verdict,
                            ["journal_seq"] = entry["seq"],
                            ["snapshot"] = ws.Relative(snapshot)
                        });
                        var from = (string)item["status"];
                        // pass moves the task to verified and fail to verify_failed; any other
                        // verdict only records the change set and leaves the status alone.
                        var to = verdict == "pass" ? "verified" : verdict == "fail" ? "verify_failed" : null;
                        if (to != null && Plan.CanMove(from, to))
                        {
                            plan.Move(decl.Task, to, "post-write verify " + verdict);
                            sb.AppendLine("Task " + decl.Task + ": " + from + " → " + to + ".");
                        }
                        // Saved even when no move happened, so the change set is persisted.
                        plan.Save();
                    }
                }

                // The served index switches to the new snapshot only after the verdict has been
                // recorded.
                _index = index;
                _cachePath = cache;
                sb.AppendLine($"Serving the new snapshot: {ws.Relative(cache)} (journal #{entry["seq"]}).");

                // In an implicit workspace each verified write becomes the baseline for the next
                // one.
                if (ws.IsImplicit)
                {
                    ws.SetBaseline("after-previous-write", cache, "the project after the latest verified write (set automatically)");
                    sb.AppendLine("Rolling baseline 'after-previous-write' → this snapshot: the next write is verified against it.");
                }

                var keep = ws.KeepSnapshots;
                if (keep.HasValue)
                {
                    // The new snapshot is passed in together with the count to keep, and the
                    // report mentions pruning only when something was removed.
                    var removed = ws.PruneSnapshots(keep.Value, new[] { snapshot });
                    if (removed > 0)
                        sb.AppendLine($"Removed {removed} older snapshot(s); this workspace keeps the newest {keep.Value} (pipeline.keep_snapshots).");
                }

                var done = Append(result, sb.ToString());
                // The verdict is also exposed in _meta, next to any _meta the original result
                // carried.
                done["_meta"] = result["_meta"] as JObject ?? new JObject();
                done["_meta"]["verdict"] = verdict;
                return done;
            }
            catch (Exception ex)
            {
                // Any exception in the pipeline is reported with its innermost message as an
                // inconclusive verdict.
                sb.AppendLine("post-write pipeline failed — VERIFY INCONCLUSIVE: " + ex.GetBaseException().Message);
                try
                {
                    // A failing journal write is swallowed so it cannot replace the tool result
                    // with an exception.
                    ws.Journal.Append("verify", new JObject
                    {
                        ["verdict"] = "inconclusive",
                        ["task"] = (string)a["task"],
                        ["reason"] = ex.GetBaseException().Message,
                        ["tool"] = name
                    });
                }
                catch { }
                return Append(result, sb.ToString());
            }
        }

        /// <summary>
        /// Looks up the baseline entry whose name equals ActiveBaseline in the config's baselines
        /// array and returns its cache path made absolute against the workspace root; returns null
        /// when there is no array or no matching entry.
        /// </summary>
        static string BaselinePath(ProjectWorkspace ws)
        {
            var active = (ws.Config["baselines"] as JArray)?.OfType<JObject>()
                                                          .FirstOrDefault(x => (string)x["name"] == ws.ActiveBaseline);
            return active == null ? null : Path.GetFullPath(Path.Combine(ws.Root, (string)active["cache"]));
        }

        /// <summary>
        /// Derives verification targets from a tool's arguments when none were given, removing
        /// duplicates case-insensitively while keeping the first spelling; for example Motor from
        /// Motor.scl and motor from motor.xml leave only Motor.
        /// </summary>
        internal static List<string> DefaultTargets(string tool, JObject a)
        {
            var targets = new List<string>();
            switch (tool)
            {
                case "import_block":
                    // The block file name without its extension is the target, so FB_Pump.xml
                    // yields FB_Pump.
                    if (a["block_xml"] != null) targets.Add(Path.GetFileNameWithoutExtension((string)a["block_xml"]));
                    break;
                case "build_from_source":
                    var folder = (string)a["source_folder"];
                    // A missing or nonexistent source folder adds no files, but delete_blocks are
                    // still collected.
                    if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                    {
                        // Searches subfolders too, and only the listed source extensions count,
                        // compared in lower case.
                        foreach (var file in Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories))
                        {
                            var ext = Path.GetExtension(file).ToLowerInvariant();
                            if (ext == ".scl" || ext == ".db" || ext == ".udt" || ext == ".xml" || ext == ".awl")
                                targets.Add(Path.GetFileNameWithoutExtension(file));
                        }
                    }
                    // A malformed delete_blocks value is ignored so the targets already found are
                    // kept.
                    try { targets.AddRange(NameList(a["delete_blocks"], "delete_blocks")); }
                    catch (ArgumentException) { }
                    break;
                case "openness_set":
                case "openness_invoke":
                    targets.AddRange(ExplorerVerifyTargets(a));
                    break;
                case "scl_apply":
                    targets.AddRange(SclUnitNames((string)a["scl_text"]));
                    break;
            }
            // Tools without a case here get an empty list.
            return targets.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Finds the most recent export of the same project to seed an incremental export,
        /// returning null when none is usable.
        /// </summary>
        internal string PreviousExport(string project, ProjectWorkspace ws)
        {
            var name = Path.GetFileName(project);

            bool Usable(string folder)
            {
                // A folder is usable only when it exists, has a readable manifest, and the
                // manifest's project name matches case-insensitively; a missing project name
                // compares as empty.
                var manifest = Directory.Exists(folder) ? ExportManifest.Read(folder) : null;
                return manifest != null && string.Equals(manifest.Project ?? "", name, StringComparison.OrdinalIgnoreCase);
            }

            // The export behind the currently served index is tried first.
            var source = (string)_index?.Project?["source"];
            if (!string.IsNullOrWhiteSpace(source) && Usable(source)) return Path.GetFullPath(source);

            // Uses the workspace's configured snapshots path, else Root/snapshots, and gives up
            // without a workspace.
            var snapshots = ws?.PathOf("snapshots") ?? (ws == null ? null : Path.Combine(ws.Root, "snapshots"));
            if (snapshots == null || !Directory.Exists(snapshots)) return null;

            // Folders with a recognized order key sort first (false sorts before true), newest key
            // first; folders without a key follow, ordered by name descending, compared ordinally.
            foreach (var dir in Directory.GetDirectories(snapshots)
                                         .OrderBy(d => ProjectWorkspace.SnapshotOrderKey(Path.GetFileName(d)) == null)
                                         .ThenByDescending(d => ProjectWorkspace.SnapshotOrderKey(Path.GetFileName(d)) ?? Path.GetFileName(d), StringComparer.Ordinal))
            {
                var exports = Path.Combine(dir, "exports");
                if (Usable(exports)) return exports;
            }
            return null;
        }

        /// <summary>
        /// Keeps ASCII letters, digits, '-' and '_' and replaces every other character with '_';
        /// for example "Add pump #2" becomes "Add_pump__2", and a null or empty tag becomes
        /// "write".
        /// </summary>
        internal static string SnapshotTag(string tag)
        {
            var sb = new StringBuilder();
            foreach (var c in tag ?? "")
                sb.Append(char.IsLetterOrDigit(c) && c < 128 || c == '-' || c == '_' ? c : '_');
            return sb.Length == 0 ? "write" : sb.ToString();
        }

        /// <summary>
        /// Returns the last line of the trimmed text with carriage returns removed, or an empty
        /// string for null; "a\r\nb\n" gives "b".
        /// </summary>
        static string Last(string s) => (s ?? "").Replace("\r", "").Trim().Split('\n').LastOrDefault() ?? "";

        /// <summary>
        /// Works on a deep copy so the caller's result stays unchanged.
        /// </summary>
        static JObject Append(JObject result, string extra)
        {
            var copy = (JObject)result.DeepClone();
            // The text is appended to the first content item when it has text; otherwise the whole
            // content array is replaced by a single text item.
            if (copy["content"] is JArray content && content.Count > 0 && content[0]["text"] != null)
                content[0]["text"] = (string)content[0]["text"] + extra;
            else
                copy["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = extra });
            return copy;
        }

        /// <summary>
        /// Schema entries for the two template tools, with id required only for template_show.
        /// </summary>
        static JArray ModelToolDefinitions()
        {
            return new JArray
            {
                Tool("template_list",
                    "List the equipment templates (built-in, %APPDATA%\\JalroLin\\templates overrides, <workspace>/templates overrides) with " +
                    "version, FB name, signal/alarm counts and where each comes from. Templates are the building blocks of " +
                    "model/equipment.json (model_validate / model_generate).",
                    Props(("category", "string", "Filter: equipment | channel | control | comms | system.")), Array.Empty<string>()),

                Tool("template_show",
                    "Show one template: signals (role, direction, type, required), parameters with defaults and units, HMI commands and " +
                    "statuses, interlock input, ISA-18.2 alarms, compliance notes (to confirm), SimHarness tests, and the SclSelfCheck result. " +
                    "include_source=true adds fb.scl.",
                    Props(("id",             "string",  "Template id, e.g. motor_dol."),
                          ("include_source", "boolean", "Include fb.scl / udt.scl.")),
                    new[] { "id" })
            };
        }

        /// <summary>
        /// Passes the workspace root, or null without a workspace, to the library loader.
        /// </summary>
        TemplateLibrary.LoadResult LoadTemplates() => TemplateLibrary.Load(Workspace?.Root);

        /// <summary>
        /// Handles the template tools and forwards every other name down the chain.
        /// </summary>
        JObject ModelCallTool(string name, JObject a, JToken id, JToken progressToken)
        {
            switch (name)
            {
                case "template_list": return TemplateList(a);
                case "template_show": return TemplateShow(a);
                default: return ModelCallToolMore(name, a, id, progressToken);
            }
        }

        /// <summary>
        /// Lists templates sorted by category then id, with overrides and load problems reported
        /// after the list.
        /// </summary>
        JObject TemplateList(JObject a)
        {
            var lib = LoadTemplates();
            // A missing category lists every template; a given one is matched case-insensitively.
            var cat = (string)a?["category"];
            var sb = new StringBuilder();

            var list = lib.Templates.Values
                          .Where(t => cat == null || string.Equals(t.Category, cat, StringComparison.OrdinalIgnoreCase))
                          .OrderBy(t => t.Category).ThenBy(t => t.Id).ToList();
            sb.AppendLine(list.Count + " template(s):");
            foreach (var t in list)
                sb.AppendLine($"- {t.Id} v{t.Version} [{t.Category}] FB \"{t.Fb}\" — {t.Signals.Count} signals, {t.Alarms.Count} alarms"
                    + (t.Origin != "builtin" ? " (" + t.Origin + ": " + t.OriginPath + ")" : "") + "\n    " + t.Description);
            foreach (var o in lib.Overrides) sb.AppendLine("override: " + o);
            foreach (var p in lib.Problems) sb.AppendLine("PROBLEM: " + p);
            sb.AppendLine("\nNext: template_show id=<id>; write model/equipment.json and call model_validate.");
            return Text(sb.ToString());
        }

        /// <summary>
        /// Prints one template's signals, parameters, HMI interface, alarms, notes and self-check
        /// result; an unknown id returns an error that lists the known ids in order.
        /// </summary>
        JObject TemplateShow(JObject a)
        {
            var id = Need(a, "id");
            var lib = LoadTemplates();
            if (!lib.Templates.TryGetValue(id, out var t))
                return Text("No template '" + id + "'. Known: " + string.Join(", ", lib.Templates.Keys.OrderBy(k => k)), true);

            var sb = new StringBuilder();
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
            if (t.Interlock != null) sb.AppendLine("Interlock input: " + t.Interlock + " (TRUE = permitted; fed from the model's interlocks)");
            if (t.Requires.Count > 0) sb.AppendLine("Requires: " + string.Join(", ", t.Requires));
            if (t.Alarms.Count > 0)
            {
                sb.AppendLine("Alarms (ISA-18.2):");
                foreach (var al in t.Alarms)
                    sb.AppendLine($"  {al.Id}: {{idb}}.{al.Trigger} [{al.Priority}, {al.Category}, {al.Class}] \"{al.Text.Values.FirstOrDefault()}\" — cause: {al.Cause}; consequence: {al.Consequence}; action: {al.Action}");
            }
            foreach (var x in t.Assumptions) sb.AppendLine("Assumption per instance (to confirm): " + x);
            foreach (var x in t.ComplianceNotes) sb.AppendLine("Compliance note (to confirm, not an approval): " + x);
            if (!string.IsNullOrEmpty(t.PlantModel)) sb.AppendLine("Plant model: " + t.PlantModel);
            sb.AppendLine($"Tests: {t.Tests.Count} SimHarness case(s)");

            // Template validation and the SCL self-check on the FB source are combined, and
            // "clean" is printed only when both report nothing.
            var problems = t.Validate().Concat(SclSelfCheck.Check(t.FbSource, t)).ToList();
            sb.AppendLine(problems.Count == 0 ? "SclSelfCheck: clean" : "SclSelfCheck:\n  " + string.Join("\n  ", problems));
            // Source is included only for an explicit true; a missing value casts to null and
            // fails the comparison.
            if (((bool?)a["include_source"]) == true)
            {
                sb.AppendLine("\n--- fb.scl ---\n" + t.FbSource);
                if (t.UdtSource != null) sb.AppendLine("--- udt.scl ---\n" + t.UdtSource);
            }
            return Text(sb.ToString());
        }

        /// <summary>
        /// Schema entries for model_validate, model_generate, model_from_io_list and
        /// template_extract.
        /// </summary>
        static JArray ModelGenToolDefinitions()
        {
            return new JArray
            {
                Tool("model_validate",
                    "Check the equipment model (<workspace>/model/equipment.json, schema jalrolin.equipment/1) without TIA Portal: " +
                    "templates exist, io roles and addresses (direction, size, clashes across the whole model), params, interlocks " +
                    "and cross-references (TAG.status), alarm overrides, cultures and CPU family. Errors block model_generate; " +
                    "warnings (unwired inputs, missing translations) are listed.",
                    Props(("model", "string", "Model file (default: <workspace>/model/equipment.json).")), Array.Empty<string>()),

                Tool("model_generate",
                    "Generate a build_from_source folder from the equipment model into <workspace>/build/<batch>/: UDTs, the used " +
                    "template FBs, instance DBs, the DB_HMI command/status interface DB, Equipment/Comms/CyclicControl FCs with interlocks, " +
                    "tag tables per area, alarms in every culture, SimHarness specs, Markdown docs (equipment list, as-built I/O, ISA-18.2 alarm list, " +
                    "HMI interface manual) and generation.json. The HMI interface is frozen: a regeneration that would rename/remove a DB_HMI member or move " +
                    "a status bit or alarm number is REFUSED (model/hmi-interface.lock.json). Template assumptions and compliance notes go to " +
                    "the assumptions register as 'to confirm'. Touches no TIA project: review, then build_from_source dry_run=true.",
                    Props(("model",     "string",  "Model file (default: <workspace>/model/equipment.json)."),
                          ("batch",     "string",  "Batch folder name (default: next batch-NNN)."),
                          ("out",       "string",  "Output folder (default: <workspace>/build/<batch>; required without a workspace)."),
                          ("overwrite", "boolean", "Replace an existing batch folder.")),
                    Array.Empty<string>()),

                Tool("model_from_io_list",
                    "Draft model/equipment.json from an I/O list (CSV/XLSX/tab text with name, address, type, comment, table): tags like " +
                    "I_BP1_Running / Q_BP1_Run are grouped by equipment and matched to the template whose signals fit best. Every guess is " +
                    "written to the assumptions register as 'to confirm'. Writes model/equipment.draft.json when a model already exists.",
                    Props(("io_list",    "string", "I/O list file."),
                          ("out",        "string", "Model file to write (default model/equipment.json, or .draft.json if it exists)."),
                          ("cpu_family", "string", "S7-1200 | S7-1500 (default S7-1500)."),
                          ("tia_version", "string", "e.g. V19.")),
                    new[] { "io_list" }),

                Tool("template_extract",
                    "Turn an FB from the scanned project (cache) into a template skeleton in <workspace>/templates/<id>/ (template.json + " +
                    "fb.scl): interface → parameters and statuses; the body is copied only when the block's fidelity is native SCL. Signals, alarms and tests are left for you; " +
                    "template_show runs SclSelfCheck on it.",
                    Props(("block",  "string",  "FB name or id in the cache."),
                          ("id",     "string",  "New template id (lower_snake_case)."),
                          ("out",    "string",  "Template library folder (default: <workspace>/templates; required without a workspace)."),
                          ("overwrite", "boolean", "Replace an existing folder.")),
                    new[] { "block", "id" })
            };
        }

        /// <summary>
        /// A given model path is used as is when rooted or when there is no workspace, else
        /// resolved under the workspace root; with neither a model argument nor a workspace it
        /// throws MissingToolArgumentException.
        /// </summary>
        string ModelPath(JObject a)
        {
            var m = (string)a?["model"];
            if (!string.IsNullOrEmpty(m))
                return Workspace == null || Path.IsPathRooted(m) ? m : Path.Combine(Workspace.Root, m);
            if (Workspace == null) throw new MissingToolArgumentException("model (no workspace: pass model=<path to equipment.json>, or call workspace_init first)");
            return Path.Combine(Workspace.Root, "model", "equipment.json");
        }

        /// <summary>
        /// Second link of the dispatch chain: the two model tools here, everything else to
        /// ModelHelpersCallTool.
        /// </summary>
        JObject ModelCallToolMore(string name, JObject a, JToken id, JToken progressToken)
        {
            switch (name)
            {
                case "model_validate": return ModelValidate(a);
                case "model_generate": return ModelGenerate(a);
                default: return ModelHelpersCallTool(name, a, id, progressToken);
            }
        }

        (EquipmentModel Model, string Text, JObject Error) LoadModel(JObject a)
        {
            // A missing file gives a null model and text with an error result; a parse failure
            // keeps the read text but returns an error; callers check Error before using Model.
            var path = ModelPath(a);
            if (!File.Exists(path)) return (null, null, Text("No model at " + path + ". Write model/equipment.json (schema jalrolin.equipment/1; template_list shows the building blocks) or draft one with model_from_io_list.", true));
            var text = File.ReadAllText(path);
            try { return (EquipmentModel.Parse(text), text, null); }
            catch (Exception ex) { return (null, text, Text(path + " is not valid JSON: " + ex.Message, true)); }
        }
    }
}
