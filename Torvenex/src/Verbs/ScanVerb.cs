using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JalroLin.Core.Serialization;

namespace Torvenex.Verbs
{
    /// <summary>
    /// Implements the scan verb. It parses an exports folder into the .torvenex JSON cache without TIA
    /// Portal, then returns 0 when every artifact parsed, 2 when any failed and 1 when none were
    /// found.
    /// </summary>
    public sealed class ScanVerb : IVerb
    {
        public string Name => "scan";
        public string Summary => "Turn an exports folder into AI-readable JSON (no TIA Portal needed)";

        public string Usage => @"torvenex scan <exports-folder> [options]

Reads exported SIMATIC ML XML and writes a .torvenex/ cache:

  .torvenex/project.json   inventory, fidelity roll-up, failure ledger
  .torvenex/index.jsonl    one compact line per artifact — read this first
  .torvenex/blocks/*.json  full record per artifact, with real SCL for LAD/FBD

Needs no TIA Portal, no Openness licence and no running TIA. It reads a folder
'torvenex export' (or JalroLin) already produced, so it is safe to run anywhere.

ARGUMENTS
  <exports-folder>  Folder containing one subfolder per PLC.

OPTIONS
  --out <folder>    Where to write. Default: a '.torvenex' folder beside <exports-folder>.
  --quiet           Only print the summary.
  --full            Re-parse every file (default: delta scan, unchanged files reused by content hash).
  --threads <n>     Parser threads (default: all cores).
  --trace           Print full stack traces on failure.

EXIT CODES
  0  every artifact parsed and serialized
  2  output written, but some artifacts failed — see project.json 'failures'
  1  nothing usable produced

EXAMPLE
  torvenex scan ""C:\Workspaces\MyProject\exports""";

        public int Run(VerbArgs args, TextWriter log)
        {
            var exportsFolder = Path.GetFullPath(args.PositionalAt(0, "exports-folder"));
            var quiet = args.HasFlag("quiet");

            // The output defaults outside the tree it scans — a .torvenex/ folder under
            // exports/ would otherwise feed the next scan its own output. Next to the
            // export folder.
            var outFolder = args.GetString("out", null);
            if (string.IsNullOrEmpty(outFolder))
            {
                // The trailing separator is trimmed first so that GetDirectoryName returns the
                // real parent. For C:\W\exports\ the default output is C:\W\.torvenex. At a drive root
                // the parent is null, so the output lands inside the scanned folder.
                var parent = Path.GetDirectoryName(exportsFolder.TrimEnd(Path.DirectorySeparatorChar));
                outFolder = Path.Combine(parent ?? exportsFolder, ".torvenex");
            }
            outFolder = Path.GetFullPath(outFolder);

            log.WriteLine($"Source : {exportsFolder}");
            log.WriteLine($"Output : {outFolder}");
            log.WriteLine();

            var sw = Stopwatch.StartNew();
            // Default = delta scan: files whose content hash matches the cached index
            // entry are not re-parsed. --full turns this off for a fresh parse of everything.
            var opts = new ScanOptions
            {
                Incremental = !args.HasFlag("full"),
                MaxParallelism = args.GetInt("threads", 0),
            };
            var report = ProjectScanner.Scan(
                exportsFolder, outFolder,
                quiet ? (Action<string>?)(_ => { }) : msg => log.WriteLine(msg),
                opts);
            sw.Stop();

            // Zero artifacts is an empty result — it must not exit 0.
            if (report.ArtifactCount == 0 && report.HmiArtifactCount == 0)
            {
                log.WriteLine();
                log.WriteLine("No artifacts found. Expected <exports-folder>/<PLC>/{Blocks,Types,TagTables,...}/*.xml");
                return 1;
            }

            log.WriteLine();
            log.WriteLine($"Scanned {report.ArtifactCount} PLC artifacts ({report.NetworkCount} networks) "
                         + $"and {report.HmiArtifactCount} HMI artifacts in {sw.Elapsed.TotalSeconds:0.#}s");
            log.WriteLine($"PLCs: {(report.Plcs.Count > 0 ? string.Join(", ", report.Plcs) : "none")}");

            foreach (var hmi in report.HmiDevices)
            {
                log.WriteLine($"HMI {hmi.Name}: {hmi.ScreenCount} screen(s), {hmi.TagTableCount} tag table(s) "
                             + $"({hmi.TagCount} tags), {hmi.ArtifactCount} artifact(s)");
            }

            log.WriteLine();
            log.WriteLine("By type:");
            foreach (var kv in report.CountsByType.OrderByDescending(k => k.Value))
                log.WriteLine($"  {kv.Key,-14} {kv.Value,5}");

            log.WriteLine();
            log.WriteLine("By language:");
            foreach (var kv in report.CountsByLanguage.OrderByDescending(k => k.Value))
                log.WriteLine($"  {kv.Key,-14} {kv.Value,5}");

            log.WriteLine();
            log.WriteLine("Fidelity — how much of this project an AI can actually read:");
            foreach (var kv in report.FidelityRollup.OrderByDescending(k => k.Value))
                log.WriteLine($"  {kv.Key,-20} {kv.Value,5}");
            log.WriteLine();
            log.WriteLine($"  readable: {report.ReadablePercent}% (native + derived)");

            if (report.Diagnostics.Count > 0)
            {
                log.WriteLine();
                log.WriteLine($"Diagnostics ({report.Diagnostics.Count}):");
                foreach (var d in report.Diagnostics.Take(10))
                    log.WriteLine($"  {d}");
                if (report.Diagnostics.Count > 10)
                    log.WriteLine($"  ... and {report.Diagnostics.Count - 10} more (see project.json)");
            }

            // Failures are printed and make the run partial instead of being buried in
            // project.json.
            if (report.Failures.Count > 0)
            {
                log.WriteLine();
                log.WriteLine($"FAILURES ({report.Failures.Count}) — these artifacts are NOT in the output:");
                foreach (var f in report.Failures.Take(10))
                    log.WriteLine($"  {f.File}: {f.Reason}");
                if (report.Failures.Count > 10)
                    log.WriteLine($"  ... and {report.Failures.Count - 10} more (see project.json)");
                log.WriteLine();
                log.WriteLine("Exiting 2 (partial success).");
                return 2;
            }

            return 0;
        }
    }
}
