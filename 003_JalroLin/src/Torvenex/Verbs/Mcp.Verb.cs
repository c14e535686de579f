using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Exec;
using JalroLin.Core.Policy;
using JalroLin.Core.Workspace;
using JalroLin.Licensing;
using JalroLin.Scripting;
using JalroLin.Services;

namespace Torvenex.Verbs
{
    public sealed partial class McpVerb : IVerb
    {
        // ───────────────── scripts ─────────────────
        JObject RunScriptLive(string tool, JObject a, string project, string code,
            ScriptMode mode, JObject args, bool noTransaction, string what,
            JToken id, JToken progressToken, string extensionId = null)
        {
            // Compiling needs the compiler the executable injects; a host that
            // drives the verb directly has none.
            if (ScriptCompiler == null)
                return NeedsAgent(tool);

            bool write = mode == ScriptMode.Write;
            string proj = Path.GetFullPath(project);
            string tia = TiaVersionOfProject(proj);
            // The project's TIA version decides which Openness version the code is compiled
            // against. A file that is not a TIA project stops the call here, before any licence or
            // compile work.
            if (tia == null) return Text(tool + ": project must be a TIA project file (.ap15 … .ap21): " + proj, true);

            if (write)
            {
                // Only write mode is licence-checked. A read script runs without a licence.
                var denial = LicensePolicy.Denial(tool, LicenseProvider.Invoke(), true);
                if (denial != null) return Text(denial, true);
            }

            // timeout_minutes is optional; when it is absent, no --timeout flag is passed to the
            // worker.
            int? minutes = (int?)a["timeout_minutes"];
            if (minutes != null && (minutes < 1 || minutes > MaxScriptMinutes))
                return Text($"{tool}: timeout_minutes must be 1..{MaxScriptMinutes}.", true);

            string codeSha = CodeSha256(code);

            // Compile + guard rail in THIS process first: a script that fails
            // either never reaches TIA.
            ScriptCompileResult c = ScriptCompiler.Compile(code, tia);
            // A compile or guard-rail failure returns before any policy check, approval or worker
            // step. The metadata still carries the code hash so the refused code can be
            // identified.
            if (!c.Ok)
            {
                var fail = new StringBuilder($"{tool}: {what} does not pass the compiler / guard rail (Openness {c.TiaVersion ?? tia}). Nothing ran.\n");
                AppendCompileFindings(fail, c);
                var refused = Text(fail.ToString().TrimEnd(), true);
                refused["_meta"] = CompileMeta(c, codeSha);
                return refused;
            }

            // Policy check on what the compiled script reaches online; an
            // offline-only script is unaffected.
            if (c.OnlineUses.Count > 0)
            {
                var pp = CurrentPolicy(PolicyRootFor(a));
                var dec = pp?.CheckOnline(tool);
                if (dec != null && !dec.Allowed)
                {
                    // The refusal is recorded on the current call, when there is one, so that the
                    // call is logged as refused and not executed.
                    if (CurrentCall != null) { CurrentCall.Refusal = dec; CurrentCall.Executed = false; }
                    var refused = PolicyRefused(dec);
                    // replace the refusal text with one that names the script's online uses
                    refused["content"][0]["text"] = what + " reaches a PLC (" + string.Join("; ", c.OnlineUses.Take(5)) + "). " + dec.Message;
                    ((JObject)refused["_meta"]).Merge(CompileMeta(c, codeSha));
                    return refused;
                }
            }

            // A write script does what an HMI write does: it changes (and
            // saves) a project, so it needs a person's explicit go-ahead. A
            // read script runs on the spot.
            if (write)
            {
                // Fields are joined with newlines in a fixed order, so the same call always yields
                // the same pinned text. Args are canonicalised first so that key order alone does
                // not change it.
                string pinned = string.Join("\n",
                    tool, extensionId ?? "", proj.ToLowerInvariant(), codeSha, Canonical(args).ToString(Newtonsoft.Json.Formatting.None),
                    noTransaction ? "no-transaction" : "transaction");
                string confirm = (string)a["confirm_token"];
                // the UI already got a person's click off the model, which is
                // strictly stronger than echoing a token that the model could relay
                if (!ApprovedOutsideTheModel && !InBandAllowed)
                    return Text(tool + ": a write script needs a person's approval and none was given. Nothing ran.", true);
                // what was actually approved, pinned by its hash
                if (ApprovedOutsideTheModel && ApprovedCodeSha256 != null && ApprovedCodeSha256 != codeSha)
                    return Text($"{tool}: the code changed after it was approved (approved sha256 {ApprovedCodeSha256.Substring(0, 16)}…, now {codeSha.Substring(0, 16)}…). " +
                        "Nothing ran. Call again to ask for approval of the current code.", true);

                // Without an out-of-band approval, the token must redeem against the exact pinned
                // string: tool, extension id, lower-cased full project path, code hash, canonical
                // args and the transaction choice. Changing any of these, such as adding one
                // argument or flipping no-transaction, makes a token issued for the old call fail
                // and a new one is issued.
                if (!ApprovedOutsideTheModel && !ConfirmGate.Redeem(tool, pinned, confirm))
                {
                    var issued = ConfirmGate.Issue(tool, pinned);
                    var plan = new StringBuilder();
                    if (!string.IsNullOrWhiteSpace(confirm))
                        plan.AppendLine("That confirm_token is not valid for these exact arguments (or expired / already used). A new one is below.").AppendLine();
                    plan.AppendLine("WRITE SCRIPT PLAN — nothing has run and the project is untouched.")
                        .AppendLine($"  what        {what}")
                        .AppendLine($"  project     {proj} (Openness {c.TiaVersion})")
                        .AppendLine($"  code        sha256 {codeSha}, {code.Split('\n').Length} line(s); compiled and guard-rail checked");
                    // The full code is echoed in the plan only for extensions, where the model may
                    // not have the source in view.
                    if (extensionId != null)
                    {
                        plan.AppendLine("  code:");
                        foreach (string line in code.Replace("\r\n", "\n").TrimEnd('\n').Split('\n')) plan.AppendLine("    | " + line);
                    }
                    plan.AppendLine($"  args        {(args.Count == 0 ? "(none)" : ((JToken)args).ToString(Newtonsoft.Json.Formatting.None))}")
                        .AppendLine("  steps       1 zip backup of the project folder  2 open the project in the engine")
                       .AppendLine(noTransaction
                            ? "              3 run WITHOUT a transaction (no rollback; a failure is not saved and the session is reset)"
                            : "              3 run inside an Openness transaction  4 commit only if Run returned without an exception")
                        .AppendLine("              then save the project, journal the run (with the code sha256) and run the post-write pipeline");
                    AppendWarnings(plan, c);
                    plan.AppendLine()
                        .Append($"A write script changes the project. Show the script and this plan to the user and get an explicit yes. " +
                                $"To execute, call {tool} again with the SAME arguments and confirm_token=\"{issued}\" (valid 10 min, single use).");

                    var pending = Text(plan.ToString(), false);
                    pending["_meta"] = new JObject { ["approval"] = "required", ["channel"] = "in_band", ["confirm_required"] = true };
                    return pending;
                }

                // This runs only once a token has been redeemed in band. An approval given outside
                // the model skips the token path entirely.
                if (!ApprovedOutsideTheModel) InBandRedeemed();
                a["action"] = "write";
                a["code_sha256"] = codeSha;
            }

            // ───────────────── execute in a worker ─────────────────
            string runId = "r" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                           + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Each run gets its own folder named after the run id. For example,
            // r20240101120000-a1b2c3 is the UTC second followed by 6 hex characters of a GUID.
            string dir = Path.Combine(Path.GetTempPath(), "jalrolin", "script-runs", runId);
            Directory.CreateDirectory(dir);
            string argsPath = Path.Combine(dir, "args.json");
            string resultPath = Path.Combine(dir, "result.json");
            // UTF-8 WITHOUT a BOM
            File.WriteAllText(argsPath, ((JToken)args).ToString(Formatting.None), new UTF8Encoding(false));

            var argv = new List<string> { "script", proj, "--assembly=" + c.AssemblyPath, "--mode=" + (write ? "write" : "read"),
                "--args-file=" + argsPath, "--result-file=" + resultPath };
            // The timeout was already range-checked above as 1..MaxScriptMinutes. It is written in
            // invariant culture so the worker can parse it.
            if (minutes != null) argv.Add("--timeout=" + minutes.Value.ToString(CultureInfo.InvariantCulture));
            if (noTransaction) argv.Add("--no-transaction");

            ScriptResult result = null;
            int exit;
            string output;

            // a script must not change approval decisions or policy files: they
            // are snapshotted first, undone after the run before anything the
            // script RETURNED is used, and the tampering is journaled
            ProtectedFileGuard protectedFiles = ProtectedFileGuard.Take(Approvals.Dir, ProtectedPolicyFiles(a));
            // the temp dir has to go even when the worker fails to launch or
            // the result file is unreadable
            try
            {
                (int ExitCode, string Output) run;
                // An injected LiveRunner replaces the child verb process. It receives only argv
                // and the progress token.
                if (LiveRunner == null)
                    run = RunChildVerb(argv.ToArray(), id, progressToken, _protocolOut);
                else run = LiveRunner(argv.ToArray(), progressToken);
                exit = run.ExitCode;
                output = run.Output;

                if (File.Exists(resultPath))
                {
                    // DateParseHandling.None keeps date-like strings in the script's value as the
                    // literal text the worker wrote.
                    try { result = JsonConvert.DeserializeObject<ScriptResult>(File.ReadAllText(resultPath), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }); }
                    catch (Exception e) { output += "\n(result file unreadable: " + e.Message + ")"; }
                }
            }
            finally { try { Directory.Delete(dir, true); } catch { } }

            // tamper check: a run that changed protected files is undone,
            // journaled and refused
            List<string> tampered = protectedFiles.Changes();
            if (tampered.Count > 0)
            {
                var undone = protectedFiles.Undo();
                try
                {
                    // Journaling the tamper is best effort: an IO or access error while appending
                    // is swallowed so that the refusal is still returned.
                    WorkspaceFor(a, true)?.Journal.Append("script_tamper", new JObject
                    {
                        ["tool"] = tool, ["run_id"] = runId, ["code_sha256"] = codeSha, ["extension"] = extensionId,
                        ["changes"] = new JArray(tampered.Cast<object>().ToArray()),
                        ["undone"] = new JArray(undone.Cast<object>().ToArray())
                    });
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
                var t = Text(
                    tool + ": REFUSED — the script run changed files no script may touch " +
                    "(approval decisions or a policy). Whatever it wrote there was undone " +
                    "and nothing it produced is returned or can be promoted.\n  " +
                    string.Join("\n  ", tampered) +
                    "\nUndone:\n  " + string.Join("\n  ", undone) + "\n" +
                    "(If a person answered an approval request while the script ran, that " +
                    "answer was removed too: approve it again.)", true);
                t["_meta"] = new JObject { ["refused"] = "protected_files", ["run_id"] = runId, ["code_sha256"] = codeSha };
                return t;
            }

            var meta = new JObject { ["run_id"] = runId, ["code_sha256"] = codeSha, ["assembly_sha256"] = c.AssemblySha256,
                ["tia_version"] = c.TiaVersion, ["mode"] = write ? "write" : "read", ["exit"] = exit };
            if (extensionId != null) meta["extension"] = extensionId;

            // A result only counts if it declares exactly this format tag. A file that is missing,
            // unreadable or from another format is treated as no result, and the raw output is
            // returned in its place.
            if (result == null || result.Format != "jalrolin.script-result/1")
            {
                // the worker died without reporting (crash, killed, the
                // child protocol broke): the combined output is then the
                // whole story
                var noResult = ErrorWithKnowledge(
                    $"{tool}: the engine returned no script result (exit {exit}). " +
                    (write ? "If it got as far as the backup, check the project before retrying; the backup is the restore point.\n\n" : "\n\n") + output,
                    output);
                // argv is added to the metadata only when no result came back, to help diagnose
                // why the worker failed.
                meta["argv"] = new JArray(argv.Cast<object>().ToArray());
                noResult["_meta"] = meta;
                return noResult;
            }

            meta["committed"] = result.Committed;
            meta["transaction"] = result.Transaction;

            // REMEMBER the run: extension_save may only promote code that ran in
            // this session. A saved extension is a small, parameterised program
            // that a later operator runs without the code being open: if any
            // path could save text the agent composed but never saw execute,
            // this verb would be a write primitive outside the gate.
            if (result.Ok)
                RememberRun(new ScriptRunRecord
                {
                    RunId = runId, CodeSha256 = codeSha, Code = code, TiaVersion = c.TiaVersion,
                    Mode = write ? "write" : "read", AssemblySha256 = c.AssemblySha256, Utc = DateTime.UtcNow
                });

            var sb = new StringBuilder();
            // The fate text depends on the mode. Write depends on Committed, and read depends on
            // whether a transaction wrapped the run.
            string fate = write
                ? (result.Committed ? "committed and saved" : "NOT committed — the project was not saved")
                : (result.Transaction ? "rolled back (never committed, never saved)" : "no transaction; project closed unsaved");
            sb.AppendLine((result.Ok ? "SCRIPT OK — " : $"SCRIPT FAILED — {result.ErrorType}: {result.Error}\n") +
                          $"{(write ? "write" : "read")} · {fate} · {result.Seconds:0.0} s · run_id {runId}");
            if (result.Ok)
            {
                sb.AppendLine("value:");
                sb.AppendLine(result.Value == null || result.Value.Type == JTokenType.Null
                    ? "null" : result.Value.ToString(Newtonsoft.Json.Formatting.Indented));
            }
            if (result.Log.Count > 0)
            {
                sb.AppendLine($"log ({result.Log.Count} line(s)):");
                foreach (var line in result.Log) sb.AppendLine("  " + line);
            }
            AppendWarnings(sb, c);
            // NEVER call a run "proven" here: the model reads this text and
            // can relay it as authority.
            if (result.Ok && extensionId == null)
                sb.AppendLine($"Promote it with extension_save from_run={runId} once it does what you want.");

            JObject outResult = result.Ok ? Text(sb.ToString().TrimEnd()) : ErrorWithKnowledge(sb.ToString().TrimEnd(), result.Error);
            outResult["_meta"] = meta;
            return outResult;
        }

        // ───────────────── extensions ─────────────────
        JObject ExtensionSaveTool(JObject a)
        {
            JObject unknown = UnknownScriptArgs("extension_save", a);
            if (unknown != null) return unknown;
            string id = Need(a, "id");
            string code = (string)a["code"];

            // A saved extension runs later without the agent; from_run promotes
            // the code of a run this server recorded in this session.
            string fromRun = (string)a["from_run"];
            ScriptRunRecord remembered = null;
            if (!string.IsNullOrWhiteSpace(fromRun))
            {
                // The id is trimmed before lookup, but the unmodified from_run is what appears in
                // the error messages.
                remembered = FindRun(r => r.RunId == fromRun.Trim());
                if (remembered == null)
                    return Text("extension_save: no successful script_run '" + fromRun + "' in this session (runs are remembered until the server restarts).", true);
                // When code is omitted it is taken from the remembered run. When code is supplied
                // it must hash to the same value as that run's code.
                if (string.IsNullOrWhiteSpace(code)) code = remembered.Code;
                else if (CodeSha256(code) != remembered.CodeSha256)
                    return Text("extension_save: code differs from run " + fromRun + ". Omit code to save that run's script, or run the new code first.", true);
            }
            if (string.IsNullOrWhiteSpace(code)) throw new MissingToolArgumentException("code");

            // without from_run, look the code up by its hash among this
            // session's runs
            string codeSha = CodeSha256(code);
            // When from_run did not match anything, a run whose code has the same hash still
            // counts as verification.
            remembered = remembered ?? FindRun(r => r.CodeSha256 == codeSha);
            bool forced = IsTrue(a["force_unverified"]);
            ScriptCompileResult c = null;
            if (remembered == null)
            {
                // Unverified code must still compile and pass the guard rail. It is compiled
                // against min_tia, which may be null.
                if (!forced)
                    return Text("extension_save: this code has not run successfully in this session. " +
                                "Run it first with script_run (mode=read never saves), then save with " +
                                "from_run=<run_id>; or pass force_unverified=true.", true);
                if (ScriptCompiler == null) return NeedsAgent("extension_save (force_unverified compiles the code first)");
                c = ScriptCompiler.Compile(code, (string)a["min_tia"]);
                if (!c.Ok)
                {
                    var sb = new StringBuilder("extension_save: force_unverified still requires code that compiles and passes the guard rail.\n");
                    AppendCompileFindings(sb, c);
                    return Text(sb.ToString().TrimEnd(), true);
                }
            }

            // A missing mode defaults to read. Letter case and surrounding whitespace are ignored.
            string mode = ((string)a["mode"] ?? "read").Trim().ToLowerInvariant();
            if (mode == "write")
            {
                var f = LicenseProvider.Invoke();
                if (f == null || !f.IsActive)
                    return Text("extension_save: a write extension can only be saved with an active licence that includes the 'scripts' feature " +
                                $"(running it needs a licence too). {f?.Message} Save it with mode=read, or get a licence at https://vendor.example/#pricing.", true);
                var denial = LicensePolicy.Denial("extension_save", f, false);
                if (denial != null) return Text("extension_save (mode=write): " + denial, true);
            }

            var m = new ExtensionManifest
            {
                Id = id.Trim(), Title = (string)a["title"], Description = (string)a["description"], Category = (string)a["category"],
                Kind = "script", Mode = mode,
                Parameters = (a["parameters"] as JObject) ?? new JObject { ["type"] = "object", ["properties"] = new JObject() },
                MinTia = (string)a["min_tia"] ?? MinTiaOf(remembered?.TiaVersion ?? c?.TiaVersion) ?? "V17",
                Status = "unverified",
                Tags = (a["tags"] as JArray)?.Select(t => (string)t).Where(t => !string.IsNullOrWhiteSpace(t)).ToList() ?? new List<string>(),
                // provenance: which run this code came from
                Provenance = new JObject
                {
                    ["created"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                    ["by"] = "torvenex-agent",
                    ["script_sha256"] = codeSha,
                    ["run_id"] = remembered?.RunId,
                    ["verified_run"] = remembered != null,
                    ["run_mode"] = remembered?.Mode,
                    ["tia_version"] = remembered?.TiaVersion ?? c?.TiaVersion,
                    ["assembly_sha256"] = remembered?.AssemblySha256 ?? c?.AssemblySha256
                }
            };
            IList<string> problems = m.Validate();
            if (problems.Count > 0) return Text("extension_save: " + string.Join("; ", problems), true);
            // The parameters object comes from the caller as-is, so properties can be a non-object
            // even after the manifest validates.
            if (m.Parameters["properties"] != null && !(m.Parameters["properties"] is JObject))
                return Text("extension_save: parameters.properties must be an object.", true);

            var existing = ExtensionLibrary.Load(Workspace?.Root);
            // An id already in the library, whatever its origin, is only replaced when
            // overwrite=true.
            if (existing.Extensions.TryGetValue(m.Id, out var over) && !IsTrue(a["overwrite"]))
                return Text($"extension_save: '{m.Id}' already exists ({over.Origin}{(over.Folder != null ? " at " + over.Folder : "")}). " +
                            "Pass overwrite=true to replace or override it.", true);

            string root = Workspace != null ? Path.Combine(Workspace.Root, "extensions") : ExtensionLibrary.DefaultUserDir();
            // The user folder can come back empty when there is no profile to save into.
            if (string.IsNullOrEmpty(root)) return Text("extension_save: no workspace and no user profile folder to save into (set JALROLIN_EXTENSIONS_DIR).", true);

            string folder;
            // Argument and invalid-operation errors from saving become tool errors. Any other
            // exception propagates to the caller.
            try { folder = ExtensionLibrary.Save(root, m, code, IsTrue(a["overwrite"])); }
            catch (ArgumentException e) { return Text("extension_save: " + e.Message, true); }
            catch (InvalidOperationException e) { return Text("extension_save: " + e.Message, true); }

            string angle = "";
            if (Workspace != null)
            {
                var entry = Workspace.Journal.Append("extension_save", new JObject { ["id"] = m.Id, ["mode"] = m.Mode,
                    ["folder"] = Workspace.Relative(folder), ["script_sha256"] = codeSha,
                    ["run_id"] = remembered?.RunId, ["verified_run"] = remembered != null,
                    ["overwrote"] = over?.Origin });
                // journal_seq written back afterwards: it was unknowable when the file was committed
                // atomically. A crash between the two leaves a provenance entry that simply lacks
                // journal_seq.
                m.Provenance["journal_seq"] = entry["seq"];
                // The second save always overwrites, because the folder was created by the save
                // just above.
                ExtensionLibrary.Save(root, m, code, true);
                angle = $" (journal #{entry["seq"]})";
            }

            return Text($"Saved extension '{m.Id}' ({m.Mode}, status unverified) to {folder}{angle}.\n" +
                        (remembered != null
                            ? $"Provenance: run {remembered.RunId} ({remembered.Mode}, Openness {remembered.TiaVersion}), script sha256 {codeSha.Substring(0, 16)}…\n"
                            : "Provenance: force_unverified — it compiled but has NOT run; " +
                              "run it with extension_run before relying on it.\n") +
                        (over != null ? $"It overrides the {over.Origin} extension of the same id.\n" : "") +
                        $"Run it with extension_run id={m.Id}.", false);
        }
    }
}
