/*
 * Serves the MCP tools for the extension library, offline cache queries, learned-knowledge entries
 * and the project/PLC (Openness) flow; each handler takes the call's arguments as a JObject and
 * answers through Text with an error flag. The extension handlers call LoadExtensions afresh on
 * every call and look manifests up by id or through Find. cache_query runs either inline code or a
 * cache-kind extension's code against the loaded index via CacheQueryRunner, after CheckArgs has
 * tested the arguments against the extension's parameter schema. knowledge_add validates and
 * writes an entry, then checks whether the default knowledge index finds it by its own symptom.
 * The Openness part declares the project tool schemas and turns each call into a child-verb
 * argument list, except scl_lint, which runs in-process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Generation.Templates;
using JalroLin.Core.Knowledge;
using JalroLin.Scripting;

namespace Torvenex.Verbs
{
    public sealed partial class McpVerb : IVerb
    {
        /// <summary>
        /// Filters the library by free-text query, category and kind, then prints a compact grouped
        /// list when the match count is above DetailedListLimit, or per-extension detail with the
        /// exact call otherwise; both branches append the loader's overrides and problems.
        /// </summary>
        JObject ExtensionList(JObject a)
        {
            ExtensionLibrary.LoadResult loaded = LoadExtensions();
            string category = (string)a["category"];
            string kind = (string)a["kind"];
            // kind is only checked when given; an unknown value returns an error result instead of
            // silently matching nothing.
            if (kind != null && !ExtensionManifest.Kinds.Contains(kind))
            {
                return Text("kind must be one of: " + string.Join(", ", ExtensionManifest.Kinds) + ".", true);
            }

            // int.MaxValue keeps every Find match so the category and kind filters see them all;
            // category compares ignoring case, kind compares exactly with ==.
            List<ExtensionManifest> listed = loaded.Find((string)a["query"], int.MaxValue).Where(e => category == null || string.Equals(e.Category, category, StringComparison.OrdinalIgnoreCase)).Where(e => kind == null || e.Kind == kind).ToList();
            StringBuilder sb = new StringBuilder();
            // The header counts matches against everything loaded, e.g. "3 extension(s) of 41:".
            sb.AppendLine(listed.Count == 0
                ? "No extension matches. Write a script instead (live: script_check / script_run; offline: cache_query code=...), then promote it."
                : $"{listed.Count} extension(s) of {loaded.Extensions.Count}:");
            if (listed.Count > DetailedListLimit)
            {
                // Compact branch: a null category becomes the empty-string group, and groups and
                // ids are sorted ordinally so the listing does not depend on Find's ranking order.
                foreach (var group in listed.GroupBy(e => e.Category ?? "").OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine($"{group.Key}:");
                    foreach (ExtensionManifest e in group.OrderBy(x => x.Id, StringComparer.Ordinal))
                    {
                        // Only non-builtin extensions carry an origin tag; descriptions and
                        // parameters are left out in this branch.
                        sb.AppendLine($"  {e.Id}  [{e.Kind}/{e.Mode}] {e.Title}" + (e.Origin != "builtin" ? "  (" + e.Origin + ")" : ""));
                    }
                }

                sb.AppendLine("\nNarrow it (query=, category= or kind=) to see descriptions and the exact call; extension_show id=<id> for one.");
                foreach (string o in loaded.Overrides)
                {
                    sb.AppendLine("override: " + o);
                }

                foreach (string p in loaded.Problems)
                {
                    sb.AppendLine("PROBLEM: " + p);
                }

                return Text(sb.ToString(), false);
            }

            foreach (ExtensionManifest e in listed)
            {
                // A missing schema or a non-object "properties" yields no argument names; required
                // names get a trailing asterisk, e.g. properties {block, depth} with required
                // [block] gives "block*, depth".
                JObject properties = (e.Parameters?["properties"] as JObject) ?? new JObject();
                HashSet<string> required = new HashSet<string>(((e.Parameters?["required"] as JArray) ?? new JArray()).Select(x => (string)x));
                string args = string.Join(", ", properties.Properties().Select(p => p.Name + (required.Contains(p.Name) ? "*" : "")));
                sb.AppendLine($"- {e.Id}  [{e.Kind}/{e.Mode}] {e.Status}  {e.Category}" + (e.Origin != "builtin" ? $"  ({e.Origin}: {e.Folder})" : ""));
                sb.AppendLine($"    {e.Title} — {e.Description}");
                // Cache-kind extensions are shown as a cache_query call with args, all others as
                // extension_run with a project placeholder and params; write extensions and those
                // with a MinTia get extra notes.
                sb.AppendLine(e.IsCache
                    ? "    run: cache_query extension=" + e.Id + (args.Length > 0 ? " args={" + args + "}" : "")
                    : "    run: extension_run id=" + e.Id + " project=<.apXX>" + (args.Length > 0 ? " params={" + args + "}" : "") + (e.IsWrite ? "  (write: backup, transaction, confirmation, verify)" : "") + (e.MinTia != null ? "  min " + e.MinTia : ""));
            }

            foreach (string o in loaded.Overrides)
            {
                sb.AppendLine("override: " + o);
            }

            foreach (string p in loaded.Problems)
            {
                sb.AppendLine("PROBLEM: " + p);
            }

            if (listed.Count > 0)
            {
                // The legend for the asterisk is only printed when at least one extension was
                // listed.
                sb.AppendLine("\n(* = required.) extension_show id=<id> for the parameter schema and code. Built-ins are 'unverified' until the live selftest ran them on your TIA version.");
            }

            return Text(sb.ToString(), false);
        }

        /// <summary>
        /// Looks up one extension by exact id and prints its run line, manifest JSON and code; an
        /// unknown id falls back to up to eight Find suggestions using the id as the query.
        /// </summary>
        JObject ExtensionShow(JObject a)
        {
            string id = Need(a, "id");
            ExtensionLibrary.LoadResult loaded = LoadExtensions();
            if (!loaded.Extensions.TryGetValue(id, out ExtensionManifest e))
            {
                List<string> similar = loaded.Find(id, 8).Select(x => x.Id).ToList();
                return Text("No extension '" + id + "'." + (similar.Count > 0 ? " Did you mean: " + string.Join(", ", similar) : " See extension_list."), true);
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"{e.Id} — {e.Title}  [{e.Kind}/{e.Mode}, {e.Status}, origin {e.Origin}{(e.Folder != null ? ": " + e.Folder : "")}]");
            // Cache extensions run offline through cache_query; other extensions run through
            // extension_run, with the write/read handling stated by IsWrite.
            sb.AppendLine(e.IsCache ? "Run: cache_query extension=" + e.Id + " args={...}  (offline, read-only)" : "Run: extension_run id=" + e.Id + " project=<.apXX> params={...}" + (e.IsWrite ? "  — WRITE: backed up, transaction, explicit confirmation, verify gate" : "  — read: never commits, never saves"));
            sb.AppendLine();
            sb.AppendLine("--- extension.json ---");
            sb.AppendLine(e.ToJson());
            sb.AppendLine("--- " + e.CodeFile + " ---");
            // A manifest without loaded code still shows, with "(missing)" in place of the source.
            sb.AppendLine(e.Code ?? "(missing)");
            return Text(sb.ToString(), false);
        }

        /// <summary>
        /// Runs JavaScript against the loaded cache index, either caller-supplied code or the code
        /// of a cache-kind extension; the checks run in order: runner present, index loaded,
        /// exactly one of code/extension, args shape, then extension lookup and schema check.
        /// </summary>
        JObject CacheQuery(JObject a)
        {
            if (CacheQueryRunner == null)
            {
                return Text("cache_query requires torvenex-agent (the JavaScript engine is not part of the legacy net48 'torvenex mcp' server). Register torvenex-agent instead: torvenex-agent setup.", true);
            }

            // Without a loaded index the guidance is returned as a normal result, not an error.
            if (_index == null)
            {
                return Text(NoCacheGuidance(), false);
            }

            string code = (string)a["code"];
            string extension = (string)a["extension"];
            // Equal blank-tests catch both cases at once: neither given, or both given;
            // whitespace-only counts as not given.
            if (string.IsNullOrWhiteSpace(code) == string.IsNullOrWhiteSpace(extension))
            {
                return Text("cache_query: pass exactly one of code or extension.", true);
            }

            // args may be absent or JSON null (both become an empty object below); any other
            // non-object type such as an array or string is refused.
            if (a["args"] != null && a["args"].Type != JTokenType.Object && a["args"].Type != JTokenType.Null)
            {
                return Text("cache_query: args must be a JSON object.", true);
            }

            JObject args = (a["args"] as JObject) ?? new JObject();
            // via names the source in the failure message: "query" for inline code, or "<id>
            // (<origin>)" for an extension.
            string via = "query";
            if (!string.IsNullOrWhiteSpace(extension))
            {
                ExtensionLibrary.LoadResult loaded = LoadExtensions();
                if (!loaded.Extensions.TryGetValue(extension, out ExtensionManifest e))
                {
                    return Text("No extension '" + extension + "'. extension_list kind=cache lists the offline ones.", true);
                }

                // A script-kind extension needs a live project, so it is refused here and pointed
                // at extension_run.
                if (!e.IsCache)
                {
                    return Text($"'{extension}' is a live script extension (kind script): run it with extension_run id={extension} project=<.apXX>.", true);
                }

                // Arguments are checked against the extension's schema before anything runs; all
                // problems are reported together with the compact schema.
                IList<string> problems = CheckArgs(e.Parameters, args);
                if (problems.Count > 0)
                {
                    return Text($"cache_query {extension}: {string.Join("; ", problems)}. Parameters: {e.Parameters.ToString(Formatting.None)}", true);
                }

                // The extension's code replaces the empty inline code, and the already checked
                // args are passed on unchanged.
                code = e.Code;
                via = extension + " (" + e.Origin + ")";
            }

            // The runner's result is read by key: "ok", "error", "log" (array of strings) and
            // "value".
            JObject r = CacheQueryRunner(_index, code, args);

            // Staleness and cache-truth warnings, when present, head the output of both success
            // and failure, each followed by a blank line.
            string prefix = (_index.StalenessWarning() is string stale ? stale + "\n\n" : "")
                          + (_index.CacheTruthWarning() is string truth ? truth + "\n\n" : "");
            StringBuilder sb = new StringBuilder(prefix);
            List<string> log = (r["log"] as JArray)?.Select(x => (string)x).ToList() ?? new List<string>();
            // The lifted ! followed by ?? means ok=true succeeds, while ok=false and a missing or
            // null ok both take the failure branch.
            if (!(bool?)r["ok"] ?? true)
            {
                sb.AppendLine($"cache_query {via} failed: {(string)r["error"]}");
                foreach (string l in log)
                {
                    sb.AppendLine("log: " + l);
                }

                return Text(sb.ToString(), true);
            }

            foreach (string l in log)
            {
                sb.AppendLine("log: " + l);
            }

            // A missing value prints as null; the value is rendered as indented JSON after any log
            // lines.
            sb.AppendLine(((JToken)(r["value"] ?? JValue.CreateNull())).ToString(Formatting.Indented));
            return Text(sb.ToString(), false);
        }

        /// <summary>Schema-gestuetzte Argument-Pruefung: Pflicht, unbekannt, Typ, Enum.</summary>
        internal static IList<string> CheckArgs(JObject schema, JObject args)
        {
            // Returns readable problems, empty when the arguments fit; it checks required names,
            // unknown names, declared type and enum, only at the top level. Example: schema
            // required [id], id of type string, args {id: 5} gives "argument 'id' must be string".
            List<string> problems = new List<string>();
            JObject properties = (schema?["properties"] as JObject) ?? new JObject();
            foreach (string req in (schema?["required"] as JArray ?? new JArray()).Select(x => (string)x))
            {
                // A required argument given as JSON null counts as missing.
                if (args[req] == null || args[req].Type == JTokenType.Null)
                {
                    problems.Add("argument '" + req + "' is required");
                }
            }

            foreach (JProperty given in args.Properties())
            {
                if (!(properties[given.Name] is JObject spec))
                {
                    // Unknown arguments are reported only when the schema sets
                    // additionalProperties to false; otherwise they pass unchecked.
                    if ((bool?)schema?["additionalProperties"] == false)
                    {
                        problems.Add($"unknown argument '{given.Name}' (accepted: {string.Join(", ", properties.Properties().Select(x => x.Name))})");
                    }

                    continue;
                }

                // A null value for a known argument skips the type and enum checks.
                if (given.Value.Type == JTokenType.Null)
                {
                    continue;
                }

                // type may be one name or an array of alternatives; no type means no type check.
                // Example: ["string","integer"] accepts 5 and "5" but rejects 5.5.
                List<string> types = spec["type"] is JArray ts ? ts.Select(x => (string)x).ToList() : spec["type"] == null ? new List<string>() : new List<string> { (string)spec["type"] };
                if (types.Count > 0 && !types.Any(t => TypeFits(t, given.Value)))
                {
                    problems.Add("argument '" + given.Name + "' must be " + string.Join(" or ", types));
                }

                // Enum members are compared with DeepEquals, so the JSON type must match as well
                // as the text: "1" does not satisfy [1].
                if (spec["enum"] is JArray allowed && !allowed.Any(x => JToken.DeepEquals(x, given.Value)))
                {
                    problems.Add("argument '" + given.Name + "' must be one of " + allowed.ToString(Formatting.None));
                }
            }

            return problems;
        }

        /// <summary>
        /// integer accepts only integer tokens, so 3.0 parsed as a float fails it while number
        /// takes both; a type name not listed here, such as "null", always fits.
        /// </summary>
        static bool TypeFits(string type, JToken v)
        {
            switch (type)
            {
                case "string":
                    return v.Type == JTokenType.String;
                case "integer":
                    return v.Type == JTokenType.Integer;
                case "number":
                    return v.Type == JTokenType.Integer || v.Type == JTokenType.Float;
                case "boolean":
                    return v.Type == JTokenType.Boolean;
                case "array":
                    return v.Type == JTokenType.Array;
                case "object":
                    return v.Type == JTokenType.Object;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Builds an entry from the arguments, validates it, writes it to the workspace or user
        /// knowledge folder, journals it, then reports whether explain_error would find it by its
        /// own symptom.
        /// </summary>
        JObject KnowledgeAdd(JObject a)
        {
            List<string> tags = new List<string>();
            // Tags are optional and a JSON null is treated like absence; when given they must be
            // an array made only of strings.
            if (a["tags"] != null && a["tags"].Type != JTokenType.Null)
            {
                JArray arr = a["tags"] as JArray;
                if (arr == null || arr.Any(t => t.Type != JTokenType.String))
                {
                    return Text("knowledge_add: tags must be an array of strings.", true);
                }

                // Tags are trimmed and blank ones dropped, so ["  x ", ""] becomes ["x"].
                tags.AddRange(arr.Select(t => ((string)t).Trim()).Where(t => t.Length > 0));
            }
            // The entry goes into the loaded workspace, or without one into the user profile's knowledge folder.
            LearnedKnowledge.Entry entry = new LearnedKnowledge.Entry
            {
                Title = Need(a, "title"),
                Symptom = Need(a, "symptom"),
                Cause = Need(a, "cause"),
                Fix = Need(a, "fix"),
                Evidence = (string)a["evidence"],
                Tags = tags,
                Project = Workspace?.ProjectPath,
            };
            // Validation runs before any folder is chosen, so an invalid entry writes nothing.
            IList<string> problems = LearnedKnowledge.Validate(entry);
            if (problems.Count > 0)
            {
                return Text("knowledge_add: " + string.Join("; ", problems) + ".", true);
            }

            string dir;
            string where;
            if (Workspace != null)
            {
                dir = Path.Combine(Workspace.Root, "knowledge", "learned");
                where = "workspace";
            }
            else
            {
                // Without a workspace the user profile folder is used; when that is also
                // unavailable the call fails rather than writing elsewhere.
                string user = KnowledgePaths.UserKnowledgeDir();
                if (user == null)
                {
                    return Text("knowledge_add: no workspace and no user profile folder to write to — call workspace_init first.", true);
                }

                dir = Path.Combine(user, "learned");
                where = "user (no workspace)";
            }

            string path;
            try
            {
                // The overwrite flag is passed through; only InvalidOperationException becomes an
                // error result, other exceptions propagate.
                path = LearnedKnowledge.Write(dir, entry, IsTrue(a["overwrite"]));
            }
            catch (InvalidOperationException e)
            {
                return Text("knowledge_add: " + e.Message, true);
            }

            // The journal line is written only when a workspace is loaded.
            Workspace?.Journal.Append("knowledge_add", new JObject { ["title"] = entry.Title, ["path"] = path });
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Learned entry written ({where}): {path}");
            KnowledgeIndex check = KnowledgeIndex.Default();
            // Self-check: searches the default index with the entry's own symptom, top five hits,
            // and looks for the file just written; a null index gives no hit.
            KnowledgeHit hit = check != null ? check.Explain(entry.Symptom, 5).FirstOrDefault(h => PathsEqual(h.Entry.Path, path)) : null;
            if (hit != null)
            {
                sb.AppendLine($"explain_error now matches it: {hit.Entry.Uri} (score {hit.Score:0.00}, {hit.How}).");
            }
            else if (where.StartsWith("workspace", StringComparison.Ordinal) && KnowledgePaths.ActiveWorkspace == null)
            {
                // Written into a workspace that the knowledge paths do not know as active, so a
                // miss is expected and reported as a note rather than a warning.
                sb.AppendLine("Note: this server does not load workspace knowledge for explain_error (legacy 'torvenex mcp'); torvenex-agent does.");
            }
            else
            {
                // The entry is loaded where the index looks but its own symptom does not rank it
                // in the top five.
                sb.AppendLine("WARNING: explain_error does not match the entry by its own symptom — make the symptom the verbatim error text.");
            }

            return Text(sb.ToString(), false);
        }

        /// <summary>
        /// Null on either side never matches; both paths are made full first, so relative and
        /// absolute forms compare equal, ignoring case.
        /// </summary>
        static bool PathsEqual(string x, string y) => x != null && y != null && string.Equals(Path.GetFullPath(x), Path.GetFullPath(y), StringComparison.OrdinalIgnoreCase);

        // ------------------------------— project-and-PLC flow (Openness bridge) -------------------------------------
        static JArray OpennessToolDefinitions()
        {
            // Declares six tools; the trailing names after each Props call are exactly the
            // arguments OpennessCallTool reads with Req for that tool.
            JArray list = new JArray();
            list.Add(Tool("project_create", "Create a new, empty TIA project. 'project' is the project file to create: <folder>\\<Name>\\<Name>.apNN — TIA keeps a project in a folder of its own name, and the extension picks the TIA version (.ap19 = V19). The <Name> folder must not exist yet; nothing is ever overwritten. TIA Portal must be CLOSED. Typical duration: 40-90 s.",
                Props(("project", "string", "Project file to create, e.g. C:\\Projects\\Line2\\Line2.ap19.")), "project"));
            list.Add(Tool("project_archive", "Archive the REAL project to a compressed .zapNN file (Project.Archive). Reads the project, never changes it. The archive must be a NEW file of the project's own version (.zap19 for a .ap19), outside the project folder; an existing file is never overwritten. TIA Portal must be CLOSED. Typical duration: 40-120 s.",
                Props(("project", "string", "Path to the .apXX project file."), ("out", "string", "Archive file to write, e.g. D:\\Archive\\Line1_2026-10-13.zap19.")), "project", "out"));
            list.Add(Tool("project_retrieve", "Retrieve a .zapNN archive into a NEW folder (missing or empty) and report the project file found there. Never writes into a folder that holds anything, never upgrades (the archive's TIA version must be installed). TIA Portal must be CLOSED. Typical duration: 40-120 s.",
                Props(("archive", "string", "The .zapNN archive."), ("out_dir", "string", "New (missing or empty) folder to retrieve into.")), "archive", "out_dir"));
            list.Add(Tool("scl_lint", "Check SCL source text before it goes anywhere near TIA: every FUNCTION_BLOCK, FUNCTION, DATA_BLOCK, TYPE and ORGANIZATION_BLOCK, with line numbers. Errors: unbalanced IF/CASE/FOR/WHILE/REPEAT/REGION, a three-part VERSION (TIA silently generates the block EMPTY), a global constant as a CASE label, a name with a space left unquoted, an empty statement after THEN/ELSE/DO/OF, unclosed or duplicate units, an empty TYPE. Warnings: undeclared #symbols, CASE labels that are not constants of the block's own interface, an FC without return type. Not a compiler — types and calls are not checked. Offline, instant; structured findings in _meta.structured.",
                Props(("scl_text", "string", "The SCL source text."), ("style_check", "boolean", "Also check the naming convention (FB_ prefix on FBs, PascalCase members without prefixes).")), "scl_text"));
            list.Add(Tool("scl_apply", "Apply SCL source text to ONE PLC of the REAL project: scl_lint first (errors refuse; warnings refuse unless confirm=true), backup, generate the blocks through a temporary external source that is deleted again, compile only that PLC, save. Existing blocks are updated where they are; with group, NEW blocks go into that block group. Returns the compiler messages as text and as _meta.structured.compile.messages[] {block, line, network, severity, text, kb_hits[]}. A compile with errors is saved and marked PARTIAL — the backup is the restore point. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED. Typical duration: 1-3 min.",
                Props(("project", "string", "Path to the .apXX project file."), ("scl_text", "string", "The SCL source (FUNCTION_BLOCK / FUNCTION / DATA_BLOCK / TYPE / ORGANIZATION_BLOCK units)."),
                      ("plc", "string", "PLC to apply to, by name. Needed when the project has more than one."), ("group", "string", "Block group for NEW blocks, e.g. 'Equipment/Pumps' (created when missing; needs compile)."),
                      ("compile", "boolean", "Compile the PLC afterwards (default true)."), ("confirm", "boolean", "Apply although scl_lint reported warnings (errors always refuse).")), "project", "scl_text"));
            list.Add(Tool("plc_compare_online", "Labs: compare the REAL project's PLC software with what runs on the PLC (offline vs online, the CompareToOnline tree) and list what differs. Read-only: goes online, compares, goes offline; never downloads and never saves. The PLC's online connection must be configured in the project, or pass pc_interface (plc_online lists them). TIA Portal must be CLOSED.",
                Props(("project", "string", "Path to the .apXX project file."), ("plc", "string", "PLC name (when several)."), ("pc_interface", "string", "PC interface to go online through, when the project has none configured."), ("pc_interface_number", "integer", "Interface number (default 1)."),
                      ("target_interface", "string", "With pc_interface: the target interface name from plc_online, needed only when there are several.")), "project"));
            return list;
        }

        /// <summary>The project verbs, run through the tool's own child verbs; scl_lint runs in-process.</summary>
        JObject OpennessCallTool(string name, JObject a, JToken id, JToken progressToken)
        {
            // Maps a tool name to a child-verb argument list, renaming options from underscores to
            // hyphens (out_dir becomes out-dir, pc_interface becomes interface); null means the
            // name is not one of these tools.
            switch (name)
            {
                case "project_create":
                    return ChildTool(new List<string> { "project", "create", Req(a, "project") }, id, progressToken);
                case "project_archive":
                    {
                        // E.g. project=C:\P\L\L.ap19 and out=D:\A\L.zap19 start the list as
                        // ["project", "archive", "C:\P\L\L.ap19"] before the out option is added.
                        List<string> argv = new List<string> { "project", "archive", Req(a, "project") };
                        Opt(argv, "out", Req(a, "out"));
                        return ChildTool(argv, id, progressToken);
                    }

                case "project_retrieve":
                    {
                        List<string> argv = new List<string> { "project", "retrieve", Req(a, "archive") };
                        Opt(argv, "out-dir", Req(a, "out_dir"));
                        return ChildTool(argv, id, progressToken);
                    }

                case "scl_lint":
                    // scl_lint needs no child process; style_check defaults off unless IsTrue
                    // accepts the given value.
                    return SclLint(Req(a, "scl_text"), IsTrue(a["style_check"]));
                case "scl_apply":
                    return SclApply(a, id, progressToken);
                case "plc_compare_online":
                    {
                        List<string> argv = new List<string> { "pro", "online-compare", Req(a, "project") };
                        // plc, pc_interface and target_interface are read without Req, so each may
                        // be absent.
                        Opt(argv, "plc", (string)a["plc"]);
                        Opt(argv, "interface", (string)a["pc_interface"]);
                        // The interface number is only added when an integer was given, formatted
                        // with the invariant culture so the child process sees plain digits.
                        int? number = IntArg(a, "pc_interface_number");
                        if (number != null)
                        {
                            Opt(argv, "interface-number", number.Value.ToString(CultureInfo.InvariantCulture));
                        }

                        Opt(argv, "target-interface", (string)a["target_interface"]);
                        return ChildTool(argv, id, progressToken);
                    }

                default:
                    return null;
            }
        }

        internal static JObject SclLint(string sclText, bool styleCheck)
        {
            // The verdict has three tiers from the counts: any error means not ready, warnings
            // only need confirm=true for scl_apply, none means clean; e.g. 0 errors and 2 warnings
            // gives the warnings line.
            SclLintResult result = SclSelfCheck.Lint(sclText, styleCheck);
            string verdict = result.Errors > 0 ? "NOT READY — fix the errors before scl_apply."
                : result.Warnings > 0 ? "Warnings only: scl_apply refuses them unless confirm=true."
                : "Clean: ready for scl_apply.";
            // The result is never flagged as an error, even with lint errors; the findings also go
            // into _meta.structured as JSON.
            JObject r = Text(result.Render() + verdict, false);
            r["_meta"] = new JObject { ["structured"] = result.ToJson() };
            return r;
        }
    }
}
