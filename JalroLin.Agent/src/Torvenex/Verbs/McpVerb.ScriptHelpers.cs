/*
 * Static helpers for the MCP tool handlers: they check tool arguments against JSON types and the
 * scripting tool schemas, read path and args arguments, and map portal project file extensions to
 * TIA versions. Script compile results become a text report through AppendCompileFindings and a
 * JSON record through CompileMeta, and CodeSha256 fingerprints the code that was compiled. Script
 * runs share one history list that is guarded by _scriptGate. RememberRun appends to this list and
 * trims it, and FindRun reads the newest match. The extension library tools are defined as MCP
 * tool schemas and sent to their handlers by name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core;
using JalroLin.Core.Analysis;
using JalroLin.Core.Aml;
using JalroLin.Core.Compiler;
using JalroLin.Core.Export;
using JalroLin.Core.Workspace;
using JalroLin.Licensing;
using JalroLin.Scripting;
using JalroLin.Services;
using Torvenex.Core;

namespace Torvenex.Verbs
{
    // MCP server tools: argument validation, script compile reports, run history and the
    // extension library with offline cache queries.
    public sealed partial class McpVerb : IVerb
    {
        /// <summary>
        /// Tells whether a JSON value fits a JSON Schema type keyword. "integer" also accepts a
        /// float within 1e-9 of a whole number, so 3.0 passes and 3.5 fails. "number" accepts both
        /// integers and floats. An unrecognised keyword matches every value.
        /// </summary>
        static bool TypeMatches(string type, JToken v) => type switch
        {
            "string" => v.Type == JTokenType.String,
            "integer" => v.Type == JTokenType.Integer || (v.Type == JTokenType.Float && Math.Abs((double)v - Math.Round((double)v)) < 1e-9),
            "number" => v.Type == JTokenType.Integer || v.Type == JTokenType.Float,
            "boolean" => v.Type == JTokenType.Boolean,
            "object" => v.Type == JTokenType.Object,
            "array" => v.Type == JTokenType.Array,
            "null" => v.Type == JTokenType.Null,
            _ => true, // unknown type keyword: do not reject
        };

        /// <summary>
        /// Used in messages. JSON null gives "null", and any other value gives its lowercased token
        /// type followed by its compact JSON, for example integer 5 or string "abc", with the
        /// string keeping its quotes.
        /// </summary>
        static string Describe(JToken v) => v.Type == JTokenType.Null ? "null"
            : $"{v.Type.ToString().ToLowerInvariant()} {v.ToString(Formatting.None)}";

        /// <summary>
        /// Returns null when every argument is known. Otherwise it returns a Text reply that names
        /// the unknown arguments and lists the accepted ones.
        /// </summary>
        static JObject UnknownScriptArgs(string tool, JObject a)
        {
            // First throws if no scripting tool definition has this name, so only tools from
            // ScriptingToolDefinitions may be passed here.
            var schema = ((JObject)ScriptingToolDefinitions().OfType<JObject>()
                .First(t => (string)t["name"] == tool)["inputSchema"])["properties"] as JObject;
            // Tools that LicensePolicy does not classify as "free" also accept the write-rail
            // arguments.
            bool rails = LicensePolicy.Classify(tool) != "free";
            // A name counts as unknown only if it is not in the tool's schema and not a paging
            // argument, and, for non-free tools, also not a write-rail argument.
            var unknown = a.Properties().Select(p => p.Name)
                .Where(n => schema![n] == null && Array.IndexOf(PagingArgs, n) < 0
                         && (!rails || Array.IndexOf(WriteRailArgs, n) < 0)).ToList();
            // The Accepted list shows only the schema's own properties, even though paging and
            // rail arguments are allowed too.
            return unknown.Count == 0 ? null
                : Text($"{tool}: unknown argument(s) {string.Join(", ", unknown)}. Accepted: {string.Join(", ", schema.Properties().Select(p => p.Name))}.", true);
        }

        /// <summary>
        /// Reads a required path argument and returns it trimmed.
        /// </summary>
        static string PathArg(JObject a, string name)
        {
            var path = Need(a, name).Trim();
            // A value that starts with '-' after trimming, such as "-o", is refused with an
            // ArgumentException rather than being returned as a path.
            if (path.StartsWith("-", StringComparison.Ordinal))
                throw new ArgumentException($"'{name}' must be a path, not something starting with '-'.");
            return path;
        }
        /// <summary>
        /// Returns the args object itself, not a copy. A null result means error holds the reply,
        /// so callers must check error before using the result.
        /// </summary>
        static JObject ArgsObject(JObject a, string tool, out JObject error)
        {
            error = null;
            var args = a["args"];
            // A missing or JSON-null args value counts as no arguments: it returns a new empty
            // object and leaves error null.
            if (args == null || args.Type == JTokenType.Null) return new JObject();
            if (args is JObject o) return o;
            error = Text($"{tool}: args must be a JSON object.", true);
            return null;
        }

        // The TIA version named in a portal project file's extension (.ap14, .ap14_1 … .ap19).
        // Null for any other extension.
        internal static string TiaVersionOfProject(string path)
        {
            var ext = Path.GetExtension(path ?? "");
            // The match is case-insensitive, so ".AP17" and ".ap17_1" pass while ".ap1" and
            // ".ap170" do not. A null path becomes "", which has no extension and yields null.
            var m = Regex.Match(ext, @"^\.ap(\d{2})(_\d)?$", RegexOptions.IgnoreCase); // .ap14, .ap14_1
            if (!m.Success) return null;
            // The extension is lowercased before the lookup, so ".AP17" is looked up as ".ap17".
            return TiaPortalProjectType.ExtensionToTiaVersion(ext.ToLowerInvariant());
        }

        // "V18" → "V18" (V15 to V29). null for any other shape.
        static string MinTiaOf(string version)
            => version != null && Regex.IsMatch(version, @"^V(1[5-9]|2[0-9])$") ? version : null;

        /// <summary>
        /// Error reply for the script tools when the server running cannot compile scripts.
        /// </summary>
        static JObject NeedsAgent(string tool)
            => Text($"{tool} requires torvenex-agent: scripts are compiled by its Roslyn compiler, which the legacy 'torvenex mcp' server does not carry. Register 'torvenex-agent mcp' as the MCP server instead.", true);

        /// <summary>
        /// Writes findings in this order: errors, guard-rail denials, PLC-reaching uses, warnings.
        /// Errors and denials are listed in full, while the last two are capped at
        /// DetailedListLimit entries. The counts in the headers are always the full totals.
        /// </summary>
        static void AppendCompileFindings(StringBuilder sb, ScriptCompileResult r)
        {
            var errors = r.Diagnostics.Where(d => d.Severity == "error").ToList();
            if (errors.Count > 0)
            {
                sb.AppendLine($"Errors ({errors.Count}):");
                foreach (var d in errors)
                    sb.AppendLine("  " + Where(d) + " " + d.Id + ": " + d.Message);
            }
            // Denied items are written as they are, one per line under the guard-rail header.
            if (r.Denied.Count > 0)
            {
                sb.AppendLine($"Guard rail ({r.Denied.Count}) — not allowed in scripts:");
                foreach (var item in r.Denied) sb.AppendLine("  " + item);
            }
            AppendOnlineUses(sb, r);
            AppendWarnings(sb, r);
        }

        // The script reaches a PLC; refused only where a policy sets allow_online false.
        static void AppendOnlineUses(StringBuilder sb, ScriptCompileResult r)
        {
            // Writes nothing when the script has no online uses. Otherwise the header carries the
            // full count and the list is cut at DetailedListLimit.
            if (r.OnlineUses.Count == 0) return;
            sb.AppendLine($"Reaches a PLC ({r.OnlineUses.Count}) — refused only where a policy sets allow_online false:");
            foreach (var item in r.OnlineUses.Take(DetailedListLimit)) sb.AppendLine("  " + item);
        }

        // Compiler warnings, at most DetailedListLimit of them.
        static void AppendWarnings(StringBuilder sb, ScriptCompileResult r)
        {
            // Only diagnostics with severity exactly "warning" are included here. Errors are
            // listed separately by AppendCompileFindings.
            var warnings = r.Diagnostics.Where(d => d.Severity == "warning").ToList();
            if (warnings.Count == 0) return;
            sb.AppendLine($"Warnings ({warnings.Count}):");
            foreach (var d in warnings.Take(DetailedListLimit))
                sb.AppendLine("  " + Where(d) + " " + d.Id + ": " + d.Message);
        }

        static string Where(ScriptDiagnostic d) => d.Line <= 0
            ? "(setup):" : $"script.cs({d.Line},{d.Column}):";

        /// <summary>
        /// JSON twin of the text report. The diagnostics are serialised whole, and the denied items
        /// and online uses are copied into new arrays, with code_sha256 supplied by the caller.
        /// </summary>
        static JObject CompileMeta(ScriptCompileResult r, string codeSha) => new JObject
        {
            ["ok"] = r.Ok, ["tia_version"] = r.TiaVersion, ["code_sha256"] = codeSha,
            ["assembly_sha256"] = r.AssemblySha256,
            ["diagnostics"] = JArray.FromObject(r.Diagnostics), ["denied"] = new JArray(r.Denied.Cast<object>().ToArray()),
            ["online"] = new JArray(r.OnlineUses.Cast<object>().ToArray()),
        };

        // Bounded history of script runs.
        void RememberRun(ScriptRunRecord r)
        {
            // The lock guards _scriptRuns, which RememberRun writes and FindRun reads.
            lock (_scriptGate)
            {
                _scriptRuns.Add(r);
                // Each add removes at most one entry, the oldest at index 0. Once the list is full
                // it therefore stays at MaxRememberedRuns entries, with the newest last.
                if (_scriptRuns.Count > MaxRememberedRuns) _scriptRuns.RemoveAt(0);
            }
        }
        ScriptRunRecord FindRun(Func<ScriptRunRecord, bool> match)
        {
            // LastOrDefault returns the most recently remembered matching run, or null when none
            // match.
            lock (_scriptGate) return _scriptRuns.LastOrDefault(match);
        }

        // Hash of the code AS RUN (CRLF is normalized to LF, so the same script hashes the
        // same everywhere), as lowercase hex.
        internal static string CodeSha256(string code)
        {
            using var sha = SHA256.Create();
            // Null code hashes as the empty string. Only CRLF pairs are turned into LF, not lone
            // CRs. The result is 64 lowercase hex characters, since BitConverter's dashes are
            // removed.
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes((code ?? "").Replace("\r\n", "\n")))).Replace("-", "").ToLowerInvariant();
        }

        // Key-order-independent normal form: objects sorted by key, arrays kept in order.
        static JToken Canonical(JToken t)
        {
            // Rebuilds each object with its keys in ordinal order at every depth, so
            // {"b":1,"a":{"d":0,"c":0}} becomes {"a":{"c":0,"d":0},"b":1}.
            if (t is JObject o)
                return new JObject(o.Properties().OrderBy(p => p.Name, StringComparer.Ordinal)
                    .Select(p => new JProperty(p.Name, Canonical(p.Value))));
            if (t is JArray a)
                return new JArray(a.Select(Canonical));
            // Scalars are deep-cloned, so the result never shares tokens with the input. A C# null
            // becomes a JSON null.
            return t?.DeepClone() ?? JValue.CreateNull();
        }

        // ---- cache queries and the extension library ------------------------------

        // Injection seam: the script runner used by cache_query.
        internal static Func<TorvenexIndex, string, JObject, JObject> CacheQueryRunner { get; set; }

        /// <summary>
        /// Builds the MCP definitions for the four extension tools. The trailing names of each
        /// definition are its required arguments, and an empty array means none is required.
        /// cache_query requires neither code nor extension in its schema.
        /// </summary>
        static JArray ExtensionToolDefinitions()
        {
            // Schema for cache_query's args property: any JSON object, with no field constraints
            // declared here.
            var progress = new JObject { ["type"] = "object", ["description"] = "Arguments: the query's `args` object (for extension=<id>, checked against its parameter schema)." };
            return new JArray
            {
                Tool("extension_list",
                    "Search the extension library: built-in pack (~40 live Openness scripts + offline cache queries: watch/force tables, text lists, technology objects, libraries, network, HMI, UMAC, tags, UDTs, blocks...), then %APPDATA%\\JalroLin\\extensions and <workspace>/extensions overrides. Each hit shows id, title, kind (script = live in TIA Portal via extension_run; cache = offline via cache_query), mode (read/write), status and origin. Search here BEFORE writing a new script.",
                    Props(("query", "string", "Words to match in id, title, description, category and tags (all extensions when empty)."),
                          ("category", "string", "Only this category, e.g. watch_tables, tags, libraries, network, hmi, blocks, analysis."),
                          ("kind", "string", "Only script (live) or cache (offline).")), new string[0]),
                Tool("extension_show",
                    "One extension in full: manifest (description, parameters as JSON Schema, mode, min_tia, status, provenance), where it comes from (builtin / user / workspace override) and its code (script.cs or query.js). Read it before running it, and as a worked example when writing a new script.",
                    Props(("id", "string", "Extension id from extension_list, e.g. watch_table_read.")), "id"),
                Tool("cache_query",
                    "Run JavaScript over the scanned cache — offline, read-only, no TIA Portal — for any question the fixed cache tools do not answer. Pass code, or extension=<id> to run a cache extension with args.\nAPI (all return plain JSON): tia.project(); tia.blocks({type,lang,plc,name}) manifest rows; tia.block(name) full record (interface, networks with scl/reads/writes, calls); tia.record(id); tia.edges({type,plc,name}) compact per-block {name,type,plc,lang,fidelity,networks,scl_chars,members,writes,reads,calls,uses_types} — use it for whole-project questions; tia.tags({plc,table,name}) PLC tags {name,type,address,comment,table,plc}; tia.constants(); tia.whoWrites(symbol, exact); tia.whoReads(symbol, exact); tia.callers(block); tia.calls(block); tia.unreachable(); tia.search(text, limit); tia.screens(device); tia.screen(name); tia.hmiTags(filter); tia.hmi(type, device) (e.g. type 'TextList'); args; log(...).\nResult: the value of the last expression, or of run(args) when the code defines function run. Example: tia.edges({type:'FB'}).filter(b => b.writes.length > 20).map(b => ({name: b.name, writes: b.writes.length}))\nLimits: 5 s script time, 64 MB, 1 M-character result (return summaries, not whole records).",
                    new JObject { ["code"] = new JObject { ["type"] = "string", ["description"] = "JavaScript (ES2023, strict mode). Either code or extension." },
                                  ["extension"] = new JObject { ["type"] = "string", ["description"] = "Id of a cache extension (extension_list kind=cache) to run instead of code." },
                                  ["args"] = progress }, new string[0]),
                Tool("knowledge_add",
                    "Record what this session learned so the next one does not hit it again: writes a knowledge-base entry (<workspace>/knowledge/learned/<slug>.md, or %APPDATA%\\JalroLin\\knowledge\\learned without a workspace) in the built-in format. explain_error and tool errors then match the same error text, and the entry is served as a jalrolin://knowledge/ resource marked 'learned'. Use it for every pitfall you diagnosed and fixed (Openness errors, import quirks, API gaps) — with the VERBATIM error, the proven cause and the fix that worked.",
                    new JObject
                    {
                        ["title"] = new JObject { ["type"] = "string", ["description"] = "Short title stating the lesson, e.g. 'Watch table entry names need quotes for DB members'." },
                        ["symptom"] = new JObject { ["type"] = "string", ["description"] = "The verbatim error text or observable symptom (copy it exactly: it is what future errors are matched against)." },
                        ["cause"] = new JObject { ["type"] = "string", ["description"] = "Why it happens, as far as it was proven." },
                        ["fix"] = new JObject { ["type"] = "string", ["description"] = "What fixed it (steps, code, argument)." },
                        ["evidence"] = new JObject { ["type"] = "string", ["description"] = "How it was confirmed: tool calls, journal ids, TIA version." },
                        ["tags"] = new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = "string" }, ["description"] = "Keywords, e.g. [\"openness\", \"watch_tables\"]." },
                        ["overwrite"] = new JObject { ["type"] = "boolean", ["description"] = "Replace an existing learned entry with the same title. Default false." }
                    }, "title", "symptom", "cause", "fix")
            };
        }

        // Dispatch for the extension tools; null for any other tool.
        JObject ExtensionsCallTool(string name, JObject a, JToken id, JToken progressToken) => name switch
        {
            "extension_list" => ExtensionList(a),
            "extension_show" => ExtensionShow(a),
            "cache_query" => CacheQuery(a),
            "knowledge_add" => KnowledgeAdd(a),
            _ => null,
        };

        /// <summary>
        /// Loads the extension library with the workspace root when a workspace is open, and with
        /// null otherwise.
        /// </summary>
        ExtensionLibrary.LoadResult LoadExtensions()
            => ExtensionLibrary.Load(Workspace?.Root, null);
    }
}
