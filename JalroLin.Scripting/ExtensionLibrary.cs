/*
 * Collects extension manifests from three origins in a fixed order: resources embedded in this
 * assembly, then the user folder, then the workspace's extensions folder. Every manifest goes
 * through Add, so one loaded later with the same id replaces the earlier entry and leaves a line
 * in Overrides. Manifests that fail to read, parse or validate, or whose id differs from their
 * folder name, are recorded in Problems instead of stopping the load. Save validates first and
 * then writes the code file before extension.json, each through a temporary file, and Find
 * searches the merged set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace JalroLin.Scripting
{
    /// <summary>
    /// The extensions a session can use: the built-in ones shipped in this assembly, the user's
    /// (DefaultUserDir) and the workspace's (&lt;workspace&gt;/extensions), each folder holding
    /// &lt;id&gt;/extension.json and its code. A later origin overrides an earlier one by id.
    /// </summary>
    public static class ExtensionLibrary
    {
        /// <summary>
        /// Built-in resource names start with this prefix. Builtin cuts the trailing
        /// "extension.json" off a name to get the stem that the code file's resource name shares.
        /// </summary>
        const string ResourcePrefix = "JalroLin.Scripting.Extensions.";

        public sealed class LoadResult
        {
            /// <summary>
            /// Keyed by id with ordinal comparison; Add overwrites an entry rather than throwing on
            /// a duplicate id.
            /// </summary>
            public Dictionary<string, ExtensionManifest> Extensions = new Dictionary<string, ExtensionManifest>(StringComparer.Ordinal);
            /// <summary>Which extension shadows which, one line each.</summary>
            public List<string> Overrides = new List<string>();
            /// <summary>Extensions that could not be loaded, with the reason.</summary>
            public List<string> Problems = new List<string>();

            /// <summary>Extensions matching every word of the query in their id, title,
            /// description, category or tags, best match first; all of them for no query.</summary>
            public IEnumerable<ExtensionManifest> Find(string query, int limit = int.MaxValue)
            {
                // Example: "Watch-Tables" becomes the words "watch" and "tables". A null or blank
                // query yields no words, so the All check below passes for every extension and all
                // of them are returned.
                var words = (query ?? "").ToLowerInvariant().Split(new[] { ' ', ',', '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
                // The searchable text joins id, title, description, category and tags,
                // lower-cased, with underscores turned into spaces so "watch_tables_list" matches
                // the word "tables". Ranking counts the query words found in the id itself, and
                // ties fall back to ordinal id order.
                return Extensions.Values
                    .Select(e => (e, text: string.Join(" ", new[] { e.Id, e.Title, e.Description, e.Category }
                                                   .Concat(e.Tags)).ToLowerInvariant().Replace('_', ' ')))
                    .Where(x => words.All(w => x.text.Contains(w)))
                    .OrderByDescending(x => words.Count(w => x.e.Id.Contains(w)))
                    .ThenBy(x => x.e.Id, StringComparer.Ordinal)
                    .Select(x => x.e)
                    .Take(limit);
            }
        }

        /// <summary>Where extensions are saved without a workspace: JALROLIN_EXTENSIONS_DIR, else
        /// the user's application data; null when there is neither.</summary>
        public static string DefaultUserDir()
        {
            // The environment variable wins over application data; a whitespace-only value is
            // ignored.
            var env = Environment.GetEnvironmentVariable("JALROLIN_EXTENSIONS_DIR");
            if (!string.IsNullOrWhiteSpace(env)) return env;
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // For example <application data>/JalroLin/extensions; null when the platform reports
            // no application data folder.
            return string.IsNullOrEmpty(appData) ? null : Path.Combine(appData, "JalroLin", "extensions");
        }

        public static LoadResult Load(string workspaceRoot)
        {
            var result = new LoadResult();
            // The order of these three steps sets precedence: a workspace extension overrides a
            // user one, which overrides a built-in. LoadFolder skips folders that do not exist.
            foreach (var e in Builtin(result)) Add(result, e);
            var user = DefaultUserDir();
            if (user != null) LoadFolder(result, user, "user");
            if (!string.IsNullOrEmpty(workspaceRoot)) LoadFolder(result, Path.Combine(workspaceRoot, "extensions"), "workspace");
            return result;
        }

        /// <summary>Writes &lt;root&gt;/&lt;id&gt;/extension.json and its code file; returns the folder.</summary>
        public static string Save(string root, ExtensionManifest m, string code, bool overwrite)
        {
            // Validation runs before anything touches the disk, so an invalid manifest creates no
            // folder.
            var problems = m.Validate();
            if (problems.Count > 0) throw new ArgumentException(string.Join("; ", problems));
            var folder = Path.Combine(root, m.Id);
            // Without overwrite an existing folder is refused. With overwrite, only the two files
            // are replaced and any other files in the folder stay.
            if (Directory.Exists(folder) && !overwrite)
                throw new InvalidOperationException($"'{m.Id}' already exists at {folder}.");
            Directory.CreateDirectory(folder);
            // The code passed in is written, not m.Code. If this write throws, extension.json is
            // not written.
            WriteAtomic(Path.Combine(folder, m.CodeFile), code);
            WriteAtomic(Path.Combine(folder, "extension.json"), m.ToJson() + "\n");
            return folder;
        }

        static void LoadFolder(LoadResult result, string dir, string origin)
        {
            if (!Directory.Exists(dir)) return;
            // Ordinal ordering of subfolders makes the order of Problems and Overrides the same on
            // every run.
            foreach (var folder in Directory.GetDirectories(dir).OrderBy(f => f, StringComparer.Ordinal))
            {
                var manifestPath = Path.Combine(folder, "extension.json");
                // A subfolder without extension.json is skipped silently, not reported.
                if (!File.Exists(manifestPath)) continue;
                try
                {
                    var m = ExtensionManifest.Parse(File.ReadAllText(manifestPath));
                    m.Origin = origin;
                    m.Folder = folder;
                    var codePath = Path.Combine(folder, m.CodeFile);
                    // A missing code file leaves Code null. Validate does not look at Code, so
                    // such an extension still loads.
                    m.Code = File.Exists(codePath) ? File.ReadAllText(codePath) : null;
                    var problems = m.Validate();
                    if (problems.Count > 0) { result.Problems.Add(manifestPath + ": " + string.Join("; ", problems)); continue; }
                    // Compared ordinally, so a folder "Foo" holding id "foo" is reported and not
                    // loaded.
                    if (!string.Equals(Path.GetFileName(folder), m.Id, StringComparison.Ordinal))
                    {
                        result.Problems.Add(manifestPath + ": id '" + m.Id + "' differs from its folder name");
                        continue;
                    }
                    // Only manifests that passed both checks reach the result.
                    Add(result, m);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is Newtonsoft.Json.JsonException)
                {
                    // Only I/O, access and JSON errors are caught here; other exception types
                    // propagate out of Load.
                    result.Problems.Add(manifestPath + ": " + e.Message);
                }
            }
        }

        static void Add(LoadResult result, ExtensionManifest m)
        {
            // The override line names the newcomer's origin and folder and the earlier entry's
            // origin.
            if (result.Extensions.TryGetValue(m.Id, out var earlier))
                result.Overrides.Add($"{m.Id}: the {m.Origin} extension ({m.Folder}) overrides the {earlier.Origin} one");
            result.Extensions[m.Id] = m;
        }

        /// <summary>Built-ins are embedded as Extensions/&lt;id&gt;/extension.json plus their code file.</summary>
        static IEnumerable<ExtensionManifest> Builtin(LoadResult result)
        {
            // Built-ins are neither validated nor checked against a folder name, unlike extensions
            // loaded from folders.
            var asm = typeof(ExtensionLibrary).Assembly;
            foreach (var name in asm.GetManifestResourceNames()
                         .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal) && n.EndsWith(".extension.json", StringComparison.Ordinal)))
            {
                // Example: "JalroLin.Scripting.Extensions.watch_tables_list.extension.json" gives
                // the stem "JalroLin.Scripting.Extensions.watch_tables_list.", and the code
                // resource is that stem plus "script.cs".
                var stem = name.Substring(0, name.Length - "extension.json".Length);
                ExtensionManifest m;
                // Only JSON errors are recorded. Being an iterator, this runs lazily while Load
                // enumerates it.
                try { m = ExtensionManifest.Parse(Read(asm, name)); }
                catch (Newtonsoft.Json.JsonException e) { result.Problems.Add(name + ": " + e.Message); continue; }
                m.Origin = "builtin";
                // GetManifestResourceInfo is checked first, so a missing code resource gives null
                // Code rather than a read of a null stream.
                m.Code = asm.GetManifestResourceInfo(stem + m.CodeFile) != null ? Read(asm, stem + m.CodeFile) : null;
                yield return m;
            }
        }

        static string Read(Assembly asm, string name)
        {
            using (var s = asm.GetManifestResourceStream(name))
            using (var r = new StreamReader(s, Encoding.UTF8))
                return r.ReadToEnd();
        }

        static void WriteAtomic(string path, string text)
        {
            // The text goes to a sibling ".tmp" file first, UTF-8 without a byte order mark, with
            // null written as empty. The old file is deleted before the move because the
            // two-argument File.Move does not overwrite.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, text ?? "", new UTF8Encoding(false));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
    }
}
