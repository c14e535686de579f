/*
 * Applies one SCL file to one PLC in stages that must run in order. The source is linted before
 * the project is touched, and a blocking lint ends the run with exit 1. Then the Openness version
 * is resolved, the portal check made and a backup zip taken. One OpennessSession.WithProject
 * callback then resolves the PLC, generates the blocks, deletes the temporary external source,
 * optionally compiles and saves. The callback hands the PLC name, block list and compile report
 * back through locals that are read after the session returns. One JObject is built up across the
 * stages and written by WriteResult. The exit code comes from the compile report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Generation.Templates;
using JalroLin.Core.Knowledge;
using JalroLin.Core.Runtime;
using JalroLin.Services;

namespace Torvenex.Verbs
{
    /// <summary>
    /// Applies one SCL source to one PLC: lint, back up, generate the blocks through a temporary
    /// external source that is deleted again, compile that PLC, save. The MCP tool scl_apply runs it
    /// with the model's text in a file and reads its --result-json.
    /// </summary>
    public sealed class SclApplyVerb : IVerb
    {
        public string Name => "scl-apply";
        public string Summary => "Apply an SCL source to one PLC: lint, generate, compile, save (WRITES; needs TIA Portal)";

        public string Usage => @"torvenex scl-apply <project.apXX> <file.scl> [options]

Applies the units of one SCL source (FUNCTION_BLOCK, FUNCTION, DATA_BLOCK, TYPE,
ORGANIZATION_BLOCK) to one PLC of the project:
  1. lint      the source is checked first, as scl_lint does. Errors refuse; warnings
               refuse unless --accept-warnings. A refusal opens and changes nothing.
  2. backup    a zip of the project folder (unless --no-backup)
  3. generate  through a temporary external source named after the file, deleted again
               afterwards. Existing blocks are updated where they are; new ones go to
               the top of the program blocks, or into --group.
  4. compile   that PLC (unless --no-compile)
  5. save      also when the compile reports errors: the backup is the way back.

ARGUMENTS
  <project.apXX>    Target project. Version must match an installed Openness version.
  <file.scl>        The SCL source.

OPTIONS
  --plc <name>      The PLC (its name, device item or station). Required when the project
                    has more than one: AMBIGUOUS_TARGET / NOT_FOUND name the candidates.
  --group <a/b>     Block group for NEW blocks, created when missing. Needs the compile: a
                    block is moved into a group by export and import, which TIA allows only
                    for a block that compiles.
  --no-compile      Skip the compile.
  --accept-warnings Apply although the lint reported warnings (errors always refuse).
  --result-json <f> Also write the outcome as JSON: applied, plc, blocks, lint, and the
                    compile as compile --result-json writes it.
  --messages <n>    How many compiler messages to print (default 60; 0 = all).
  --no-backup       Skip the automatic zip backup. NOT recommended.
  --backup-dir <d>  Where to write the backup zip (default: beside the project folder).
  --allow-tia-running
                    Proceed even though a TIA Portal process is running.
  --timeout <min>   Abort if the operation exceeds this many minutes (default 30).
  --trace           Print full stack traces on failure.

  TIA Portal must be CLOSED (the project cannot be open in the UI).

EXIT CODES
  0  applied (and compiled clean)    2  applied and saved, but the compile reported errors
  1  refused by the lint, or failed (restore the backup if it got that far)

EXAMPLE
  torvenex scl-apply ""...\MyProject.ap21"" ""...\FC_Pump.scl"" --plc PLC_1 --result-json=apply.json";

        public int Run(VerbArgs args, TextWriter log)
        {
            // Both paths are made absolute against the current directory, so the log and the
            // session see full paths.
            string projectPath = Path.GetFullPath(args.PositionalAt(0, "project.apXX"));
            string sclPath = Path.GetFullPath(args.PositionalAt(1, "file.scl"));
            string plcName = args.GetString("plc", null);
            string group = args.GetString("group", null);
            bool compile = !args.HasFlag("no-compile");
            string resultJson = args.GetString("result-json", null);
            // Minutes from --timeout, 30 when absent; the value is handed to WithProject.
            TimeSpan timeout = TimeSpan.FromMinutes(args.GetInt("timeout", 30));

            // Checked here, before the lint reads the file.
            if (!File.Exists(sclPath))
                throw new FileNotFoundException("SCL source not found", sclPath);
            // Refused before anything runs. A whitespace-only --group passes this check, yet it is
            // still handed unchanged to GenerateBlocksFromScl.
            if (!string.IsNullOrWhiteSpace(group) && !compile)
                throw new ArgumentException("--group needs the compile: a block is moved into a group by export and import, which TIA allows only for a block that compiles.");

            // The gate comes first: an SCL error never reaches the project.
            SclLintResult lint = SclSelfCheck.Lint(File.ReadAllText(sclPath), styleCheck: false);
            // Starts as applied=false with the lint, so the JSON written on a refusal says nothing
            // was applied.
            var result = new JObject { ["applied"] = false, ["lint"] = lint.ToJson() };
            // Render gives several lines; TrimEnd drops the trailing newline, and each inner
            // newline is followed by ten spaces so the continuation lines line up under the text
            // after the ten-character "Lint    : " label.
            log.WriteLine("Lint    : " + lint.Render().TrimEnd().Replace("\n", Environment.NewLine + "          "));
            log.WriteLine();
            // True means refuse; --accept-warnings can only lift a refusal caused by warnings, as
            // the message below picks the errors text whenever Errors > 0.
            if (lint.Blocks(args.HasFlag("accept-warnings")))
            {
                // The JSON is written before the message, holding only applied=false and the lint.
                WriteResult(resultJson, result, log);
                log.WriteLine(lint.Errors > 0
                    ? "REFUSED by the lint: fix the errors. Nothing was opened or changed."
                    : "REFUSED by the lint warnings: fix them, or pass --accept-warnings to apply anyway. Nothing was opened or changed.");
                return 1;
            }

            // Resolved after the lint, so a refused source never needs a matching Openness
            // version.
            OpennessVersion version = OpennessSession.ResolveRequiredVersion(projectPath);
            log.WriteLine("Project : " + projectPath);
            log.WriteLine("Source  : " + sclPath);
            log.WriteLine("Openness: " + version.DisplayName);
            log.WriteLine();
            // This check comes after the lint, so a lint refusal does not need the portal closed.
            TiaGuard.EnsurePortalClosed(args.HasFlag("allow-tia-running"));

            if (!args.HasFlag("no-backup"))
            {
                // A null --backup-dir is passed through to BackupProject, which picks the
                // location.
                log.WriteLine("Backup  : " + BuildVerb.BackupProject(projectPath, args.GetString("backup-dir", null), log));
                log.WriteLine();
            }
            else
            {
                log.WriteLine("WARNING: --no-backup set. If this goes wrong there is no automatic way back.");
                log.WriteLine();
            }

            Stopwatch sw = Stopwatch.StartNew();
            // The callback assigns these; Run reads them only after WithProject has returned.
            string plc = null;
            List<string> blocks = null;
            CompileReport report = null;
            OpennessSession.WithProject(projectPath, log.WriteLine, delegate(TiaPortalService svc)
            {
                // plcName is null when --plc is absent, and ResolvePlcName settles which PLC that
                // means.
                plc = svc.ResolvePlcName(plcName);
                log.WriteLine("Target  : PLC " + plc);
                blocks = svc.GenerateBlocksFromScl(sclPath, plc, group);
                log.WriteLine("Blocks  : " + string.Join(", ", blocks));
                // The source was only the vehicle: left behind, it breaks Search and Cross-references.
                svc.DeleteExternalSources(new List<string> { Path.GetFileNameWithoutExtension(sclPath) }, false, plc);
                if (compile)
                {
                    log.WriteLine();
                    log.WriteLine("Compile:");
                    // The knowledge index is only looked up when a result JSON is requested.
                    report = svc.Compile(plc, null, new List<string>(), resultJson == null ? null : SafeKnowledge());
                }
                // Saved whatever the compile says: the blocks are in, and the backup is the way back.
                svc.SaveProject();
                // Run does not use this return value.
                return true;
            }, timeout);
            sw.Stop();

            result["applied"] = true;
            result["plc"] = plc;
            // Cast to object so the strings go into the JArray as separate items.
            result["blocks"] = new JArray(blocks.Cast<object>().ToArray());
            // There is a "compile" key only when a compile ran.
            if (report != null) result["compile"] = report.ToJson();
            // Set only after WithProject returned, which means SaveProject ran.
            result["saved"] = true;
            WriteResult(resultJson, result, log);

            if (report != null && report.Lines.Count > 0)
            {
                int shown = args.GetInt("messages", 60);
                // --messages 0 or a negative value shows all lines. With 75 lines and the default
                // 60, 60 are printed, followed by "... and 15 more".
                int limit = shown <= 0 ? report.Lines.Count : shown;
                log.WriteLine();
                log.WriteLine("COMPILER MESSAGES");
                foreach (string m in report.Lines.Take(limit)) log.WriteLine("  " + m);
                if (report.Lines.Count > limit)
                    log.WriteLine(string.Format("  ... and {0} more (use --messages 0 for all)", report.Lines.Count - limit));
            }
            log.WriteLine();
            log.WriteLine(string.Format("Done in {0:0.#}s: {1} applied to {2} and saved.", sw.Elapsed.TotalSeconds, string.Join(", ", blocks), plc));
            // Without a compile the exit code is 0 even though nothing was checked.
            if (report == null)
            {
                log.WriteLine("Not compiled (--no-compile). Compile before trusting anything here.");
                return 0;
            }
            // Errors give 2, not 1: the blocks are applied and saved, unlike a lint refusal or a
            // failure.
            if (report.Errors > 0)
            {
                log.WriteLine(string.Format("COMPILE FAILED: {0} error(s), {1} warning(s). Project saved; the backup is the restore point.", report.Errors, report.Warnings));
                return 2;
            }
            log.WriteLine(string.Format("Compiled clean: 0 errors, {0} warning(s).", report.Warnings));
            return 0;
        }

        private static void WriteResult(string resultJson, JObject result, TextWriter log)
        {
            // A null path means no JSON was asked for.
            if (resultJson == null) return;
            try
            {
                string path = Path.GetFullPath(resultJson);
                // Creates the target folder first, so a result path in a folder that does not
                // exist yet still works.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(path, result.ToString(Formatting.Indented), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                // A failed write only warns; it never changes the exit code or undoes the apply.
                log.WriteLine("WARNING: could not write the result JSON: " + ex.Message);
            }
        }

        /// <summary>The knowledge index for the diagnostics, or null: a missing index loses the hints, never the apply.</summary>
        private static KnowledgeIndex SafeKnowledge()
        {
            // Any exception from Default yields null, and Compile then runs without hints.
            try { return KnowledgeIndex.Default(); }
            catch { return null; }
        }
    }
}
