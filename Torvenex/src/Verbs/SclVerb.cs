/*
 * Converts exported SIMATIC ML block files to SCL text through SclConverter, either for one file
 * or for every .xml file under a folder. The text is printed to log or written as one .scl file
 * per input. Run counts each file as converted or failed, separately counts renderings that
 * SclConverter.IsLossy flags, and turns these three counters into the exit code. Lossy warnings go
 * to Console.Error, while converted text and the summary go to log.
 */
using System;
using System.IO;
using System.Linq;
using JalroLin.Services;

namespace Torvenex.Verbs
{
    /// <summary>
    /// Read a block's logic in readable source — no TIA Portal needed.
    /// </summary>
    public sealed class SclVerb : IVerb
    {
        public string Name { get { return "scl"; } }
        public string Summary { get { return "Print a block's logic as SCL (no TIA Portal needed)"; } }

        public string Usage
        {
            get
            {
                return
@"torvenex scl <file.xml | folder> [options]

Converts exported SIMATIC ML to readable SCL and prints it. LAD and FBD are
reconstructed from the wire graph; SCL and STL come through as source text.

ARGUMENTS
  <file.xml|folder>  A single exported block, or a folder to convert recursively.

OPTIONS
  --out <folder>     Write .scl files instead of printing to stdout.
  --author <name>    Stamp AUTHOR on every block instead of carrying the original
                     through. A converted block is new work under new ownership.
  --block-version <v>
                     Stamp VERSION on every block, e.g. 3.0. Without it the block's
                     own version is carried through, and a source that omits VERSION
                     comes back from TIA reset to 0.1.
  --allow-lossy      Exit 0 even when a LAD/FBD rendering is flagged TORVENEX-LOSSY.
  --trace            Print full stack traces on failure.

EXIT CODES
  0  every file converted and no rendering was flagged lossy
  2  partial: a file failed, or a LAD/FBD network was flagged TORVENEX-LOSSY
     (the wire graph contains logic the SCL does not show)
  1  nothing converted

NOTE
  For LAD/FBD this output is a RECONSTRUCTION, not source. It is reliable for bit
  logic, timers, counters and comparisons. Verify before trusting it for arithmetic.

EXAMPLES
  torvenex scl ""exports\PLC_1\Blocks\Pump_01_Ctrl.xml""
  torvenex scl ""exports"" --out ""src"" --author DEV --block-version 3.0";
            }
        }

        public int Run(VerbArgs args, TextWriter log)
        {
            // The path is made absolute first, so the existence checks and the not-found message
            // both use the full path.
            string target = Path.GetFullPath(args.PositionalAt(0, "file.xml|folder"));
            string outDir = args.GetString("out", null);
            string author = args.GetString("author", null);
            string blockVersion = args.GetString("block-version", null);

            string[] files;
            if (File.Exists(target))
            {
                files = new[] { target };
            }
            else if (Directory.Exists(target))
            {
                // Files are collected recursively and sorted with a case-insensitive ordinal
                // comparison, so processing and print order do not depend on how the file system
                // enumerates them.
                files = Directory.GetFiles(target, "*.xml", SearchOption.AllDirectories)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
            }
            else
            {
                throw new FileNotFoundException("Not found: " + target, target);
            }

            // A folder with no .xml files returns 1, the "nothing converted" code, before any
            // --out folder is created.
            if (files.Length == 0)
            {
                log.WriteLine("No .xml files found.");
                return 1;
            }

            if (!string.IsNullOrEmpty(outDir))
            {
                Directory.CreateDirectory(outDir);
            }

            int converted = 0, failed = 0, lossy = 0;
            bool allowLossy = args.HasFlag("allow-lossy");
            foreach (string file in files)
            {
                string scl;
                try
                {
                    // A thrown exception only marks this file as failed and prints its message;
                    // the loop continues, so one bad file does not stop a batch.
                    scl = SclConverter.ConvertFile(file, author, blockVersion);
                }
                catch (Exception ex)
                {
                    log.WriteLine("// FAILED " + Path.GetFileName(file) + ": " + ex.Message);
                    failed++;
                    continue;
                }

                // The converter can also return error text instead of throwing; text starting with
                // "// Error" counts as failed but is still printed or written below like any other
                // output.
                if (scl != null && scl.StartsWith("// Error", StringComparison.Ordinal)) failed++;
                else converted++;

                // A block whose LAD could not be fully reconstructed is worse news than
                // a failed one: it converts cleanly and looks complete.
                if (SclConverter.IsLossy(scl))
                {
                    // Lossy is counted on top of converted or failed, so a single file can add to
                    // both counters.
                    lossy++;
                    Console.Error.WriteLine("WARNING: " + Path.GetFileName(file) + ": LOSSY rendering - "
                        + string.Join("; ", SclConverter.LossyIssuesIn(scl)));
                }

                if (string.IsNullOrEmpty(outDir))
                {
                    // Per-file separator headers appear only when printing several files, so
                    // single-file output is the bare SCL.
                    if (files.Length > 1)
                    {
                        log.WriteLine();
                        log.WriteLine("// ─── " + Path.GetFileName(file) + " ───");
                    }
                    log.WriteLine(scl);
                }
                else
                {
                    // Outputs go flat into the --out folder, named after the input file without
                    // its extension; subfolder structure is not kept.
                    string outPath = Path.Combine(outDir, Path.GetFileNameWithoutExtension(file) + ".scl");
                    File.WriteAllText(outPath, scl);
                }
            }

            // The summary line is shown only when writing files or converting several, so a single
            // printed block has no trailing summary.
            if (!string.IsNullOrEmpty(outDir) || files.Length > 1)
            {
                log.WriteLine();
                log.WriteLine("Converted " + converted + ", failed " + failed + ", lossy " + lossy + ", of " + files.Length + ".");
            }

            if (lossy > 0)
            {
                Console.Error.WriteLine(lossy + " file(s) contain LAD/FBD networks that could not be rendered completely. "
                    + "Do not judge or edit logic from them; read the raw XML or open TIA Portal.");
            }

            // The exit code is checked in order: nothing converted gives 1, then any failure gives
            // 2, then unallowed lossy output gives 2. For example, 3 files with 2 converted and 1
            // failed return 2 even with --allow-lossy.
            if (converted == 0) return 1;
            if (failed > 0) return 2;
            // A lossy rendering is a partial success for scripting purposes: text was
            // produced. But it is NEVER a silent success, so --allow-lossy only downgrades
            // the exit code, not the warning.
            if (lossy > 0 && !allowLossy) return 2;
            return 0;
        }
    }
}
