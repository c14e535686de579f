/*
 * Builds the HTML explorer and the Markdown set from a cache opened with TorvenexIndex.Open. Run
 * picks the cache and output folder, prints any staleness warning, then runs HtmlExplorer and
 * MarkdownReport as the flags allow. It can open the explorer through the shell afterwards. Every
 * path that does not throw returns 0.
 */
using System;
using System.Diagnostics;
using System.IO;

using JalroLin.Core.Analysis;
using JalroLin.Core.Reporting;

namespace Torvenex.Verbs
{
    /// <summary>
    /// Turns a cache into human-readable output. Needs NEITHER TIA Portal NOR Openness —
    /// both reports are generated from the .torvenex cache alone.
    /// </summary>
    public sealed class ReportVerb : IVerb
    {
        public string Name { get { return "report"; } }
        public string Summary { get { return "Generate a visual explorer and Markdown docs (no TIA Portal needed)"; } }

        public string Usage
        {
            get
            {
                return
@"torvenex report [options]

Produces human-readable output from a .torvenex cache.

  explorer.html   One self-contained file — double-click to open. Search, block browser,
                  interface trees, SCL with highlighting, call graph, tag tracking, I/O map.
                  No server, no internet, no dependencies.

  docs/           Markdown + Mermaid. Renders in VS Code, GitHub, or any Markdown viewer.
                  One page per block, plus call graph, I/O map, tag cross-reference and
                  dead-code pages. Good for handover and for committing alongside the project.

OPTIONS
  --torvenex <folder>   Cache to read. Default: ./.torvenex or a .torvenex beside the given path.
  --out <folder>    Where to write. Default: alongside the cache.
  --html-only       Skip the Markdown set.
  --md-only         Skip the HTML explorer.
  --open            Open the explorer when done.

EXAMPLES
  torvenex report --torvenex ""C:\torvenex-test\.torvenex"" --out ""C:\torvenex-test\report"" --open
  torvenex report --md-only --out docs";
            }
        }

        public int Run(VerbArgs args, TextWriter log)
        {
            // With no --torvenex the current directory is handed to TorvenexIndex.Open, which locates the
            // cache from there.
            string wsPath = args.GetString("torvenex", null) ?? Directory.GetCurrentDirectory();
            TorvenexIndex index = TorvenexIndex.Open(wsPath);

            // Default output is a "torvenex-report" folder beside the cache folder, e.g. C:\p\.torvenex
            // gives C:\p\torvenex-report.
            string outDir = args.GetString("out", null);
            if (string.IsNullOrEmpty(outDir))
                outDir = Path.Combine(
                    Path.GetDirectoryName(Path.GetFullPath(index.Root.TrimEnd(Path.DirectorySeparatorChar))) ?? ".",
                    "torvenex-report");

            outDir = Path.GetFullPath(outDir);
            // Created up front whichever outputs are enabled; CreateDirectory does nothing if the
            // folder already exists.
            Directory.CreateDirectory(outDir);
            // Each flag switches off the other output; with neither set, both are written.
            bool doHtml = !args.HasFlag("md-only");
            bool doMd = !args.HasFlag("html-only");

            string staleness = index.StalenessWarning();
            // The warning is printed but does not stop the run.
            if (staleness != null) { log.WriteLine(staleness); log.WriteLine(); }

            Stopwatch sw = Stopwatch.StartNew();

            string explorerPath = null;
            if (doHtml)
            {
                explorerPath = Path.Combine(outDir, "explorer.html");
                // Both generators get a callback that forwards their progress lines to the same
                // log.
                HtmlExplorer.Generate(index, explorerPath, delegate (string m) { log.WriteLine(m); });
            }
            if (doMd)
            {
                string mdDir = Path.Combine(outDir, "docs");
                MarkdownReport.Generate(index, mdDir, delegate (string m) { log.WriteLine(m); });
            }

            sw.Stop();
            log.WriteLine();
            log.WriteLine(string.Format("Done in {0:0.#}s → {1}", sw.Elapsed.TotalSeconds, outDir));

            // --open only acts when the explorer was generated in this run, because explorerPath
            // stays null otherwise.
            if (explorerPath != null && args.HasFlag("open"))
            {
                try
                {
                    // UseShellExecute hands the .html path to the shell's default handler. A
                    // failure is logged and the exit code stays 0.
                    Process.Start(new ProcessStartInfo(explorerPath) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    log.WriteLine("(could not open automatically: " + ex.Message + ")");
                }
            }
            return 0;
        }
    }
}
