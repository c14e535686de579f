using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core;
using JalroLin.Core.Analysis;
using JalroLin.Core.Runtime;
using JalroLin.Core.Serialization;
using JalroLin.Services;

namespace Torvenex.Verbs
{
    /// <summary>
    /// The live lane: the tools that drive the real project run this CLI's own verbs as child
    /// processes (or through LiveRunner), and the few environment tools answer in-process.
    /// </summary>
    public sealed partial class McpVerb : IVerb
    {
        /// <summary>Set by torvenex-agent: an indexed full-text search for search_project. Null
        /// answers from the index's own search.</summary>
        internal Func<string, int, IReadOnlyList<JObject>> SearchProvider { get; set; }

        /// <summary>A boolean argument: only a JSON true counts.</summary>
        private static bool IsTrue(JToken t) => t != null && t.Type == JTokenType.Boolean && (bool)t;

        /// <summary>An object property of an input schema.</summary>
        private static JObject Obj(string description)
            => new JObject { ["type"] = "object", ["description"] = description };

        /// <summary>An array property of an input schema, with the schema of its items.</summary>
        private static JObject Arr(string description, JObject items)
            => new JObject { ["type"] = "array", ["description"] = description, ["items"] = items };

        /// <summary>The --plc / --hmi options a call names, for the verbs that resolve targets.</summary>
        private static void Targets(List<string> argv, JObject a)
        {
            Opt(argv, "plc", Str(a["plc"]));
            Opt(argv, "hmi", Str(a["hmi"]));
        }

        /// <summary>Dispatch one of the live tools; null when the name is not one of them.</summary>
        private JObject LiveCallTool(string name, JObject a, JToken id, JToken progressToken)
        {
            switch (name)
            {
                case "tia_status":
                    return TiaStatus();
                case "refresh_scan":
                    return RefreshScan(a);
                case "backup_project":
                {
                    var project = Need(a, "project");
                    var log = new StringWriter();
                    var info = ProjectBackup.Create(project, null, log, "on demand (backup_project)");
                    return Text(log.ToString() + $"Restore point: {info.ZipPath}", false);
                }
                case "export_project":
                {
                    var argv = new List<string> { "export", Need(a, "project"), Path.GetFullPath(Need(a, "output_folder")) };
                    Switch(argv, "compile", IsTrue(a["compile"]));
                    Switch(argv, "incremental", IsTrue(a["incremental"]));
                    Switch(argv, "attach", IsTrue(a["attach"]));
                    if (IntArg(a, "timeout_min") is int minutes) Opt(argv, "timeout", minutes.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    return ChildTool(argv, id, progressToken);
                }
                case "list_devices":
                {
                    var argv = new List<string> { "devices", Need(a, "project") };
                    Switch(argv, "attach", IsTrue(a["attach"]));
                    return ChildTool(argv, id, progressToken);
                }
                case "compile_project":
                    return CompileProject(a, id, progressToken);
                case "clean_sources":
                {
                    var argv = new List<string> { "clean-sources", Need(a, "project") };
                    Opt(argv, "only", Str(a["only"]));
                    Switch(argv, "dry-run", IsTrue(a["dry_run"]));
                    return ChildTool(argv, id, progressToken);
                }
                case "build_from_source":
                {
                    var argv = new List<string> { "build", Need(a, "project"), Path.GetFullPath(Need(a, "source_folder")) };
                    Targets(argv, a);
                    var deletes = NameList(a["delete_blocks"], "delete_blocks");
                    if (deletes.Count > 0) Opt(argv, "delete-blocks", string.Join(",", deletes));
                    Switch(argv, "no-hardware", IsTrue(a["no_hardware"]));
                    Switch(argv, "no-hmi-tags", IsTrue(a["no_hmi_tags"]));
                    Switch(argv, "no-compile", IsTrue(a["no_compile"]));
                    Switch(argv, "dry-run", IsTrue(a["dry_run"]));
                    return ChildTool(argv, id, progressToken);
                }
                case "import_block":
                {
                    var argv = new List<string> { "import-block", Need(a, "project"), Path.GetFullPath(Need(a, "block_xml")) };
                    Targets(argv, a);
                    return ChildTool(argv, id, progressToken);
                }
                case "hmi_import_screens":
                    return HmiChild(a, "screens", Path.GetFullPath(Need(a, "screens_folder")), id, progressToken);
                case "hmi_import_tags":
                    return HmiChild(a, "tag-files", Path.GetFullPath(Need(a, "tag_files_dir")), id, progressToken);
                case "add_project_languages":
                    return HmiChild(a, "languages", Need(a, "languages"), id, progressToken);
                default:
                    return null;
            }
        }

        private JObject HmiChild(JObject a, string option, string value, JToken id, JToken progressToken)
        {
            var argv = new List<string> { "hmi", Need(a, "project") };
            Targets(argv, a);
            Opt(argv, option, value);
            return ChildTool(argv, id, progressToken);
        }

        /// <summary>What this machine offers, without opening anything: the Openness versions, the
        /// running TIA Portal processes, the cache and the scanner.</summary>
        private JObject TiaStatus()
        {
            var sb = new StringBuilder();
            try
            {
                var versions = OpennessResolver.GetInstalledVersions();
                sb.AppendLine("Openness:  " + (versions.Count == 0 ? "none installed"
                    : string.Join(", ", versions.Select(v => v.DisplayName + " (API " + v.ApiVersion + ")"))));
            }
            catch (Exception e) { sb.AppendLine("Openness:  unavailable — " + e.Message); }
            try
            {
                var pids = TiaGuard.ForeignPortalPids();
                sb.AppendLine("TIA Portal: " + (pids.Length == 0 ? "not running" : "running, PID " + string.Join(", ", pids)));
            }
            catch (Exception e) { sb.AppendLine("TIA Portal: unknown — " + e.Message); }
            if (_index == null)
                sb.AppendLine("Cache:     none at " + (_cachePath ?? "?") + " (" + (_noCacheReason ?? "not scanned") + ")");
            else
            {
                var stale = _index.StalenessWarning();
                sb.AppendLine($"Cache:     {_index.Root} ({_index.Manifest.Count} artifacts) — " + (string.IsNullOrEmpty(stale) ? "fresh" : stale.Trim()));
            }
            sb.AppendLine("Scanner:   torvenex " + ProductInfo.Version);
            return Text(sb.ToString(), false);
        }

        /// <summary>Scan the exports folder into the served cache and load it in place.</summary>
        private JObject RefreshScan(JObject a)
        {
            var exports = Str(a["exports_folder"]) ?? (string)_index?.Project?["source"];
            if (string.IsNullOrWhiteSpace(exports))
                throw new MissingToolArgumentException("exports_folder (the cache records no source)");
            exports = Path.GetFullPath(exports);
            var cache = _index?.Root ?? _cachePath
                ?? Path.Combine(Path.GetDirectoryName(exports.TrimEnd(Path.DirectorySeparatorChar)) ?? exports, ".torvenex");
            var log = new StringBuilder();
            var report = ProjectScanner.Scan(exports, cache, msg => Console.Error.WriteLine("[scan] " + msg));
            if (report.ArtifactCount == 0 && report.HmiArtifactCount == 0)
                return Text($"No artifacts found in {exports}. Expected <exports-folder>/<PLC>/{{Blocks,Types,TagTables,...}}/*.xml", true);
            _index = TorvenexIndex.Open(cache);
            _cachePath = cache;
            _noCacheReason = null;
            log.AppendLine($"Scanned {report.ArtifactCount} PLC artifacts ({report.NetworkCount} networks) and {report.HmiArtifactCount} HMI artifacts from {exports}.");
            log.AppendLine($"Serving {cache} ({_index.Manifest.Count} artifacts).");
            if (report.Failures.Count > 0)
                log.AppendLine($"{report.Failures.Count} artifact(s) failed to parse — see project.json 'failures'.");
            return Text(log.ToString(), false);
        }

        /// <summary>Run one torvenex verb as a child (or through LiveRunner) and return its
        /// output as the tool's answer. Exit 0 answers plainly, 2 (partial) answers with the
        /// PARTIAL marker, anything else is an error. <paramref name="inputs"/> are the
        /// safety-rail switches this call may pass.</summary>
        private JObject ChildTool(List<string> argv, JToken id, JToken progressToken, params string[] inputs)
        {
            var problem = ArgvProblem(argv, inputs);
            if (problem != null) return Text($"torvenex {argv.FirstOrDefault()} refused: {problem}. Nothing was run.", true);
            var (exit, output) = LiveRunner != null
                ? LiveRunner(argv.ToArray(), progressToken)
                : RunChildVerb(argv.ToArray(), id, progressToken, _protocolOut);
            var text = (output ?? "").TrimEnd();
            JObject result;
            if (exit == 0) result = Text(text, false);
            else if (exit == 2) result = Text(text + "\n\nPARTIAL: torvenex " + argv[0] + " finished with exit 2 — see the lines above.", false);
            else result = ErrorWithKnowledge(text + $"\n\ntorvenex {argv[0]} failed (exit {exit}).", Last(output));
            result["_meta"] = new JObject { ["exit"] = exit, ["argv"] = new JArray(argv.ToArray()) };
            return result;
        }

        /// <summary>Run this executable with <paramref name="argv"/>, collecting stdout and
        /// stderr. Each line goes to the client as a progress notification when it sent a
        /// progress token.</summary>
        private (int exit, string output) RunChildVerb(string[] argv, JToken id, JToken progressToken, StreamWriter protocolOut)
        {
            var self = Environment.ProcessPath;
            // Under `dotnet torvenex.dll` the process is the dotnet host: the child gets the same
            // entry assembly.
            if (string.Equals(Path.GetFileNameWithoutExtension(self), "dotnet", StringComparison.OrdinalIgnoreCase))
                argv = new[] { System.Reflection.Assembly.GetEntryAssembly().Location }.Concat(argv).ToArray();

            int lines = 0;
            return RunProcess(self, argv, line =>
            {
                int n = Interlocked.Increment(ref lines);
                if (progressToken == null || protocolOut == null) return;
                var note = new JObject
                {
                    ["jsonrpc"] = "2.0", ["method"] = "notifications/progress",
                    ["params"] = new JObject { ["progressToken"] = progressToken, ["progress"] = n, ["message"] = line },
                };
                lock (_stdoutLock) protocolOut.WriteLine(note.ToString(Formatting.None));
            });
        }

        /// <summary>Runs a program to its end, collecting stdout and stderr; each line also goes
        /// to <paramref name="onLine"/> as it comes.</summary>
        internal static (int exit, string output) RunProcess(string file, IEnumerable<string> argv, Action<string> onLine)
        {
            var psi = new ProcessStartInfo(file)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            };
            foreach (var a in argv) psi.ArgumentList.Add(a);
            var output = new StringBuilder();
            void OnLine(string line)
            {
                if (line == null) return;
                lock (output) output.AppendLine(line);
                onLine?.Invoke(line);
            }
            using (var p = new Process { StartInfo = psi })
            {
                p.OutputDataReceived += (_, e) => OnLine(e.Data);
                p.ErrorDataReceived += (_, e) => OnLine(e.Data);
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                p.WaitForExit();
                lock (output) return (p.ExitCode, output.ToString());
            }
        }
    }
}
