using JalroLin.Models;

namespace JalroLin.Services;

/// <summary>
/// Severity level for a compile issue.
/// </summary>
public enum IssueSeverity { Info, Warning, Error }

/// <summary>
/// Abstraction for TIA Portal project type-specific behavior.
/// Each TIA project type has different file layouts, build triggers, and diff logic.
/// </summary>
public interface IProjectType
{
    // === Identity ===

    /// <summary>Type identifier, e.g. "tia-v20".</summary>
    string TypeName { get; }

    /// <summary>UI display name, e.g. "TIA Portal V20".</summary>
    string DisplayName { get; }

    /// <summary>Short description shown in UI.</summary>
    string Description { get; }

    // === File System Layout ===

    /// <summary>Filename pattern for watching (e.g., "*.als", "*.ap20", "*.scl").</summary>
    string WatchFilter { get; }

    /// <summary>Project file extensions of this type.
    /// Used for both diff matching and project discovery.</summary>
    IReadOnlyList<string> GetProjectFileExtensions();

    /// <summary>Whether this type supports automatic export of XML files.</summary>
    bool HasAutoExport { get; }

    /// <summary>Whether export produces per-entity XML files that can be diffed semantically.</summary>
    bool HasSemanticDiff { get; }

    /// <summary>Whether this type supports a compile check.</summary>
    bool HasCompileCheck { get; }

    /// <summary>Whether this type has a subfolder structure for exports.</summary>
    bool HasExportsFolder { get; }

    /// <summary>Whether this type supports selecting a version.</summary>
    bool SupportsVersionSelection { get; }

    // === Version Management ===

    /// <summary>List available TIA Portal versions for this project type.</summary>
    IReadOnlyList<string> GetAvailableVersions();

    // === Project Discovery ===

    /// <summary>Find the project file belonging to a workspace.</summary>
    string? DiscoverProjectFile(WorkspaceModel workspace);

    /// <summary>Default folder for exports of a workspace.</summary>
    string GetDefaultExportsPath(WorkspaceModel workspace);

    /// <summary>Entries to place in the workspace's .gitignore.</summary>
    IReadOnlyList<string> GetGitIgnoreEntries();

    /// <summary>File dialog filter for selecting a project file.</summary>
    string GetProjectFileFilter();

    /// <summary>Derive the source root folder from a selected project file.</summary>
    string GetSourceRootFromProjectFile(string selectedFilePath);

    // === Validation ===

    /// <summary>Validate that a path is a valid project source folder.</summary>
    string? ValidateWorkspace(WorkspaceModel workspace);

    /// <summary>Validate that a file is a valid project file (checks extension for known types).</summary>
    string? ValidateProjectFile(string filePath);

    /// <summary>Whether this type needs to check if the IDE is running before tasks.</summary>
    bool ShouldCheckProcessRunning();

    /// <summary>Name of the IDE process to check.</summary>
    string GetRunningProcessCheckName();

    // === Diff and Steps ===

    /// <summary>Whether a file (relative to the workspace) is shown in diffs.</summary>
    bool ShouldShowInDiff(string relativePath);

    /// <summary>Message shown for the check step.</summary>
    string CheckStepMessage { get; }

    /// <summary>Message shown for the export step.</summary>
    string ExportStepMessage { get; }

    /// <summary>Message shown for the diff step.</summary>
    string DiffStepMessage { get; }

    /// <summary>Order in which the given files are imported.</summary>
    IReadOnlyList<string> GetImportOrder(IEnumerable<string> filePaths);
}
