/*
 * Lists a project's zip restore points or restores one of them. Run takes the project from the
 * first positional argument. With --list it prints what ProjectBackup.List returns and stops
 * there. Otherwise it checks that no TIA Portal runs, resolves the zip named by --backup, and
 * hands project, zip and the --in-place choice to ProjectRestore.Restore. It then prints whichever
 * fields of the returned result are set. Every path that reaches a return gives 0.
 */
using System;
using System.IO;
using JalroLin.Core.Runtime;

namespace Torvenex.Verbs
{
    /// <summary>
    /// torvenex restore — lists a project's restore points (ProjectBackup) and restores one
    /// (ProjectRestore), into a new folder beside the project or in place. File-level: no
    /// TIA Portal is opened.
    /// </summary>
    public sealed class RestoreVerb : IVerb
    {
        public string Name => "restore";
        public string Summary => "List a project's backups and restore one, into a new folder or in place";
        public string Usage => @"torvenex restore <project.apNN> [--list] [--backup <zip>|latest] [--in-place]

Restores the project folder from one of the restore points that the writing verbs
(and backup_project) leave beside it as <Name>_torvenex_backup_<time>.zip.

OPTIONS
  --list              List the restore points, newest first; restore nothing.
  --backup <zip>      The restore point to use, or 'latest' (default).
  --in-place          Take a pre-restore backup of the current folder, extract the
                      restore point beside it, rename the current folder to
                      <folder>.replaced-<time> (kept, never deleted) and move the restored
                      folder into its place. Without it the restore point is extracted
                      into <folder>_restored_<time> and the project is untouched.

  TIA Portal must be CLOSED. --list and a restore into a new folder need an active
  licence; --in-place needs 'write'.

EXIT CODES
  0  done      1  failed (a bad or missing zip: nothing changed)      64  bad arguments";

        public int Run(VerbArgs args, TextWriter log)
        {
            // The path is used as given, not made absolute here, and passed unchanged to both
            // ProjectBackup and ProjectRestore.
            string project = args.PositionalAt(0, "project.apNN");

            // The list branch runs no portal check and restores nothing, so it works while TIA
            // Portal is open.
            if (args.HasFlag("list"))
            {
                var points = ProjectBackup.List(project);
                // An empty list is still a success and returns 0.
                if (points.Count == 0)
                {
                    log.WriteLine("No restore points beside " + project + ".");
                    return 0;
                }
                log.WriteLine(points.Count + " restore point(s), newest first:");
                foreach (var p in points)
                    log.WriteLine($"  {Path.GetFileName(p.ZipPath)}  {p.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}  {p.Bytes / 1024 / 1024.0:0.0} MB  {p.Reason ?? ""}");
                return 0;
            }

            bool inPlace = args.HasFlag("in-place");
            // The project's files are replaced on disk, so no TIA Portal may hold it.
            TiaGuard.EnsurePortalClosed(false);
            // When --backup is absent, null is passed through and ResolveZip decides which point
            // that means.
            string zip = ProjectRestore.ResolveZip(project, args.GetString("backup", null));
            var r = ProjectRestore.Restore(project, zip, inPlace, log);

            log.WriteLine();
            log.WriteLine(inPlace ? "RESTORED IN PLACE." : "RESTORED INTO A NEW FOLDER (the current project is untouched).");
            log.WriteLine($"  from        {r.Zip}");
            // Falls back to the folder when the result names no project file.
            log.WriteLine($"  project     {r.RestoredProject ?? r.RestoredFolder}");
            // These two lines appear only when Restore set the fields, which the --in-place path
            // is described as doing.
            if (r.PreRestoreBackup != null) log.WriteLine($"  pre-restore {r.PreRestoreBackup}");
            if (r.ReplacedFolder != null) log.WriteLine($"  previous    {r.ReplacedFolder} (kept; delete it yourself once satisfied)");
            foreach (var w in r.Warnings) log.WriteLine("  WARNING: " + w);
            if (inPlace) log.WriteLine("Next: export the project and scan it again so the cache matches the restored project.");
            return 0;
        }
    }
}
