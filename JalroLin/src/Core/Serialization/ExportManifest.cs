using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Serialization
{
    /// <summary>
    /// A record of what JalroLin exported to a folder: one entry per artefact, with enough
    /// identity to move it into place later and enough content to prove afterwards that it
    /// arrived intact.
    ///
    /// Without this, two things are indistinguishable, to the tooling and to the person:
    /// <list type="bullet">
    /// <item>files from the last run that nobody produced any more, and</item>
    /// <item>files somebody placed in that folder on purpose.</item>
    /// </list>
    /// Mirroring a folder faithfully needs the first set to be removable and the second
    /// never touched. That is what this record buys.
    /// </summary>
    public sealed class ExportManifestEntry
    {
        public string Path;     // '/'-separated, relative to the export folder
        public string Type;     // artefact type, from its category folder
        public string Device;   // first path segment; null for a file at the root
        public string Name;
        public DateTime? Modified;
        public string Sha256;
    }

    public sealed class ExportManifest
    {
        public const string FileName = ".torvenex-export.json";
        public const string Schema = "jalrolin.export-manifest/1";

        public string Project;
        public string ToolVersion;

        public readonly SortedDictionary<string, ExportManifestEntry> Artifacts
            = new SortedDictionary<string, ExportManifestEntry>(StringComparer.Ordinal);

        private static readonly Dictionary<string, string> CategoryTypes =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Blocks", "Block" },
                { "TagTables", "TagTable" },
                { "Types", "Type" },
                { "WatchTables", "WatchTable" },
                { "ExternalSources", "ExternalSource" },
                { "Screens", "Screen" },
                { "ScreenTemplates", "ScreenTemplate" },
                { "ScreenPopups", "ScreenPopup" },
                { "HmiTags", "HmiTagTable" },
                { "Connections", "Connection" },
                { "Cycles", "Cycle" },
                { "TextLists", "TextList" },
                { "GraphicLists", "GraphicList" },
                { "VBScripts", "VBScript" },
            };

        /// <summary>
        /// Classifies from the path alone: "PLC1/Blocks/Main.xml" gives Type "Block", Device
        /// "PLC1", Name "Main".
        /// </summary>
        public static ExportManifestEntry Describe(string relativePath)
        {
            // Classified from the PATH, not from TIA.
            var rel = (relativePath ?? "").Replace('\\', '/').TrimStart('/');
            var parts = rel.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var file = parts.Length > 0 ? parts[parts.Length - 1] : rel;
            // Only a trailing ".xml" is stripped, in any case; other extensions stay in the name.
            var name = file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? file.Substring(0, file.Length - 4) : file;

            string type;
            // Three or more segments with a known category in second place take that category's
            // type; an unknown category falls through to "File".
            if (parts.Length >= 3 && CategoryTypes.TryGetValue(parts[1], out var t)) type = t;
            else if (parts.Length == 2) type = name;   // project-wide: Libraries/<Type>.xml
            else type = "File";

            return new ExportManifestEntry
            {
                Path = rel,
                Type = type,
                Device = parts.Length >= 2 ? parts[0] : null,
                Name = name,
            };
        }

        /// <summary>Manifest for a folder just exported, with a hash of what is on disk now.</summary>
        public static ExportManifest Build(string root, IEnumerable<string> relativePaths,
            IDictionary<string, DateTime> modified = null, string project = null)
        {
            var m = new ExportManifest { Project = project, ToolVersion = ProductInfo.Version };
            foreach (var p in relativePaths ?? Enumerable.Empty<string>())
            {
                var entry = Describe(p);
                var full = System.IO.Path.Combine(root, entry.Path.Replace('/', System.IO.Path.DirectorySeparatorChar));
                // A listed path that is not on disk is skipped, so the manifest holds only files
                // whose hash was taken.
                if (!File.Exists(full)) continue;
                entry.Sha256 = ParseCache.Sha256Hex(File.ReadAllBytes(full));
                if (modified != null && modified.TryGetValue(entry.Path, out var mTime)) entry.Modified = mTime;
                // Keyed by the normalised path; a path listed twice keeps the last entry.
                m.Artifacts[entry.Path] = entry;
            }
            return m;
        }

        /// <summary>
        /// Returns null when the file is absent, has another schema or cannot be read; callers
        /// treat all three as "no previous manifest".
        /// </summary>
        public static ExportManifest Read(string folder)
        {
            try
            {
                var file = System.IO.Path.Combine(folder ?? "", FileName);
                if (!File.Exists(file)) return null;
                var o = CacheJson.ParseFile(file);
                // The schema must match exactly, so a later manifest layout is ignored rather than
                // misread.
                if (!String.Equals((string)o["schema"], Schema, StringComparison.Ordinal)) return null;
                var m = new ExportManifest { Project = (string)o["project"], ToolVersion = (string)o["tool_version"] };
                if (o["artifacts"] is JObject arts)
                    foreach (var p in arts.Properties())
                        if (p.Value is JObject e)
                        {
                            var entry = new ExportManifestEntry
                            {
                                Path = p.Name,
                                Type = (string)e["type"],
                                Device = (string)e["device"],
                                Name = (string)e["name"],
                                Sha256 = (string)e["sha256"],
                            };
                            var m2 = e["modified"];
                            // Only a string date is taken; RoundtripKind keeps the UTC or local
                            // kind written by the "o" format in ToJson.
                            if (m2 != null && m2.Type == JTokenType.String
                                && DateTime.TryParse((string)m2, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d))
                                entry.Modified = d;
                            m.Artifacts[entry.Path] = entry;
                        }
                return m;
            }
            catch { return null; }
        }

        public JObject ToJson()
        {
            var arts = new JObject();
            // Artifacts is ordinally sorted, so entries are always written in the same order.
            foreach (var e in Artifacts.Values)
            {
                var o = new JObject { ["type"] = e.Type };
                if (e.Device != null) o["device"] = e.Device;
                o["name"] = e.Name;
                if (e.Modified != null) o["modified"] = e.Modified.Value.ToString("o", CultureInfo.InvariantCulture);
                o["sha256"] = e.Sha256;
                arts[e.Path] = o;
            }
            return new JObject
            {
                ["schema"] = Schema,
                ["project"] = Project,
                ["tool_version"] = ToolVersion,
                ["artifacts"] = arts,
            };
        }

        public void Write(string folder)
        {
            Directory.CreateDirectory(folder);
            // "\n" line endings and a BOM-less UTF-8 file keep the manifest byte-identical on
            // every machine.
            var sw = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\n" };
            using (var w = new JsonTextWriter(sw) { Formatting = Newtonsoft.Json.Formatting.Indented })
                ToJson().WriteTo(w);
            File.WriteAllText(System.IO.Path.Combine(folder, FileName), sw.ToString() + "\n", new UTF8Encoding(false));
        }
    }
}
