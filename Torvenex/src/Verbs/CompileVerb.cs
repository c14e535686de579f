/*
 * Runs the compile command: it reads the options, checks that the Portal is closed, makes a
 * backup, then opens one Openness session that compiles the selected targets and saves. Results
 * leave the session delegate through captured locals (the report, the error and warning counts,
 * the message lines), and these are read only after WithProject returns. After the session it can
 * write the report as JSON and prints a capped slice of the compiler messages. The exit code is 2
 * when any error was reported and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Runtime;
using JalroLin.Services;
using JalroLin.Core.Knowledge;

namespace Torvenex.Verbs
{
    /// <summary>
    /// Compile every target in a project — or only the ones named on the command line —
    /// then save.
    ///
    /// SAVES REGARDLESS OF THE RESULT, and says so in its usage text: compiling updates
    /// system blocks and timestamps even when it reports errors, and failing to
    /// save would leave the project half-updated on disk.
    /// </summary>
    public sealed class CompileVerb : IVerb
    {
        public string Name { get { return "compile"; } }
        public string Summary { get { return "Compile every PLC and HMI target and save (WRITES; needs TIA Portal)"; } }

        public string Usage
        {
            get
            {
                return
@"torvenex compile <project.apXX> [options]

Compiles every PLC and HMI target in the project (or only the ones named with
--plc / --hmi), including WinCC Unified panels, prints the compiler's messages,
and saves. The project is saved EITHER WAY — a compile that reports errors still
changes system blocks and timestamps, and pretending otherwise by not saving would
leave the on-disk state half-updated. Exit code 2 is how you learn it was not clean.

ARGUMENTS
  <project.apXX>    Target project. Version must match an installed Openness version.

OPTIONS
  --plc <name>      Compile only this PLC (its name, device item or station).
  --hmi <name>      Compile only this HMI — classic WinCC, or WinCC Unified (compiled
                    through its station, where Openness exposes the compiler).
                    Give both to compile both. With neither, everything is compiled.
                    A name that matches nothing fails with NOT_FOUND and the candidates.
  --block <names>   Compile only these blocks (comma-separated) of one PLC — the --plc
                    one, or the only one. A block the PLC does not have fails with
                    NOT_FOUND before anything is compiled. Not with --hmi.
  --result-json <file>
                    Also write the compile as JSON: counts, targets and every error and
                    warning as {target, block, network, line, severity, text, path,
                    kb_hits[]} (knowledge-base entries matching the text).
  --messages <n>    How many compiler messages to print (default 60; 0 = all).
                    A restructure produces thousands and the default hides them.
  --no-backup       Skip the automatic zip backup. NOT recommended.
  --backup-dir <d>  Where to write the backup zip (default: beside the project folder).
  --allow-tia-running
                    Proceed even though a TIA Portal process is running. Only for
                    deliberate attach scenarios; you own the coordination then.
  --timeout <min>   Abort if the operation exceeds this many minutes (default 30).
  --trace           Print full stack traces on failure.

  TIA Portal must be CLOSED (the project cannot be open in the UI).

EXIT CODES
  0  compiled clean            2  compile reported errors (project saved either way)
  1  failed (restore the backup if in doubt)

EXAMPLE
  torvenex compile ""...\MyProject.ap21""
  torvenex compile ""...\TwoLines.ap19"" --plc PLC_Line2
  torvenex compile ""...\TwoLines.ap19"" --plc=PLC_Line2 --block=FB_Pump,Main --result-json=compile.json";
            }
        }

        public int Run(VerbArgs args, TextWriter log)
        {
            // The path is made absolute first, so the version lookup, the backup and the session
            // all use the same file whatever the working directory.
            string projectPath = Path.GetFullPath(args.PositionalAt(0, "project.apXX"));
            bool backup = !args.HasFlag("no-backup");
            // The timeout goes to WithProject, so it covers the whole session, from opening
            // through the save, not only the compile.
            TimeSpan timeout = TimeSpan.FromMinutes(args.GetInt("timeout", 30));
            string plcName = args.GetString("plc", null);
            string hmiName = args.GetString("hmi", null);
            // --block takes a comma list whose entries are trimmed, with blanks dropped: "FB_Pump,
            // ,Main," gives [FB_Pump, Main]. An absent option gives an empty list, which passes no
            // block filter on to Compile.
            List<string> blocks = (args.GetString("block", null) ?? "")
                .Split(',')
                .Select(delegate(string b) { return b.Trim(); })
                .Where(delegate(string b) { return b.Length > 0; })
                .ToList();
            string resultJson = args.GetString("result-json", null);
            // This check comes before the backup and the session, so a bad combination stops the
            // run before anything touches the project.
            if (blocks.Count > 0 && !string.IsNullOrWhiteSpace(hmiName))
                throw new ArgumentException("--block compiles blocks of one PLC; it cannot be combined with --hmi.");
            // The scope list only feeds the header: --plc PLC_Line2 --block FB_Pump logs "PLC
            // PLC_Line2, blocks FB_Pump", and with no filters the header reads "every PLC and
            // HMI".
            var scope = new List<string>();
            if (!string.IsNullOrWhiteSpace(plcName)) scope.Add("PLC " + plcName);
            if (!string.IsNullOrWhiteSpace(hmiName)) scope.Add("HMI " + hmiName);
            if (blocks.Count > 0) scope.Add("blocks " + string.Join(", ", blocks));
            OpennessVersion version = OpennessSession.ResolveRequiredVersion(projectPath);

            log.WriteLine("Project : " + projectPath);
            log.WriteLine("Openness: " + version.DisplayName);
            log.WriteLine("Scope   : " + (scope.Count > 0 ? string.Join(", ", scope) : "every PLC and HMI"));
            log.WriteLine();
            // The check runs after the header and before both the backup and the session;
            // --allow-tia-running is passed straight through.
            TiaGuard.EnsurePortalClosed(args.HasFlag("allow-tia-running"));

            if (backup)
            {
                // The backup helper is shared with the build command. It receives the optional
                // --backup-dir, which may be null, and returns the zip path that is logged.
                string zip = BuildVerb.BackupProject(projectPath, args.GetString("backup-dir", null), log);
                log.WriteLine("Backup  : " + zip);
                log.WriteLine();
            }
            else
            {
                log.WriteLine("WARNING: --no-backup set. If this goes wrong there is no automatic way back.");
                log.WriteLine();
            }

            log.WriteLine("Opening project (TIA Portal must be closed). First run may show a security dialog.");
            log.WriteLine();
            // The stopwatch spans opening, compiling and saving, so the final "Done in" time
            // includes the session overhead.
            Stopwatch sw = Stopwatch.StartNew();
            // These locals are assigned inside the session delegate. The report stays null unless
            // the delegate reached Compile, and the JSON step checks for that.
            int errors = 0, warnings = 0;
            var compileMessages = new List<string>();
            CompileReport report = null;

            OpennessSession.WithProject(projectPath, log.WriteLine, delegate(TiaPortalService svc)
            {
                log.WriteLine("Compile:");
                // The knowledge index adds matching knowledge-base entries to each
                // diagnostic on the report; it is only consulted when there IS a
                // report to write.
                report = svc.Compile(plcName, hmiName, blocks, resultJson == null ? null : SafeKnowledge());
                // Counts and formatted lines are copied out of the report so the message listing
                // and the exit code can be decided after the session has closed.
                errors = report.Errors;
                warnings = report.Warnings;
                compileMessages = report.Lines;
                log.WriteLine();

                // Save regardless: a failed compile still updates system blocks and timestamps,
                // and leaving them unsaved would lose that work and desynchronise disk from Portal.
                svc.SaveProject();
                // WithProject's return value is discarded by Run; returning true only gives the
                // delegate a result type.
                return true;
            }, timeout);

            sw.Stop();

            // The JSON is written only when it was asked for and a report exists. A failure while
            // writing is logged as a warning and leaves the exit code unchanged.
            if (resultJson != null && report != null)
                try
                {
                    string jsonPath = Path.GetFullPath(resultJson);
                    string jsonDir = Path.GetDirectoryName(jsonPath);
                    // GetDirectoryName returns null for a root path, hence the check;
                    // CreateDirectory does nothing when the folder already exists.
                    if (jsonDir != null) Directory.CreateDirectory(jsonDir);
                    JObject jDoc = report.ToJson();
                    // The flag is written as true because the session delegate calls SaveProject
                    // straight after Compile, before returning.
                    jDoc["saved"] = true;
                    // UTF8Encoding(false) writes UTF-8 without a byte-order mark.
                    File.WriteAllText(jsonPath, jDoc.ToString(Formatting.Indented), new UTF8Encoding(false));
                }
                catch (Exception jx)
                {
                    log.WriteLine("WARNING: could not write the result JSON: " + jx.Message);
                }

            if (compileMessages.Count > 0)
            {
                // --messages defaults to 60, and zero or a negative value prints every line: with
                // 250 lines and the default, 60 are printed and then "... and 190 more".
                int shown = args.GetInt("messages", 60);
                int limit = shown <= 0 ? compileMessages.Count : shown;
                log.WriteLine("COMPILER MESSAGES");
                foreach (string m in compileMessages.Take(limit))
                    log.WriteLine("  " + m);
                if (compileMessages.Count > limit)
                    log.WriteLine(string.Format("  ... and {0} more (use --messages 0 for all)", compileMessages.Count - limit));
                log.WriteLine();
            }

            log.WriteLine(string.Format("Done in {0:0.#}s.", sw.Elapsed.TotalSeconds));
            // The exit code depends only on the error count; warnings alone still give 0.
            if (errors > 0)
            {
                log.WriteLine(string.Format("COMPILE FAILED: {0} error(s), {1} warning(s). Project saved.", errors, warnings));
                return 2;
            }
            log.WriteLine(string.Format("Compiled clean: 0 errors, {0} warning(s).", warnings));
            return 0;
        }

        /// <summary>
        /// The knowledge index for --result-json diagnostics, or null when
        /// it cannot load: a missing index must lose the hints, never the
        /// compile.
        /// </summary>
        private static KnowledgeIndex SafeKnowledge()
        {
            try { return KnowledgeIndex.Default(); }
            catch { return null; }
        }
    }
}
