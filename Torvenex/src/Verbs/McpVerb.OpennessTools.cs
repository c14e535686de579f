using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;
using JalroLin.Core.Generation.Templates;
using JalroLin.Core.Knowledge;
using JalroLin.Core.Serialization;
using JalroLin.Core.Workspace;
using JalroLin.Licensing;
using JalroLin.Scripting;

namespace Torvenex.Verbs
{
    /// <summary>
    /// Serve the local mirror to an AI agent over the Model Context Protocol (MCP), stdio transport.
    /// </summary>
    public sealed partial class McpVerb : IVerb
    {
        private static CallState CurrentCall { get { return _call.Value; } }

        // MCP ToolAnnotations. Only hints — the client decides what to ask about; no field here is enforced.
        // Classes not listed get the all-unset defaults. ProjectBundle extensions
        // are script-defined: no claims, so their class must not be silently treated as read-only.
        internal static JObject Annotations(string name)
        {
            (bool ro, bool dest, bool idem) hint;
            // An explicit override always wins, even for a free-class tool; only a tool without an
            // override and classified "free" gets the read-only, non-destructive, idempotent
            // triple.
            if (!HintOverrides.TryGetValue(name, out hint)
                // FREE-class verbs (Workspace: diagnose, knowledge_add, get_progress, ...) are computed
                // in-process and never touch Openness — so they may claim readOnlyHint, per
                // LicensePolicy.Classify(tool)=="free". Every other class keeps the all-unset defaults.
                && LicensePolicy.Classify(name) == "free")
            {
                // Any other unlisted tool keeps the default tuple, which is all false, so a tool
                // of unknown class never claims to be read-only.
                hint = (true, false, true);
            }
            return new JObject
            {
                ["title"] = Title(name),
                ["readOnlyHint"] = hint.ro,
                ["destructiveHint"] = hint.dest,
                ["idempotentHint"] = hint.idem,
                ["openWorldHint"] = false,     // every tool answers from the mirror or runs TIA — none reach outside it
            };
        }

        /// <summary>Human-facing name of a tool: the registered title, else snake_case → sentence case, so a tool never goes without a title.</summary>
        internal static string Title(string name)
        {
            string title;
            if (Titles.TryGetValue(name, out title))
            {
                return title;
            }
            // Fallback for an unregistered name, for example "list_blocks" becomes "List blocks";
            // a null or all-underscore name leaves words empty and the raw name is returned.
            string words = (name ?? "").Replace('_', ' ').Trim();
            if (words.Length != 0)
            {
                return char.ToUpperInvariant(words[0]).ToString() + words.Substring(1);
            }
            return name;
        }

        // ----------------------- the tool: query the loaded source cache -------------------------

        /// <summary>Run JavaScript over the whole, fully-loaded source cache in ONE call — for fan-out enumeration where several list_blocks round-trips would prove nothing a single sum doesn't.</summary>
        /// <remarks>
        /// Two ways to say what to run: inline <c>code</c> (you write it — a one-off, or the script you're about to FILE),
        /// or an <c>extension</c> id (the worksheet that already says it). Same engine, same CacheJsApi, and a saved extension
        /// is reviewed once, diffable, and named — where inline code runs and is gone. Pass exactly one of the two.
        /// </remarks>
        private JObject CacheQuery(JObject a)
        {
            if (CacheQueryRunner == null)
            {
                return Text("cache_query requires torvenex-agent (the JavaScript engine is not part of the legacy net48 'torvenex mcp' server). " +
                            "Register torvenex-agent instead: torvenex-agent setup.", true);
            }
            if (_index == null)
            {
                return Text(NoCacheGuidance(), false);
            }
            string code = (string)a["code"];
            string extension = (string)a["extension"];
            // True when both are blank or both are given: either case is refused, so a call never
            // silently prefers one source over the other.
            if (string.IsNullOrWhiteSpace(code) == string.IsNullOrWhiteSpace(extension))
            {
                return Text("cache_query: pass exactly one of code or extension.", true);
            }
            // A present but non-object args must be TOLD, not turned into {}: the extension would
            // then run with every parameter missing and fail somewhere confusing.
            if (a["args"] != null && a["args"].Type != JTokenType.Object && a["args"].Type != JTokenType.Null)
            {
                return Text("cache_query: args must be a JSON object.", true);
            }
            // From here requestedArgs is always an object, so CheckArgs and the runner never see
            // null.
            JObject requestedArgs = a["args"] as JObject ?? new JObject();

            string label = "query";
            if (!string.IsNullOrWhiteSpace(extension))
            {
                ExtensionManifest manifest;
                if (!LoadExtensions().Extensions.TryGetValue(extension, out manifest))
                {
                    return Text("No extension '" + extension + "'. extension_list kind=cache lists the offline ones.", true);
                }
                // A script-kind extension needs a live project, so it is pointed to extension_run
                // instead of being run over the offline cache.
                if (!manifest.IsCache)
                {
                    return Text("'" + extension + "' is a live script extension (kind script): run it with extension_run id=" +
                                extension + " project=<.apXX>.", true);
                }
                // Arguments are checked before the extension runs, so a wrong type is reported by
                // argument name rather than as a JavaScript error inside the code.
                IList<string> missing = CheckArgs(manifest.Parameters, requestedArgs);
                if (missing.Count > 0)
                {
                    return Text("cache_query " + extension + ": " + string.Join("; ", missing) +
                                ". Parameters: " + manifest.Parameters.ToString(Formatting.None), true);
                }
                code = manifest.Code;
                label = extension + " (" + manifest.Origin + ")";
            }

            JObject r = CacheQueryRunner(_index, code, requestedArgs);
            // The staleness and cache-truth warnings lead the answer, for inline code too: wrong is
            // wrong, whoever typed it.
            string warning = _index.StalenessWarning();
            // Both warnings are optional and stack in this fixed order, staleness first; each is
            // followed by a blank line before the log and the value.
            string prefix = warning != null ? warning + "\n\n" : "";
            string cacheTruth = _index.CacheTruthWarning();
            prefix += cacheTruth != null ? cacheTruth + "\n\n" : "";
            var sb = new StringBuilder(prefix);
            List<string> log = (r["log"] as JArray)?.Select(x => (string)x).ToList() ?? new List<string>();
            // A result without an "ok" field counts as success; only an explicit false takes the
            // failure path.
            if (!(bool?)r["ok"] ?? true)
            {
                sb.AppendLine("cache_query " + label + " failed: " + (string)r["error"]);
                // On failure the log lines are still returned, after the error, since they often
                // show how far the script got.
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
            // A missing value is rendered as JSON null, so a script that returns nothing still
            // gets a visible answer.
            sb.AppendLine((r["value"] ?? JValue.CreateNull()).ToString(Formatting.Indented));
            return Text(sb.ToString(), false);
        }

        /// <summary>Check arguments against a manifest's tiny JSON Schema: required present, no unknown names, and — the part that catches the real mistake, a string "filter" for an array — the right JSON type.</summary>
        /// <remarks>
        /// Validated at the BOUNDARY, before the user's code runs. A miss used to fail INSIDE the code — <c>a.filter.join is not
        /// a function</c> — and the caller blamed their JavaScript. Now it fails naming the argument. Supported: "required", "type" (string |
        /// integer | number | boolean | array | object, including the union form), "enum", "additionalProperties". Deliberately NOT a JSON
        /// Schema validator — defaults are injected where the engine runs them (CacheJsApi), not duplicated here.
        /// </remarks>
        internal static IList<string> CheckArgs(JObject schema, JObject args)
        {
            var problems = new List<string>();
            // A null schema or one without properties behaves as an empty one: nothing is
            // required, and every argument is unknown, but unknowns are rejected only when
            // additionalProperties is literally false.
            JObject props = schema?["properties"] as JObject ?? new JObject();
            foreach (string req in (schema?["required"] as JArray ?? new JArray()).Select(t => (string)t))
            {
                // An explicit JSON null does not satisfy "required"; it is reported the same as a
                // missing argument.
                if (args[req] == null || args[req].Type == JTokenType.Null)
                {
                    problems.Add("argument '" + req + "' is required");
                }
            }
            foreach (JProperty given in args.Properties())
            {
                var spec = props[given.Name] as JObject;
                if (spec == null)
                {
                    // When additionalProperties is absent or true, an undeclared argument passes
                    // through unchecked.
                    if ((bool?)schema?["additionalProperties"] is false)
                    {
                        problems.Add("unknown argument '" + given.Name + "' (accepted: " + string.Join(", ", props.Properties().Select(p => p.Name)) + ")");
                    }
                    continue;
                }
                // A null for a declared, non-required argument is skipped, so neither the type
                // check nor the enum check rejects it.
                if (given.Value.Type == JTokenType.Null)
                {
                    continue;
                }
                // "type" may be one name or an array of names (the union form); a spec with no
                // type accepts any value type.
                var types = spec["type"] is JArray arr ? arr.Select(t => (string)t).ToList()
                    : spec["type"] != null ? new List<string> { (string)spec["type"] }
                    : new List<string>();
                // A value passes when it fits any one of the listed types; for example
                // ["string","array"] accepts both "A" and ["A"].
                if (types.Count > 0 && !types.Any(t => TypeFits(t, given.Value)))
                {
                    problems.Add("argument '" + given.Name + "' must be " + string.Join(" or ", types));
                }
                // Enum membership uses deep equality, so 1 and "1" differ, and an object or array
                // must match member for member.
                if (spec["enum"] is JArray allowed && !allowed.Any(v => JToken.DeepEquals(v, given.Value)))
                {
                    problems.Add("argument '" + given.Name + "' must be one of " + allowed.ToString(Formatting.None));
                }
            }
            return problems;
        }

        private static bool TypeFits(string type, JToken value)
        {
            switch (type)
            {
                case "string": return value.Type == JTokenType.String;
                case "integer": return value.Type == JTokenType.Integer;
                // An Integer is a Float for every JSON consumer; rejecting 3 for a "number" would be the schema lying, not the caller.
                case "number": return value.Type == JTokenType.Float || value.Type == JTokenType.Integer;
                case "boolean": return value.Type == JTokenType.Boolean;
                case "array": return value.Type == JTokenType.Array;
                case "object": return value.Type == JTokenType.Object;
                default: return true; // unknown type name: the manifest's problem is not this call's failure.
            }
        }

        // ------------- the tools: capture project knowledge into the workspace (the ONE way) -----------

        /// <summary>knowledge_add: write one explicit problem→cause→fix entry as a markdown file in the CURRENT workspace and make it effective NOW — the next explain_error finds it.</summary>
        /// <remarks>
        /// This is deliberately not "queue for review": the agent that just fixed the problem states the usable cause, and that
        /// knowledge should be searchable before the user gets around to reviewing it. Explicit capture, not claims
        /// accumulated — the caller says WHAT the cause and fix are, and the file is the plain-text trace under their own VCS.
        /// Write-safety: the write happens only inside the active workspace's <c>knowledge/learned/</c>, after validation (every
        /// required part present), and is journalled; an existing entry is never overwritten unless overwrite=true.
        /// </remarks>
        private JObject KnowledgeAdd(JObject a)
        {
            // Trim and drop blanks, so tags stay queryable.
            var tags = new List<string>();
            // A null tags value is treated as no tags; any non-array, or an array with a
            // non-string element, refuses the whole call.
            if (a["tags"] != null && a["tags"].Type != JTokenType.Null)
            {
                var arr = a["tags"] as JArray;
                if (arr == null || arr.Any(t => t.Type != JTokenType.String))
                {
                    return Text("knowledge_add: tags must be an array of strings.", true);
                }
                // Tags are trimmed and empty ones dropped after the type check, so ["  ", "x "]
                // stores only "x".
                tags.AddRange(arr.Select(t => ((string)t).Trim()).Where(t => t.Length > 0));
            }
            var entry = new LearnedKnowledge.Entry
            {
                Title = Need(a, "title"),
                Symptom = Need(a, "symptom"),
                Cause = Need(a, "cause"),
                Fix = Need(a, "fix"),
                Evidence = Str(a["evidence"]),
                Tags = tags,
                Project = Workspace?.ProjectPath,
            };
            // Validation runs before any folder is chosen or written, so a rejected entry never
            // leaves a file behind.
            IList<string> problems = LearnedKnowledge.Validate(entry);
            if (problems.Count > 0)
            {
                return Text("knowledge_add: " + string.Join("; ", problems) + ".", true);
            }
            // Knowledge goes into the ACTIVE workspace when there is one.
            // No workspace at all → fallback into the per-user profile tier, flagged — never silently dropped.
            string root, lessonsTier;
            if (Workspace != null)
            {
                root = Path.Combine(Workspace.Root, "knowledge", "learned");
                lessonsTier = "workspace";
            }
            else
            {
                string userKnowledge = KnowledgePaths.UserKnowledgeDir();
                if (userKnowledge == null)
                {
                    return Text("knowledge_add: no workspace and no user profile folder to write to — call workspace_init first.", true);
                }
                root = Path.Combine(userKnowledge, "learned");
                lessonsTier = "user (no workspace)";
            }

            string path;
            try
            {
                // The write may throw InvalidOperationException, for example when the entry exists
                // and overwrite is not true; that becomes an error result, not a crash.
                path = LearnedKnowledge.Write(root, entry, IsTrue(a["overwrite"]));
            }
            catch (InvalidOperationException e)
            {
                return Text("knowledge_add: " + e.Message, true);
            }
            // Journalled only with a workspace; the user-profile fallback writes the file but
            // leaves no journal entry.
            Workspace?.Journal.Append("knowledge_add", new JObject { ["title"] = entry.Title, ["path"] = path });
            // The promise to the agent must match the engine: if explain_error ranks it at the top, say so; otherwise say why not.
            var sb = new StringBuilder();
            sb.AppendLine("Learned entry written (" + lessonsTier + "): " + path);
            KnowledgeIndex idx = KnowledgeIndex.Default();
            // The new entry is searched for by its own symptom in the top 5 hits, and matched by
            // full path, ignoring case, to tell whether explain_error will actually find it.
            KnowledgeHit self = idx?.Explain(entry.Symptom, 5).FirstOrDefault(h => PathsEqual(h.Entry.Path, path));
            if (self != null)
            {
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "explain_error now matches it: {0} (score {1:0.00}, {2}).", self.Entry.Uri, self.Score, self.How));
            }
            else if (lessonsTier.StartsWith("workspace", StringComparison.Ordinal) && KnowledgePaths.ActiveWorkspace == null)
            {
                sb.AppendLine("Note: this server does not load workspace knowledge for explain_error (legacy 'torvenex mcp'); torvenex-agent does.");
            }
            else
            {
                sb.AppendLine("WARNING: explain_error does not match the entry by its own symptom — make the symptom the verbatim error text.");
            }
            return Text(sb.ToString());
        }

        private static bool PathsEqual(string x, string y)
        {
            // Both paths are made full before comparing, so relative and absolute forms of one
            // file count as equal; ignoring case fits Windows paths.
            return x != null && y != null && string.Equals(Path.GetFullPath(x), Path.GetFullPath(y), StringComparison.OrdinalIgnoreCase);
        }

        // ---------------------------------------------------------------------------------------------
        // Openness tools: project create/archive/retrieve, SCL lint/apply and the offline-vs-online
        // comparison. Everything that touches TIA runs in a child process.
        // ---------------------------------------------------------------------------------------------
        private static JArray OpennessToolDefinitions()
        {
            var tools = new JArray();
            tools.Add(Tool("project_create",
                "Create a new, empty TIA project. 'project' is the project file to create: <folder>\\<Name>\\<Name>.apNN — TIA keeps a project in a folder of its own name, and the extension picks the TIA version (.ap19 = V19). The <Name> folder must not exist yet; nothing is ever overwritten. TIA Portal must be CLOSED. Typical duration: 40-90 s.",
                Props(new[]
                {
                    ("project", "string", "Project file to create, e.g. C:\\Projects\\Line2\\Line2.ap19."),
                }),
                new[] { "project" }));
            tools.Add(Tool("project_archive",
                "Archive the REAL project to a compressed .zapNN file (Project.Archive). Reads the project, never changes it. The archive must be a NEW file of the project's own version (.zap19 for a .ap19), outside the project folder; an existing file is never overwritten. TIA Portal must be CLOSED. Typical duration: 40-120 s.",
                Props(new[]
                {
                    ("project", "string", "Path to the .apXX project file."),
                    ("out", "string", "Archive file to write, e.g. D:\\Archive\\Line1_2026-10-13.zap19."),
                }),
                new[] { "project", "out" }));
            tools.Add(Tool("project_retrieve",
                "Retrieve a .zapNN archive into a NEW folder (missing or empty) and report the project file found there. Never writes into a folder that holds anything, never upgrades (the archive's TIA version must be installed). TIA Portal must be CLOSED. Typical duration: 40-120 s.",
                Props(new[]
                {
                    ("archive", "string", "The .zapNN archive."),
                    ("out_dir", "string", "New (missing or empty) folder to retrieve into."),
                }),
                new[] { "archive", "out_dir" }));
            tools.Add(Tool("scl_lint",
                "Check SCL source text before it goes anywhere near TIA: every FUNCTION_BLOCK, FUNCTION, DATA_BLOCK, TYPE and ORGANIZATION_BLOCK, with line numbers. Errors: unbalanced IF/CASE/FOR/WHILE/REPEAT/REGION, a three-part VERSION (TIA silently generates the block EMPTY), a global constant as a CASE label, a name with a space left unquoted, an empty statement after THEN/ELSE/DO/OF, unclosed or duplicate units, an empty TYPE. Warnings: undeclared #symbols, CASE labels that are not constants of the block's own interface, an FC without return type. Not a compiler — types and calls are not checked. Offline, instant; structured findings in _meta.structured.",
                Props(new[]
                {
                    ("scl_text", "string", "The SCL source text."),
                    ("style_check", "boolean", "Also check the naming convention (FB_ prefix on FBs, PascalCase members without prefixes)."),
                }),
                new[] { "scl_text" }));
            tools.Add(Tool("scl_apply",
                "Apply SCL source text to ONE PLC of the REAL project: scl_lint first (errors refuse; warnings refuse unless confirm=true), backup, generate the blocks through a temporary external source that is deleted again, compile only that PLC, save. Existing blocks are updated where they are; with group, NEW blocks go into that block group. Returns the compiler messages as text and as _meta.structured.compile.messages[] {block, line, network, severity, text, kb_hits[]}. A compile with errors is saved and marked PARTIAL — the backup is the restore point. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED. Typical duration: 1-3 min.",
                Props(new[]
                {
                    ("project", "string", "Path to the .apXX project file."),
                    ("scl_text", "string", "The SCL source (FUNCTION_BLOCK / FUNCTION / DATA_BLOCK / TYPE / ORGANIZATION_BLOCK units)."),
                    ("plc", "string", "PLC to apply to, by name. Needed when the project has more than one."),
                    ("group", "string", "Block group for NEW blocks, e.g. 'Equipment/Pumps' (created when missing; needs compile)."),
                    ("compile", "boolean", "Compile the PLC afterwards (default true)."),
                    ("confirm", "boolean", "Apply although scl_lint reported warnings (errors always refuse)."),
                }),
                new[] { "project", "scl_text" }));
            tools.Add(Tool("plc_compare_online",
                "Labs: compare the REAL project's PLC software with what runs on the PLC (offline vs online, the CompareToOnline tree) and list what differs. Read-only: goes online, compares, goes offline; never downloads and never saves. The PLC's online connection must be configured in the project, or pass pc_interface (plc_online lists them). TIA Portal must be CLOSED.",
                Props(new[]
                {
                    ("project", "string", "Path to the .apXX project file."),
                    ("plc", "string", "PLC name (when several)."),
                    ("pc_interface", "string", "PC interface to go online through, when the project has none configured."),
                    ("pc_interface_number", "integer", "Interface number (default 1)."),
                    ("target_interface", "string", "With pc_interface: the target interface name from plc_online, needed only when there are several."),
                }),
                new[] { "project" }));
            return tools;
        }

        /// <summary>Dispatch one of the Openness tools; null when the name is not one of them.</summary>
        private JObject OpennessCallTool(string name, JObject a, JToken id, JToken progressToken)
        {
            switch (name)
            {
                case "project_create":
                    return ChildTool(new List<string> { "project", "create", Need(a, "project") }, id, progressToken);
                case "project_archive":
                    {
                        var argv = new List<string> { "project", "archive", Need(a, "project") };
                        // "out" is required here even though it is passed as an option, so a
                        // missing archive path fails before any child process starts.
                        Opt(argv, "out", Need(a, "out"));
                        return ChildTool(argv, id, progressToken);
                    }
                case "project_retrieve":
                    {
                        var argv = new List<string> { "project", "retrieve", Need(a, "archive") };
                        Opt(argv, "out-dir", Need(a, "out_dir"));
                        return ChildTool(argv, id, progressToken);
                    }
                case "scl_lint":
                    return SclLint(Need(a, "scl_text"), IsTrue(a["style_check"]));
                case "scl_apply":
                    return SclApply(a, id, progressToken);
                case "plc_compare_online":
                    {
                        // Interface options are added only when given; Opt is expected to skip
                        // null values so the child falls back to the project's configured
                        // connection.
                        var argv = new List<string> { "pro", "online-compare", Need(a, "project") };
                        Opt(argv, "plc", (string)a["plc"]);
                        Opt(argv, "interface", (string)a["pc_interface"]);
                        // The interface number is passed in invariant culture so the child always
                        // gets plain digits.
                        int? interfaceNumber = IntArg(a, "pc_interface_number");
                        if (interfaceNumber.HasValue)
                        {
                            Opt(argv, "interface-number", interfaceNumber.Value.ToString(CultureInfo.InvariantCulture));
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
            SclLintResult result = SclSelfCheck.Lint(sclText, styleCheck);
            string verdict = result.Errors > 0 ? "NOT READY — fix the errors before scl_apply."
                : result.Warnings > 0 ? "Warnings only: scl_apply refuses them unless confirm=true."
                : "Clean: ready for scl_apply.";
            JObject r = Text(result.Render() + verdict, false);
            r["_meta"] = new JObject { ["structured"] = result.ToJson() };
            return r;
        }

        private JObject SclApply(JObject a, JToken id, JToken progressToken)
        {
            string project = Need(a, "project");
            string sclText = Need(a, "scl_text");
            bool confirm = IsTrue(a["confirm"]);
            // An absent or null compile means true; only a value IsTrue rejects turns compiling
            // off.
            bool compile = a["compile"] == null || a["compile"].Type == JTokenType.Null || IsTrue(a["compile"]);
            string group = (string)a["group"];

            // The safety gate, in-process: an SCL error here never reaches Openness, so refusing is safe and cheap.
            SclLintResult lint = SclSelfCheck.Lint(sclText, styleCheck: false);
            // Linting runs in-process before any temp file or child exists, so a refusal leaves
            // the project and the disk untouched.
            if (lint.Blocks(confirm))
            {
                JObject refusal = Text(lint.Render() +
                    (lint.Errors > 0
                        ? "REFUSED by scl_lint: fix the errors. Nothing was run and the project was not touched."
                        : "REFUSED by scl_lint warnings. Nothing was run. Fix them, or call scl_apply again with confirm=true to apply anyway."), true);
                refusal["_meta"] = new JObject
                {
                    ["refused"] = "scl_lint",
                    ["structured"] = new JObject { ["applied"] = false, ["lint"] = lint.ToJson() },
                };
                return refusal;
            }
            // This check comes after the lint gate, so a lint refusal is reported first, and both
            // refuse before any file is written.
            if (!string.IsNullOrWhiteSpace(group) && !compile)
            {
                return Text("scl_apply: group needs compile=true — a block is moved into a group by export + import, which TIA allows only for a block that compiles.", true);
            }

            // Hand the EXACT text to the subprocess via a temp file: the MCP client's transport owns argv,
            // and SCL full of quotes and backslashes is exactly what a command line mangles.
            string sclPath = TempFile("scl-apply", ".scl");
            // UTF-8 without a BOM, so the child reads exactly the given text with no extra marker
            // ahead of the first unit.
            File.WriteAllText(sclPath, sclText, new UTF8Encoding(false));
            // Only a path is reserved here; the child writes this file, and WithStructured
            // tolerates it never appearing.
            string resultJson = TempFile("scl-apply", ".json");
            try
            {
                var argv = new List<string> { "scl-apply", project, sclPath };
                Opt(argv, "plc", (string)a["plc"]);
                Opt(argv, "group", group);
                Switch(argv, "no-compile", !compile);
                Switch(argv, "accept-warnings", confirm);
                Opt(argv, "result-json", resultJson);
                // WithStructured reads the result file before the finally block deletes both temp
                // files.
                return WithStructured(ChildTool(argv, id, progressToken), resultJson);
            }
            finally
            {
                TryDeleteFile(sclPath);
                TryDeleteFile(resultJson);
            }
        }

        private static JObject BlockListProp(JObject props)
        {
            props["block"] = new JObject
            {
                ["type"] = new JArray("string", "array"),    // schema "type" arrays are valid JSON Schema; clients that can't handle them can still pass a string
                ["items"] = new JObject { ["type"] = "string" },
                ["description"] = "Compile only these blocks of one PLC (the plc named, or the only one): \"A,B\" or [\"A\",\"B\"]. Not with hmi.",
            };
            return props;
        }

        /// <summary>compile_plc, but WITH the structured findings in the result: the child writes its CompilerRunResult (per-reference errors with the REAL block and network) as one JSON file, which becomes <c>_meta.structured.compile.messages[]</c>. scl_apply carries the same field the same way.</summary>
        private JObject CompileProject(JObject a, JToken id, JToken progressToken)
        {
            var argv = new List<string> { "compile", Need(a, "project") };
            Targets(argv, a);
            List<string> blocks = NameList(a["block"], "block");
            if (blocks.Count > 0)
            {
                Opt(argv, "block", string.Join(",", blocks));
            }
            string resultJson = TempFile("compile", ".json");
            // The result file path is given to the child as an option, so the structured messages
            // come back without parsing its text output.
            Opt(argv, "result-json", resultJson);
            try
            {
                return WithStructured(ChildTool(argv, id, progressToken), resultJson);
            }
            finally
            {
                TryDeleteFile(resultJson);
            }
        }

        /// <summary>Fold a child's <c>--result-json</c> file back as <c>_meta.structured</c>. Best effort: a missing or unreadable file is the child's failure to have produced one (it died before compiling, or that mode never wrote one), and the text result already says what happened.</summary>
        internal static JObject WithStructured(JObject result, string resultJson)
        {
            // A null result passes through as null; the file is read only when it exists.
            if (result == null || string.IsNullOrEmpty(resultJson) || !File.Exists(resultJson))
            {
                return result;
            }
            try
            {
                JObject doc = CacheJson.ParseFile(resultJson);
                var meta = result["_meta"] as JObject ?? new JObject();
                // Any _meta the child's result already had is kept; only its structured key is
                // replaced.
                meta["structured"] = doc;
                result["_meta"] = meta;
            }
            catch (Exception e)
            {
                // Logged to stderr, since on the stdio transport stdout carries the protocol
                // stream.
                Console.Error.WriteLine("[torvenex mcp] structured result unreadable: " + e.Message);
            }
            return result;
        }

        /// <summary>The block names a piece of SCL declares, in order — for the compile targets the import already produced (Openness takes UNQUOTED names; a quoted one would be looked up including its quotes).</summary>
        internal static List<string> SclUnitNames(string sclText)
        {
            // Units without a name are skipped, so the list holds only names Openness can look up.
            return SclSelfCheck.Units(sclText ?? "").Where(u => u.Name.Length > 0).Select(u => u.Name).ToList();
        }

        private static string TempFile(string kind, string extension)
        {
            string dir = Path.Combine(Path.GetTempPath(), "jalrolin");
            Directory.CreateDirectory(dir);
            // Time stamp plus 8 GUID hex digits keeps names unique across calls in the same
            // second, for example scl-apply-20240101-120000-1a2b3c4d.scl.
            return Path.Combine(dir, string.Format(
                "{0}-{1:yyyyMMdd-HHmmss}-{2}{3}", kind, DateTime.Now, Guid.NewGuid().ToString("N").Substring(0, 8), extension));
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (path != null && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // A stale temp file is no reason to fail the call that produced a result.
            }
        }

        // ---- tools/call result wire format (pure) ----

        /// <summary>Attach the explicit <c>structured</c> marker to a result, which <see cref="ToWire"/> moves to MCP <c>structuredContent</c>.</summary>
        internal static JObject WithStructured(JObject result, JObject structured)
        {
            if (result != null && structured != null)
            {
                result["structured"] = structured;
            }
            return result;
        }

        /// <summary>The structured payload of an internal result: the explicit <c>structured</c> marker, or — for tools that already
        /// folded back a child's JSON (scl_apply, compile_plc …) — the <c>_meta.structured</c> they left behind.</summary>
        internal static JObject StructuredOf(JObject result)
        {
            // An explicit structured marker wins over _meta.structured; a result that carries both
            // sends only the marker's object as structuredContent.
            var st = result?["structured"] as JObject;
            if (st == null)
            {
                st = result?["_meta"]?["structured"] as JObject;
            }
            return st;
        }

        /// <summary>The result as it crosses the wire: <c>content</c> only, the structured part (explicit or already in <c>_meta</c>)
        /// MOVED to MCP <c>structuredContent</c>. No-op when there is none. Keeps <c>_artifacts</c> for the local journal.</summary>
        internal static JObject ToWire(JObject result)
        {
            JObject st = StructuredOf(result);
            // Pass the result through unchanged when it has neither an explicit structured marker
            // nor a _meta.structured, so plain text results cross the wire byte-for-byte as built.
            if (result == null || (st == null && result["structured"] == null))
            {
                return result;
            }
            // Work on a deep clone: the caller's result keeps its structured parts (and
            // _artifacts) for the local journal, while only the copy loses them.
            JObject wire = (JObject)result.DeepClone();
            wire.Remove("structured");
            (wire["_meta"] as JObject)?.Remove("structured");
            if (st != null)
            {
                wire["structuredContent"] = st.DeepClone();
            }
            return wire;
        }

    }
}
