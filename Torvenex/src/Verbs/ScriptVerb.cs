/*
 * Runs a compiled script assembly against a project and records the outcome as a ScriptResult. Run
 * first validates its arguments, and any failure there throws with no result file. It then
 * resolves the Openness version, checks the portal guard, takes a backup in write mode, and calls
 * ScriptHost.Run inside OpennessSession.WithProject. A read-mode failure inside a transaction
 * comes back through a local flag. Other script failures leave the session as
 * ScriptFailedException, and any other exception goes to ScriptRunner.Fail. The result then gets
 * its mode, elapsed time and assembly hash and is written to the result file, and Run returns 0, 2
 * or 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core;
using JalroLin.Core.Runtime;
using JalroLin.Core.Scripting;
using JalroLin.Core.Workspace;
using JalroLin.Scripting;
using JalroLin.Services;

namespace Torvenex.Verbs
{
    /// <summary>
    /// Run a compiled JalroLin script against a project inside an Openness transaction.
    ///
    /// The script author is an agent working through the MCP tools: the verb must leave
    /// a result the agent can reason about, and it must never commit anything the script did
    /// not finish building. Read mode never commits and never saves; write mode backs the
    /// project up first, commits only when Run returns without an exception, and then saves.
    ///
    /// The verb writes its own result file (jalrolin.script-result/1). Exit code: 0 on success,
    /// 2 when the script ran and threw, 1 on a fatal error (project, transaction, save), 64 on
    /// bad arguments.
    /// </summary>
    public sealed class ScriptVerb : IVerb
    {
        public string Name { get { return "script"; } }
        public string Summary
        {
            get { return "Run a compiled JalroLin script against a project in an Openness transaction (needs TIA Portal)"; }
        }
        public string Usage
        {
            get
            {
                return
@"torvenex script <project.apXX> --assembly=<script.dll> --result-file=<result.json> [options]

Runs a script assembly built by torvenex-agent (MCP script_run / extension_run) against the
project. The script is C# with a public static class Script { public static object
Run(ScriptContext ctx) }, compiled for this Openness version. You normally do not call
this verb yourself: the MCP tools compile the script, check it against the guard rail,
and ask for confirmation before a write.

ARGUMENTS
  <project.apXX>        Target project. Its version must match an installed Openness version.

OPTIONS
  --assembly=<dll>      The compiled script (required).
  --result-file=<json>  Where the result is written (jalrolin.script-result/1; required).
  --mode=read|write     read (default): runs inside an Openness transaction that is NEVER
                        committed, and the project is never saved. write: needs a licence,
                        takes a backup first, commits only when Run returned without an
                        exception, then saves. There is no --dry-run: read mode is the way
                        to try a script.
  --args-file=<json>    JSON object handed to the script as ctx.Args.
  --no-transaction      Run without ExclusiveAccess/Transaction, for Openness calls that are
                        not allowed inside a transaction (for example compiling; check the
                        Openness manual's transaction restrictions). Read mode then closes the
                        project without saving afterwards, because nothing can be rolled back;
                        write mode still takes the backup, and a failure is never saved.
  --timeout=<min>       Abort after this many minutes (default 10 read, 30 write; max 240).
                        ctx.Cancellation fires at 90% of it.
  --backup-dir=<dir>    Where the write-mode backup zip goes (default: beside the project folder).
  --allow-tia-running   Proceed although a TIA Portal UI is running (CLI only; MCP never passes it).

EXIT CODES
  0  the script ran (write: committed and saved)
  2  the script threw; the result file has the error and log; nothing was committed or saved
  1  fatal: project, transaction or save failed (the result file says why when it could be written)
 64  bad arguments";
            }
        }

        public int Run(VerbArgs args, TextWriter log)
        {
            // Both dry-run spellings are refused before any other argument is read, so the message
            // points to read mode instead.
            if (args.HasFlag("dry-run") || args.HasFlag("what-if"))
            {
                throw new ArgumentException("script has no dry run: use --mode=read (never committed, never saved)");
            }

            string projectPath = Path.GetFullPath(args.PositionalAt(0, "project.apXX"));
            // Need rejects a missing or blank value and the literal "true", so both paths are real
            // strings before GetFullPath.
            string assembly = Path.GetFullPath(Need(args, "assembly"));
            string resultFile = Path.GetFullPath(Need(args, "result-file"));

            // Mode defaults to read and is trimmed and lower-cased, so " Write " is accepted; any
            // other word is an argument error.
            string modeText = (args.GetString("mode", null) ?? "read").Trim().ToLowerInvariant();
            if (modeText != "read" && modeText != "write")
            {
                throw new ArgumentException("--mode must be read or write");
            }
            ScriptMode mode = modeText == "write" ? ScriptMode.Write : ScriptMode.Read;
            bool transaction = !args.HasFlag("no-transaction");
            // The default depends on mode (30 minutes for write, 10 for read). The 1..240 range is
            // checked after the default is applied.
            int timeoutMinutes = args.GetInt("timeout", mode == ScriptMode.Write ? 30 : 10);
            if (timeoutMinutes < 1 || timeoutMinutes > 240)
            {
                throw new ArgumentException("--timeout must be 1..240 minutes");
            }
            // A missing assembly is caught here, before the portal guard, the backup or the
            // project session.
            if (!File.Exists(assembly))
            {
                throw new ArgumentException("script assembly not found: " + assembly);
            }

            // The args file is parsed before the stopwatch and the try block, so a bad file is an
            // argument error and writes no result file.
            JObject scriptArgs = ReadArgs(args.GetString("args-file", null));

            // Elapsed time covers the version lookup, backup, session and script, not only the
            // script itself.
            Stopwatch stopwatch = Stopwatch.StartNew();
            // This starting result is what ScriptRunner.Fail fills in if something fails before
            // ScriptHost.Run returns its own result.
            var result = new ScriptResult { Mode = modeText };
            int exit;
            try
            {
                OpennessVersion version = OpennessSession.ResolveRequiredVersion(projectPath);
                log.WriteLine("Project : " + projectPath);
                log.WriteLine("Script  : " + Path.GetFileName(assembly) + " (" + modeText + (transaction ? ", transaction" : ", NO transaction") + ")");
                log.WriteLine("Openness: " + version.DisplayName);
                TiaGuard.EnsurePortalClosed(args.HasFlag("allow-tia-running"));

                if (mode == ScriptMode.Write)
                {
                    // The backup is made before the project is opened. If it throws, the fatal
                    // catch reports exit 1 and the project is never touched.
                    BackupInfo backup = ProjectBackup.Create(projectPath, args.GetString("backup-dir", null), log, "pre-write (torvenex script)");
                    // Pruning runs only after a successful backup and uses the same backup-dir
                    // value with ProjectBackup.DefaultKeep.
                    ProjectBackup.Prune(projectPath, args.GetString("backup-dir", null), ProjectBackup.DefaultKeep);
                    log.WriteLine("Backup  : " + backup.ZipPath);
                }

                var options = new ScriptHost.Options
                {
                    AssemblyPath = assembly,
                    Args = scriptArgs,
                    Mode = mode,
                    UseTransaction = transaction,
                    Log = line => log.WriteLine("[script] " + line),
                    ProjectPath = projectPath,
                    TiaVersion = version.DisplayName
                };
                // A read-mode failure inside a transaction sets this flag and returns normally,
                // which lets WithProject finish without an exception.
                bool rolledBackFailure = false;
                OpennessSession.WithProject(projectPath, log.WriteLine, service =>
                {
                    // The token fires at 90% of the limit. For example, 10 minutes cancels at 9
                    // minutes, while ScriptRunner.SessionLimit derives the session's own limit
                    // from the full value.
                    using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(timeoutMinutes * 0.9)))
                    {
                        options.Cancellation = cts.Token;
                        bool commit;
                        // The host decides through the out parameter whether to commit, and that
                        // value alone decides whether the project is saved below.
                        ScriptResult run = ScriptHost.Run(service, options, out commit);
                        // The host's result replaces the local one, so the rolled-back path
                        // reports the script's own error and log.
                        result = run;
                        if (!run.Ok)
                        {
                            if (mode == ScriptMode.Read && run.Transaction)
                            {
                                // A transaction rolls back when its scope exits without Commit,
                                // so nothing is written.
                                rolledBackFailure = true;
                                return;
                            }
                            // A failed write script is never saved; the project is handed back
                            // as opened and the failure is reported.
                            throw new ScriptFailedException(run);
                        }
                        // Committed is set only after SaveProject returns. If the save throws, the
                        // fatal catch reports exit 1 with Committed false.
                        if (commit)
                        {
                            service.SaveProject();
                            run.Committed = true;
                        }
                    }
                }, ScriptRunner.SessionLimit(timeoutMinutes));
                if (mode == ScriptMode.Read && !transaction)
                {
                    // Nothing was written, so inspection must not dirty the project: close
                    // without saving.
                    PersistentSession.Current?.Release(projectPath);
                }
                if (rolledBackFailure)
                {
                    // Committed is forced false so a rolled-back read failure never reports a
                    // commit, whatever the host set.
                    result.Committed = false;
                }
                exit = rolledBackFailure ? 2 : 0;
            }
            catch (Exception ex) when (Find<ScriptFailedException>(ex) != null)
            {
                // Both the filter and this line walk the InnerException chain, so a
                // ScriptFailedException wrapped by the session layers is still found; the result
                // it carries becomes the reported one.
                result = Find<ScriptFailedException>(ex).Result;
                result.Committed = false;
                exit = 2;
            }
            catch (Exception ex)
            {
                // Here the error is recorded onto whichever result exists, either the starting one
                // or the host's, and the exit code becomes 1.
                ScriptRunner.Fail(result, ex);
                result.Committed = false;
                if (mode == ScriptMode.Write)
                {
                    // Only write mode gets this note, because only write mode made a backup.
                    result.Error += " — the project was NOT saved; the pre-write backup is the restore point.";
                }
                exit = 1;
            }
            // The mode is set again because the result may have been replaced by the host's or the
            // exception's copy.
            result.Mode = modeText;
            result.Seconds = Math.Round(stopwatch.Elapsed.TotalSeconds, 3);
            if (result.AssemblySha256 == null)
            {
                // The hash is computed only when the host left it empty, and a hashing error is
                // swallowed so the result file is still written.
                try { result.AssemblySha256 = ScriptHost.Sha256File(assembly); } catch { }
            }

            // The result's folder is created first, since the result file may point into a folder
            // that does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(resultFile));
            AtomicFile.WriteAllText(resultFile, JsonConvert.SerializeObject(result, Formatting.Indented));
            // A successful run reports "committed and saved" when it committed, "rolled back" when
            // it ran in a transaction, and "not saved" otherwise.
            log.WriteLine(result.Ok
                ? string.Format("Script OK in {0:0.#} s ({1}).", result.Seconds, result.Committed ? "committed and saved" : (result.Transaction ? "rolled back" : "not saved"))
                : "Script FAILED: " + result.ErrorType + ": " + result.Error);
            return exit;
        }

        private static JObject ReadArgs(string path)
        {
            // A missing or blank path gives an empty object, so ctx.Args is never null.
            if (string.IsNullOrWhiteSpace(path))
            {
                return new JObject();
            }
            string full = Path.GetFullPath(path);
            if (!File.Exists(full))
            {
                throw new ArgumentException("--args-file not found: " + full);
            }
            try
            {
                // Valid JSON that is not an object, such as [1,2], becomes an ArgumentException;
                // it is not a JsonException, so it passes through the catch unchanged.
                return JToken.Parse(File.ReadAllText(full)) as JObject
                    ?? throw new ArgumentException("--args-file must hold a JSON object");
            }
            catch (JsonException ex)
            {
                throw new ArgumentException("--args-file is not valid JSON: " + ex.Message);
            }
        }

        private static string Need(VerbArgs a, string name)
        {
            string value = a.GetString(name, null);
            // Rejecting the literal "true" means an option given without "=value" counts as
            // missing rather than as a path named true.
            if (string.IsNullOrWhiteSpace(value) || value == "true")
            {
                throw new ArgumentException("--" + name + "=<value> is required");
            }
            return value;
        }

        private static T Find<T>(Exception ex) where T : Exception
        {
            // The chain is walked from the outermost exception inward, so the first match wins;
            // for example, an InvalidOperationException wrapping a ScriptFailedException yields
            // the inner one.
            for (Exception cur = ex; cur != null; cur = cur.InnerException)
            {
                T hit = cur as T;
                if (hit != null)
                {
                    return hit;
                }
            }
            return null;
        }

        /// <summary>A script failure flowing through the transaction scope (see use site).</summary>
        private sealed class ScriptFailedException : Exception
        {
            public ScriptResult Result { get; }
            /// <summary>
            /// The message repeats the script's error, and Result carries the full ScriptResult
            /// past the session's exception handling to the catch in Run.
            /// </summary>
            public ScriptFailedException(ScriptResult r) : base("script failed: " + r.Error) { Result = r; }
        }
    }
}
