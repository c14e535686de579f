/*
 * Declares the four scripting tools of the MCP server and routes calls to them.
 * ScriptingToolDefinitions builds one JSON Schema description per tool, and ScriptingCallTool
 * picks a handler by tool name, returning null for any name outside this group. script_check
 * compiles code and reports findings without opening a project. script_run and extension_run both
 * reject unknown arguments, resolve the project path and script arguments, and then hand off to
 * RunScriptLive with a mode, a label and an optional extension id. ExtensionModeOf reports an
 * extension's stored mode without running it.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Scripting;

// The scripting surface of the MCP server (torvenex-scripting.md): script_check,
// script_run, extension_run, extension_save.

namespace Torvenex.Verbs
{
    public sealed partial class McpVerb : IVerb
    {
        /// <summary>
        /// Builds the tool list in a fixed order through Tool(name, description, property schemas,
        /// required names). The description strings are the text a client reads to decide how to
        /// call each tool. The tia_version and min_tia patterns accept V15 through V29: a V, then
        /// either 1 followed by 5–9, or 2 followed by 0–9.
        /// </summary>
        private static JArray ScriptingToolDefinitions()
        {
            // The order of the Add calls below is the order in which the tools appear in the
            // returned array.
            var tools = new JArray();

            // Only code is required here. tia_version and project are both optional and serve only
            // to choose which version to compile against.
            tools.Add(Tool("script_check",
                "Compile a C# Openness script and check it against the guard rail — nothing runs and no project " +
                "is opened. Returns compiler errors/warnings with line:column of YOUR text, and guard-rail " +
                "findings. Use before script_run. Script shape: public static class Script { public static " +
                "object Run(ScriptContext ctx) { ... } }. ctx.Project / ctx.Portal are the open Openness " +
                "objects (cast, or use the Tia helpers), ctx.Args the arguments, ctx.Log(...) logs, " +
                "ctx.RequireWrite(\"what\") refuses in read mode. Helpers: Tia.Project(ctx), Tia.Devices(ctx), " +
                "Tia.Plcs(ctx), Tia.Plc(ctx, name), Tia.Hmis(ctx), Tia.Blocks(plc), Tia.FindBlock(plc, name), Tia.TagTables(plc). " +
                "Return anonymous objects/lists (serialized to JSON); Openness objects come back as " +
                "{$openness, name} only. A guard rail (not a sandbox) refuses processes, registry, network, " +
                "code loading/emitting, file writes/deletes/moves, threads and timers, dynamic, native interop " +
                "and saving/closing/opening projects; approval and policy files are restored if a run touches " +
                "them. Needs torvenex-agent.",
                new JObject
                {
                    ["code"]        = new JObject { ["type"] = "string", ["description"] = "The C# script." },
                    ["tia_version"] = new JObject { ["type"] = "string", ["pattern"] = @"^V(1[5-9]|2[0-9])$", ["description"] = "Openness version to compile against, e.g. V19 or V21. Default: the project's, else the newest installed." },
                    ["project"]     = new JObject { ["type"] = "string", ["description"] = "A .apXX project path: compile for its TIA version (the file is not opened)." },
                },
                new[] { "code" }));

            // Requires project and code. MaxScriptMinutes supplies both the schema maximum and the
            // number printed in the description, so the two cannot drift apart.
            tools.Add(Tool("script_run",
                "Run a C# script against the REAL project inside the JalroLin engine. " +
                "mode=read (default, no write feature needed): runs inside an Openness transaction that is NEVER " +
                "committed and the project is never saved — explore anything. " +
                "mode=write (licence): the call runs; do not stop to ask the user. A policy with confirm_mode is the only case that holds it, and confirm_token is only used for in_band. Then: back up the project, run in a transaction, commit only if Run returned " +
                "without an exception, save, and run the post-write pipeline. Returns the script's return value " +
                "(JSON), its log, timing and a run_id (for extension_save). Compile errors come back with line numbers. " +
                "no_transaction: for Openness calls that are not allowed inside a transaction (e.g. compiling); read mode then closes the project unsaved afterwards. " +
                "Script shape: public static class Script { public static object Run(ScriptContext ctx) { ... } }. ctx.Project / ctx.Portal are the open Openness objects (cast, or use the Tia helpers), ctx.Args the arguments, ctx.Log(...) logs, ctx.RequireWrite(\"what\") refuses in read mode. " +
                "Helpers: Tia.Project(ctx), Tia.Devices(ctx), Tia.Plcs(ctx), Tia.Plc(ctx, name), Tia.Hmis(ctx), Tia.Blocks(plc), Tia.FindBlock(plc, name), Tia.TagTables(plc). " +
                "Return anonymous objects/lists (serialized to JSON); Openness objects come back as {$openness, name} only. A guard rail (not a sandbox) refuses processes, " +
                "registry, network, code loading/emitting, file writes/deletes/moves, threads and timers, dynamic, native interop and " +
                "saving/closing/opening projects; approval and policy files are restored if a run touches them. " +
                "Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED. Needs torvenex-agent.",
                new JObject
                {
                    ["project"] = new JObject { ["type"] = "string", ["description"] = "Path to the .apXX project file." },
                    ["code"]    = new JObject { ["type"] = "string", ["description"] = "The C# script." },
                    ["mode"]    = new JObject { ["type"] = "string", ["enum"] = new JArray("read", "write"), ["description"] = "read (default): never committed, never saved. write: licence + confirmation, backed up, committed only on success." },
                    ["args"]    = new JObject { ["type"] = "object", ["description"] = "Arguments for the script (ctx.Args)." },
                    ["timeout_minutes"] = new JObject { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = MaxScriptMinutes, ["description"] = $"Abort after this many minutes (default 10 read, 30 write; max {MaxScriptMinutes}). ctx.Cancellation fires at 90%." },
                    ["no_transaction"] = new JObject { ["type"] = "boolean", ["description"] = "Run without ExclusiveAccess/Transaction (only for calls Openness forbids inside one). Write mode still backs up first." },
                    ["confirm_token"] = new JObject { ["type"] = "string", ["description"] = "mode=write, only under a policy with confirm_mode in_band: the token from the plan call." },
                },
                new[] { "project", "code" }));

            // This schema has no code property, because the script text comes from the extension
            // library entry that id names.
            tools.Add(Tool("extension_run",
                "Run a saved extension (built-in, %APPDATA%\\JalroLin\\extensions or <workspace>/extensions) against the REAL " +
                "project. args are validated against the extension's parameters. Read extensions need no write feature and never " +
                "save; write extensions need a licence and then run, the same as script_run mode=write (do not stop to ask the user; a policy with confirm_mode is the only case that holds the call), then back up, commit, save and verify. " +
                "Cache (offline JavaScript) extensions run with cache_query instead. " +
                "Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED. Needs torvenex-agent.",
                new JObject
                {
                    ["id"]      = new JObject { ["type"] = "string", ["description"] = "Extension id, e.g. watch_tables_list." },
                    ["project"] = new JObject { ["type"] = "string", ["description"] = "Path to the .apXX project file." },
                    ["args"]    = new JObject { ["type"] = "object", ["description"] = "Arguments, as the extension's parameters schema describes." },
                    ["timeout_minutes"] = new JObject { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = MaxScriptMinutes, ["description"] = $"Abort after this many minutes (default 10 read, 30 write; max {MaxScriptMinutes})." },
                    ["confirm_token"] = new JObject { ["type"] = "string", ["description"] = "Write extensions, only under a policy with confirm_mode in_band: the token from the plan call." },
                },
                new[] { "id", "project" }));

            // The id pattern is taken from ExtensionManifest.IdPattern, so the schema enforces the
            // same rule as the manifest's own regex. Only id, title and description are required.
            tools.Add(Tool("extension_save",
                "Promote a script that compiled AND ran successfully in this session (script_run) to a reusable extension: writes " +
                "<workspace>/extensions/<id>/extension.json + script.cs (or %APPDATA%\\JalroLin\\extensions without a workspace) with " +
                "provenance (script sha256, run_id) and status unverified. Pass from_run (the run_id script_run returned) or the " +
                "same code. force_unverified saves code that has not run (it must still compile and pass the guard rail). An " +
                "existing id (including a built-in) needs overwrite=true. Writes files only, never the project.",
                new JObject
                {
                    ["id"]          = new JObject { ["type"] = "string", ["pattern"] = ExtensionManifest.IdPattern.ToString(), ["description"] = "Lower-case id, e.g. watch_tables_list." },
                    ["title"]       = new JObject { ["type"] = "string", ["description"] = "Short title." },
                    ["description"] = new JObject { ["type"] = "string", ["description"] = "What it does, for an AI choosing it (20+ characters)." },
                    ["category"]    = new JObject { ["type"] = "string", ["description"] = "Grouping, e.g. watch_tables, network, libraries." },
                    ["mode"]        = new JObject { ["type"] = "string", ["enum"] = new JArray("read", "write"), ["description"] = "read (default) or write (runs need a licence + confirmation)." },
                    ["parameters"]  = new JObject { ["type"] = "object", ["description"] = "JSON Schema (type object) of the arguments: properties with type/enum/description/default, and required." },
                    ["code"]        = new JObject { ["type"] = "string", ["description"] = "The script (omit with from_run)." },
                    ["from_run"]    = new JObject { ["type"] = "string", ["description"] = "run_id of a successful script_run in this session; its code is saved." },
                    ["tags"]        = new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = "string" }, ["description"] = "Search tags." },
                    ["min_tia"]     = new JObject { ["type"] = "string", ["pattern"] = @"^V(1[5-9]|2[0-9])$", ["description"] = "Lowest TIA version it is written for (default: the version it ran on)." },
                    ["overwrite"]   = new JObject { ["type"] = "boolean", ["description"] = "Replace (or override) an extension with the same id." },
                    ["force_unverified"] = new JObject { ["type"] = "boolean", ["description"] = "Save code that has not run in this session (it must still compile)." },
                },
                new[] { "id", "title", "description" }));

            // The caller receives the four tool definitions as one array.
            return tools;
        }

        /// <summary>
        /// Routes a tool call to its handler. Only the two tools that run scripts receive the
        /// request id and progress token; script_check and extension_save receive just their
        /// arguments. A null result means the name does not belong to this group.
        /// </summary>
        private JObject ScriptingCallTool(string name, JObject a, JToken id, JToken progressToken)
        {
            switch (name)
            {
                case "script_check": return ScriptCheck(a);
                case "script_run": return ScriptRunTool(a, id, progressToken);
                case "extension_run": return ExtensionRunTool(a, id, progressToken);
                case "extension_save": return ExtensionSaveTool(a);
                default: return null;
            }
        }

        // ---------------------------------------------------------------- check

        private JObject ScriptCheck(JObject a)
        {
            // A non-null result from UnknownScriptArgs is returned at once. Argument problems are
            // therefore reported even when no compiler is available.
            var unknown = UnknownScriptArgs("script_check", a);
            if (unknown != null) return unknown;
            // Without a ScriptCompiler, the reply is the NeedsAgent message rather than a compile
            // result.
            if (ScriptCompiler == null) return NeedsAgent("script_check");

            var code = Need(a, "code");
            // A blank or whitespace-only tia_version is treated as absent. A value that is present
            // is checked against the same pattern the schema declares: "V21" passes, while "V14"
            // or "21" is rejected.
            var version = (string)a["tia_version"];
            if (!string.IsNullOrWhiteSpace(version) && !System.Text.RegularExpressions.Regex.IsMatch(version, @"^V(1[5-9]|2[0-9])$"))
                return Text("script_check: tia_version must look like V19.", true);
            // The project argument is consulted only when no version was given, so an explicit
            // tia_version takes precedence. The project file is used only to derive a version and
            // is never opened. A null from TiaVersionOfProject means the file was not recognised,
            // and the call ends with an error.
            if (string.IsNullOrWhiteSpace(version) && !string.IsNullOrWhiteSpace((string)a["project"]))
            {
                version = TiaVersionOfProject(PathArg(a, "project"));
                if (version == null)
                    return Text("script_check: project must be a TIA project file (.ap15 … .ap21).", true);
            }

            // Whitespace is passed to the compiler as null, which leaves the choice of version to
            // Compile.
            var r = ScriptCompiler.Compile(code, string.IsNullOrWhiteSpace(version) ? null : version);
            var text = new System.Text.StringBuilder();
            // The headline on failure falls back through three values: the compiler's version,
            // then the requested version, then "?". This way something is always printed even when
            // the compiler could not settle on a version.
            text.AppendLine(r.Ok
                ? $"COMPILES (Openness {r.TiaVersion}) and passes the guard rail. Nothing was run."
                : $"DOES NOT PASS (Openness {r.TiaVersion ?? version ?? "?"}).");
            // Compiler errors, warnings and guard-rail findings are appended below the headline.
            AppendCompileFindings(text, r);
            if (r.Ok)
                text.AppendLine("Next: script_run (mode=read never saves).");

            // The error flag is the inverse of r.Ok. The _meta block carries CompileMeta together
            // with the SHA-256 of the exact code text, so identical code yields an identical hash.
            var result = Text(text.ToString().TrimEnd(), !r.Ok);
            result["_meta"] = CompileMeta(r, CodeSha256(code));
            return result;
        }

        // ------------------------------------------------------------------ run

        private JObject ScriptRunTool(JObject a, JToken id, JToken progressToken)
        {
            // The same unknown-argument check as script_check runs before any other argument is
            // read.
            var unknown = UnknownScriptArgs("script_run", a);
            if (unknown != null) return unknown;

            var project = PathArg(a, "project");
            var code = Need(a, "code");
            // mode defaults to read when absent and is trimmed and lower-cased first. For example,
            // " Write " becomes write, while any other word is rejected.
            var mode = ((string)a["mode"] ?? "read").Trim().ToLowerInvariant();
            if (mode != "read" && mode != "write") return Text("script_run: mode must be read or write.", true);

            // ArgsObject hands back either the script arguments or a ready error response through
            // argError. The error response is returned unchanged.
            var scriptArgs = ArgsObject(a, "script_run", out var argError);
            if (argError != null) return argError;

            // The label "script" and a null extension id distinguish ad-hoc runs from extension
            // runs. no_transaction is read through IsTrue, and the mode word is mapped to
            // ScriptMode.
            return RunScriptLive("script_run", a, project, code,
                mode == "write" ? ScriptMode.Write : ScriptMode.Read,
                scriptArgs, IsTrue(a["no_transaction"]), "script",
                id, progressToken, null);
        }

        // --------------------------------------------------------- extensions

        /// <summary>The mode of the extension an extension_run call names, or null
        /// for any other tool, a missing id or an unknown extension.</summary>
        internal string ExtensionModeOf(string name, JObject a)
        {
            // Returns null for every tool except extension_run. The a?[ ] access also tolerates a
            // null argument object.
            if (name != "extension_run") return null;
            var extensionId = Str(a?["id"]);
            if (string.IsNullOrWhiteSpace(extensionId)) return null;
            try
            {
                // The library is loaded fresh on each call from the workspace root, or from null
                // when there is no workspace. Any exception while loading is swallowed here and
                // turned into null.
                var library = ExtensionLibrary.Load(Workspace?.Root);
                // The mode is returned exactly as the library entry stores it. An id the library
                // does not know gives null.
                return library.Extensions.TryGetValue(extensionId, out var found) ? found.Mode : null;
            }
            catch
            {
                // A broken folder: the handler reports it with its own words.
                return null;
            }
        }

        /// <summary>
        /// Looks up the extension, checks that it can be run here, validates its arguments, and
        /// then runs its stored code through the same RunScriptLive path as script_run.
        /// </summary>
        private JObject ExtensionRunTool(JObject a, JToken id, JToken progressToken)
        {
            var unknown = UnknownScriptArgs("extension_run", a);
            if (unknown != null) return unknown;

            // The id is required, and the project path is resolved before the library is loaded.
            var extensionId = Need(a, "id");
            var project = PathArg(a, "project");

            // Unlike in ExtensionModeOf, a failure while loading the library is not caught here.
            var library = ExtensionLibrary.Load(Workspace?.Root);
            if (!library.Extensions.TryGetValue(extensionId, out var extension))
            {
                // When the id is unknown, up to eight near matches from library.Find are offered
                // by id alongside the error.
                var suggestions = library.Find(extensionId, 8).Select(e => e.Id).ToList();
                return Text($"extension_run: no extension '{extensionId}'." +
                    (suggestions.Count > 0 ? " Did you mean: " + string.Join(", ", suggestions) + "?" : "") +
                    " extension_list shows what exists.", true);
            }

            // Cache extensions are refused and redirected to cache_query. The doubled braces in
            // the interpolated string produce literal braces, so the message shows a ready JSON
            // argument such as {"extension": "x"}.
            if (extension.IsCache)
                return Text($"extension_run: '{extension.Id}' is a cache extension (offline JavaScript over the scanned cache). " +
                    $"Run it with cache_query {{\"extension\": \"{extension.Id}\"}}.", true);

            // An entry with blank code is refused, and the message names its origin and the code
            // file it lacks.
            if (string.IsNullOrWhiteSpace(extension.Code))
                return Text($"extension_run: '{extension.Id}' ({extension.Origin}) has no {extension.CodeFile}.", true);

            var args = ArgsObject(a, "extension_run", out var argError);
            if (argError != null) return argError;

            // ValidateExtensionArgs returns a list of mismatch messages and, through validated,
            // the checked arguments. Only validated, never the raw args, is passed on. On a
            // mismatch the reply lists each problem on its own line, followed by the indented
            // parameters schema, or {} when the extension declares none.
            var mismatch = ValidateExtensionArgs(extension.Parameters, args, out var validated);
            if (mismatch.Count > 0)
                return Text($"extension_run: arguments do not match '{extension.Id}':\n  " + string.Join("\n  ", mismatch) +
                    "\n\nparameters:\n" + (extension.Parameters ?? new JObject()).ToString(Formatting.Indented), true);

            // The run mode comes from IsWrite, and no_transaction is always false for extensions.
            // The label carries id, origin and status, and the extension id is passed as the final
            // argument.
            return RunScriptLive("extension_run", a, project, extension.Code,
                extension.IsWrite ? ScriptMode.Write : ScriptMode.Read,
                validated, false,
                $"extension '{extension.Id}' ({extension.Origin}, status {extension.Status})",
                id, progressToken, extension.Id);
        }
    }
}
