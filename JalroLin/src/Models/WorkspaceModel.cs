using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalroLin.Models
{
    // ── CompareResult ──────────────────────────────────────────────────────────
    /// <summary>A single file-diff entry.</summary>
    public class CompareResult : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field, so the setter can raise change notices for this list and for the summary
        /// derived from it.
        /// </summary>
        private List<JalroLin.Models.XmlDifference> _xmlDifferences;
        public string RelativePath { get; set; }
        public JalroLin.Models.CompareStatus Status { get; set; }
        public string FilePathA { get; set; }
        public string FilePathB { get; set; }
        public string RelativePathA { get; set; }
        public string RelativePathB { get; set; }
        /// <summary>
        /// The setter also raises DiffSummary, because that text is computed from this list and a
        /// bound view would otherwise keep showing the old summary.
        /// </summary>
        public List<JalroLin.Models.XmlDifference> XmlDifferences
        {
            get => _xmlDifferences;
            set
            {
                _xmlDifferences = value;
                OnPropertyChanged(nameof(XmlDifferences));
                OnPropertyChanged(nameof(DiffSummary));
            }
        }
        public string TextDiff { get; set; }
        /// <summary>Block name derived from the relative path (without extension).</summary>
        public string BlockName => Path.GetFileNameWithoutExtension(RelativePath ?? "");

        /// <summary>Human-readable status badge text.</summary>
        public string StatusText
        {
            get
            {
                // Only the four known statuses get a short badge; any other value falls back to
                // its enum name.
                switch (Status)
                {
                    case JalroLin.Models.CompareStatus.Added:     return "ADD";
                    case JalroLin.Models.CompareStatus.Removed:   return "DEL";
                    case JalroLin.Models.CompareStatus.Modified:  return "MOD";
                    case JalroLin.Models.CompareStatus.Unchanged: return "OK";
                    default: return Status.ToString();
                }
            }
        }

        /// <summary>Short diff summary e.g. "3 interface, 1 network".</summary>
        public string DiffSummary
        {
            get
            {
                // Added and Removed are decided by status alone, so any differences attached to
                // them are ignored.
                if (Status == JalroLin.Models.CompareStatus.Added) return "new block";
                if (Status == JalroLin.Models.CompareStatus.Removed) return "deleted";
                // A null or empty list gives an empty summary, not "timestamps only".
                if (XmlDifferences == null || XmlDifferences.Count == 0) return "";

                // The counts always appear in the fixed order header, interface, network, tag,
                // watch, whatever the list order. Example: 1 network, 3 interface gives "3
                // interface, 1 network".
                int header  = XmlDifferences.Count(d => d.Category == JalroLin.Models.XmlDiffCategory.Header);
                int iface   = XmlDifferences.Count(d => d.Category == JalroLin.Models.XmlDiffCategory.Interface);
                int network = XmlDifferences.Count(d => d.Category == JalroLin.Models.XmlDiffCategory.Network);
                int tag     = XmlDifferences.Count(d => d.Category == JalroLin.Models.XmlDiffCategory.Tag);
                int watch   = XmlDifferences.Count(d => d.Category == JalroLin.Models.XmlDiffCategory.WatchEntry);

                var parts = new List<string>();
                if (header > 0)  parts.Add($"{header} header");
                if (iface > 0)   parts.Add($"{iface} interface");
                if (network > 0) parts.Add($"{network} network");
                if (tag > 0)     parts.Add($"{tag} tag");
                if (watch > 0)   parts.Add($"{watch} watch");

                // Differences exist but none fall in the five counted categories, so the change is
                // shown as timestamps only.
                return parts.Count > 0 ? string.Join(", ", parts) : "timestamps only";
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }

    // ── WorkspaceModel ─────────────────────────────────────────────────────────
    /// <summary>A project workspace persisted as workspace.json.</summary>
    public class WorkspaceModel
    {
        public const string FileName = "workspace.json";

        /// <summary>
        /// The project-type strategy the wizard built this workspace with.
        /// Set at create/load time; <see cref="Type"/> stays as the persisted name so
        /// workspace.json files already on disk keep deserialising untouched.
        /// </summary>
        public JalroLin.Services.IProjectType ProjectType { get; set; }

        /// <summary>Project family, e.g. "TiaPortal".</summary>
        public string Type { get; set; } = "TiaPortal";

        /// <summary>User-chosen project name.</summary>
        public string Name { get; set; } = "";

        /// <summary>TIA Portal version, e.g. "V21" or "V20".</summary>
        public string Version { get; set; } = "";

        /// <summary>Full path to the workspace directory (= parent of exports/).</summary>
        public string WorkspacePath { get; set; } = "";

        public string WorkspaceFilePath => Path.Combine(WorkspacePath, FileName);
        /// <summary>
        /// The Git root is the workspace directory itself, not a subfolder.
        /// </summary>
        public string GitRootPath => WorkspacePath;
        public string ExportFolderPath => Path.Combine(WorkspacePath, "exports");
        /// <summary>The project's own folder.</summary>
        public string ProjectFolderPath => Path.Combine(WorkspacePath, Name);

        /// <summary>
        /// Locate the project file for this workspace's current <see cref="Type"/>.
        /// Kept on the model so existing call sites are unchanged; the per-type search
        /// lives in the project type. Throws when nothing supported is found.
        /// </summary>
        public string DiscoverProjectFile()
        {
            // A missing project type and a search that finds nothing both end in the same
            // exception.
            var discovered = ProjectType?.DiscoverProjectFile(this);
            if (discovered != null) return discovered;
            throw new FileNotFoundException("No project files found in: " + ProjectFolderPath);
        }

        // ── persistence ───────────────────────────────────────────────────────

        public void Save()
        {
            // Only Type and Name are written. WorkspacePath comes from the file's location on Load
            // and Version is derived again there, so neither is stored.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("{");
            // Each entry is written as "key": "value" with exactly one space after the colon,
            // because Str searches for that exact spacing.
            sb.AppendLine("  \"Type\": \"" + Esc(Type) + "\",");
            sb.AppendLine("  \"Name\": \"" + Esc(Name) + "\"");
            sb.AppendLine("}");
            // Replaces any existing workspace.json in full.
            File.WriteAllText(WorkspaceFilePath, sb.ToString());
        }

        /// <summary>Load a workspace from workspace.json.</summary>
        public static WorkspaceModel Load(string workspaceFilePath)
        {
            var json = File.ReadAllText(workspaceFilePath);
            var type = Str(json, "Type");
            // A missing or empty Type falls back to "TiaPortal", so the version lookup below still
            // runs.
            if (string.IsNullOrEmpty(type)) type = "TiaPortal";
            var ws = new WorkspaceModel
            {
                WorkspacePath = Path.GetDirectoryName(workspaceFilePath) ?? "",
                Type           = type,
                Name           = Str(json, "Name"),
            };
            ws.ProjectType = JalroLin.Services.ProjectTypeRegistry.FromTypeName(ws.Type);
            // Version derives from the project file's extension rather than being re-stored,
            // which avoids a second source of truth that could drift from the actual file.
            if (ws.Type == "TiaPortal")
            {
                // When no project file is found, or no project type was resolved, Version keeps
                // its default of "".
                var discovered = ws.ProjectType?.DiscoverProjectFile(ws);
                if (discovered != null)
                {
                    var derived = JalroLin.Services.TiaPortalProjectType.ExtensionToTiaVersion(Path.GetExtension(discovered));
                    // An extension that maps to no known version leaves Version empty rather than
                    // throwing.
                    if (!string.IsNullOrEmpty(derived)) ws.Version = derived;
                }
            }
            return ws;
        }

        /// <summary>Create a new workspace on disk.</summary>
        public static WorkspaceModel Create(string workspacePath, string name, string type)
        {
            // CreateDirectory does nothing when the folder exists, so Create can be pointed at an
            // existing directory.
            Directory.CreateDirectory(workspacePath);
            var projectType = JalroLin.Services.ProjectTypeRegistry.FromTypeName(type);
            var ws = new WorkspaceModel
            {
                Type          = type,
                Name          = name,
                WorkspacePath = workspacePath,
                ProjectType   = projectType,
            };
            // The project folder is named after the workspace Name and sits inside the workspace
            // directory.
            Directory.CreateDirectory(ws.ProjectFolderPath);
            // Only project families that actually author files get an exports/ folder.
            if (projectType.HasExportsFolder) Directory.CreateDirectory(ws.ExportFolderPath);
            // Saved last, after the directories exist, so the write into WorkspacePath has a
            // target.
            ws.Save();
            return ws;
        }

        // ── minimal JSON without Newtonsoft ──────────────────────────────────

        private static string Str(string json, string key)
        {
            // The key must be followed by exactly `": "`. A missing key returns "", as does a
            // value with no closing quote.
            var search = "\"" + key + "\": \"";
            int i = json.IndexOf(search, StringComparison.Ordinal);
            if (i < 0) return "";
            i += search.Length;
            int j = json.IndexOf("\"", i, StringComparison.Ordinal);
            if (j < 0) return "";
            // Reverses the four escapes that Esc applies when saving.
            return json.Substring(i, j - i)
                       .Replace("\\\"", "\"")
                       .Replace("\\\\", "\\")
                       .Replace("\\n",  "\n")
                       .Replace("\\r",  "\r");
        }
        /// <summary>
        /// Null becomes "". Backslashes are escaped first so the backslashes added for quotes and
        /// newlines are not doubled again.
        /// </summary>
        private static string Esc(string s)
            => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");
    }
}
