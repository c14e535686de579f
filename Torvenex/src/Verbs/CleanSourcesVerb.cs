/*
 * Removes the external source files left in a project's PLCs, then the XRef cache beside the
 * project. Run parses the options and resolves the Openness version. It then checks that TIA
 * Portal is closed and zips a backup, unless this is a dry run or --no-backup is set; only after
 * that does it open the project. Inside the session it deletes or lists the sources, and saves
 * only if something was deleted. Removing XRef.db happens after the session returns, and is
 * skipped on dry runs and with --keep-xref.
 */
using System;
using System.IO;
using System.Linq;
using JalroLin.Core.Runtime;

namespace Torvenex.Verbs
{
    public sealed class CleanSourcesVerb : IVerb
    {
        public string Name { get { return "clean-sources"; } }
        public string Summary { get { return "Delete leftover external sources + stale XRef cache (WRITES; needs TIA Portal)"; } }
        public string Usage
        {
            get
            {
                return
@"torvenex clean-sources <project.apXX> [options]

Deletes the external source files in every PLC's 'External source files' folder,
saves and closes the project, then deletes <project>\XRef\XRef.db so TIA Portal
rebuilds its cross-reference index on the next open. Leftover sources (one per
.scl from every 'torvenex build') break project-wide Search and Cross-references.

OPTIONS
  --only <a,b,c>    Delete only these sources (names, case-insensitive).
  --dry-run         List what would be deleted; modify nothing.
  --keep-xref       Do not delete XRef\XRef.db.
  --no-backup       Skip the automatic zip backup. NOT recommended.
  --backup-dir <d>  Where to write the backup zip.
  --allow-tia-running
                    Proceed although a TIA Portal process is running.
  --timeout <min>   Abort after this many minutes (default 30).

EXIT CODES
  0  cleaned (or nothing to clean)   2  sources deleted but XRef cache could not be removed
  1  failed (restore the backup)

EXAMPLE
  torvenex clean-sources ""...\MyProject.ap21"" --dry-run";
            }
        }

        public int Run(VerbArgs args, TextWriter log)
        {
            string projectPath = Path.GetFullPath(args.PositionalAt(0, "project.apXX"));
            bool dryRun = args.HasFlag("dry-run");
            TimeSpan watchdog = TimeSpan.FromMinutes(args.GetInt("timeout", 30));
            // --only is split on commas and blank entries are dropped, so a missing or empty value
            // gives an empty list; "A, ,B" becomes [A, B].
            var only = (args.GetString("only", null) ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

            var version = OpennessSession.ResolveRequiredVersion(projectPath);

            log.WriteLine("Project : " + projectPath);
            log.WriteLine("Openness: " + version.DisplayName);
            log.WriteLine("Mode    : " + (dryRun ? "dry run (nothing is modified)" : "delete"));
            log.WriteLine();

            // This runs before the backup and before the project is opened.
            TiaGuard.EnsurePortalClosed(args.HasFlag("allow-tia-running"));

            if (!dryRun && !args.HasFlag("no-backup"))
            {
                string backupPath = BuildVerb.BackupProject(projectPath, args.GetString("backup-dir", null), log);
                log.WriteLine("Backup  : " + backupPath);
                log.WriteLine();
            }

            // Assigned inside the delegate from what DeleteExternalSources returns. Its Count
            // decides whether the project is saved and is printed in the summary.
            System.Collections.Generic.List<string> removed = new System.Collections.Generic.List<string>();
            OpennessSession.WithProject(projectPath, delegate(string msg) { log.WriteLine(msg); }, delegate(JalroLin.Services.TiaPortalService svc)
            {
                removed = svc.DeleteExternalSources(only, dryRun);
                // A dry run, or a run that matched nothing, leaves the project unsaved.
                if (!dryRun && removed.Count > 0) svc.SaveProject();
                return true;
            }, watchdog);

            // The cache is deleted only after the session has saved and closed the
            // project, so a failure above leaves it untouched.
            log.WriteLine();
            log.WriteLine(string.Format("{0} external source(s) {1}.", removed.Count, dryRun ? "would be deleted" : "deleted"));

            if (dryRun || args.HasFlag("keep-xref")) return 0;

            // XRef\XRef.db sits in the folder that holds the project file, so C:\p\Line.ap19 gives
            // C:\p\XRef\XRef.db. The "." fallback covers a path whose directory name is null.
            string xrefDb = Path.Combine(Path.GetDirectoryName(projectPath) ?? ".", "XRef", "XRef.db");
            // A missing cache is not an error and still returns 0. Only a delete that throws gives
            // exit code 2, and by then the sources are already gone.
            if (File.Exists(xrefDb))
            {
                try
                {
                    File.Delete(xrefDb);
                    log.WriteLine("Deleted stale cross-reference cache: " + xrefDb);
                }
                catch (Exception ex)
                {
                    log.WriteLine("WARNING: could not delete " + xrefDb + ": " + ex.Message);
                    log.WriteLine("         Close every TIA Portal process and delete it by hand.");
                    return 2;
                }
            }

            return 0;
        }
    }
}
