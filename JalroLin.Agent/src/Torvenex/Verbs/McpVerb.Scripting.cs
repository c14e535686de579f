/*
 * Handles the scripting group of MCP tools: it publishes their JSON schemas, routes calls by tool
 * name, and implements compiling, running and extension lookup. Every handler first rejects
 * unknown arguments through UnknownScriptArgs and then parses and checks its own fields before
 * doing any work. script_check only compiles through ScriptCompiler and reports findings.
 * script_run and extension_run both end in RunScriptLive: script_run takes the code and mode from
 * the caller, while extension_run takes them from a manifest loaded through ExtensionLibrary.
 * ExtensionModeOf lets other code learn an extension's stored mode from the call arguments alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Workspace;
using JalroLin.Scripting;

namespace Torvenex.Verbs;

public sealed partial class McpVerb : IVerb
{
    // ============================================================ live (engine) tools

    // ============================================================ openness scripting tools

    /// <summary>
    /// This text is shared by the script_check and script_run descriptions, so a change here
    /// reaches both.
    /// </summary>
    const string ScriptGuidance =
        "Script shape: public static class Script { public static object Run(ScriptContext ctx) { ... } }. "
        + "ctx.Project / ctx.Portal are the open Openness objects (cast, or use the Tia helpers), ctx.Args "
        + "the arguments, ctx.Log(...) logs, ctx.RequireWrite(\"what\") refuses in read mode. Helpers: "
        + "Tia.Project(ctx), Tia.Devices(ctx), Tia.Plcs(ctx), Tia.Plc(ctx, name), Tia.Hmis(ctx), "
        + "Tia.Blocks(plc), Tia.FindBlock(plc, name), Tia.TagTables(plc). Return anonymous objects/lists "
        + "(serialized to JSON); Openness objects come back as {$openness, name} only. A guard rail (not a "
        + "sandbox) refuses processes, registry, network, code loading/emitting, file writes/deletes/moves, "
        + "threads and timers, dynamic, native interop and saving/closing/opening projects; approval and "
        + "policy files are restored if a run touches them.";

    /// <summary>
    /// Builds a new array on each call, one Tool(name, description, properties, required) entry per
    /// tool. The tia_version and min_tia pattern is repeated as a literal in ScriptCheck and
    /// ExtensionManifest.Validate, so changing it in one place alone lets the schema and the
    /// runtime check disagree. The extension_save id pattern is taken from
    /// ExtensionManifest.IdPattern, and the timeout maximum comes from MaxScriptMinutes, so the
    /// schema and the code share those values.
    /// </summary>
    static JArray ScriptingToolDefinitions() => new JArray {
        Tool("script_check",
             "Compile a C# Openness script and check it against the guard rail — nothing runs and no "
             + "project is opened. Returns compiler errors/warnings with line:column of YOUR text, and "
             + "guard-rail findings. Use before script_run. "
             + ScriptGuidance + " Needs torvenex-agent.",
             new JObject {
                 ["code"] = new JObject { ["type"] = "string", ["description"] = "The C# script." },
                 ["tia_version"] = new JObject {
                     ["type"] = "string",
                     ["pattern"] = @"^V(1[5-9]|2[0-9])$",
                     ["description"] = "Openness version to compile against, e.g. V19 or V21. "
                                       + "Default: the project's, else the newest installed." },
                 ["project"] = new JObject {
                     ["type"] = "string",
                     ["description"] = "A .apXX project path: compile for its TIA version "
                                       + "(the file is not opened)." }
             },
             required: new[] { "code" }),
        Tool("script_run",
             "Run a C# script against the REAL project inside the JalroLin engine. "
             + "mode=read (default, no write feature needed): runs inside an Openness "
             + "transaction that is NEVER committed and the project is never saved — explore "
             + "anything. mode=write (licence): the call runs; do not stop to ask the user. "
             + "A policy with confirm_mode is the only case that holds it, and "
             + "confirm_token is only used for in_band. Then: back up the project, run in a "
             + "transaction, commit only if Run returned without an exception, save, and run "
             + "the post-write pipeline. Returns the script's return value (JSON), its log, "
             + "timing and a run_id (for extension_save). Compile errors come back with line "
             + "numbers. no_transaction: for Openness calls that are not allowed inside a "
             + "transaction (e.g. compiling); read mode then closes the project unsaved "
             + "afterwards. "
             + ScriptGuidance
             + " Backup: automatic zip beside the project folder (disable never via MCP). "
             + "TIA Portal must be CLOSED. Needs torvenex-agent.",
             new JObject {
                 ["project"] = new JObject { ["type"] = "string", ["description"] = "Path to the .apXX project file." },
                 ["code"] = new JObject { ["type"] = "string", ["description"] = "The C# script." },
                 ["mode"] = new JObject {
                     ["type"] = "string",
                     ["enum"] = new JArray("read", "write"),
                     ["description"] = "read (default): never committed, never saved. write: licence + confirmation, backed up, committed only on success."
                 },
                 ["args"] = new JObject { ["type"] = "object", ["description"] = "Arguments for the script (ctx.Args)." },
                 ["timeout_minutes"] = new JObject {
                     ["type"] = "integer", ["minimum"] = 1, ["maximum"] = MaxScriptMinutes,
                     ["description"] = $"Abort after this many minutes (default 10 read, 30 write; max {MaxScriptMinutes}). ctx.Cancellation fires at 90%."
                 },
                 ["no_transaction"] = new JObject {
                     ["type"] = "boolean",
                     ["description"] = "Run without ExclusiveAccess/Transaction (only for calls Openness forbids inside one). Write mode still backs up first."
                 },
                 ["confirm_token"] = new JObject {
                     ["type"] = "string",
                     ["description"] = "mode=write, only under a policy with confirm_mode in_band: the token from the plan call."
                 }
             },
             required: new[] { "project", "code" }),
        Tool("extension_run",
             "Run a saved extension (built-in, %APPDATA%\\JalroLin\\extensions or <workspace>/extensions) "
             + "against the REAL project. args are validated against the extension's parameters. "
             + "Read extensions need no write feature and never save; write extensions need a licence "
             + "and then run, the same as script_run mode=write (do not stop to ask the user; a policy with confirm_mode is the only case "
             + "that holds the call), then back up, commit, save and verify. Cache (offline "
             + "JavaScript) extensions run with cache_query instead. Backup: automatic zip beside the "
             + "project folder (disable never via MCP). TIA Portal must be CLOSED. "
             + "Needs torvenex-agent.",
             new JObject {
                 ["id"] = new JObject { ["type"] = "string", ["description"] = "Extension id, e.g. watch_tables_list." },
                 ["project"] = new JObject { ["type"] = "string", ["description"] = "Path to the .apXX project file." },
                 ["args"] = new JObject { ["type"] = "object", ["description"] = "Arguments, as the extension's parameters schema describes." },
                 ["timeout_minutes"] = new JObject {
                     ["type"] = "integer", ["minimum"] = 1, ["maximum"] = MaxScriptMinutes,
                     ["description"] = $"Abort after this many minutes (default 10 read, 30 write; max {MaxScriptMinutes})."
                 },
                 ["confirm_token"] = new JObject {
                     ["type"] = "string",
                     ["description"] = "Write extensions, only under a policy with confirm_mode in_band: the token from the plan call."
                 }
             },
             required: new[] { "id", "project" }),
        Tool("extension_save",
             "Promote a script that compiled AND ran successfully in this session (script_run) to a "
             + "reusable extension: writes <workspace>/extensions/<id>/extension.json + script.cs "
             + "(or %APPDATA%\\JalroLin\\extensions without a workspace) with provenance (script sha256, "
             + "run_id) and status unverified. Pass from_run (the run_id script_run returned) or the "
             + "same code. force_unverified saves code that has not run (it must still compile and pass "
             + "the guard rail). An existing id (including a built-in) needs overwrite=true. Writes "
             + "files only, never the project.",
             new JObject {
                 ["id"] = new JObject { ["type"] = "string", ["pattern"] = ExtensionManifest.IdPattern.ToString(), ["description"] = "Lower-case id, e.g. watch_tables_list." },
                 ["title"] = new JObject { ["type"] = "string", ["description"] = "Short title." },
                 ["description"] = new JObject { ["type"] = "string", ["description"] = "What it does, for an AI choosing it (20+ characters)." },
                 ["category"] = new JObject { ["type"] = "string", ["description"] = "Grouping, e.g. watch_tables, network, libraries." },
                 ["mode"] = new JObject {
                     ["type"] = "string",
                     ["enum"] = new JArray("read", "write"),
                     ["description"] = "read (default) or write (runs need a licence + confirmation)."
                 },
                 ["parameters"] = new JObject {
                     ["type"] = "object",
                     ["description"] = "JSON Schema (type object) of the arguments: properties with type/enum/description/default, and required."
                 },
                 ["code"] = new JObject { ["type"] = "string", ["description"] = "The script (omit with from_run)." },
                 ["from_run"] = new JObject { ["type"] = "string", ["description"] = "run_id of a successful script_run in this session; its code is saved." },
                 ["tags"] = new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = "string" }, ["description"] = "Search tags." },
                 ["min_tia"] = new JObject { ["type"] = "string", ["pattern"] = @"^V(1[5-9]|2[0-9])$", ["description"] = "Lowest TIA version it is written for (default: the version it ran on)." },
                 ["overwrite"] = new JObject { ["type"] = "boolean", ["description"] = "Replace (or override) an extension with the same id." },
                 ["force_unverified"] = new JObject { ["type"] = "boolean", ["description"] = "Save code that has not run in this session (it must still compile)." }
             },
             required: new[] { "id", "title", "description" }),
    };

    /// <summary>
    /// Returns the tool's result object, or null for a name outside this group, so a caller can try
    /// its other tool groups next. Only the two live-run tools receive the request id and progress
    /// token.
    /// </summary>
    JObject ScriptingCallTool(string name, JObject a, JToken id, JToken progressToken)
    {
        switch (name)
        {
            // Compiling reports nothing while it works, so this call needs neither the request id
            // nor the progress token.
            case "script_check":
                return ScriptCheck(a);
            case "script_run":
                return ScriptRunTool(a, id, progressToken);
            case "extension_run":
                return ExtensionRunTool(a, id, progressToken);
            case "extension_save":
                // Saving writes files only, so it is given just the arguments.
                return ExtensionSaveTool(a);
            // Null signals that the name is not one of these scripting tools.
            default:
                return null;
        }
    }

    /// <summary>
    /// The order matters: unknown arguments first, then compiler availability, then the version,
    /// then the compile itself. A version that fails the pattern or a project that is not
    /// recognised returns before any compile. The pattern is case-sensitive, so "V21" passes while
    /// "v21" and "V14" are refused.
    /// </summary>
    JObject ScriptCheck(JObject a)
    {
        JObject unknown = UnknownScriptArgs("script_check", a);
        if (unknown != null) return unknown;
        // Unknown arguments are reported even when no compiler is available.
        if (ScriptCompiler == null) return NeedsAgent("script_check");

        string code = Need(a, "code");
        // Casting a missing key to string gives null, which the blank checks below treat the same
        // as an empty value.
        string version = (string)a["tia_version"];
        // Accepts V15 through V29 and must match the pattern in the tool schema above. A blank
        // version skips the check.
        if (!string.IsNullOrWhiteSpace(version) && !Regex.IsMatch(version, "^V(1[5-9]|2[0-9])$"))
            return Text("script_check: tia_version must look like V19.", true);
        // The project is consulted only when no explicit tia_version is given, so an explicit
        // version wins.
        if (string.IsNullOrWhiteSpace(version) && !string.IsNullOrWhiteSpace((string)a["project"]))
        {
            // Null means the path is not a recognised project file; the file itself is not opened.
            version = TiaVersionOfProject(PathArg(a, "project"));
            if (version == null)
                return Text("script_check: project must be a TIA project file (.ap15 … .ap21).", true);
        }

        // A null version leaves the choice to the compiler.
        ScriptCompileResult result = ScriptCompiler.Compile(code,
            string.IsNullOrWhiteSpace(version) ? null : version);

        // The reply is built as one verdict line, then the findings, then an optional next-step
        // hint.
        var text = new StringBuilder();
        // On failure the header falls back from the version the compiler reports to the one that
        // was requested, then to "?". If neither is known, it reads "DOES NOT PASS (Openness ?)".
        text.AppendLine(result.Ok
            ? "COMPILES (Openness " + result.TiaVersion + ") and passes the guard rail. Nothing was run."
            : "DOES NOT PASS (Openness " + (result.TiaVersion ?? version ?? "?") + ").");
        // Findings are appended in both outcomes, so warnings also appear on a passing compile.
        AppendCompileFindings(text, result);
        // The hint to move on to script_run is offered only when the compile passed.
        if (result.Ok) text.AppendLine("Next: script_run (mode=read never saves).");
        // isError is set exactly when the compile or guard rail failed.
        JObject payload = Text(text.ToString().TrimEnd(), !result.Ok);
        // _meta carries the compile details and the code hash.
        payload["_meta"] = CompileMeta(result, CodeSha256(code));
        return payload;
    }

    /// <summary>
    /// Checks and normalises the caller's fields, then hands everything to RunScriptLive, which
    /// extension_run also uses. No compiler check is made here, unlike in ScriptCheck.
    /// </summary>
    JObject ScriptRunTool(JObject a, JToken id, JToken progressToken)
    {
        JObject unknown = UnknownScriptArgs("script_run", a);
        if (unknown != null) return unknown;

        string project = PathArg(a, "project");
        string code = Need(a, "code");
        // Defaults to read; surrounding spaces and case are ignored, so " Write " selects write.
        string mode = ((string)a["mode"] ?? "read").Trim().ToLowerInvariant();
        if (mode != "read" && mode != "write")
            return Text("script_run: mode must be read or write.", true);
        // ArgsObject reports its problem through the out parameter. A non-null error is returned
        // as the tool result before anything runs.
        JObject args = ArgsObject(a, "script_run", out JObject argsError);
        if (argsError != null) return argsError;

        // The raw argument object a is passed as well, so fields not unpacked here remain
        // available to RunScriptLive. The label "script" names the code's source for that shared
        // path. no_transaction is read through IsTrue, and the caller picks it only here.
        return RunScriptLive("script_run", a, project, code,
            mode == "write" ? ScriptMode.Write : ScriptMode.Read, args,
            IsTrue(a["no_transaction"]), "script", id, progressToken);
    }


    // ============================================================ extensions

    /// <summary>The stored mode of the extension an `extension_run` call names; other tools
    /// or an unknown extension: null.</summary>
    internal string ExtensionModeOf(string name, JObject a)
    {
        // Only extension_run names an extension; every other tool gets null.
        if (name != "extension_run") return null;
        // The null-conditional a?["id"] keeps a null argument object from throwing at this point.
        string id = Str(a?["id"]);
        if (string.IsNullOrWhiteSpace(id)) return null;
        // Any failure loading the library yields null instead of an exception, same as an unknown
        // id.
        try
        {
            // The library is loaded again on every call, from the workspace root, or from null
            // when no workspace is open.
            var library = ExtensionLibrary.Load(Workspace?.Root);
            // This returns the manifest's Mode as stored, which Parse sets to "read" when
            // extension.json has no mode field.
            return library.Extensions.TryGetValue(id, out ExtensionManifest manifest) ? manifest.Mode : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Steps run in order: unknown arguments, the id and project, the library lookup, the rejection
    /// of cache extensions, the code presence check, argument parsing, schema validation, and
    /// finally the run. Each failing step returns an error result straight away, so a later step
    /// never sees a bad earlier input.
    /// </summary>
    JObject ExtensionRunTool(JObject a, JToken id, JToken progressToken)
    {
        JObject unknown = UnknownScriptArgs("extension_run", a);
        if (unknown != null) return unknown;

        string extId = Need(a, "id");
        string project = PathArg(a, "project");
        // The load happens on every call, so extension files changed on disk take effect on the
        // next call without a restart.
        ExtensionLibrary.LoadResult library = ExtensionLibrary.Load(Workspace?.Root);
        // Lookup is by exact id key. Only on a miss is the fuzzier Find search used, and then only
        // to build suggestions.
        if (!library.Extensions.TryGetValue(extId, out ExtensionManifest extension))
        {
            // Offers at most 8 close ids as suggestions.
            List<string> near = library.Find(extId, 8).Select(e => e.Id).ToList();
            // An example message is "extension_run: no extension 'foo'. Did you mean: a, b?
            // extension_list shows what exists.". The "Did you mean" part is left out when Find
            // returns nothing.
            return Text("extension_run: no extension '" + extId + "'."
                + (near.Count > 0 ? " Did you mean: " + string.Join(", ", near) + "?" : "")
                + " extension_list shows what exists.", true);
        }
        // Cache extensions are rejected before the code check, since they are run through
        // cache_query instead.
        if (extension.IsCache)
            return Text($"extension_run: '{extension.Id}' is a cache extension (offline "
                        + $"JavaScript over the scanned cache). Run it with cache_query "
                        + $"{{\"extension\": \"{extension.Id}\"}}.", true);
        // Cache extensions have already returned by this point, so CodeFile names script.cs in
        // this message.
        if (string.IsNullOrWhiteSpace(extension.Code))
            return Text($"extension_run: '{extension.Id}' ({extension.Origin}) has no {extension.CodeFile}.", true);

        // Arguments are parsed the same way as for script_run, before the extension-specific
        // schema check.
        JObject args = ArgsObject(a, "extension_run", out JObject argsError);
        if (argsError != null) return argsError;
        // checkedArgs is what runs; mismatches are all listed together with the parameters schema.
        List<string> mismatches = ValidateExtensionArgs(extension.Parameters, args, out JObject checkedArgs);
        // When the manifest has no Parameters, the message prints an empty "{}" schema below the
        // list of mismatches.
        if (mismatches.Count > 0)
            return Text("extension_run: arguments do not match '" + extension.Id + "':\n  "
                        + string.Join("\n  ", mismatches)
                        + "\n\nparameters:\n" + (extension.Parameters ?? new JObject()).ToString(Formatting.Indented),
                        true);

        // For extensions the mode comes from the manifest, never from the caller, and
        // no_transaction is always false. The validated checkedArgs are passed, not the raw args.
        return RunScriptLive("extension_run", a, project, extension.Code,
            extension.IsWrite ? ScriptMode.Write : ScriptMode.Read, checkedArgs, false,
            $"extension '{extension.Id}' ({extension.Origin}, status {extension.Status})", id, progressToken,
            trace: extension.Id);
    }

}
