/*
 * Adds project languages and imports HMI tags and screens into one HMI of a project, then saves
 * and compiles. Run first works out from the options whether anything will be written; with
 * nothing to write it only opens the project and lists its active languages. For write runs it
 * guards against a running TIA Portal and backs up unless told not to. Inside one OpennessSession
 * it then applies languages, per-file tags, whole tag tables and screens in that order, saves,
 * compiles and saves again. Import failures and compile errors are carried out of the session in
 * locals, so they become exit code 2 rather than an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

using JalroLin.Core.Runtime;

namespace Torvenex.Verbs
{
    public sealed class HmiVerb : IVerb
    {
        public string Name { get { return "hmi"; } }
        public string Summary { get { return "Add project languages and import HMI screens (WRITES; needs TIA Portal)"; } }
        public string Usage
        {
            get
            {
                return
@"torvenex hmi <project.apXX> [options]

With no options it just reports the project's active languages and the HMI targets it
found — a safe way to check the tool can see the panel before writing anything.

ARGUMENTS
  <project.apXX>    Target project. Version must match an installed Openness version.

OPTIONS
  --hmi <name>       The HMI that receives --screens / --tag-files / --tags (its name,
                     device item or station). Required when the project has more than
                     one HMI: torvenex never picks one — screens used to be imported into
                     EVERY panel — so an unnamed or unknown target fails with
                     AMBIGUOUS_TARGET / NOT_FOUND and the candidates, before anything
                     is changed. Languages are project-wide and need no target.
  --languages <a,b>  Add these cultures to the project's active languages, e.g.
                     ""de-DE,en-US"". Only adds; never removes, because removing a
                     language discards every text in it.
  --screens <folder> Import every *.xml in <folder> as a screen, overwriting by name.
  --tag-files <dir>  Import HMI tags ONE PER FILE. Layout is
                     <dir>\<TagTableName>\<TagName>.xml — the subfolder names the
                     table, which must already exist. Each tag is overwritten by
                     name; every other tag in the table is untouched. This is the
                     safe way to add tags, and the only one that has worked.
  --tags <folder>    Import every *.xml in <folder> as a whole HMI tag table.
                     AVOID. A table is replaced wholesale, the exported form of a
                     table does not carry each tag's PLC link, and a table document
                     containing <ControllerTag> was observed to hang TIA Portal
                     indefinitely. Use --tag-files instead.
  --no-compile       Skip the compile at the end.
  --no-backup        Skip the automatic zip backup. NOT recommended.
  --backup-dir <d>   Where to write the backup zip (default: beside the project folder).
  --allow-tia-running
                     Proceed even though a TIA Portal process is running. Only for
                     deliberate attach scenarios; you own the coordination then.
  --timeout <min>    Abort if the operation exceeds this many minutes (default 30).
  --trace            Print full stack traces on failure.

ORDER MATTERS
  A screen carries its tag bindings, but not the tags themselves. Importing a screen
  that binds a tag which does not exist yet leaves a dangling reference that only
  surfaces at compile time. Create the tags in TIA first, then import the screens.

  TIA Portal must be CLOSED (the project cannot be open in the UI).

EXIT CODES
  0  done and compiled clean      2  done, but the compile reported errors
  1  failed

EXAMPLE
  torvenex hmi ""...\MyProject.ap21"" --languages ""de-DE,en-US""
  torvenex hmi ""...\TwoLines.ap19"" --hmi HMI_Line2 --screens ""...\Screens""";
            }
        }

        public int Run(VerbArgs args, TextWriter log)
        {
            string projectPath = Path.GetFullPath(args.PositionalAt(0, "project.apXX"));
            bool doCompile = !args.HasFlag("no-compile");
            // The watchdog is given in minutes with a default of 30, so --timeout 45 hands a
            // 45-minute limit to OpennessSession.WithProject.
            TimeSpan watchdog = TimeSpan.FromMinutes(args.GetInt("timeout", 30));

            // Pieces are trimmed and empty ones dropped, so "de-DE,,en-US " gives [de-DE, en-US].
            // A missing option gives an empty list, which means no language step.
            var languages = (args.GetString("languages", null) ?? string.Empty)
                .Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            string screenFolder = args.GetString("screens", null);
            string tagFolder = args.GetString("tags", null);
            string tagFileFolder = args.GetString("tag-files", null);
            // --hmi names the target panel explicitly. Screens and tags are HMI software,
            // so they need a target; languages do NOT (the project language set is
            // project-wide), so a languages-only run leaves it null. Any HMI write path
            // resolves it strictly: omitted with several panels, or unknown, is refused
            // with the candidates listed.
            string hmiName = args.GetString("hmi", null);
            // Only the three folder options count as HMI writes; --hmi on its own writes nothing.
            bool hmiWrites = !string.IsNullOrEmpty(screenFolder) || !string.IsNullOrEmpty(tagFolder)
                || !string.IsNullOrEmpty(tagFileFolder);
            // This flag governs backup, save and compile, so a run with none of these options
            // skips all three.
            bool writes = languages.Count > 0 || hmiWrites;

            // Called before the guard and the backup; its DisplayName is only logged here.
            var version = OpennessSession.ResolveRequiredVersion(projectPath);

            log.WriteLine("Project : " + projectPath);
            log.WriteLine("Openness: " + version.DisplayName);
            log.WriteLine(writes ? "Mode    : WRITE" : "Mode    : read-only (no options given)");
            log.WriteLine();

            TiaGuard.EnsurePortalClosed(args.HasFlag("allow-tia-running"));

            // Read-only runs neither back up nor print the no-backup warning.
            if (writes && !args.HasFlag("no-backup"))
            {
                string backupPath = BuildVerb.BackupProject(projectPath, args.GetString("backup-dir", null), log);
                log.WriteLine("Backup  : " + backupPath);
                log.WriteLine();
            }
            else if (writes)
            {
                log.WriteLine("WARNING: --no-backup set. If this goes wrong there is no automatic way back.");
                log.WriteLine();
            }

            // Times everything from opening the project to the end of the compile, as reported on
            // the Done line.
            Stopwatch sw = Stopwatch.StartNew();
            // Tracked outside the session so a compile with errors can still be reported
            // as exit 2 rather than a hard failure -- the project is saved either way.
            int errors = 0;
            int warnings = 0;
            System.Collections.Generic.List<string> compileMessages = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string> importFailures = new System.Collections.Generic.List<string>();

            OpennessSession.WithProject(projectPath, delegate(string msg) { log.WriteLine(msg); },
                delegate(JalroLin.Services.TiaPortalService svc) {
                    // Written HMI content resolves the target STRICTLY: an omitted or
                    // unknown --hmi is refused before anything is imported. A
                    // languages-only run resolves nothing and never names a target.
                    if (hmiWrites || !string.IsNullOrWhiteSpace(hmiName))
                    {
                        log.WriteLine("Target  : HMI " + svc.ResolveHmiName(hmiName));
                        log.WriteLine();
                    }

                    log.WriteLine("Active languages before:");
                    // Listed before any change, so the log shows the state the run started from.
                    foreach (var l in svc.GetProjectLanguages()) log.WriteLine("  " + l);
                    log.WriteLine();

                    if (languages.Count > 0)
                    {
                        log.WriteLine("Languages:");
                        // The number logged is the size of the list AddProjectLanguages returns,
                        // not of the requested list.
                        var added = svc.AddProjectLanguages(languages);
                        log.WriteLine(string.Format("  {0} added", added.Count));
                        log.WriteLine();
                    }

                    // Tag files go first, then tag tables, then screens, so tags exist before
                    // screens that bind them are imported.
                    if (!string.IsNullOrEmpty(tagFileFolder))
                    {
                        string fullTarget = Path.GetFullPath(tagFileFolder);
                        log.WriteLine("HMI tags (one per file) from " + fullTarget + ":");
                        // Only subfolders are visited, and each subfolder name is passed as the
                        // table name; files placed directly in the root folder are not read by
                        // this loop. For example, <dir>\Motors\Speed.xml imports Speed into table
                        // Motors.
                        foreach (var tableDir in Directory.GetDirectories(fullTarget))
                        {
                            string tableName = Path.GetFileName(tableDir);
                            var result = svc.ImportHmiTags(tableDir, tableName, hmiName);
                            int imported = result.Item1;
                            var tagFailures = result.Item2;
                            log.WriteLine(string.Format("  {0}: {1} imported, {2} failed", tableName, imported, tagFailures.Count));
                            // At most ten failures per table are printed, so 14 failures show ten
                            // lines and "... and 4 more". Every table with failures still adds one
                            // summary entry to importFailures.
                            foreach (string f in tagFailures.Take(10)) log.WriteLine("    ! " + f);
                            if (tagFailures.Count > 10) log.WriteLine(string.Format("    ... and {0} more", tagFailures.Count - 10));
                            if (tagFailures.Count > 0) importFailures.Add(string.Format("{0}: {1} tag(s) failed", tableName, tagFailures.Count));
                        }
                        log.WriteLine();
                    }

                    if (!string.IsNullOrEmpty(tagFolder))
                    {
                        string fullTarget = Path.GetFullPath(tagFolder);
                        log.WriteLine("HMI tag tables from " + fullTarget + ":");
                        // Unlike the other imports this returns only a count, so nothing from this
                        // step reaches importFailures or the exit code.
                        int tablesDone = svc.ImportHmiTagTables(fullTarget, hmiName);
                        log.WriteLine(string.Format("  {0} table(s) imported", tablesDone));
                        log.WriteLine();
                    }

                    if (!string.IsNullOrEmpty(screenFolder))
                    {
                        string fullScreens = Path.GetFullPath(screenFolder);
                        log.WriteLine("Screens from " + fullScreens + ":");
                        // Each failed screen is logged in full and also added to importFailures,
                        // which makes the run exit 2.
                        var result = svc.ImportHmiScreens(fullScreens, hmiName);
                        int done = result.Item1;
                        var failed = result.Item2;
                        importFailures.AddRange(failed);
                        log.WriteLine(string.Format("  {0} imported, {1} failed", done, failed.Count));
                        foreach (string f in failed) log.WriteLine("  ! " + f);
                        log.WriteLine();
                    }

                    if (writes)
                    {
                        log.WriteLine("Saving...");
                        // Saved before compiling, so the imports persist even if the compile
                        // reports errors; the project is saved again after the compile.
                        svc.SaveProject();
                        log.WriteLine();
                    }

                    // Compile counts stay 0 and the message list stays empty when --no-compile is
                    // set or nothing was written.
                    if (doCompile && writes)
                    {
                        log.WriteLine("Compile:");
                        var compiled = svc.CompileEverything();
                        errors = compiled.Item1;
                        warnings = compiled.Item2;
                        compileMessages = compiled.Item3;
                        log.WriteLine();
                        svc.SaveProject();
                    }
                    return true;
                },
                watchdog);

            sw.Stop();

            // Capped: one line per compiler message scrolls the progress, which is the
            // thing a user is actually watching during a long HMI run.
            if (compileMessages.Count > 0)
            {
                log.WriteLine("COMPILER MESSAGES");
                // At most 60 messages are printed, so 75 messages show 60 lines and "... and 15
                // more".
                foreach (var m in compileMessages.Take(60)) log.WriteLine("  " + m);
                if (compileMessages.Count > 60) log.WriteLine(string.Format("  ... and {0} more", compileMessages.Count - 60));
                log.WriteLine();
            }

            log.WriteLine(string.Format("Done in {0:0.#}s.", sw.Elapsed.TotalSeconds));

            // Import failures are checked first. When both kinds of failure occur, the exit is 2
            // without the COMPILE FAILED line.
            if (importFailures.Count > 0) return 2;
            // Errors only count when a compile ran; warnings alone never change the exit code.
            if (doCompile && writes && errors > 0)
            {
                log.WriteLine(string.Format("COMPILE FAILED: {0} error(s), {1} warning(s).", errors, warnings));
                return 2;
            }
            return 0;
        }
    }
}
