/*
 * Implements the project-type contract for TIA Portal projects, whose main file carries one of the
 * .ap15 to .ap21 extensions. It finds the project file in the workspace folder, preferring the one
 * that matches the workspace version, validates selected files by extension and existence, and
 * hides internal and main project files from diffs. Import order ranks exported files by folder
 * and then by name prefix, and two static helpers convert between a file extension and a "V"
 * version string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalroLin.Services
{
    public class TiaPortalProjectType : IProjectType
    {
        /// <summary>
        /// The same eight extensions appear again in GetProjectFileFilter and
        /// GetProjectFileExtensions, so adding a version means updating all three.
        /// </summary>
        private static readonly string[] TiaProjectExtensions =
            { ".ap15", ".ap15_1", ".ap16", ".ap17", ".ap18", ".ap19", ".ap20", ".ap21" };

        public string TypeName => "TiaPortal";
        public string DisplayName => "TIA Portal";
        public string Description => "Version-controlled TIA Portal projects with full PLC data export";
        public string WatchFilter => "*.ap*";
        public bool HasAutoExport => true;
        public bool HasSemanticDiff => true;
        public bool HasCompileCheck => true;
        public bool HasExportsFolder => true;
        public bool SupportsVersionSelection => true;

        public IReadOnlyList<string> GetAvailableVersions()
        {
            try
            {
                // Any failure while reading installed versions is swallowed and reported as an
                // empty list.
                return OpennessResolver.GetInstalledVersions()
                    .Select(v => v.DisplayName)
                    .ToList()
                    .AsReadOnly();
            }
            catch
            {
                return new List<string>().AsReadOnly();
            }
        }

        public string DiscoverProjectFile(Models.WorkspaceModel workspace)
        {
            var folder = workspace.ProjectFolderPath;
            // A missing folder returns null before Directory.GetFiles, which would otherwise
            // throw.
            if (!Directory.Exists(folder))
                return null;

            var found = new List<string>();
            // Files are gathered one extension at a time, so found[0] is a file with the earliest
            // extension in TiaProjectExtensions.
            foreach (var ext in TiaProjectExtensions)
                found.AddRange(Directory.GetFiles(folder, "*" + ext));

            if (found.Count == 0)
                return null;

            // Prefer file matching workspace version
            if (found.Count == 1)
                return found[0];

            // For example, workspace version "V18" gives ".ap18"; if no file has that extension
            // the first found file is used, and an empty version falls back to ".ap19".
            var expectedExt = TiaVersionToExtension(workspace.Version);
            return found.FirstOrDefault(f =>
                Path.GetExtension(f).Equals(expectedExt, StringComparison.OrdinalIgnoreCase))
                ?? found[0];
        }

        public string GetDefaultExportsPath(Models.WorkspaceModel workspace)
        {
            // Exports always live under the workspace path, not the project folder.
            return Path.Combine(workspace.WorkspacePath, "exports");
        }

        public IReadOnlyList<string> GetGitIgnoreEntries() =>
            new List<string> { "# TIA Portal temp/backup files", "*.bak", "*.tmp", "*.lck", "Backup/", "bin/", "obj/" }.AsReadOnly();

        public string GetProjectFileFilter() =>
            "TIA Portal Projects (*.ap*)|*.ap15;*.ap15_1;*.ap16;*.ap17;*.ap18;*.ap19;*.ap20;*.ap21|All Files (*.*)|*.*";

        public string GetSourceRootFromProjectFile(string selectedFilePath) =>
            string.IsNullOrEmpty(selectedFilePath) ? null : Path.GetDirectoryName(selectedFilePath);

        public string ValidateWorkspace(Models.WorkspaceModel workspace)
        {
            if (string.IsNullOrWhiteSpace(workspace.Name))
                return "Workspace name is required.";
            return null;
        }

        public string ValidateProjectFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return "No project file selected.";
            var ext = Path.GetExtension(filePath);
            // The extension is checked before existence, so "plant.ap14" reports the wrong-type
            // message even when the file is absent.
            if (!TiaProjectExtensions.Any(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase)))
                return $"Expected a TIA Portal project file (.ap15-.ap21), got: {ext}";
            if (!File.Exists(filePath))
                return $"File does not exist: {filePath}";
            return null;
        }

        public bool ShouldCheckProcessRunning() => true;
        public string GetRunningProcessCheckName() => "TIA Portal";

        /// <summary>
        /// TIA Portal generates many temporary/internal files that should not be shown in diffs.
        /// Only user-meaningful files are shown.
        /// </summary>
        public bool ShouldShowInDiff(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
                return false;

            // Lowercasing lets ".TMP" match; main files like "Line.ap17" give ".ap17", which
            // starts with ".ap" and has at least four characters, so they are hidden, while a bare
            // ".ap" extension is still shown.
            var ext = Path.GetExtension(relativePath).ToLowerInvariant();

            // Skip internal TIA Portal project files
            if (new[] { ".frq", ".tii", ".tis", ".del", ".cfs", ".tsp", ".tmp" }.Contains(ext))
                return false;

            // Skip .ap* main project files
            if (ext.StartsWith(".ap") && ext.Length >= 4)
                return false;

            return true;
        }

        public string CheckStepMessage => "Verifying TIA Portal is not running...";
        public string ExportStepMessage => "Exporting PLC data from TIA Portal...";
        public string DiffStepMessage => "Comparing exports against workspace...";

        /// <summary>
        /// OrderBy is stable, so files with the same rank keep their input order; ranks run 0 to 6,
        /// with 99 for anything unmatched.
        /// </summary>
        public IReadOnlyList<string> GetImportOrder(IEnumerable<string> filePaths)
        {
            // Import order: Types → TagTables → PlcStructs → GlobalDBs → FBs → FCs → OBs
            return filePaths.OrderBy(f =>
            {
                // Normalize path separators for cross-platform consistency (v1.6.5+)
                var normalized = f.Replace('\\', '/');

                // Types and TagTables (including subfolders like Types/_Rungs/, TagTables/_Rungs/)
                if (normalized.Contains("/Types/") || normalized.StartsWith("Types/"))
                    return 0;
                // Folder checks run before file-name checks, so "TagTables/FB_Tags.xml" ranks 1
                // rather than 4, and "TagTables/Types/x.xml" ranks 0.
                if (normalized.Contains("/TagTables/") || normalized.StartsWith("TagTables/"))
                    return 1;

                // Check file name only for PLC entity types
                var name = Path.GetFileNameWithoutExtension(f);

                // Prefixes are matched ignoring case, so "udt_Motor.xml" ranks 2.
                if (name.StartsWith("PlcStruct", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("UDT", StringComparison.OrdinalIgnoreCase))
                    return 2;

                // Global DBs
                if (name.StartsWith("GlobalDB", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("DB", StringComparison.OrdinalIgnoreCase))
                    return 3;

                // These prefixes are tested only after the DB checks, giving "FB_Conveyor" rank 4,
                // "FC10" rank 5 and "OB1" rank 6.
                if (name.StartsWith("FB", StringComparison.OrdinalIgnoreCase))
                    return 4;
                if (name.StartsWith("FC", StringComparison.OrdinalIgnoreCase))
                    return 5;
                if (name.StartsWith("OB", StringComparison.OrdinalIgnoreCase))
                    return 6;

                return 99; // Unknown, import last
            }).ToList().AsReadOnly();
        }

        /// <summary>
        /// This returns the same extensions as TiaProjectExtensions.
        /// </summary>
        public IReadOnlyList<string> GetProjectFileExtensions() =>
            new List<string> { ".ap15", ".ap15_1", ".ap16", ".ap17", ".ap18", ".ap19", ".ap20", ".ap21" }.AsReadOnly();

        /// <summary>
        /// Convert TIA Portal .ap* file extension to a version string.
        /// e.g. ".ap21" -> "V21", ".ap15_1" -> "V15_1"
        /// </summary>
        public static string ExtensionToTiaVersion(string ext)
        {
            // Empty input yields an empty string rather than a bare "V".
            if (string.IsNullOrEmpty(ext)) return "";
            var trimmed = ext.TrimStart('.');
            // The "ap" prefix is removed ignoring case, so ".AP17" gives "V17"; without it the
            // rest is kept, so ".xyz" gives "Vxyz".
            if (trimmed.StartsWith("ap", StringComparison.OrdinalIgnoreCase))
                trimmed = trimmed.Substring(2);
            return "V" + trimmed;
        }

        /// <summary>
        /// Convert a version string like "V21" back to file extension ".ap21".
        /// </summary>
        public static string TiaVersionToExtension(string version)
        {
            // With no version given, the default extension is ".ap19".
            if (string.IsNullOrEmpty(version)) return ".ap19";
            // All leading V or v characters are stripped, so "v15_1" gives ".ap15_1".
            var stripped = version.TrimStart('V', 'v');
            return ".ap" + stripped;
        }
    }
}
