using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Serialization;

namespace JalroLin.Core.Workspace
{
    /// <summary>
    /// A named, rooted trail through work on one project. Carries jalrolin.workspace.json and has
    /// three jobs: ANCHOR the export/cache/snapshot folders; HOLD the open state (assumptions,
    /// findings, plan, decisions) so a resumed agent does not start from zero; and JOURNAL every
    /// action so a run is reconstructible.
    ///
    /// A workspace folder is self-describing: paths inside it are stored relative to its root,
    /// so the folder stays movable.
    /// </summary>
    public sealed class ProjectWorkspace
    {
        public const string FileName  = "jalrolin.workspace.json";
        public const string Schema    = "jalrolin.workspace/1";
        public const string ImplicitRootVariable = "JALROLIN_WORKSPACES";
        /// <summary>Name of the rolling baseline that moves forward on every applied write.</summary>
        public const string RollingBaselineName = "after-previous-write";

        // ---- the surface ------------------------------------------------

        public string Root { get; }
        public JObject Config { get; private set; }

        private ProjectWorkspace(string root, JObject config)
        {
            Root = root; Config = config;
        }

        /// <summary>Path of jalrolin.workspace.json itself.</summary>
        public string ConfigPath  { get { return Path.Combine(Root, FileName); } }
        public string JournalPath { get { return Path.Combine(Root, "journal.jsonl"); } }
        public string PlanPath    { get { return Path.Combine(Root, "plan.json"); } }
        public string AssumptionsPath { get { return Path.Combine(Root, "assumptions.md"); } }
        public string DecisionsPath { get { return Path.Combine(Root, "decisions.md"); } }
        public string FindingsPath { get { return Path.Combine(Root, "findings.json"); } }

        /// <summary>The workspace's journal.</summary>
        public Journal Journal { get { return new Journal(JournalPath); } }
        public Plan LoadPlan() { return new Plan(PlanPath); }
        public AssumptionsRegister LoadAssumptions() { return new AssumptionsRegister(AssumptionsPath); }
        public DecisionLog Decisions { get { return new DecisionLog(DecisionsPath); } }
        public FindingsStore LoadFindings() { return new FindingsStore(FindingsPath); }

        /// <summary>The "projects": [{"name":…, "path":…}] array's first entry, when present.</summary>
        public JObject Project
        {
            get
            {
                JArray a = Config["projects"] as JArray;
                return a == null ? null : a.OfType<JObject>().FirstOrDefault();
            }
        }

        /// <summary>Absolute path of the first linked project, resolved against the workspace root.</summary>
        public string ProjectPath
        {
            get
            {
                string p = (string)(Project == null ? null : Project["path"]);
                return string.IsNullOrEmpty(p) ? null : Path.GetFullPath(Path.Combine(Root, p));
            }
        }

        /// <summary>pipeline.auto_verify; true when absent.</summary>
        public bool AutoVerify
        {
            get { return (bool?)Config["pipeline"]?["auto_verify"] ?? true; }
        }

        /// <summary>The name of the active baseline, or null.</summary>
        public string ActiveBaseline
        {
            get { return (string)Config["active_baseline"]; }
        }

        /// <summary>A workspace folder's display name.</summary>
        public string Name { get { return (string)Config["name"] ?? Path.GetFileName(Root); } }

        /// <summary>A path the workspace config knows by name ("exports", "cache", "snapshots",
        /// "model", "build"), joined onto the root when the stored value is a relative path.</summary>
        public string PathOf(string key)
        {
            // Missing "paths" object or missing key both yield null, so callers fall back to their
            // own default folder.
            string rel = (string)(Config["paths"] == null ? null : Config["paths"][key]);
            if (string.IsNullOrEmpty(rel)) return null;
            // Both separator styles are normalised before combining, so a value written as
            // "exports/.torvenex" on one platform resolves on another.
            return Path.GetFullPath(Path.Combine(Root, rel.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar)));
        }

        /// <summary>A path expressed relative to the workspace root when it lives inside it,
        /// otherwise absolute — what the config stores, so the folder stays movable.</summary>
        public string Relative(string absolute)
        {
            // Null and empty pass through unchanged rather than resolving to the current
            // directory.
            if (string.IsNullOrEmpty(absolute)) return absolute;
            string full = Path.GetFullPath(absolute);
            // The trailing separator stops a sibling such as "C:\ws2" from matching root "C:\ws"
            // as a prefix.
            string root = Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The match ignores case; the stored relative form always uses forward slashes, e.g.
            // "C:\ws\exports\a" becomes "exports/a".
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                ? full.Substring(root.Length).Replace('\\', '/')
                : full;
        }

        // ---- discovery --------------------------------------------------

        /// <summary>Walks up from a folder (or the folder holding a file path) to the nearest
        /// enclosing jalrolin.workspace.json: point a tool at anything under a workspace and the
        /// workspace is found.</summary>
        public static ProjectWorkspace Discover(string startDir)
        {
            if (string.IsNullOrEmpty(startDir)) return null;
            var dir = new DirectoryInfo(Path.GetFullPath(startDir));
            // A path naming an existing file starts the walk at the file's folder; a path that
            // does not exist is walked up from as given.
            if (!dir.Exists && File.Exists(dir.FullName)) dir = new FileInfo(dir.FullName).Directory;
            while (dir != null)
            {
                // The nearest config wins, so a workspace nested inside another is found before
                // the outer one.
                if (File.Exists(Path.Combine(dir.FullName, FileName))) return Open(dir.FullName);
                dir = dir.Parent;
            }
            return null;
        }

        public static ProjectWorkspace Open(string root)
        {
            // A config whose schema differs from Schema is rejected with InvalidDataException,
            // which the discovery callers treat as no workspace.
            JObject config = CacheJson.ParseFile(Path.Combine(root, FileName));
            if ((string)config["schema"] != Schema)
                throw new InvalidDataException("Unknown workspace schema '" + (string)config["schema"] + "' in " + root + ".");
            return new ProjectWorkspace(Path.GetFullPath(root), config);
        }

        // ---- creation ---------------------------------------------------

        public sealed class InitOptions
        {
            public string Name;
            public string ProjectPath;        // an .ap project to link
            public string TiaVersion;
            public string Customer;
            public string Site;
            public string Serial;
            public string Standard;
            public string[] Plcs = new string[0];
            public string[] Hmis = new string[0];
            public string Exports = "exports";
            public string Cache = "exports/.torvenex";
            public string StandardsProfile = "style";
        }

        /// <summary>Creates the folder (if needed), the config and the assumptions, decisions,
        /// plan and findings files. Refuses to overwrite an existing workspace.</summary>
        public static ProjectWorkspace Init(string root, InitOptions o)
        {
            o = o ?? new InitOptions();
            root = Path.GetFullPath(root);
            // Checked before any folder is created, so a refused Init leaves the disk untouched.
            if (File.Exists(Path.Combine(root, FileName)))
                throw new InvalidOperationException("A workspace already exists in " + root + ".");
            Directory.CreateDirectory(root);

            // Name falls back to the project file's base name, then to the root folder's name.
            string name = string.IsNullOrWhiteSpace(o.Name)
                ? (o.ProjectPath != null ? Path.GetFileNameWithoutExtension(o.ProjectPath) : Path.GetFileName(root))
                : o.Name.Trim();

            var ws = new ProjectWorkspace(root, new JObject());
            var projects = new JArray();
            if (!string.IsNullOrEmpty(o.ProjectPath))
            {
                string ext = Path.GetExtension(o.ProjectPath).ToLowerInvariant();
                projects.Add(new JObject
                {
                    ["name"] = Path.GetFileNameWithoutExtension(o.ProjectPath),
                    ["path"] = ws.Relative(o.ProjectPath),
                    ["tia_version"] = o.TiaVersion ??
                        (ext.StartsWith(".ap") && ext.Length > 3 ? "V" + ext.Substring(3) : null),
                    ["plcs"] = new JArray(o.Plcs ?? new string[0]),
                    ["hmis"] = new JArray(o.Hmis ?? new string[0])
                });
            }

            var config = new JObject
            {
                ["schema"] = Schema,
                ["name"] = name,
                ["created"] = CacheJson.FormatUtc(DateTime.UtcNow),
                ["projects"] = projects,
                ["paths"] = new JObject
                {
                    ["exports"] = o.Exports,
                    ["cache"] = o.Cache,
                    ["snapshots"] = "snapshots",
                    ["model"] = "model",
                    ["build"] = "build"
                },
                ["baselines"] = new JArray(),
                ["active_baseline"] = null,
                ["standards_profile"] = o.StandardsProfile,
                ["customer"] = o.Customer,
                ["site"] = o.Site,
                ["serial"] = o.Serial,
                ["standard"] = o.Standard,
                ["pipeline"] = new JObject { ["auto_verify"] = true }
            };
            // The config is written before Open so the files below are created against a workspace
            // that has passed schema validation.
            AtomicFile.WriteAllText(Path.Combine(root, FileName),
                config.ToString(Formatting.Indented) + "\n");

            ProjectWorkspace made = Open(root);
            // Each file is created only when absent, so files already in the folder survive Init.
            if (!File.Exists(made.AssumptionsPath))
                AtomicFile.WriteAllText(made.AssumptionsPath, AssumptionsRegister.NewFileText(name, "\n"));
            if (!File.Exists(made.DecisionsPath))
                AtomicFile.WriteAllText(made.DecisionsPath, DecisionLog.NewFileText(name));
            if (!File.Exists(made.PlanPath))
                new Plan(made.PlanPath).Save();
            if (!File.Exists(made.FindingsPath))
                new FindingsStore(made.FindingsPath).Save();
            made.Journal.Append("workspace_init", new JObject
            {
                ["name"] = name,
                ["project"] = (string)((projects.Count > 0) ? projects[0]["path"] : null)
            });
            return made;
        }

        // ---- implicit workspaces -----------------------------------------

        /// <summary>The per-user data root ("%LOCALAPPDATA%\JalroLin" on Windows,
        /// "$XDG_DATA_HOME/JalroLin" / "~/.local/share/JalroLin" elsewhere). Implicit
        /// workspaces live under it by default; JALROLIN_WORKSPACES relocates them.</summary>
        public static string UserDataRoot()
        {
            // A backslash separator is used as the Windows test.
            if (Path.DirectorySeparatorChar == '\\')
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalroLin");
            string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // A relative XDG_DATA_HOME is ignored in favour of ~/.local/share.
            if (string.IsNullOrWhiteSpace(xdg) || !Path.IsPathRooted(xdg))
                xdg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            return Path.Combine(xdg, "JalroLin");
        }

        /// <summary>Where implicit workspaces live: $JALROLIN_WORKSPACES when set, otherwise
        /// <see cref="UserDataRoot"/> + "/workspaces". One folder per project, keyed by a hash of
        /// its full path, so every call on the same project shares one workspace.</summary>
        public static string ImplicitRoot()
        {
            string env = Environment.GetEnvironmentVariable(ImplicitRootVariable);
            return string.IsNullOrWhiteSpace(env) ? Path.Combine(UserDataRoot(), "workspaces") : env;
        }

        /// <summary>The hash-keyed folder an implicit workspace of this project occupies.</summary>
        public static string ImplicitFolderFor(string projectPath, string root = null)
        {
            // The path is lower-cased before hashing, so differently cased spellings of one
            // project map to one folder.
            string key = Path.GetFullPath(projectPath).ToLowerInvariant();
            using (var sha = System.Security.Cryptography.SHA1.Create())
            {
                byte[] h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
                var hex = new System.Text.StringBuilder(40);
                // Gives 40 lower-case hex characters, one pair per byte of the 20-byte SHA-1
                // digest.
                foreach (byte b in h) hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return Path.Combine(root ?? ImplicitRoot(), hex.ToString());
            }
        }

        /// <summary>The project's implicit workspace when one already exists (never creates).</summary>
        public static ProjectWorkspace FindImplicit(string projectPath, string root = null)
        {
            if (string.IsNullOrWhiteSpace(projectPath)) return null;
            string folder = ImplicitFolderFor(projectPath, root);
            try
            {
                return File.Exists(Path.Combine(folder, FileName)) ? Open(folder) : null;
            }
            catch (InvalidDataException) { return null; }
        }

        /// <summary>The project's implicit workspace, created on first use: hash-keyed folder,
        /// minimal config, "implicit": true. Two processes racing on the same project open the
        /// same folder — Init's "already exists" is benign and Open() finds what the other
        /// process wrote.</summary>
        public static ProjectWorkspace OpenOrCreateImplicit(string projectPath, string root = null)
        {
            ProjectWorkspace existing = FindImplicit(projectPath, root);
            if (existing != null) return existing;
            string folder = ImplicitFolderFor(projectPath, root);
            try
            {
                ProjectWorkspace made = Init(folder, new InitOptions { ProjectPath = Path.GetFullPath(projectPath) });
                // The marker is added after Init and saved separately; until then the config on
                // disk lacks "implicit".
                made.Config["implicit"] = true;
                made.SaveConfig();
                return made;
            }
            catch (InvalidOperationException)
            {
                // created by a concurrent caller between FindImplicit and Init — open theirs.
                return Open(folder);
            }
        }

        /// <summary>Whether this workspace was created implicitly (the "implicit": true marker).</summary>
        public bool IsImplicit
        {
            get { return (bool?)Config["implicit"] ?? false; }
        }

        /// <summary>Idempotent by name: an existing baseline with the same name is replaced (the
        /// rolling "after-previous-write" moves forward on every applied write).</summary>
        public JObject SetBaseline(string name, string cachePath, string note = null)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("baseline name is required.");
            JToken t = Config["baselines"];
            // A config with no "baselines" array gets one here; a non-array value would fail the
            // cast below.
            if (t == null) Config["baselines"] = t = new JArray();
            var arr = (JArray)t;
            JObject existing = arr.OfType<JObject>().FirstOrDefault(b => (string)b["name"] == name);
            // Removing and re-adding moves a replaced baseline to the end of the array.
            if (existing != null) existing.Remove();
            var entry = new JObject
            {
                ["name"] = name,
                ["cache"] = Relative(cachePath),
                ["created"] = CacheJson.FormatUtc(DateTime.UtcNow)
            };
            if (!string.IsNullOrEmpty(note)) entry["note"] = note;
            arr.Add(entry);
            // Setting any baseline also makes it the active one.
            Config["active_baseline"] = name;
            SaveConfig();
            return entry;
        }

        public void SaveConfig()
        {
            AtomicFile.WriteAllText(ConfigPath, Config.ToString(Formatting.Indented) + "\n");
        }

        // ---- snapshot retention ------------------------------------------

        /// <summary>The retention count: pipeline.keep_snapshots. Absent = keep everything for a
        /// workspace the operator made explicit; 5 for an implicit one.</summary>
        public int? KeepSnapshots
        {
            get
            {
                int? explicitKeep = (int?)Config["pipeline"]?["keep_snapshots"];
                // An explicit value, including 0, overrides the implicit default of 5.
                return explicitKeep ?? (IsImplicit ? (int?)5 : null);
            }
        }

        /// <summary>
        /// Group 1 is the seconds stamp, group 2 the optional milliseconds; the name must continue
        /// with a dash after them.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex StampedSnapshot =
            new System.Text.RegularExpressions.Regex(@"^(\d{8}-\d{6})-(?:(\d{3})-)?");

        /// <summary>The ordering key of a snapshot folder whose name begins with a timestamp
        /// ("yyyyMMdd-HHmmss-", optionally followed by "fff-"), or null for any other folder
        /// (such as "runtime-<stamp>"). Ordering by the raw name would wrongly rank such folders
        /// above every stamped snapshot (letters follow digits in ASCII).</summary>
        public static string SnapshotOrderKey(string folderName)
        {
            var m = StampedSnapshot.Match(folderName ?? "");
            if (!m.Success) return null;
            // Example: "20240101-120000-abc" gives "20240101-120000.000|20240101-120000-abc"; the
            // name after "|" only breaks ties between equal stamps.
            return m.Groups[1].Value + "." + (m.Groups[2].Success ? m.Groups[2].Value : "000") + "|" + folderName;
        }

        /// <returns>"snapshots/yyyyMMdd-HHmmss-fff-<tag>" under the workspace, created by the
        /// caller. The new folder's stamp is kept strictly above the newest existing stamped
        /// folder's, so age ordering (retention, newest-snapshot lookup) never disagrees with
        /// the names; a folder that already exists bumps the stamp by one millisecond.</returns>
        public string NewSnapshotFolder(string tag, DateTime now)
        {
            string snapRoot = PathOf("snapshots") ?? Path.Combine(Root, "snapshots");
            // Compare stamps at millisecond precision: the folder name carries ms (fff), so a
            // DateTime with sub-ms ticks would look older than its own rendered name.
            DateTime stamp = new DateTime(now.Ticks - (now.Ticks % TimeSpan.TicksPerMillisecond), now.Kind);

            // The newest existing stamped folder; folders without a stamp have no key and are
            // ignored here.
            string newest = !Directory.Exists(snapRoot) ? null
                : Directory.GetDirectories(snapRoot).Select(d => SnapshotOrderKey(Path.GetFileName(d)))
                           .Where(k => k != null).OrderByDescending(k => k, StringComparer.Ordinal).FirstOrDefault();

            string Folder(DateTime t) { return Path.Combine(snapRoot, t.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-" + tag); }

            // Keep the new stamp above the newest existing one.
            DateTime newestStamp;
            // The first 19 characters of the key are "yyyyMMdd-HHmmss.fff", which this format
            // parses.
            if (newest != null && DateTime.TryParseExact(newest.Substring(0, 19), "yyyyMMdd-HHmmss.fff",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out newestStamp) && stamp <= newestStamp)
                stamp = newestStamp.AddMilliseconds(1);
            string folder = Folder(stamp);
            while (Directory.Exists(folder)) // two snapshots in the same ms.
            {
                stamp = stamp.AddMilliseconds(1);
                folder = Folder(stamp);
            }
            return folder;
        }

        /// <param name="keep">How many of the newest snapshots to KEEP; 0 = delete none.</param>
        /// <param name="protect">Folders never deleted regardless of age; every baseline entry's
        /// folder is protected as well.</param>
        /// <returns>The number of folders deleted.</returns>
        public int PruneSnapshots(int keep, params string[] protect)
        {
            string snapRoot = PathOf("snapshots") ?? Path.Combine(Root, "snapshots");
            // A keep below 1 deletes nothing, so 0 and negative values both disable pruning.
            if (keep < 1 || !Directory.Exists(snapRoot)) return 0;
            var protectedFull = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string p in protect ?? new string[0])
                if (!string.IsNullOrEmpty(p)) protectedFull.Add(Path.GetFullPath(p).TrimEnd('\\', '/'));
            foreach (JObject b in (Config["baselines"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                string bc = (string)b["cache"];
                // Baseline cache paths are stored relative to Root and are resolved the same way
                // here.
                if (!string.IsNullOrEmpty(bc)) protectedFull.Add(Path.GetFullPath(Path.Combine(Root, bc)).TrimEnd('\\', '/'));
            }
            // newest first by snapshot ORDER KEY, not by raw folder name; folders with no
            // stamp never count against the cap nor get deleted here.
            var ordered = Directory.GetDirectories(snapRoot)
                .Select(d => new { dir = d, key = SnapshotOrderKey(Path.GetFileName(d)) })
                .Where(x => x.key != null)
                .OrderByDescending(x => x.key, StringComparer.Ordinal).Select(x => x.dir).ToList();
            int deleted = 0;
            // The newest keep folders are skipped; protected folders beyond that do not reduce how
            // many others are deleted.
            foreach (string dir in ordered.Skip(keep))
            {
                // A folder is protected when it IS a protected path or contains one; the
                // separator after "full" keeps a sibling sharing the same name prefix unprotected.
                string full = Path.GetFullPath(dir).TrimEnd('\\', '/');
                if (protectedFull.Any(g => g.Equals(full, StringComparison.OrdinalIgnoreCase)
                    || g.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) continue;
                try { Directory.Delete(dir, recursive: true); deleted++; }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { /* folders in use are left in place */ }
            }
            return deleted;
        }
    }

    /// <summary>
    /// How an agent's path arguments find their workspace — single source of truth for the
    /// --workspace flag, the torvenex path, the current folder and agent.json's "workspace" entry.
    /// </summary>
    public static class WorkspaceLocator
    {
        /// <param name="configured">the "workspace" entry from agent.json, when there is one</param>
        public static ProjectWorkspace Resolve(string flag, string torvenexPath, string cwd, string configured, out string how)
        {
            // how stays null when nothing resolves.
            how = null;
            // An explicit flag that names nothing is a caller error, not a cue to silently fall
            // through to another location. Empty or whitespace-only sources are skipped.
            foreach (var (dir, label) in new[]
            {
                (flag, "--workspace"), (torvenexPath, "--torvenex"), (cwd, "current folder"), (configured, "agent.json")
            })
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                ProjectWorkspace ws = null;
                try { ws = ProjectWorkspace.Discover(dir); }
                catch (InvalidDataException) { /* a broken workspace file counts as none here */ }
                if (ws != null) { how = label; return ws; }
                // Only the flag source throws when nothing is found; the others fall through
                // silently.
                if (label == "--workspace")
                    throw new ArgumentException("--workspace " + dir + ": no " + ProjectWorkspace.FileName +
                        " there or above (create one with workspace_init).");
            }
            return null;
        }
    }
}
