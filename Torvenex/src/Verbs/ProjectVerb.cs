/*
 * Runs the project verb: Run reads the action, makes the path absolute and turns --timeout into a
 * TimeSpan, then sends the request to Create, Archive or Retrieve. For archive and retrieve,
 * ProjectLifecycle checks the target before any work starts. Each action picks an Openness version
 * first and logs its plan. It then calls TiaGuard.EnsurePortalClosed before touching the portal.
 * Create and Retrieve run through WithPortal, which disposes its TiaPortalService whether the body
 * returns or throws. Archive uses OpennessSession.WithProject instead.
 */
using System;
using System.IO;
using System.Linq;
using JalroLin.Core;
using JalroLin.Core.Runtime;
using JalroLin.Services;

namespace Torvenex.Verbs
{
    /// <summary>
    /// Create, archive and retrieve a TIA project.
    ///
    /// Create and retrieve run against an attached portal without a project; archive opens
    /// the project only to read it. The verb closes whatever it opened.
    /// </summary>
    public sealed class ProjectVerb : IVerb
    {
        public string Name { get { return "project"; } }
        public string Summary
        {
            get { return "Create, archive (.zapNN) or retrieve a TIA project (needs TIA Portal)"; }
        }
        public string Usage
        {
            get
            {
                return
@"torvenex project create   <folder\Name\Name.apNN> [options]
torvenex project archive  <project.apNN> --out=<file.zapNN> [options]
torvenex project retrieve <archive.zapNN> --out-dir=<new folder> [options]

ACTIONS
  create     A new, empty project (Projects.Create). TIA keeps a project in a folder
             of its own name, so the path is <folder>\<Name>\<Name>.apNN, and the
             extension picks the TIA version (.ap19 = V19). The <Name> folder must not
             exist yet. Needs a licence (it writes a project).
  archive    A compressed archive of the project (Project.Archive, Compressed). The
             project is only read. The archive must be a NEW file of the project's own
             version (.zap19 for a .ap19), outside the project folder. Read-only.
  retrieve   Unpacks an archive (Projects.Retrieve) into a NEW folder — missing or
             empty — and prints the project file found there. Nothing that exists is
             ever written over. Read-only for the source.

OPTIONS
  --out=<file.zapNN>   archive: the archive file to write.
  --out-dir=<folder>   retrieve: the folder to unpack into.
  --allow-tia-running  Proceed although a TIA Portal UI is running (CLI only).
  --timeout <min>      Abort after this many minutes (default 30).
  --trace              Print full stack traces on failure.

  TIA Portal must be CLOSED. Openness opens only projects of its own version; an
  archive or project of another version is refused, never upgraded.

EXIT CODES
  0  done      1  failed      64  bad arguments or a target that exists (nothing done)

EXAMPLES
  torvenex project create  ""C:\Projects\Line2\Line2.ap19""
  torvenex project archive ""C:\Projects\Line1\Line1.ap19"" --out=""D:\Archive\Line1_2026-10-13.zap19""
  torvenex project retrieve ""D:\Archive\Line1_2026-10-13.zap19"" --out-dir=""C:\Projects\Line1_restored""";
            }
        }

        public int Run(VerbArgs args, TextWriter log)
        {
            string action = args.PositionalAt(0, "create|archive|retrieve");
            // The action is read first because the path's placeholder label depends on it:
            // "archive.zapNN" for retrieve, "project.apNN" for the other actions.
            string path = Path.GetFullPath(args.PositionalAt(1, action == "retrieve" ? "archive.zapNN" : "project.apNN"));
            // The timeout is in minutes and defaults to 30 when --timeout is absent; for example,
            // --timeout 45 gives a 45-minute TimeSpan.
            TimeSpan timeout = TimeSpan.FromMinutes(args.GetInt("timeout", 30));
            bool allowRunning = args.HasFlag("allow-tia-running");

            switch (action)
            {
                case "create":
                    return Create(path, allowRunning, timeout, log);
                case "archive":
                {
                    string outFile = args.GetString("out", null);
                    // The target is checked before any version lookup or portal start. A rejected
                    // --out therefore ends as an ArgumentException with nothing opened, and
                    // Path.GetFullPath(outFile) below runs only after the check found no problem.
                    string problem = ProjectLifecycle.CheckArchiveTarget(path, outFile);
                    if (problem != null) throw new ArgumentException("project archive: " + problem);
                    return Archive(path, Path.GetFullPath(outFile), allowRunning, timeout, log);
                }
                case "retrieve":
                {
                    string outDir = args.GetString("out-dir", null);
                    // Retrieve is checked the same way as archive, so a refused --out-dir ends the
                    // verb before the archive version is even read.
                    string problem = ProjectLifecycle.CheckRetrieveTarget(path, outDir);
                    if (problem != null) throw new ArgumentException("project retrieve: " + problem);
                    return Retrieve(path, Path.GetFullPath(outDir), allowRunning, timeout, log);
                }
                default:
                    throw new ArgumentException("Unknown action '" + action + "': create, archive or retrieve.");
            }
        }

        private static int Create(string projectFile, bool allowRunning, TimeSpan timeout, TextWriter log)
        {
            // The plan supplies ProjectFile, TargetDirectory, Name and Version for the steps
            // below. A non-null Problem stops the verb before Openness is looked up.
            ProjectLifecycle.CreatePlan plan = ProjectLifecycle.PlanCreate(projectFile);
            if (plan.Problem != null)
            {
                throw new ArgumentException("project create: " + plan.Problem);
            }
            // Installed throws InvalidOperationException when no installed Openness matches the
            // version taken from the file name, so nothing is logged as "Create".
            OpennessVersion version = Installed(plan.Version);

            log.WriteLine("Create  : " + plan.ProjectFile);
            log.WriteLine("Openness: " + version.DisplayName);
            log.WriteLine();
            TiaGuard.EnsurePortalClosed(allowRunning);
            // CreateProject receives the parent directory and the project name rather than the
            // full .apNN path. Its returned path may be null.
            string created = WithPortal(version, log, svc => svc.CreateProject(plan.TargetDirectory, plan.Name), timeout);

            log.WriteLine();
            // When TIA returns no path, the planned path is printed instead.
            log.WriteLine("Created : " + (created ?? plan.ProjectFile));
            // Both paths are normalized and compared ignoring case. For example, a returned
            // "c:\projects\line2\line2.ap19" matches the plan "C:\Projects\Line2\Line2.ap19", so
            // no NOTE is printed; only a truly different location is reported.
            if (created != null && !string.Equals(Path.GetFullPath(created), plan.ProjectFile, StringComparison.OrdinalIgnoreCase))
            {
                log.WriteLine("NOTE: TIA placed the project at " + created + ", not at " + plan.ProjectFile + ".");
            }
            return 0;
        }

        private static int Archive(string projectPath, string outFile, bool allowRunning, TimeSpan timeout, TextWriter log)
        {
            // Archive takes its version from the project itself through OpennessSession rather
            // than through Installed, because WithProject opens that project.
            OpennessVersion version = OpennessSession.ResolveRequiredVersion(projectPath);
            log.WriteLine("Project : " + projectPath);
            log.WriteLine("Openness: " + version.DisplayName);
            log.WriteLine("Archive : " + outFile + " (compressed; the project is only read)");
            log.WriteLine();
            TiaGuard.EnsurePortalClosed(allowRunning);

            OpennessSession.WithProject(projectPath, log.WriteLine,
                svc => svc.ArchiveProject(outFile),
                timeout);

            // A file still missing here means the archive call reported success without
            // writing — say so, do not claim it did.
            log.WriteLine();
            if (!File.Exists(outFile))
            {
                log.WriteLine("FAILED: TIA reported success but " + outFile + " does not exist.");
                return 1;
            }
            // The size uses integer division: 1536 bytes shows as 1 KiB, and an archive under 1024
            // bytes shows as 0 KiB.
            log.WriteLine(string.Format("Archived: {0} ({1} KiB)", outFile, new FileInfo(outFile).Length / 1024));
            return 0;
        }

        private static int Retrieve(string archivePath, string outDir, bool allowRunning, TimeSpan timeout, TextWriter log)
        {
            // The archive says which TIA version made it; that version's Openness retrieves it.
            string archiveVersion = ProjectLifecycle.VersionOfArchive(archivePath);
            // The archive's version must match an installed Openness by name; otherwise Installed
            // throws before the output folder is created.
            OpennessVersion version = Installed(archiveVersion);

            log.WriteLine("Archive : " + archivePath);
            log.WriteLine("Openness: " + version.DisplayName);
            log.WriteLine("Into    : " + outDir + " (new folder)");
            log.WriteLine();
            TiaGuard.EnsurePortalClosed(allowRunning);

            // The output folder is created before the portal call, so it exists even if retrieval
            // then fails.
            Directory.CreateDirectory(outDir);
            string project = WithPortal(version, log, svc => svc.RetrieveProject(archivePath, outDir), timeout);

            // Without a returned path, scan the new folder for the project file TIA unpacked.
            if (project == null)
            {
                // The "*.ap*" pattern can match files other than projects. Each hit is kept only
                // when VersionOfProject recognises it, and the first recognised file in
                // enumeration order wins.
                project = Directory.GetFiles(outDir, "*.ap*", SearchOption.AllDirectories)
                    .FirstOrDefault(f => ProjectLifecycle.VersionOfProject(f) != null);
            }
            log.WriteLine();
            // Retrieve returns 0 even when no project file was identified; the message then points
            // to the output folder instead.
            log.WriteLine("Retrieved: " + (project ?? "(TIA reported no project path; look in " + outDir + ")"));
            return 0;
        }

        // ---- shared plumbing ---------------------------------------------------------

        /// <summary>The installed Openness version named after this TIA version; throws when
        /// it is not installed.</summary>
        private static OpennessVersion Installed(string tiaVersion)
        {
            var versions = OpennessResolver.GetInstalledVersions();
            // Version strings are matched against DisplayName ignoring case, and the first match
            // in the installed list wins.
            OpennessVersion match = versions.FirstOrDefault(v => string.Equals(v.DisplayName, tiaVersion, StringComparison.OrdinalIgnoreCase));
            if (match == null)
            {
                throw new InvalidOperationException(
                    "Openness " + tiaVersion + " is not installed (installed: " + (versions.Count == 0 ? "none" : string.Join(", ", versions.Select(v => v.DisplayName))) +
                    "). TIA Portal opens only projects of its own version; torvenex never upgrades one.");
            }
            return match;
        }

        /// <summary>Version-select, run the body against an attached (not project-scoped)
        /// portal, and ALWAYS close what was attached.</summary>
        private static T WithPortal<T>(OpennessVersion version, TextWriter log, Func<TiaPortalService, T> body, TimeSpan timeout)
        {
            // The whole body, including version selection and portal setup, runs inside
            // StaHost.Run under the caller's timeout.
            return StaHost.Run(() =>
            {
                // The static Logger is reassigned on every call, so resolver messages go to this
                // verb's writer.
                OpennessResolver.Logger = msg => log.WriteLine(msg);
                // The version is selected before TiaPortalService is constructed, so the service
                // is created under the chosen Openness version.
                OpennessResolver.SelectVersion(version);
                // The using block disposes the service when the body returns or throws, and the
                // body's value passes out through StaHost.Run.
                using (var svc = new TiaPortalService(msg => log.WriteLine(msg)))
                {
                    svc.OpenTiaPortal();
                    return body(svc);
                }
            }, timeout);
        }
    }
}
