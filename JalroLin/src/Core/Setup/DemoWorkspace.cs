using System;
using System.IO;
using System.Linq;
using JalroLin.Core.Serialization;
using JalroLin.Core.Workspace;

namespace JalroLin.Core.Setup
{
    /// <summary>
    /// Builds the sandbox `torvenex-agent init --demo` points an assistant at: a tiny
    /// but complete TIA workspace over the bundled sample exports, with a scanned
    /// cache and an equipment model, so every read-only tool works without TIA
    /// Portal. The folder is stamped with a marker file; its contents are disposable
    /// and rebuilt in place on every run.
    /// </summary>
    public static class DemoWorkspace
    {
        public const string Marker = ".jalrolin-demo";
        public const string ExportsSample = "ExportsSmall";
        public const string ModelSample = "model_sample";

        /// <summary>The default demo folder under the user's local application data.</summary>
        public static string DefaultRoot()
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // If LocalApplicationData resolves to empty, the folder falls back to ~/.local/share.
            if (string.IsNullOrEmpty(local))
                local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            return Path.Combine(local, "JalroLin", "demo");
        }

        /// <summary>
        /// Where the bundled samples live. An explicit folder wins; otherwise the
        /// package layout (samples beside the tools) is tried, then the
        /// development layout of the checkout.
        /// </summary>
        public static Samples FindSamples(string toolDir, string explicitDir = null)
        {
            // An explicit folder that lacks the samples is an error rather than a silent fall back
            // to the other layouts.
            if (!string.IsNullOrEmpty(explicitDir))
                return FromFolder(explicitDir) ?? throw new DirectoryNotFoundException(
                    explicitDir + " does not hold " + ExportsSample + "/ and " + ModelSample + "/equipment.json.");
            var packaged = string.IsNullOrEmpty(toolDir) ? null : FromFolder(Path.Combine(toolDir, "samples"));
            if (packaged != null)
                return packaged;
            // development: the checkout that holds the suite
            for (var dir = string.IsNullOrEmpty(toolDir) ? null : new DirectoryInfo(toolDir); dir != null; dir = dir.Parent)
            {
                var torvenex = Path.Combine(dir.FullName, "tests", "Torvenex.Tests");
                var s = new Samples {
                    Exports = Path.Combine(torvenex, "Fixtures", ExportsSample),
                    Model = Path.Combine(torvenex, "Golden", ModelSample),
                };
                if (IsValid(s))
                    return s;
            }
            return null;
        }

        static Samples FromFolder(string dir)
        {
            var s = new Samples {
                Exports = Path.Combine(dir, ExportsSample),
                Model = Path.Combine(dir, ModelSample),
            };
            return IsValid(s) ? s : null;
        }

        /// <summary>
        /// The exports folder only has to exist, but the model must contain equipment.json, the one
        /// file Build copies from it.
        /// </summary>
        static bool IsValid(Samples s) =>
            Directory.Exists(s.Exports) && File.Exists(Path.Combine(s.Model, "equipment.json"));

        public sealed class Samples { public string Exports, Model; }

        public sealed class Result
        {
            public string Root;
            public string Cache;
            public ProjectWorkspace Workspace;
            public ScanReport Scan;
        }

        /// <summary>
        /// Rebuilds root as the demo workspace. Only a folder carrying the marker
        /// file is the tool's to delete; any other non-empty folder is refused so
        /// a mistyped --dir cannot take someone's files with it.
        /// </summary>
        public static Result Build(string root, Samples samples, Action<string> log = null)
        {
            log = log ?? (_ => { });
            if (samples == null || !IsValid(samples))
                throw new DirectoryNotFoundException(
                    "The demo sample was not found (samples/ExportsSmall + samples/model_sample). " +
                    "Reinstall JalroLin or pass --samples <folder>.");
            // Made absolute before the checks so the marker test, the delete and the returned Root
            // all refer to the same folder.
            root = Path.GetFullPath(root);
            if (Directory.Exists(root))
            {
                // The whole folder, marker included, is deleted and recreated; an existing empty
                // folder without a marker is reused.
                if (File.Exists(Path.Combine(root, Marker)))
                    Directory.Delete(root, true);
                else if (Directory.EnumerateFileSystemEntries(root).Any())
                    throw new InvalidOperationException(
                        root + " exists and is not a JalroLin demo folder; choose another --dir.");
            }
            Directory.CreateDirectory(root);
            // The marker is written first, so a build that fails later still leaves a folder the
            // next run may delete.
            AtomicFile.WriteAllText(Path.Combine(root, Marker),
                "Created by torvenex-agent init --demo. This folder is deleted and rebuilt on the next --demo run.\n");

            var ws = ProjectWorkspace.Init(root, new ProjectWorkspace.InitOptions {
                Name = "JalroLin demo", StandardsProfile = "style" });
            var exports = ws.PathOf("exports");
            var cache = ws.PathOf("cache");
            CopyTree(samples.Exports, exports);
            log("sample export copied to " + exports);
            // Scanning runs after the copy because it reads the exports folder and fills the
            // cache.
            var scan = ProjectScanner.Scan(exports, cache, log);
            Directory.CreateDirectory(ws.PathOf("model"));
            // File.Copy without overwrite is fine here: the model folder was just created inside a
            // fresh root.
            File.Copy(Path.Combine(samples.Model, "equipment.json"),
                      Path.Combine(ws.PathOf("model"), "equipment.json"));
            AtomicFile.WriteAllText(Path.Combine(root, "README.md"), ReadmeText(cache));
            return new Result { Root = root, Cache = cache, Workspace = ws, Scan = scan };
        }

        /// <summary>What to try once the assistant has the tools.</summary>
        public static readonly string[] TryAsking = {
            "What is in this TIA project? (project_stats)",
            "Who writes DB_Process, and which writer wins? (who_writes_tag)",
            "Audit the project and explain the findings. (audit_project)",
            "Which HMI tags does screen Overview use, and which match no PLC symbol? (get_screen / hmi_tag_map)",
            "Validate the equipment model and generate the PLC code for it. (model_validate / model_generate)",
        };

        static string ReadmeText(string cache)
        {
            var cachePath = cache.Replace('\\', '/');
            return
                "# JalroLin demo workspace\n\n" +
                "Built by `torvenex-agent init --demo` from the bundled sample: a small SIMATIC ML export (`exports/`),\n" +
                "its scanned cache (`" + cachePath + "`) and an equipment model (`model/equipment.json`).\n" +
                "No TIA Portal is needed. Ask your AI assistant, for example:\n\n" +
                string.Concat(TryAsking.Select(q => "- " + q + "\n")) +
                "\nThis folder is deleted and rebuilt by the next `torvenex-agent init --demo`.\n";
        }

        static void CopyTree(string from, string to)
        {
            // Trailing separators are trimmed so Substring(from.Length) leaves a relative path
            // with at most one leading separator, which TrimStart removes.
            from = Path.GetFullPath(from).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            Directory.CreateDirectory(to);
            // Directories are created first so empty folders are copied and every file's target
            // folder exists.
            foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(to, dir.Substring(from.Length)
                    .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, Path.Combine(to, file.Substring(from.Length)
                    .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), true);
        }
    }
}
