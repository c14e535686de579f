/*
 * Implements the project-type contract for a plain folder tracked only by git, with every optional
 * feature flag off, no project file discovery, no process check and no diff filtering. Validation
 * only requires a workspace name and an existing selected file of any extension, and the import
 * order is plain case-insensitive alphabetical.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalroLin.Services
{
    public class GenericProjectType : IProjectType
    {
        public string TypeName => "Generic";
        public string DisplayName => "Generic";
        public string Description => "Generic project folder with git version control";
        public string WatchFilter => null;
        public bool HasAutoExport => false;
        public bool HasSemanticDiff => false;
        public bool HasCompileCheck => false;
        public bool HasExportsFolder => false;
        public bool SupportsVersionSelection => false;

        public IReadOnlyList<string> GetAvailableVersions() =>
            new List<string>().AsReadOnly();

        public string DiscoverProjectFile(Models.WorkspaceModel workspace) => null;
        public string GetDefaultExportsPath(Models.WorkspaceModel workspace) => null;

        public IReadOnlyList<string> GetGitIgnoreEntries() =>
            new List<string> { "# OS files", "Thumbs.db", "Desktop.ini", ".DS_Store", "", "# IDE files", ".vs/", "*.suo", "*.user", "bin/", "obj/" }.AsReadOnly();

        public string GetProjectFileFilter() => "All Files (*.*)|*.*";
        /// <summary>
        /// The source root is just the folder that holds the chosen file; a null or empty path
        /// yields null before Path.GetDirectoryName is reached.
        /// </summary>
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
            // The emptiness check comes first so a blank selection gets its own message instead of
            // a misleading "does not exist" one.
            if (string.IsNullOrWhiteSpace(filePath))
                return "No file selected.";
            if (!File.Exists(filePath))
                return $"File does not exist: {filePath}";
            return null;
        }

        public bool ShouldCheckProcessRunning() => false;
        public string GetRunningProcessCheckName() => null;
        /// <summary>
        /// Every non-empty relative path is shown, since a generic folder has no internal files to
        /// hide.
        /// </summary>
        public bool ShouldShowInDiff(string relativePath) =>
            !string.IsNullOrEmpty(relativePath);

        public string CheckStepMessage => null;
        public string ExportStepMessage => null;
        public string DiffStepMessage => "Scanning for changes...";

        /// <summary>
        /// Sorting ignores case, so "b.txt" and "A.txt" come back as "A.txt", "b.txt".
        /// </summary>
        public IReadOnlyList<string> GetImportOrder(IEnumerable<string> filePaths) =>
            filePaths.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList().AsReadOnly();

        public IReadOnlyList<string> GetProjectFileExtensions() => new List<string>().AsReadOnly();
    }
}
