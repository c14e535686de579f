/*
 * Handles the model tools: validating an equipment model, generating output files from it,
 * drafting a model from an I/O list and extracting a template skeleton from a cached block. It
 * also screens every tool call's arguments and command lines. Validation and generation both load
 * the model through LoadModel and the templates through LoadTemplates. Generation keeps a lock
 * file beside the model and passes the previous one back to the generator on the next run. When a
 * workspace is present, the tools resolve relative paths against its root, add guesses and
 * assumptions to its register and append a journal entry. ArgumentProblem checks arguments against
 * each tool's inputSchema, which is cached once per process, and ArgvProblem checks the command
 * tokens built with Opt and Switch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using JalroLin.Core.Capabilities;
using JalroLin.Core.Generation;
using JalroLin.Core.Generation.Model;
using JalroLin.Core.Generation.Templates;
using JalroLin.Core.Workspace;
using JalroLin.Licensing;
using Newtonsoft.Json.Linq;

namespace Torvenex.Verbs
{
    /// <summary>
    /// McpVerb model tools (model_validate, model_generate, model_from_io_list,
    /// template_extract) and the argument checks that screen every call.
    /// </summary>
    public sealed partial class McpVerb
    {
        /// <summary>
        /// Validates the loaded model against the library templates and writes a text report; the
        /// result is flagged as an error only when at least one issue has IsError set.
        /// </summary>
        JObject ModelValidate(JObject a)
        {
            // LoadModel hands back a ready-made error result as its third element, and that result
            // is returned unchanged.
            var (m, _, bad) = LoadModel(a);
            if (bad != null) return bad;
            var lib = LoadTemplates();
            var issues = m.Validate(lib.Templates);
            var errors = issues.Count(i => i.IsError);
            var sb = new StringBuilder();
            sb.AppendLine($"Model {m.Plc} ({m.CpuFamily}, {m.TiaVersion}): {m.Instances.Count} instance(s) in {m.Areas.Count} area(s); cultures {string.Join(", ", m.Cultures)}.");
            // Lists the tags under each template; two instances of template "valve" tagged V1 and
            // V2 give the line "valve: V1, V2".
            foreach (var g in m.Instances.GroupBy(i => i.Template))
                sb.AppendLine($"  {g.Key}: {string.Join(", ", g.Select(i => i.Tag))}");
            // When errors is 0, every issue is a warning, so issues.Count is the warning count;
            // otherwise warnings are issues.Count minus errors.
            sb.AppendLine(errors == 0 ? $"VALID ({issues.Count} warning(s))." : $"INVALID: {errors} error(s), {issues.Count - errors} warning(s).");
            // OrderBy is stable, so errors come first, then warnings, each group keeping its
            // original order.
            foreach (var i in issues.OrderBy(i => i.IsError ? 0 : 1)) sb.AppendLine("  " + i);
            // Problems in the template library are reported but do not affect isError, which
            // depends only on model errors.
            if (lib.Problems.Count > 0)
            {
                foreach (var p in lib.Problems) sb.AppendLine("  template library: " + p);
            }
            sb.AppendLine(errors == 0 ? "\nNext: model_generate." : "\nFix the errors, then model_validate again.");
            return Text(sb.ToString(), isError: errors > 0);
        }

        /// <summary>
        /// Generates a batch of files from the model into an output folder, copies the HMI
        /// interface lock next to the model and, with a workspace, records assumptions and a
        /// journal entry.
        /// </summary>
        JObject ModelGenerate(JObject a)
        {
            var (m, modelText, bad) = LoadModel(a);
            if (bad != null) return bad;
            // The lock file sits in the model file's folder, not the output folder, so every batch
            // generated from the same model shares it.
            var lockPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(ModelPath(a))), "hmi-interface.lock.json");
            // Null on the first generation; otherwise the parsed lock is passed to the generator
            // as PreviousLock.
            var previous = File.Exists(lockPath) ? JObject.Parse(File.ReadAllText(lockPath)) : null;

            var outPath = (string)a["out"];
            // A relative out is resolved against the workspace root; without a workspace, it stays
            // relative to the process's current directory.
            if (Workspace != null && !string.IsNullOrEmpty(outPath) && !Path.IsPathRooted(outPath)) outPath = Path.Combine(Workspace.Root, outPath);
            var batch = (string)a["batch"];
            // With no out, the output goes under <workspace>/build/<batch>, and a workspace is
            // required.
            if (string.IsNullOrEmpty(outPath))
            {
                if (Workspace == null) throw new MissingToolArgumentException("out (no workspace: pass out=<folder>)");
                var buildRoot = Path.Combine(Workspace.Root, "build");
                if (string.IsNullOrEmpty(batch))
                {
                    // Takes the first unused number: if batch-001 and batch-002 exist, n stops at
                    // 3 and the batch becomes "batch-003".
                    var n = 1;
                    while (Directory.Exists(Path.Combine(buildRoot, $"batch-{n:000}"))) n++;
                    batch = $"batch-{n:000}";
                }
                outPath = Path.Combine(buildRoot, batch);
            }
            // When out was given without a batch, the batch name is the last folder name;
            // "C:\gen\lineA\" is trimmed and yields "lineA".
            batch = batch ?? Path.GetFileName(outPath.TrimEnd('\\', '/'));
            // A non-empty existing folder is refused unless overwrite is true; an empty or absent
            // folder passes.
            if (Directory.Exists(outPath) && Directory.EnumerateFileSystemEntries(outPath).Any()
                && !((bool?)a["overwrite"]).GetValueOrDefault())
                return Text($"{outPath} already exists. Pass overwrite=true or another batch name.", isError: true);

            var lib = LoadTemplates();
            var result = ModelGenerator.Generate(m, lib.Templates, new ModelGenerator.Options { Batch = batch, PreviousLock = previous, ModelText = modelText });

            var sb = new StringBuilder();
            // A refused generation returns before the delete below, so the existing output folder
            // is left as it was.
            if (!result.Ok)
            {
                sb.AppendLine($"model_generate refused — {result.Problems.Count} problem(s); nothing written:");
                foreach (var p in result.Problems) sb.AppendLine("  " + p);
                return Text(sb.ToString(), isError: true);
            }

            // The whole folder is removed recursively, so no file from an earlier batch survives
            // beside the new ones; this is reached only after the overwrite check.
            if (Directory.Exists(outPath)) Directory.Delete(outPath, true);
            foreach (var kv in result.Files)
            {
                // Generated keys use '/' separators, which are mapped to the platform separator
                // before being joined under outPath.
                var dest = Path.Combine(outPath, kv.Key.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // UTF8Encoding(false) writes UTF-8 without a byte-order mark.
                File.WriteAllText(dest, kv.Value, new UTF8Encoding(false));
            }
            // The generated set must contain hmi-interface.lock.json; its copy beside the model
            // becomes PreviousLock on the next run.
            File.WriteAllText(lockPath, result.Files["hmi-interface.lock.json"], new UTF8Encoding(false));

            var added = 0;
            if (Workspace != null)
            {
                var reg = Workspace.LoadAssumptions();
                // Titles are compared case-insensitively, and HashSet.Add returns false for a
                // duplicate, so a title already registered or repeated in this result is added
                // only once.
                var existing = new HashSet<string>(reg.Entries().Select(e => e.Title), StringComparer.OrdinalIgnoreCase);
                foreach (var (title, context, consequence) in result.Assumptions)
                    if (existing.Add(title)) { reg.Add(title, "to confirm", context, consequence, "Confirm with the owner / the applicable standard before FAT"); added++; }
                // The register is saved only when something was added.
                if (added > 0) reg.Save();
                Workspace.Journal.Append("model_generate", new JObject
                {
                    ["batch"] = batch, ["out"] = Workspace.Relative(outPath), ["files"] = result.Files.Count,
                    ["blocks"] = result.Blocks.Count, ["warnings"] = result.Warnings.Count,
                    ["assumptions_added"] = added, ["task"] = (string)a["task"],
                });
            }

            sb.AppendLine($"Generated batch '{batch}' → {outPath}");
            sb.AppendLine($"  {result.Files.Count} files; blocks: {string.Join(", ", result.Blocks)}");
            // Tag tables are the files under TagTables/, listed by name without their extension.
            sb.AppendLine("  tag tables: " + string.Join(", ", result.Files.Keys.Where(k => k.StartsWith("TagTables/")).Select(Path.GetFileNameWithoutExtension)));
            sb.AppendLine($"  docs: {string.Join(", ", result.Files.Keys.Where(k => k.StartsWith("docs/")))}; SimHarness specs: {result.Files.Keys.Count(k => k.StartsWith("tests/"))}");
            // "created" when no earlier lock existed; otherwise the earlier lock was handed to the
            // generator.
            sb.AppendLine("  HMI interface lock: " + lockPath + " (" + (previous == null ? "created" : "checked: additive only") + ")");
            if (result.Assumptions.Count > 0) sb.AppendLine($"  assumptions 'to confirm': {result.Assumptions.Count} ({added} new in the register)");
            if (result.Warnings.Count > 0)
            {
                sb.AppendLine($"Warnings ({result.Warnings.Count}):");
                foreach (var w in result.Warnings) sb.AppendLine("  " + w);
            }
            sb.AppendLine($"\nNext: review the docs, then build_from_source source_folder=\"{outPath}\" dry_run=true; after the build, verify_change.");
            return Text(sb.ToString());
        }

        // ------------------------------------------------------------- model helpers ---

        JObject ModelHelpersCallTool(string name, JObject a, JToken id, JToken progressToken)
        {
            // Returns null for any other tool name, so the caller can tell the name was not
            // handled here.
            switch (name)
            {
                case "model_from_io_list": return ModelFromIoList(a);
                case "template_extract": return TemplateExtract(a);
            }
            return null;
        }

        /// <summary>
        /// Drafts an equipment model JSON from an I/O list file, records every naming guess as an
        /// assumption to confirm and reports unmatched rows.
        /// </summary>
        JObject ModelFromIoList(JObject a)
        {
            var ioPath = Need(a, "io_list");
            // A relative io_list is resolved against the workspace root when there is one.
            if (Workspace != null && !Path.IsPathRooted(ioPath)) ioPath = Path.Combine(Workspace.Root, ioPath);
            if (!File.Exists(ioPath)) return Text($"No I/O list at {ioPath}.", isError: true);
            var rows = IoListReader.Read(ioPath);
            var lib = LoadTemplates();

            // cpu_family defaults to "S7-1500" and tia_version to "V19" when absent or null.
            var draft = ModelHelpers.FromIoList(rows, lib.Templates,
                cpuFamily: (string)a["cpu_family"] ?? "S7-1500",
                tiaVersion: (string)a["tia_version"] ?? "V19");
            // A string "standard" in the workspace config is copied into the draft's alarms
            // object; a non-string value is ignored.
            var project = Workspace?.Config?["standard"];
            if (project != null && project.Type == JTokenType.String)
                ((JObject)draft.Model["alarms"])["standard"] = project;

            var outPath = (string)a["out"];
            // The default target is model/equipment.json; if that exists, the draft goes to
            // model/equipment.draft.json instead, which is itself overwritten on each run.
            if (string.IsNullOrEmpty(outPath))
            {
                if (Workspace == null) throw new MissingToolArgumentException("out (no workspace: pass out=<model file>)");
                outPath = Path.Combine(Workspace.Root, "model", "equipment.json");
                if (File.Exists(outPath)) outPath = Path.Combine(Workspace.Root, "model", "equipment.draft.json");
            }
            else if (Workspace != null && !Path.IsPathRooted(outPath)) outPath = Path.Combine(Workspace.Root, outPath);
            // GetFullPath gives a bare file name a directory, so GetDirectoryName returns a
            // non-empty path to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath)));
            File.WriteAllText(outPath, draft.Model.ToString(Newtonsoft.Json.Formatting.Indented) + "\n", new UTF8Encoding(false));

            var added = 0;
            if (Workspace != null)
            {
                var reg = Workspace.LoadAssumptions();
                // Unlike model_generate, guesses are not checked against existing titles, so
                // rerunning the tool adds them again.
                foreach (var g in draft.Guesses)
                { reg.Add(g, "to confirm", "model_from_io_list naming-pattern guess (" + Path.GetFileName(ioPath) + ")", null, "Check against the P&ID / electrical drawings"); added++; }
                if (added > 0) reg.Save();
                Workspace.Journal.Append("model_from_io_list", new JObject { ["io_list"] = ioPath, ["out"] = Workspace.Relative(outPath), ["instances"] = ((JArray)draft.Model["equipment"]).Count, ["guesses"] = added });
            }

            var sb = new StringBuilder();
            sb.AppendLine($"Drafted {((JArray)draft.Model["equipment"]).Count} instance(s) from {rows.Count} I/O row(s) → {outPath}");
            foreach (var g in draft.Guesses) sb.AppendLine("  guess: " + g);
            if (draft.Unmatched.Count > 0)
            {
                sb.AppendLine($"Not matched ({draft.Unmatched.Count}):");
                foreach (var u in draft.Unmatched) sb.AppendLine("  " + u);
            }
            sb.AppendLine($"{added} guess(es) recorded as 'to confirm'. Next: review the draft (params, interlocks, descriptions), then model_validate.");
            return Text(sb.ToString());
        }

        /// <summary>
        /// Turns a block from the scanned cache into a template folder holding template.json and
        /// fb.scl under the templates library, then runs a self-check on the generated SCL.
        /// </summary>
        JObject TemplateExtract(JObject a)
        {
            // Requires a scanned project cache (_index).
            if (_index == null) throw new MissingToolArgumentException("cache (no scanned project: refresh_scan first)");
            var rec = _index.GetBlock(Need(a, "block"));
            if (rec == null) return Text($"Block '{a["block"]}' not found in the cache.", isError: true);
            // Uses the full stored record when it can be loaded and falls back to the index entry;
            // fidelity is copied from the index entry when the full record lacks it.
            var record = _index.LoadRecord(rec) ?? rec;
            if (record["fidelity"] == null) record["fidelity"] = rec["fidelity"];
            var id = Need(a, "id");
            // The id becomes the folder name, so it must start with a lowercase letter followed by
            // lowercase letters, digits or underscores: "pump_2" passes, while "2pump" and "Pump"
            // are refused.
            if (!Regex.IsMatch(id, "^[a-z][a-z0-9_]*$")) return Text("id must be lower_snake_case.", isError: true);

            // With a workspace, the library is always <root>/templates and out is ignored; without
            // one, out is required.
            var libRoot = Workspace != null
                ? Path.Combine(Workspace.Root, "templates")
                : ((string)a["out"] ?? throw new MissingToolArgumentException("out (no workspace)"));
            var dir = Path.Combine(libRoot, id);
            // With overwrite, the two files are rewritten in the existing folder, and other files
            // there are left in place.
            if (Directory.Exists(dir) && !((bool?)a["overwrite"]).GetValueOrDefault()) return Text($"{dir} exists; pass overwrite=true.", isError: true);

            var (json, scl, notes) = ModelHelpers.ExtractTemplate(record, id);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "template.json"), json.ToString(Newtonsoft.Json.Formatting.Indented) + "\n", new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(dir, "fb.scl"), scl, new UTF8Encoding(false));
            Workspace?.Journal.Append("template_extract", new JObject { ["block"] = (string)record["name"], ["id"] = id });

            // The self-check runs on the generated SCL after it is written; its findings are
            // reported but do not mark the result as an error.
            var check = SclSelfCheck.Check(scl);
            return Text($"Template skeleton '{id}' from {(string)record["name"]} → {dir}\n  " + string.Join("\n  ", notes)
                + (check.Count == 0 ? "\nSclSelfCheck: clean" : "\nSclSelfCheck:\n  " + string.Join("\n  ", check))
                + $"\nNext: complete template.json, then template_show id={id}.");
        }

        // ------------------------------------------------------- schema-strict argument entry ---

        static Dictionary<string, JObject> ToolSchemas()
        {
            // Built on first use from a fresh McpVerb's tool definitions and kept in the static
            // _toolSchemas, mapping tool name (ordinal match) to its inputSchema.
            if (_toolSchemas != null) return _toolSchemas;
            // OfType skips any definition entry that is not a JSON object.
            var public_ = new McpVerb().AllToolDefinitions(null).OfType<JObject>();
            _toolSchemas = public_.ToDictionary(t => (string)t["name"], t => (JObject)t["inputSchema"], StringComparer.Ordinal);
            return _toolSchemas;
        }

        /// <summary>What is wrong with this call's arguments against its own published
        /// inputSchema — null when they conform. Unknown property names are refused, so a
        /// client gets its actual mistake back instead of a success over a misspelled argument.</summary>
        internal static string ArgumentProblem(string tool, JObject a, out string argument)
        {
            // argument names the property being checked when a problem is returned and is reset to
            // null on success.
            argument = null;
            JObject schema;
            // A null tool name, or a tool with no published schema, is not checked and passes.
            if (tool == null || !ToolSchemas().TryGetValue(tool, out schema)) return null;
            var properties = schema["properties"] as JObject ?? new JObject();

            // Properties are checked in order, and the first problem found is returned.
            foreach (var p in (a ?? new JObject()).Properties())
            {
                argument = p.Name;
                var decl = properties[p.Name] as JObject;
                if (decl == null)
                    return "unknown argument '" + p.Name + "' — " + tool + " takes: "
                        + string.Join(", ", properties.Properties().Select(x => x.Name)) + ".";
                if (p.Value.Type == JTokenType.Null) continue; // JSON null reads as unset
                var problem = ValueProblem(tool, p.Name, decl, p.Value);
                if (problem != null) return problem;
            }
            // A required argument counts as missing when it is absent, JSON null or a
            // whitespace-only string; "  " fails.
            foreach (var req in (schema["required"] as JArray ?? new JArray()).Select(t => (string)t))
            {
                argument = req;
                var v = a?[req];
                if (v == null || v.Type == JTokenType.Null || (v.Type == JTokenType.String && string.IsNullOrWhiteSpace((string)v)))
                    return "missing required argument '" + req + "'.";
            }
            argument = null;
            return null;
        }

        /// <summary>
        /// Checks one argument value against its schema declaration: the declared type(s), then
        /// enum, then string rules for strings and for string elements of arrays.
        /// </summary>
        static string ValueProblem(string tool, string name, JObject decl, JToken value)
        {
            // "type" may be one name or an array of names; with no type declared, any value passes
            // and matched stays null, which also skips the string and array checks below.
            string[] types = decl["type"] is JArray ta ? ta.Select(t => (string)t).ToArray()
                : decl["type"] != null ? new[] { (string)decl["type"] } : null;
            // matched is the first declared type the value fits; with type ["string","array"] and
            // value ["a"], matched is "array".
            var matched = types == null ? null : types.FirstOrDefault(t => IsJsonType(value, t));
            if (types != null && matched == null)
                return "argument '" + name + "' must be " + string.Join(" or ", types) + ", not " + JsonTypeName(value) + ".";

            // Enum members are compared with JToken.DeepEquals, so the string "1" does not match
            // the number 1.
            if (decl["enum"] is JArray choices && !choices.Any(e => JToken.DeepEquals(e, value)))
                return "argument '" + name + "' must be one of: " + string.Join(" | ", choices.Select(e => (string)e))
                    + " (got '" + value + "').";

            if (matched == "string") return StringProblem(tool, name, (string)value);

            if (matched == "array")
            {
                // Each element is checked against items.type when one is declared, and string
                // elements always go through StringProblem.
                var item = (string)decl["items"]?["type"];
                foreach (var el in (JArray)value)
                {
                    if (item != null && !IsJsonType(el, item))
                        return "argument '" + name + "' must hold " + item + " items, not " + JsonTypeName(el) + ".";
                    if (el.Type == JTokenType.String)
                    {
                        var problem = StringProblem(tool, name, (string)el);
                        if (problem != null) return problem;
                    }
                }
            }
            return null;
        }

        static string StringProblem(string tool, string name, string s)
        {
            if (s.IndexOf('\0') >= 0)
                return "argument '" + name + "' contains a NUL character.";
            // A leading '-' is refused unless "tool.name" is listed in FreeTextArguments; "-force"
            // is refused, while ".\-file" passes.
            if (s.Length > 0 && s[0] == '-' && !FreeTextArguments.Contains(tool + "." + name))
                return "argument '" + name + "' must not start with '-' ('" + Clip(s) + "'): a value that reads like a command-line"
                    + " option is refused, so no argument can switch a safety rail off. For a relative path, prefix it with .\\";
            return null;
        }

        static bool IsJsonType(JToken v, string type)
        {
            switch (type)
            {
                case "string": return v.Type == JTokenType.String;
                case "boolean": return v.Type == JTokenType.Boolean;
                case "object": return v.Type == JTokenType.Object;
                case "array": return v.Type == JTokenType.Array;
                case "null": return v.Type == JTokenType.Null;
                case "number": return v.Type == JTokenType.Integer || v.Type == JTokenType.Float;
                // A float with a whole value counts as an integer: 3.0 passes, while 3.5, NaN and
                // infinity fail.
                case "integer":
                    if (v.Type == JTokenType.Integer) return true;
                    if (v.Type != JTokenType.Float) return false;
                    var d = (double)v;
                    return !double.IsNaN(d) && !double.IsInfinity(d) && Math.Floor(d) == d;
                default: return true; // a type this reader does not check is not refused here
            }
        }

        /// <summary>
        /// Other token types fall to their lowercased enum name, so a string reads "a string" and
        /// null reads "a null".
        /// </summary>
        static string JsonTypeName(JToken v)
        {
            switch (v.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float: return "a number";
                case JTokenType.Boolean: return "a boolean";
                case JTokenType.Array: return "an array";
                case JTokenType.Object: return "an object";
                default: return "a " + v.Type.ToString().ToLowerInvariant();
            }
        }

        /// <summary>How much of a refused value Clip echoes back, in characters.</summary>
        const int ClipLength = 40;

        /// <summary>
        /// A 50-character value is echoed as its first 40 characters followed by "…".
        /// </summary>
        static string Clip(string s) => s.Length <= ClipLength ? s : s.Substring(0, ClipLength) + "…";

        /// <summary>
        /// Builds the error result for refused arguments; _meta carries the refusal kind and the
        /// offending argument name for clients that read it.
        /// </summary>
        static JObject InvalidArguments(string tool, string problem, string argument)
        {
            var result = Text(tool + ": " + problem + " Nothing was run. See the tool's inputSchema.", isError: true);
            result["_meta"] = new JObject { ["refused"] = "invalid_arguments", ["argument"] = argument };
            return result;
        }

        /// <summary>The licence action an MCP call will actually perform. For restore_backup
        /// that is "list" when the caller asked for the catalogue, and otherwise its mode
        /// (default "new_folder"). For script_run a "write" mode is the action; every other
        /// call reports its "action" argument.</summary>
        internal static string LicenseAction(string tool, JObject a)
        {
            if (tool == "restore_backup")
            {
                if (IsTrue(a["list"])) return "list";
                // list=true wins over any mode; the mode is trimmed and lowercased, so "
                // New_Folder " becomes "new_folder".
                return (Str(a["mode"]) ?? "new_folder").Trim().ToLowerInvariant();
            }
            // A script_run call in any mode other than write falls through to its action argument.
            if (tool == "script_run")
            {
                // only "write" is the mode that is gated
                if (string.Equals((Str(a["mode"]) ?? "").Trim(), "write", StringComparison.OrdinalIgnoreCase)) return "write";
            }
            // Str returns null for a missing or non-string action, such as a number.
            return Str(a["action"]);
        }

        /// <summary>True when this MCP call would write a project, as
        /// LicensePolicy.RequiresLicense decides it from compile, the licence action
        /// (see LicenseAction), dry_run and what_if.</summary>
        internal static bool IsProjectWrite(string tool, JObject a)
            => LicensePolicy.RequiresLicense(tool, IsTrue(a["compile"]), LicenseAction(tool, a), IsTrue(a["dry_run"]), IsTrue(a["what_if"]));

        /// <summary>
        /// Drops null or blank values: ("plc", "") adds nothing, and ("plc", "A1") adds "--plc=A1".
        /// </summary>
        static void Opt(List<string> argv, string key, string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) argv.Add("--" + key + "=" + value);
        }

        static void Switch(List<string> argv, string key, bool on)
        {
            if (on) argv.Add("--" + key);
        }

        /// <summary>Null when the leg command this call would run is safe to execute, else the reason. Once an
        /// option has appeared, every argument must be an -- option with its value attached by =, no positional
        /// value may be empty or begin with a dash, and a safety-rail switch passes only when permitted.</summary>
        internal static string ArgvProblem(IList<string> argv, params string[] permitted)
        {
            // Checks tokens left to right, and the first problem found is returned.
            if (argv == null || argv.Count == 0) return "empty command";
            bool sawOption = false;
            for (int i = 0; i < argv.Count; i++)
            {
                var arg = argv[i];
                if (arg == null || arg.IndexOf('\0') >= 0)
                    return "argument " + i + " is missing or contains NUL";
                if (arg.StartsWith("--", StringComparison.Ordinal))
                {
                    sawOption = true;
                    int eq = arg.IndexOf('=');
                    // The key is the text between "--" and the first '=' or the end:
                    // "--tag-files=a.xml" gives "tag-files".
                    string key = eq < 0 ? arg.Substring(2) : arg.Substring(2, eq - 2);
                    // Keys may hold only lowercase letters, digits and '-', and may not start with
                    // '-', so "---x" and "--Foo" are refused.
                    if (key.Length == 0 || key.Any(c => !((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')) || key[0] == '-')
                        return "malformed option token '" + Clip(arg) + "'";
                    // A RailSwitches key passes only when it is named, without its dashes, in
                    // permitted.
                    if (Array.IndexOf(RailSwitches, key) >= 0 && (permitted == null || Array.IndexOf(permitted, key) < 0))
                        return "--" + key + " is a safety-rail switch no MCP call may pass";
                    // For the hmi command, --tags is refused even when it is listed in permitted.
                    if (argv[0] == "hmi" && key == "tags")
                        return "--tags (HMI tag-table import) destroys HMI→PLC links; MCP imports tags one per file (--tag-files)";
                }
                else
                {
                    // Once any option has appeared, a bare token is refused, so every positional
                    // value must come before the first option.
                    if (sawOption) return "'" + Clip(arg) + "' stands alone after an option — values travel as --key=value";
                    // This branch also catches a single-dash token such as "-x", since it does not
                    // start with "--".
                    if (arg.Length == 0 || arg[0] == '-')
                        return "positional argument " + i + " ('" + Clip(arg) + "') is empty or begins with '-'";
                }
            }
            return null;
        }

        /// <summary>
        /// Sets the enum in place on props[name], which must already be declared as an object, and
        /// returns the same props for chaining.
        /// </summary>
        static JObject WithEnum(JObject props, string name, params string[] values)
        {
            props[name]["enum"] = new JArray(values.Cast<object>().ToArray());
            return props;
        }

        /// <summary>
        /// Reads a token as a string only when it is a JSON string; any other type, or null, gives
        /// null.
        /// </summary>
        static string Str(JToken t) => t == null || t.Type != JTokenType.String ? null : (string)t;

    }
}
