/*
 * Implements the equipment-model tools of the MCP verb (their definitions, their dispatch and
 * their handlers) and the check that screens a tool call's arguments before the tool acts.
 * ModelCallToolMore handles model_validate and model_generate itself and passes every other name
 * to ModelHelpersCallTool. The handlers share one pattern. Relative paths resolve against
 * Workspace.Root when a workspace is open. Models load through LoadModel and templates through
 * LoadTemplates. Files are written as UTF-8 without a byte-order mark, and the workspace's
 * assumptions register and journal are updated only when a workspace exists. ArgumentProblem
 * compares arguments with a lazily cached map of inputSchemas, then hands each value to
 * ValueProblem, StringProblem and IsJsonType.
 */
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;
using JalroLin.Core.Bridge;
using JalroLin.Core.Capabilities;
using JalroLin.Core.Change;
using JalroLin.Core.Generation;
using JalroLin.Core.Generation.Model;
using JalroLin.Core.Generation.Templates;
using JalroLin.Core.Predicates;
using JalroLin.Core.Probing;
using JalroLin.Core.Scripting;
using JalroLin.Core.Scripting.Predicates;
using JalroLin.Core.Tia;
using JalroLin.Core.Workspace;

namespace Torvenex.Verbs;

public sealed partial class McpVerb : IVerb
{
    // The equipment-model tools: validate, generate, draft from an I/O list, extract a template.
    private static JArray ModelGenToolDefinitions() => new(
        Tool("model_validate", "Check the equipment model (<workspace>/model/equipment.json, " +
                               "schema jalrolin.equipment/1) without TIA Portal: templates exist, io roles and addresses " +
                               "(direction, size, clashes across the whole model), params, interlocks and cross-references " +
                               "(TAG.status), alarm overrides, cultures and CPU family. Errors block model_generate; warnings " +
                               "(unwired inputs, missing translations) are listed.",
            Props(("model", "string", "Model file (default: <workspace>/model/equipment.json).")), new string[0]),
        Tool("model_generate", "Generate a build_from_source folder from the equipment model into <workspace>/build/<batch>/: " +
                               "UDTs, the used template FBs, instance DBs, the DB_HMI command/status interface DB, Equipment/Comms/" +
                               "CyclicControl FCs with interlocks, tag tables per area, alarms in every culture, SimHarness specs, " +
                               "Markdown docs (equipment list, as-built I/O, ISA-18.2 alarm list, HMI interface manual) and " +
                               "generation.json. The HMI interface is frozen: a regeneration that would rename/remove a DB_HMI " +
                               "member or move a status bit or alarm number is REFUSED (model/hmi-interface.lock.json). Template " +
                               "assumptions and compliance notes go to the assumptions register as 'to confirm'. Touches no TIA " +
                               "project: review, then build_from_source dry_run=true.",
            Props(("model", "string", "Model file (default: <workspace>/model/equipment.json)."), ("batch", "string", "Batch folder name (default: next batch-NNN)."),
                ("out", "string", "Output folder (default: <workspace>/build/<batch>; required without a workspace)."), ("overwrite", "boolean", "Replace an existing batch folder.")), new string[0]),
        Tool("model_from_io_list", "Draft model/equipment.json from an I/O list (CSV/XLSX/tab text with name, address, type, comment, " +
                                   "table): tags like I_BP1_Running / Q_BP1_Run are grouped by equipment and matched to the template " +
                                   "whose signals fit best. Every guess is written to the assumptions register as 'to confirm'. " +
                                   "Writes model/equipment.draft.json when a model already exists.",
            Props(("io_list", "string", "I/O list file."), ("out", "string", "Model file to write (default model/equipment.json, or .draft.json if it exists)."),
                ("cpu_family", "string", "S7-1200 | S7-1500 (default S7-1500)."), ("tia_version", "string", "e.g. V19.")), new[] { "io_list" }),
        Tool("template_extract", "Turn an FB from the scanned project (cache) into a template skeleton in <workspace>/templates/<id>/ " +
                                 "(template.json + fb.scl): interface → parameters and statuses; the body is copied only when the " +
                                 "block's fidelity is native SCL. Signals, alarms and tests are left for you; template_show runs " +
                                 "SclSelfCheck on it.",
            Props(("block", "string", "FB name or id in the cache."), ("id", "string", "New template id (lower_snake_case)."),
                ("overwrite", "boolean", "Replace an existing folder.")), new[] { "block", "id" }));

    /// <summary>
    /// Resolves the model file. An explicit model argument wins, and it is joined to the workspace
    /// root only when a workspace exists and the path is relative. Without a workspace, a relative
    /// path stays relative to the process's current directory. With no argument, the default is
    /// &lt;root&gt;/model/equipment.json, and with no workspace either, the call throws.
    /// </summary>
    private string ModelPath(JObject a)
    {
        var m = (string?)a?["model"];
        if (!string.IsNullOrEmpty(m))
            return Workspace == null || Path.IsPathRooted(m) ? m! : Path.Combine(Workspace.Root, m!);
        if (Workspace == null)
            throw new MissingToolArgumentException(
                "model (no workspace: pass model=<path to equipment.json>, or call workspace_init first)");
        return Path.Combine(Workspace.Root, "model", "equipment.json");
    }

    private JObject ModelCallToolMore(string name, JObject a, JToken? id, JToken? progressToken)
    {
        switch (name)
        {
            case "model_validate":
                return ModelValidate(a);
            case "model_generate":
                return ModelGenerate(a);
            default:
                return ModelHelpersCallTool(name, a, id, progressToken);
        }
    }

    /// <summary>
    /// Returns either a parsed model or an error result, never both. Text is kept even when parsing
    /// fails, and it is null only when the file is missing. Any exception from EquipmentModel.Parse
    /// becomes an error result, so callers only need to test Error.
    /// </summary>
    private (EquipmentModel? Model, string? Text, JObject? Error) LoadModel(JObject a)
    {
        var path = ModelPath(a);
        if (!File.Exists(path))
            return (null, null, Text($"No model at {path}. Write model/equipment.json (schema jalrolin.equipment/1; " +
                                     "template_list shows the building blocks) or draft one with model_from_io_list.", isError: true));
        var text = File.ReadAllText(path);
        try
        {
            return (EquipmentModel.Parse(text), text, null);
        }
        catch (Exception e)
        {
            return (null, text, Text($"{path} is not valid JSON: {e.Message}", isError: true));
        }
    }

    /// <summary>
    /// Builds a plain-text report. The result is flagged as an error only when at least one issue
    /// is an error, so warnings alone still report VALID.
    /// </summary>
    private JObject ModelValidate(JObject a)
    {
        var (model, _, error) = LoadModel(a); if (error != null) return error;
        var templates = LoadTemplates();
        var issues = model!.Validate(templates.Templates);

        var sb = new StringBuilder();
        var errors = issues.Count(i => i.IsError);
        sb.AppendLine($"Model {model.Plc} ({model.CpuFamily}, {model.TiaVersion}): {model.Instances.Count} instance(s) in {model.Areas.Count} area(s); " +
                      $"cultures {string.Join(", ", model.Cultures)}.");
        foreach (var g in model.Instances.GroupBy(i => i.Template))
            sb.AppendLine($"  {g.Key}: {string.Join(", ", g.Select(i => i.Tag))}");
        // With no errors, every issue is a warning. For example, 5 issues of which 2 are errors
        // print "INVALID: 2 error(s), 3 warning(s)".
        sb.AppendLine(errors == 0 ? $"VALID ({issues.Count} warning(s))." : $"INVALID: {errors} error(s), {issues.Count - errors} warning(s).");
        // Sorting on !IsError puts errors first because false orders before true. OrderBy is
        // stable, so issues keep their original order within each group.
        foreach (var i in issues.OrderBy(i => !i.IsError))
            sb.AppendLine("  " + i);
        // Template-library problems are reported but do not count toward the error total or the
        // error flag.
        foreach (var p in templates.Problems)
            sb.AppendLine("  template library: " + p);
        sb.AppendLine(errors == 0 ? "\nNext: model_generate." : "\nFix the errors, then model_validate again.");
        return Text(sb.ToString(), errors > 0);
    }

    /// <summary>
    /// Runs in a fixed order: load the model, read the previous HMI lock, resolve the output
    /// folder, refuse a non-empty folder, generate, and write only on success. After writing, it
    /// replaces the lock beside the model, records the assumptions and journals the run.
    /// </summary>
    private JObject ModelGenerate(JObject a)
    {
        var (model, modelText, error) = LoadModel(a); if (error != null) return error;

        var sourcePath = ModelPath(a);
        // The lock sits in the model file's own directory. GetFullPath makes a bare relative model
        // path still yield a directory.
        var lockPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(sourcePath))!, "hmi-interface.lock.json");
        // No lock file means a first generation, and the generator receives a null PreviousLock.
        var previous = File.Exists(lockPath) ? JObject.Parse(File.ReadAllText(lockPath)) : null;

        var outDir = (string?)a["out"];
        var batch = (string?)a["batch"];
        if (string.IsNullOrEmpty(outDir))
        {
            if (Workspace == null)
                throw new MissingToolArgumentException("out (no workspace: pass out=<folder>)");
            var buildDir = Path.Combine(Workspace.Root, "build");
            if (string.IsNullOrEmpty(batch))
            {
                // Picks the lowest number whose batch-NNN folder does not exist. If batch-001 and
                // batch-002 exist, it picks batch-003. If only batch-002 exists, it picks
                // batch-001.
                var n = 1;
                while (Directory.Exists(Path.Combine(buildDir, $"batch-{n:000}"))) n++;
                batch = $"batch-{n:000}";
            }
            outDir = Path.Combine(buildDir, batch);
        }
        else if (Workspace != null && !Path.IsPathRooted(outDir))
            outDir = Path.Combine(Workspace.Root, outDir);
        // When out was given, the batch name defaults to the last folder name. Trimming the
        // trailing separators makes "build/x/" yield "x" rather than an empty string.
        batch ??= Path.GetFileName(outDir.TrimEnd('\\', '/'));

        // An existing but empty folder is accepted without overwrite. A folder with any entry
        // needs overwrite=true.
        if (Directory.Exists(outDir) && Directory.EnumerateFileSystemEntries(outDir).Any() &&
            !((bool?)a["overwrite"]).GetValueOrDefault())
            return Text($"{outDir} already exists. Pass overwrite=true or another batch name.", isError: true);

        var templates = LoadTemplates();
        var result = ModelGenerator.Generate(model!, templates.Templates,
            new ModelGenerator.Options { Batch = batch, PreviousLock = previous, ModelText = modelText });

        var sb = new StringBuilder();
        // The refusal returns before anything is deleted or written, including the lock.
        if (!result.Ok)
        {
            sb.AppendLine($"model_generate refused — {result.Problems.Count} problem(s); nothing written:");
            foreach (var p in result.Problems) sb.AppendLine("  " + p);
            return Text(sb.ToString(), isError: true);
        }

        // Fresh output folder: a regeneration replaces every generated file (the lock carries the
        // contract between batches, not the files).
        if (Directory.Exists(outDir))
            Directory.Delete(outDir, true);
        // Relative keys use '/' and are converted to the platform separator. Each file's directory
        // is created first because the keys include subfolders such as TagTables/ and docs/.
        foreach (var (rel, text) in result.Files)
        {
            var file = Path.Combine(outDir, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, text, new UTF8Encoding(false));
        }
        // The lock content is both one of the batch files and copied beside the model. The copy
        // beside the model is the one the next generation reads as its previous lock.
        File.WriteAllText(lockPath, result.Files["hmi-interface.lock.json"], new UTF8Encoding(false));

        var added = 0;
        if (Workspace != null)
        {
            var register = Workspace.LoadAssumptions();
            // The set is seeded with existing titles and matches them case-insensitively. Add
            // returns false for a title already present, so an assumption is skipped when it is
            // already in the register or repeated within this batch.
            var recorded = new HashSet<string>(register.Entries().Select(e => e.Title), StringComparer.OrdinalIgnoreCase);
            foreach (var (title, assumption, source) in result.Assumptions)
                if (recorded.Add(title))
                {
                    register.Add(title, "to confirm", assumption, source, "Confirm with the owner / the applicable standard before FAT");
                    added++;
                }
            if (added > 0)
                register.Save();

            Workspace.Journal.Append("model_generate", new JObject
            {
                ["batch"] = batch, ["out"] = Workspace.Relative(outDir), ["files"] = result.Files.Count,
                ["blocks"] = result.Blocks.Count, ["warnings"] = result.Warnings.Count, ["assumptions_added"] = added,
                ["task"] = (string?)a["task"],
            });
        }

        sb.AppendLine($"Generated batch '{batch}' → {outDir}");
        sb.AppendLine($"  {result.Files.Count} files; blocks: {string.Join(", ", result.Blocks)}");
        sb.AppendLine($"  tag tables: {string.Join(", ", result.Files.Keys.Where(k => k.StartsWith("TagTables/")).Select(Path.GetFileNameWithoutExtension))}");
        sb.AppendLine($"  docs: {string.Join(", ", result.Files.Keys.Where(k => k.StartsWith("docs/")))}; SimHarness specs: {result.Files.Keys.Count(k => k.StartsWith("tests/"))}");
        // "checked: additive only" is printed when a previous lock existed and generation still
        // succeeded.
        sb.AppendLine($"  HMI interface lock: {lockPath} ({(previous == null ? "created" : "checked: additive only")})");
        if (result.Assumptions.Count > 0)
            sb.AppendLine($"  assumptions 'to confirm': {result.Assumptions.Count} ({added} new in the register)");
        if (result.Warnings.Count > 0)
        {
            sb.AppendLine($"Warnings ({result.Warnings.Count}):");
            foreach (var w in result.Warnings)
                sb.AppendLine("  " + w);
        }
        sb.AppendLine($"\nNext: review the docs, then build_from_source source_folder=\"{outDir}\" dry_run=true; after the build, verify_change.");
        return Text(sb.ToString(), false);
    }

    /// <summary>
    /// Any name other than these two yields null rather than an error result.
    /// </summary>
    private JObject ModelHelpersCallTool(string name, JObject a, JToken? id, JToken? progressToken)
    {
        switch (name)
        {
            case "model_from_io_list":
                return ModelFromIoList(a);
            case "template_extract":
                return TemplateExtract(a);
            default:
                return null!;
        }
    }

    /// <summary>
    /// Drafts a model from an I/O list. It defaults to S7-1500 and V19, writes the draft, and adds
    /// one register entry per naming guess.
    /// </summary>
    private JObject ModelFromIoList(JObject a)
    {
        var path = Need(a, "io_list");
        if (Workspace != null && !Path.IsPathRooted(path))
            path = Path.Combine(Workspace.Root, path);
        if (!File.Exists(path))
            return Text($"No I/O list at {path}.", isError: true);
        var rows = IoListReader.Read(path);

        var templates = LoadTemplates();
        var draft = ModelHelpers.FromIoList(rows, templates.Templates,
            (string?)a["cpu_family"] ?? "S7-1500", (string?)a["tia_version"] ?? "V19");

        // The workspace's chosen standard becomes the model's.
        var standard = Workspace?.Config?["standard"];
        // Only a string-valued standard from the workspace config replaces the draft's
        // alarms.standard. Any other token type leaves the draft unchanged.
        if (standard != null && standard.Type == JTokenType.String)
            draft.Model["alarms"]!["standard"] = standard;

        var outPath = (string?)a["out"];
        if (string.IsNullOrEmpty(outPath))
        {
            if (Workspace == null)
                throw new MissingToolArgumentException("out (no workspace: pass out=<model file>)");
            outPath = Path.Combine(Workspace.Root, "model", "equipment.json");
            // The default never overwrites an existing equipment.json; it falls back to
            // equipment.draft.json, which is itself overwritten if present. An explicit out is
            // written without any existence check.
            if (File.Exists(outPath))
                outPath = Path.Combine(Workspace.Root, "model", "equipment.draft.json");
        }
        else if (Workspace != null && !Path.IsPathRooted(outPath))
            outPath = Path.Combine(Workspace.Root, outPath);

        // GetFullPath gives a bare file name a directory, so CreateDirectory receives a non-null
        // path.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        File.WriteAllText(outPath, draft.Model.ToString(Formatting.Indented) + "\n", new UTF8Encoding(false));

        var added = 0;
        if (Workspace != null)
        {
            var register = Workspace.LoadAssumptions();
            // Every guess adds one register entry and counts toward added, with no lookup of
            // titles already in the register.
            foreach (var g in draft.Guesses)
            {
                register.Add(g, "to confirm", "model_from_io_list naming-pattern guess (" + Path.GetFileName(path) + ")",
                    null, "Check against the P&ID / electrical drawings");
                added++;
            }
            if (added > 0) register.Save();
            Workspace.Journal.Append("model_from_io_list", new JObject
            {
                ["io_list"] = path, ["out"] = Workspace.Relative(outPath), ["instances"] = ((JArray)draft.Model["equipment"]!).Count, ["guesses"] = added,
            });
        }

        var sb = new StringBuilder();
        sb.AppendLine($"Drafted {((JArray)draft.Model["equipment"]!).Count} instance(s) from {rows.Count} I/O row(s) → {outPath}");
        foreach (var g in draft.Guesses)
            sb.AppendLine("  guess: " + g);
        if (draft.Unmatched.Count > 0)
        {
            sb.AppendLine($"Not matched ({draft.Unmatched.Count}):");
            foreach (var m in draft.Unmatched)
                sb.AppendLine("  " + m);
        }
        sb.AppendLine($"{added} guess(es) recorded as 'to confirm'. Next: review the draft (params, interlocks, descriptions), then model_validate.");
        return Text(sb.ToString(), false);
    }

    /// <summary>
    /// Needs the scanned-project index, so it throws when none is loaded. GetBlock finds the block,
    /// and LoadRecord supplies the full record, falling back to the index entry when it returns
    /// null.
    /// </summary>
    private JObject TemplateExtract(JObject a)
    {
        var index = _index ?? throw new MissingToolArgumentException("cache (no scanned project: refresh_scan first)");
        var hit = index.GetBlock(Need(a, "block"));
        if (hit == null)
            return Text($"Block '{a["block"]}' not found in the cache.", true);
        var block = index.LoadRecord(hit) ?? hit;
        // The full record may lack fidelity, so it is copied from the index entry. Per the tool
        // description, fidelity decides whether the body is copied.
        if (block["fidelity"] == null)
            block["fidelity"] = hit["fidelity"];

        var id = Need(a, "id");
        // The id must start with a lowercase letter followed by lowercase letters, digits or
        // underscores. "pump_2" passes, while "Pump" and "2pump" fail. No separator or dot can
        // appear, so the folder is a direct child of root.
        if (!Regex.IsMatch(id, "^[a-z][a-z0-9_]*$"))
            return Text("id must be lower_snake_case.", true);
        // With a workspace, the out argument is ignored and templates go under <root>/templates.
        // It is used only when no workspace is open.
        var root = Workspace != null ? Path.Combine(Workspace.Root, "templates")
                                     : (string?)a["out"] ?? throw new MissingToolArgumentException("out (no workspace)");
        var folder = Path.Combine(root, id);
        // Overwrite does not clear the folder. Only template.json and fb.scl are rewritten, and
        // any other files stay.
        if (Directory.Exists(folder) && !((bool?)a["overwrite"]).GetValueOrDefault())
            return Text($"{folder} exists; pass overwrite=true.", true);

        var (template, scl, review) = ModelHelpers.ExtractTemplate(block, id);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "template.json"), template.ToString(Formatting.Indented) + "\n", new UTF8Encoding(false));
        File.WriteAllText(Path.Combine(folder, "fb.scl"), scl, new UTF8Encoding(false));

        Workspace?.Journal.Append("template_extract", new JObject { ["block"] = (string?)block["name"], ["id"] = id });
        // The self-check runs on the SCL text just written. An empty list prints "clean",
        // otherwise each finding is printed on its own line.
        var selfCheck = SclSelfCheck.Check(scl, null);
        return Text($"Template skeleton '{id}' from {(string?)block["name"]} → {folder}\n  " +
                    string.Join("\n  ", review) +
                    (selfCheck.Count == 0 ? "\nSclSelfCheck: clean" : "\nSclSelfCheck:\n  " + string.Join("\n  ", selfCheck)) +
                    $"\nNext: complete template.json, then template_show id={id}.", false);
    }

    /// <summary>
    /// Builds the schema map once from a fresh instance's tool definitions and keeps it in the
    /// static _toolSchemas. Keys are tool names compared ordinally, and ToDictionary throws if two
    /// definitions share a name.
    /// </summary>
    private static Dictionary<string, JObject> ToolSchemas()
    {
        if (_toolSchemas == null)
            _toolSchemas = new McpVerb().AllToolDefinitions(null).OfType<JObject>()
                .ToDictionary(t => (string)t["name"]!, t => (JObject)t["inputSchema"]!, StringComparer.Ordinal);
        return _toolSchemas;
    }

    /// <summary>
    /// The problem `call_tool` reports before acting: an argument the tool's inputSchema does
    /// not declare, a required argument that is missing, or a value of the wrong JSON type.
    /// JSON Schema is permissive by design (additional properties are allowed), so the check
    /// is applied here argument by argument; unknown tools are the caller's own error.
    /// </summary>
    internal static string? ArgumentProblem(string? tool, JObject? a, out string? argument)
    {
        // Cleared first so that argument is null whenever no problem is returned.
        argument = null;
        if (tool == null || !ToolSchemas().TryGetValue(tool, out var call))
            return null;
        // A schema without properties makes every supplied argument unknown.
        var declared = call["properties"] as JObject ?? new JObject();

        // Arguments are checked in their given order, and the first problem ends the check with
        // argument naming the culprit. An explicit null must still be a declared argument, but it
        // skips the value checks.
        foreach (var p in (a ?? new JObject()).Properties())
        {
            argument = p.Name;
            if (declared[p.Name] is not JObject decl)
                return $"unknown argument '{p.Name}' — {tool} takes: {string.Join(", ", declared.Properties().Select(x => x.Name))}.";
            if (p.Value.Type != JTokenType.Null)
            {
                var problem = ValueProblem(tool, p.Name, decl, p.Value);
                if (problem != null)
                    return problem;
            }
        }
        // Required arguments are checked only after every supplied one passed. A null value or a
        // blank string counts as missing, so io_list="  " reports a missing io_list.
        foreach (var req in (call["required"] as JArray ?? new JArray()).Select(x => (string)x!))
        {
            argument = req;
            if (a?[req] is not JToken v || v.Type == JTokenType.Null || (v.Type == JTokenType.String && string.IsNullOrWhiteSpace((string)v)))
                return $"missing required argument '{req}'.";
        }
        argument = null;
        return null;
    }

    /// <summary>
    /// A value whose JSON type, enum or shape cannot be what the tool expects is refused here,
    /// with the tool named, rather than failing deep inside the verb.
    /// </summary>
    private static string? ValueProblem(string tool, string name, JObject decl, JToken value)
    {
        // The type may be one string or an array of strings. When it is absent, the type check is
        // skipped and satisfied stays null, so the string and array checks below are skipped too.
        string[]? types = decl["type"] is JArray ts ? ts.Select(t => (string)t!).ToArray()
            : decl["type"] is { } t ? new[] { (string)t } : null;
        // Takes the first declared type the value matches, which then selects the deeper check.
        // For ["integer","string"] and the value "5", satisfied is "string".
        var satisfied = types?.FirstOrDefault(t => IsJsonType(value, t));
        if (types != null && satisfied == null)
            return $"argument '{name}' must be {string.Join(" or ", types)}, not {JsonTypeName(value)}.";

        // DeepEquals compares JSON values exactly, so an enum member 1 does not match the string
        // "1".
        if (decl["enum"] is JArray allowed && !allowed.Any(e => JToken.DeepEquals(e, value)))
            return $"argument '{name}' must be one of: {string.Join(" | ", allowed.Select(e => (string)e!))} (got '{value}').";

        // Only string values and arrays get further checks. Each array item must match items.type
        // when one is declared, and each string item goes through StringProblem under the array's
        // name.
        switch (satisfied)
        {
            case "string":
                return StringProblem(tool, name, (string)value!);
            case "array":
                var item = (string?)decl["items"]?["type"];
                foreach (var v in (JArray)value)
                {
                    if (item != null && !IsJsonType(v, item))
                        return $"argument '{name}' must hold {item} items, not {JsonTypeName(v)}.";
                    if (v.Type == JTokenType.String && StringProblem(tool, name, (string)v!) is { } p)
                        return p;
                }
                break;
        }
        return null;
    }

    private static string? StringProblem(string tool, string name, string s)
    {
        if (s.IndexOf('\0') >= 0)
            return $"argument '{name}' contains a NUL character.";
        // A leading '-' is refused unless "tool.name" is listed in FreeTextArguments. "-x" is
        // refused, while ".\-x" passes.
        if (s.Length > 0 && s[0] == '-' && !FreeTextArguments.Contains($"{tool}.{name}"))
            return $"argument '{name}' must not start with '-' ('{Clip(s)}'): a value that reads like a command-line " +
                   "option is refused, so no argument can switch a safety rail off. For a relative path, prefix it with .\\";
        return null;
    }

    /// <summary>
    /// Unknown type names match anything. "integer" also accepts a float with a whole value: 3.0
    /// passes, while 3.5 fails. Infinity is excluded explicitly, and NaN fails because Floor(NaN)
    /// never equals NaN.
    /// </summary>
    private static bool IsJsonType(JToken? v, string type) => type switch
    {
        "string" => v?.Type == JTokenType.String,
        "boolean" => v?.Type == JTokenType.Boolean,
        "object" => v?.Type == JTokenType.Object,
        "array" => v?.Type == JTokenType.Array,
        "null" => v?.Type == JTokenType.Null,
        "number" => v?.Type is JTokenType.Integer or JTokenType.Float,
        "integer" => v?.Type == JTokenType.Integer || (v?.Type == JTokenType.Float && v.Value<double>() is var d && !double.IsInfinity(d) && Math.Floor(d) == d),
        _ => true,
    };
}
