using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JalroLin.Services;

namespace JalroLin.Core.Runtime
{
    // The project verbs, Openness-free: the extension ↔ version rule
    // and the create/archive/retrieve path plans are pure and need no TIA.
    //
    // WHY the extension rule is strict: an .ap19 file is not "a project under a
    // generic name", it is a project OF TIA V19. Opening it with another
    // runtime makes TIA migrate the file, which would silently turn what the
    // customer holds into a converted copy.
    public static class ProjectLifecycle
    {
        /// <summary>
        /// Matches ".ap" plus digits with an optional "_digits" tail, so ".ap19" yields "19" and
        /// ".ap17_2" yields "17_2"; anything else, such as ".ap" or ".ap19x", yields no version.
        /// </summary>
        static readonly Regex ProjectExt = new Regex(@"^\.ap(?<v>\d+(?:_\d+)?)$", RegexOptions.IgnoreCase);
        static readonly Regex ArchiveExt = new Regex(@"^\.zap(?<v>\d+(?:_\d+)?)$", RegexOptions.IgnoreCase);

        // "V19" from "<Name>.ap19" (and a file that merely carries the pattern).
        public static string VersionOfProject(string path)
        {
            // A null path is treated as empty, so an unversioned or missing path returns null
            // instead of throwing.
            var m = ProjectExt.Match(Path.GetExtension(path ?? "") ?? "");
            return m.Success ? "V" + m.Groups["v"].Value : null;
        }

        public static string VersionOfArchive(string path)
        {
            // Same rule as for projects but with the ".zap" prefix; ".zap17_2" gives "V17_2".
            var m = ArchiveExt.Match(Path.GetExtension(path ?? "") ?? "");
            return m.Success ? "V" + m.Groups["v"].Value : null;
        }

        /// <summary>
        /// The project pattern is tried first; the two patterns cannot both match one extension.
        /// </summary>
        public static string VersionOf(string path) => VersionOfProject(path) ?? VersionOfArchive(path);

        // The archive extension a project of this version produces: the version
        // part carries over ("17_2" → ".zap17_2") — projects and archives share
        // ONE version number.
        public static string ArchiveExtensionFor(string projectPath)
        {
            var version = VersionOfProject(projectPath);
            // Strips the leading "V" again, so "V17_2" becomes ".zap17_2".
            return version == null ? null : ".zap" + version.Substring(1);
        }

        // Create plan: where Openness' CreateInProject will put what. Openness
        // creates <TargetDirectory>\<Name>\<Name>.ap<NN>, so an existing project
        // in the way is refused here — create never clobbers.
        public static CreatePlan PlanCreate(string projectFile)
        {
            var plan = new CreatePlan();
            if (string.IsNullOrWhiteSpace(projectFile)) { plan.Problem = "no project path given"; return plan; }
            // Relative paths are resolved against the current directory here, so every later check
            // and message uses the absolute path.
            var full = Path.GetFullPath(projectFile);
            plan.ProjectFile = full;
            plan.Version = VersionOfProject(full);
            if (plan.Version == null)
            {
                plan.Problem = "'" + Path.GetFileName(full) +
                    "' is not a TIA project file name: use <folder>\\<Name>\\<Name>.apNN (e.g. .ap19), the extension picks the TIA version";
                return plan;
            }
            plan.Name = Path.GetFileNameWithoutExtension(full);
            var projectDir = Path.GetDirectoryName(full);
            // For C:\p\Demo\Demo.ap19 the project folder is C:\p\Demo and the target directory is
            // C:\p; a file at a drive root has no grandparent and is refused below.
            plan.TargetDirectory = projectDir == null ? null : Path.GetDirectoryName(projectDir);
            if (plan.TargetDirectory == null)
            {
                plan.Problem = "the project needs a parent folder: <folder>\\<Name>\\<Name>.apNN";
                return plan;
            }
            // Folder and file name must agree ignoring case: C:\p\Other\Demo.ap19 is refused and
            // C:\p\Other\Demo\Demo.ap19 is suggested.
            if (!string.Equals(Path.GetFileName(projectDir), plan.Name, StringComparison.OrdinalIgnoreCase))
            {
                plan.Problem = "TIA Portal keeps a project in a folder of its own name; use " +
                    Path.Combine(projectDir, plan.Name, plan.Name + Path.GetExtension(full));
                return plan;
            }
            // Whitespace-only or invalid-character names are rejected before any folder is
            // touched.
            if (plan.Name.Trim().Length == 0 || plan.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                plan.Problem = "'" + plan.Name + "' is not a usable project name";
                return plan;
            }
            // Any existing project folder, even an empty one, is refused, not just an existing
            // project file.
            if (File.Exists(full) || Directory.Exists(projectDir))
                plan.Problem = projectDir + " already exists — project create never overwrites or reuses a folder; pick a new name";
            return plan;
        }

        // Archive target check: an existing file, a wrong extension or a target
        // inside the project folder is refused before any Openness round trip.
        public static string CheckArchiveTarget(string projectPath, string archiveFile)
        {
            if (string.IsNullOrWhiteSpace(archiveFile)) return "--out=<file.zapNN> is required";
            var expected = ArchiveExtensionFor(projectPath);
            if (expected == null)
                return "'" + Path.GetFileName(projectPath) + "' is not a TIA project file (.apNN)";
            // The archive target is resolved to an absolute path so the existence and containment
            // checks below compare like with like.
            var full = Path.GetFullPath(archiveFile);
            // The archive version must equal the project version exactly: a V19 project only
            // archives to ".zap19".
            if (!string.Equals(Path.GetExtension(full), expected, StringComparison.OrdinalIgnoreCase))
                return "the archive of a " + VersionOfProject(projectPath) + " project is a " + expected +
                    " file; got '" + Path.GetFileName(full) + "'";
            if (File.Exists(full) || Directory.Exists(full))
                return full + " already exists — archives are never overwritten; choose a new file name";
            var projectFolder = Path.GetDirectoryName(Path.GetFullPath(projectPath));
            // Writing the archive into the folder it archives would let it land inside its own
            // input.
            if (projectFolder != null && IsInside(full, projectFolder))
                return "the archive must not be written inside the project folder it archives";
            return null;
        }

        // Retrieve target check: a NEW (missing or empty) folder, never over a
        // project and never reusing existing content.
        public static string CheckRetrieveTarget(string archive, string outDir)
        {
            if (string.IsNullOrWhiteSpace(archive)) return "no archive given";
            if (VersionOfArchive(archive) == null)
                return "'" + Path.GetFileName(archive) + "' is not a TIA project archive (.zapNN)";
            // The extension is checked before existence, so a wrongly named file is reported as
            // such even when it is missing.
            if (!File.Exists(archive)) return "archive not found: " + Path.GetFullPath(archive);
            if (string.IsNullOrWhiteSpace(outDir)) return "--out-dir=<new folder> is required";
            var full = Path.GetFullPath(outDir);
            if (File.Exists(full)) return full + " is a file, not a folder";
            // An existing but empty folder is accepted; any file or subfolder in it is a refusal.
            if (Directory.Exists(full) && Directory.EnumerateFileSystemEntries(full).Any())
                return full + " is not empty — retrieve only writes into a NEW (missing or empty) folder, never over a project";
            return null;
        }

        static bool IsInside(string path, string folder)
        {
            // The trailing separator is normalised so C:\p\Demo does not count as containing
            // C:\p\Demo2\x.zap19.
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public sealed class CreatePlan
        {
            /// <summary>
            /// Passed as the first argument to CreateInProject.
            /// </summary>
            public string TargetDirectory;   // CreateInProject's first argument
            /// <summary>
            /// Passed as the second argument; TIA Portal creates the folder
            /// &lt;Target&gt;\&lt;Name&gt; from it.
            /// </summary>
            public string Name;              // the second; the folder is <Target>\<Name>
            public string ProjectFile;       // <Target>\<Name>\<Name><extension>
            public string Version;          // "V19" — taken from the extension
            /// <summary>
            /// Null means the plan can be carried out; once set, later fields may be left unfilled.
            /// </summary>
            public string Problem;
        }
    }
}
