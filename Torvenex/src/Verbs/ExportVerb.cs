/*
 * Exports a TIA project's PLC data to SIMATIC ML XML, then places, trims and records the result in
 * the destination folder. Run checks flag combinations, decides mirror and incremental mode, and
 * reads the destination's previous manifest before anything there is overwritten. It exports
 * through a headless Openness session or an attached Portal into a short staging folder, blanks
 * volatile timestamps unless asked not to, and moves the tree into the destination, where stale
 * owned files may be deleted. It then writes the new manifest and reports. The staging folder is
 * removed in a finally block, and the exit code (0, 2 or 1) is chosen from omissions, counts,
 * files on disk and failed removals.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JalroLin.Core;
using JalroLin.Core.Runtime;
using JalroLin.Core.Serialization;
using JalroLin.Services;

namespace Torvenex.Verbs
{
    public sealed class ExportVerb : IVerb
    {
        /// <summary>
        /// Caps how many removed paths ReportMirror prints; with 25 removals it lists 20 and then
        /// prints "... and 5 more".
        /// </summary>
        private const int MaxListed = 20;

        public string Name => "export";
        public string Summary => "Export a TIA project's PLC data to SIMATIC ML XML (needs TIA Portal)";

        /// <summary>
        /// The doubled quotes in this verbatim string print as single quotes in the examples, and
        /// the defaults it documents (30-minute timeout, mirror rules, exit codes) are the ones Run
        /// implements below.
        /// </summary>
        public string Usage => @"torvenex export <project.apXX> <output-folder> [options]

Exports all PLC blocks, tag tables, types, watch/force tables and external sources
to SIMATIC ML XML, one file per artifact, grouped per PLC.

ARGUMENTS
  <project.apXX>    TIA Portal project file. Its version must match an installed
                    Openness version — torvenex will not upgrade it for you.
  <output-folder>   Destination. Created if missing. Existing files are overwritten.

OPTIONS
  --mirror          Make the destination hold exactly what this run exported: files of
                    blocks, tables and types the project no longer has (deleted or
                    renamed in TIA) are REMOVED and listed as removed. Only files torvenex
                    owns are touched — those in the previous .torvenex-export.json, and
                    export files inside the PLC/HMI folders this run wrote; never .git,
                    .torvenex or anything else. Skipped when the run exported nothing.
                    Default ON when the destination is in a git work tree or holds a
                    .torvenex-export.json from an earlier export.
  --no-mirror       Keep stale files (the pre-0.8 behaviour).
  --incremental     Export only what changed since the destination's .torvenex-export.json:
                    blocks, tag tables and PLC data types whose Openness ModifiedDate
                    (and interface/code dates) match the manifest and whose file still
                    has the recorded SHA-256 are kept, not exported again; everything
                    new or changed is exported, and the files of objects the project no
                    longer has are removed (mirror semantics, manifest-owned files only).
                    Watch tables, external sources and HMI artifacts carry no dates and
                    are exported every run. Falls back to a full export (and says why)
                    when the manifest is missing or unreadable, describes another project
                    file (another project, or another TIA version) or was written by
                    another JalroLin version. Implies --mirror.
  --attach          READ through the TIA Portal UI that has this project open instead of
                    refusing because a Portal is running (read-only: --compile is refused).
                    Without a running Portal the project is opened headless as usual.
  --compile         Compile the project before exporting. This MODIFIES the project
                    (opt-in). Without it the project is left untouched, but blocks
                    TIA considers inconsistent are skipped and listed in the summary.
  --no-compile      Accepted for backward compatibility; this is now the default.
  --keep-volatile   Do not strip volatile timestamps (CreationDate, CompileDate, ...).
                    By default they are blanked so git records semantic changes only.
  --allow-tia-running
                    Proceed even though a TIA Portal process is running. Only for
                    deliberate attach scenarios; you own the coordination then.
  --timeout <min>   Abort if the whole operation exceeds this many minutes (default 30).
  --trace           Print full stack traces on failure.

MANIFEST
  Every run writes <output-folder>\.torvenex-export.json: for each exported file its
  type, device, name, sha256 and (blocks, tag tables, PLC data types) the Openness
  ModifiedDate. It is the ownership record --mirror relies on and the baseline
  --incremental compares against, and carries no run timestamp, so re-exporting
  an unchanged project does not change it.

EXIT CODES
  0  every artifact exported (incremental: or kept unchanged)
  2  exported, but at least one artifact failed — see the summary
  1  nothing usable produced

EXAMPLE
  torvenex export ""C:\Projects\Line_01\Line_01.ap19"" ""C:\Projects\Line_01\exports""
  torvenex export ""C:\Projects\Line_01\Line_01.ap19"" ""C:\Projects\Line_01\exports"" --incremental";

        /// <summary>
        /// Returns the process exit code. Contradictory flag combinations throw before any TIA work
        /// or staging starts.
        /// </summary>
        public int Run(VerbArgs args, TextWriter log)
        {
            var projectPath = args.PositionalAt(0, "project.apXX");
            var outputFolder = args.PositionalAt(1, "output-folder");
            // --no-compile overrides --compile, so passing both means no compile.
            var compileFirst = args.HasFlag("compile") && !args.HasFlag("no-compile");
            var stripVolatile = !args.HasFlag("keep-volatile");
            // The limit covers the whole session call, including the compile if one was requested,
            // not each artifact.
            var timeout = TimeSpan.FromMinutes(args.GetInt("timeout", 30));

            var incremental = args.HasFlag("incremental");
            var attach = args.HasFlag("attach");

            // Relative arguments resolve against the current directory here, so every later log
            // line, mirror check and manifest path is absolute.
            projectPath = Path.GetFullPath(projectPath);
            outputFolder = Path.GetFullPath(outputFolder);

            if (incremental && args.HasFlag("no-mirror"))
                throw new ArgumentException(
                    "--incremental removes the files of objects the project no longer has (mirror semantics); "
                    + "it cannot be combined with --no-mirror.");

            // --compile modifies the project, which --attach promises not to do.
            if (attach && compileFirst)
                throw new InvalidOperationException(
                    "UI_SESSION_OPEN: --compile modifies the project and --attach is read-only. "
                    + "Close TIA Portal and export with --compile but without --attach, or export without --compile.");

            // A destination that already holds a manifest, or is in a git work tree, mirrors
            // by default. --no-mirror turns it off, --mirror forces it on, and --incremental
            // implies it.
            var mirrorDefault = ExportMirror.DefaultReason(outputFolder);
            // --no-mirror beats everything, so --mirror --no-mirror is off; --incremental with
            // --no-mirror never reaches this line because it was rejected above.
            var mirror = !args.HasFlag("no-mirror")
                && (args.HasFlag("mirror") || incremental || mirrorDefault != null);
            // Tests the flags in the same precedence order as the line above, so the logged reason
            // always matches the mode actually used.
            var mirrorReason = args.HasFlag("no-mirror") ? "off (--no-mirror)"
                : args.HasFlag("mirror") ? "on (--mirror)"
                : incremental ? "on (--incremental)"
                : mirrorDefault != null
                    ? "on (" + mirrorDefault + "; files the previous manifest lists — --mirror also removes unlisted export files, --no-mirror keeps stale files)"
                    : "off (not a git work tree, no previous manifest; --mirror to enable)";

            // The destination's own manifest, read before the move overwrites it: the
            // ownership it recorded is what lets a mirror run delete without also deleting
            // files the user keeps there, and the source it recorded is what lets
            // --incremental compare objects with what is on disk.
            var previous = ExportManifest.Read(outputFolder);

            // A manifest that cannot be used for an incremental run falls back to a full
            // export, and the reason is reported.
            IncrementalExport? plan = null;
            // A null reason means the previous manifest can drive an incremental run. Otherwise
            // plan stays null, and the rest of Run treats the run as a full export even though
            // --incremental was given.
            string? fullExportReason = null;
            if (incremental)
            {
                // The manifest is matched on the project's file name only, not its full path,
                // together with the running product version.
                fullExportReason = IncrementalExport.FullExportReason(
                    previous, Path.GetFileName(projectPath), ProductInfo.Version);
                if (fullExportReason == null)
                    plan = new IncrementalExport(previous!, outputFolder);
            }

            // Resolved before the staging folder exists, so a failure here leaves nothing to clean
            // up.
            var version = OpennessSession.ResolveRequiredVersion(projectPath);

            log.WriteLine($"Project : {projectPath}");
            log.WriteLine($"Openness: {version.DisplayName} (API {version.ApiVersion})");
            log.WriteLine($"Output  : {outputFolder}");
            log.WriteLine($"Compile : {(compileFirst ? "yes" : "no")}");
            log.WriteLine($"Mirror  : {mirrorReason}");
            // previous! is dereferenced only when plan exists, and plan was built from that same
            // manifest.
            if (incremental)
                log.WriteLine(plan != null
                    ? $"Mode    : incremental ({previous!.Artifacts.Count} artifact(s) in the previous .torvenex-export.json)"
                    : $"Mode    : FULL export — --incremental is not possible: {fullExportReason}");
            if (attach)
                log.WriteLine("Attach  : read-only, through the TIA Portal UI that has this project open (if one is running)");
            log.WriteLine();

            // This note and the one below are mutually exclusive, so exactly one is printed.
            if (!compileFirst)
            {
                log.WriteLine("NOTE: read-only export (no compile). Inconsistent blocks will be skipped by TIA");
                log.WriteLine("      and listed in the summary. Pass --compile to compile first (modifies project).");
                log.WriteLine();
            }

            if (compileFirst)
            {
                log.WriteLine("NOTE: compiling the project first, which MODIFIES it. Inconsistent blocks");
                log.WriteLine("      would otherwise be skipped by TIA and silently missing from the export.");
                log.WriteLine("      (requested with --compile; omit it to leave the project untouched).");
                log.WriteLine();
            }

            // --attach reads through the Portal that has the project open, so the
            // running-Portal guard is skipped for it.
            if (!attach)
                TiaGuard.EnsurePortalClosed(args.HasFlag("allow-tia-running"), compileFirst);

            log.WriteLine("Starting TIA Portal. The first run may show a security confirmation dialog.");
            log.WriteLine();

            var sw = Stopwatch.StartNew();
            // Created outside the try: if creation throws, there is no folder for the finally
            // block to remove.
            var shortRoot = StaHost.CreateShortTempRoot();

            // Export to a short staging folder first, then move the result into the real
            // destination, which may be deeper than the 260-char limit allows.
            log.WriteLine($"Staging : {shortRoot}  (short path, avoids the 260-char limit)");
            log.WriteLine();

            // Declared before the try so the summary after the finally can read them; any
            // exception leaves Run before they are used unassigned.
            ExportResult result;
            ExportMoveResult move;
            try
            {
                // --attach runs the same export read-only through the Portal that has the
                // project open.
                result = (attach
                        ? AttachSession.WithProjectForRead(
                            projectPath, msg => log.WriteLine(msg),
                            svc => svc.ExportAll(shortRoot, compileFirst, plan),
                            timeout)
                        : OpennessSession.WithProject(
                            projectPath, msg => log.WriteLine(msg),
                            svc => svc.ExportAll(shortRoot, compileFirst, plan),
                            timeout));

                // Stopped right after the session returns, so the reported time covers the export
                // only, not normalization or the move.
                sw.Stop();

                // Runs on the staging copy, so the destination only ever receives normalized
                // files.
                if (stripVolatile)
                {
                    log.WriteLine();
                    XmlEditor.NormalizeExportedFiles(shortRoot, msg => log.WriteLine(msg));
                }

                log.WriteLine();
                log.WriteLine($"Moving staged export to {outputFolder}");

                // Incremental runs call MoveTree with mirroring off and do their own stale pass:
                // the plan compares what was produced against its manifest and appends deletions
                // and failures to the move result's lists.
                if (plan != null)
                {
                    move = MoveTree(shortRoot, outputFolder, false, previous, log);
                    plan.RemoveStale(plan.Stale(move.Produced), move.Removed, move.RemoveFailed);
                    // If nothing was exported and nothing was kept, a skip reason is recorded, and
                    // ReportMirror prints it instead of a removal list.
                    if (move.Produced.Count == 0 && plan.Kept.Count == 0)
                        move.MirrorSkipped = "nothing was exported or kept";
                }
                else
                {
                    // The mirror pass runs only when something was exported. Unlisted export files
                    // are removed only with an explicit --mirror, so default-on mirroring deletes
                    // only what the previous manifest lists.
                    move = MoveTree(shortRoot, outputFolder, mirror && result.Total > 0,
                        previous, log, includeUnlisted: args.HasFlag("mirror"));
                    // The ?? keeps any reason MoveTree already set rather than overwriting it.
                    if (mirror && result.Total == 0)
                    {
                        // An empty export owns nothing, so the mirror pass is skipped.
                        move.MirrorSkipped = move.MirrorSkipped ?? "nothing was exported";
                    }
                }
                // Written after the move so the manifest lists only files actually placed in the
                // destination.
                WriteManifest(shortRoot, outputFolder, projectPath, result, move, plan, log);
                ReportMirror(mirror, move, log);

                // Returning here still runs the finally block, so staging is cleaned, but the
                // summary below is skipped.
                if (move.Failed.Count > 0)
                {
                    log.WriteLine();
                    log.WriteLine($"WARNING: {move.Failed.Count} file(s) could not be placed in the destination,");
                    log.WriteLine("almost certainly because the destination path is itself too long.");
                    log.WriteLine("Choose a shorter output folder (e.g. C:\\exports\\<project>).");
                    // Exported but not placed in the destination is partial, not
                    // "nothing usable".
                    return 2;
                }
            }
            finally
            {
                // Runs on success, on the early return above and when the export throws.
                StaHost.CleanupFolder(shortRoot);
            }

            log.WriteLine();
            // Missing and changed files are folded into one count in this breakdown.
            if (plan != null)
                log.WriteLine(
                    $"Incremental: exported {result.Total}, unchanged (kept) {result.Unchanged}, removed {move.Removed.Count} "
                    + $"in {sw.Elapsed.TotalSeconds:0.#}s (new {plan.Count(IncrementalVerdict.New)}, modified {plan.Count(IncrementalVerdict.Modified)}, "
                    + $"no date {plan.Count(IncrementalVerdict.NoDate)}, file missing/changed {plan.Count(IncrementalVerdict.FileChanged) + plan.Count(IncrementalVerdict.FileMissing)}, "
                    + $"uses a changed type/block {plan.Count(IncrementalVerdict.DependencyChanged)}; "
                    + $"watch tables, external sources and HMI are always exported).");
            // These counts come from the export result, not from the files on disk; the disk is
            // checked further down.
            log.WriteLine($"Done in {sw.Elapsed.TotalSeconds:0.#}s — {result.Total} artifacts:");
            log.WriteLine($"  Blocks          {result.Blocks}");
            log.WriteLine($"  Tag tables      {result.TagTables}");
            log.WriteLine($"  Types (UDTs)    {result.Types}");
            log.WriteLine($"  Watch tables    {result.WatchTables}");
            log.WriteLine($"  External srcs   {result.ExternalSources}");
            // The HMI lines appear only when the project produced at least one HMI artifact.
            if (result.Screens + result.HmiTagTables + result.HmiOther > 0)
            {
                log.WriteLine($"  HMI screens     {result.Screens}");
                log.WriteLine($"  HMI tag tables  {result.HmiTagTables}");
                log.WriteLine($"  HMI other       {result.HmiOther}");
            }
            if (plan != null)
                log.WriteLine($"  Unchanged (kept) {result.Unchanged}");
            if (mirror)
                log.WriteLine($"  Removed (stale) {move.Removed.Count}");
            // At most ten failed removals are printed, with no count of the rest.
            if (move.RemoveFailed.Count > 0)
            {
                log.WriteLine();
                log.WriteLine($"WARNING: {move.RemoveFailed.Count} stale file(s) could not be removed (--mirror):");
                foreach (var item in move.RemoveFailed.Take(10))
                    log.WriteLine($"  {item}");
                log.WriteLine("Delete them by hand before scanning — this run counts as a partial success.");
            }

            // Artifacts the project has but this output lacks make the run partial;
            // exit 0 is reserved for "every artifact exported".
            if (result.Omissions.Count > 0)
            {
                log.WriteLine();
                log.WriteLine($"NOT EXPORTED — {result.Omissions.Count} artifact(s) exist in the project");
                log.WriteLine("but are absent from this output:");
                log.WriteLine();

                // Groups are printed in ascending category order, and items keep their order
                // within each group.
                foreach (var grp in result.Omissions.GroupBy(o => o.Category).OrderBy(g => g.Key))
                {
                    log.WriteLine($"  {grp.Key}:");
                    foreach (var o in grp)
                    {
                        var tag = o.Unrepresentable
                            ? " [Openness cannot export this at all]"
                            : "";
                        log.WriteLine($"    {o.Name} — {o.Reason}{tag}");
                    }
                }

                // An omission counts as fixable only if Openness can represent it and its reason
                // mentions "inconsistent" in any letter case.
                var fixable = result.Omissions.Count(o =>
                    !o.Unrepresentable &&
                    o.Reason.IndexOf("inconsistent", StringComparison.OrdinalIgnoreCase) >= 0);

                if (fixable > 0)
                {
                    log.WriteLine();
                    // The advice depends on whether this run already compiled: without --compile,
                    // compiling may help; after a compile, it will not.
                    if (!compileFirst)
                    {
                        log.WriteLine($"  {fixable} of these are only inconsistent — re-run WITH --compile");
                        log.WriteLine("  (or compile in TIA Portal first) and they will export.");
                    }
                    else
                    {
                        log.WriteLine($"  {fixable} artifact(s) remain inconsistent even after a successful compile.");
                        log.WriteLine("  Watch and force tables are not validated by the compiler, so this usually");
                        log.WriteLine("  means they reference a tag or address that no longer exists. Open them in");
                        log.WriteLine("  TIA Portal to see which entry is broken — recompiling will not help.");
                    }
                }

                // Shown only when the mirror pass actually deleted files in this run.
                if (move.Removed.Count > 0)
                {
                    log.WriteLine();
                    log.WriteLine("  With --mirror, an artifact listed above that an earlier run exported is no");
                    log.WriteLine("  longer in the folder either: it holds only what this run exported.");
                }

                log.WriteLine();
                log.WriteLine("Exiting 2 (partial success).");
                // Omissions are checked before every other exit condition, so any omission yields
                // 2 even if everything else succeeded.
                return 2;
            }

            // Nothing new but kept, verified artifacts is a clean incremental run.
            if (result.Total == 0 && result.Unchanged > 0)
            {
                log.WriteLine();
                log.WriteLine("Nothing changed since the previous export: every block, tag table and type is up to date.");
                // For example, an incremental run that kept 40 artifacts and exported none exits
                // 0, or 2 if a stale file could not be removed.
                return move.RemoveFailed.Count > 0 ? 2 : 0;
            }

            // Reached only when nothing was exported and nothing was kept, so this is exit 1 even
            // if stale files were deleted.
            if (result.Total == 0)
            {
                log.WriteLine();
                log.WriteLine("No artifacts were exported. Either the project has no PLC software, or");
                log.WriteLine("every block failed to export. This is reported as a failure, not a success.");
                return 1;
            }

            // Fewer files on disk than artifacts reported makes the run partial. Logs and
            // the manifest are not counted.
            var outputFiles = Directory.Exists(outputFolder)
                ? Directory.GetFiles(outputFolder, "*.*", SearchOption.AllDirectories).Count(f =>
                    !f.EndsWith(".log", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(Path.GetFileName(f), ".torvenex-export.json",
                        StringComparison.OrdinalIgnoreCase))
                : 0;
            // Every file in the destination counts, including kept ones and any left by earlier
            // runs, so this check only detects a shortfall. For example, 120 reported against 118
            // files gives exit 2.
            if (outputFiles < result.Total)
            {
                log.WriteLine();
                log.WriteLine($"WARNING: Openness reported {result.Total} artifacts but only {outputFiles} files");
                log.WriteLine("are present on disk. Treating this run as a partial success.");
                return 2;
            }

            // A mirror run whose delete pass failed leaves files of since-deleted objects
            // in the folder, so it is not ready either.
            if (move.RemoveFailed.Count > 0)
                return 2;
            // Exit 0 requires no omissions, no failed placements, no failed removals and at least
            // as many files as artifacts reported.
            return 0;
        }

        /// <summary>
        /// Adapts the TextWriter to the callback ExportMirror expects. includeUnlisted defaults to
        /// true here, but Run always passes an explicit value.
        /// </summary>
        internal static ExportMoveResult MoveTree(
            string source, string destination, bool mirror, ExportManifest? previous,
            TextWriter log, bool includeUnlisted = true)
            => ExportMirror.MoveTree(source, destination, mirror, previous,
                line => log.WriteLine(line), includeUnlisted);

        // The manifest describes only what ended up in the destination (the move
        // result's placed paths), with the Openness ModifiedDate per object keyed by its
        // path relative to the staging root.
        private static void WriteManifest(
            string stagingRoot, string outputFolder, string projectPath,
            ExportResult result, ExportMoveResult move, IncrementalExport? plan, TextWriter log)
        {
            // The trailing separator is trimmed so that Substring(root.Length + 1) skips exactly
            // one separator. With root C:\t\a and key C:\t\a\PLC_1\Blocks\Main.xml, the manifest
            // key is PLC_1/Blocks/Main.xml.
            var root = Path.GetFullPath(stagingRoot)
                .TrimEnd(Path.DirectorySeparatorChar);
            // Keys use ordinal comparison and forward slashes, so they must match the placed paths
            // in exactly that form.
            var sources = new System.Collections.Generic.Dictionary<string, DateTime>(StringComparer.Ordinal);
            foreach (var pair in result.ModifiedDates)
            {
                var full = Path.GetFullPath(pair.Key);
                // Requiring a longer path drops the root itself, and the prefix test drops dates
                // whose paths lie outside staging.
                if (full.Length > root.Length
                    && full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    sources[full.Substring(root.Length + 1).Replace('\\', '/')] = pair.Value;
            }
            try
            {
                // Incremental runs build the manifest through the plan; full runs build it fresh.
                // Both receive the placed paths, the date map and the project file name.
                var manifest = plan != null
                    ? plan.NextManifest(move.Placed, sources, Path.GetFileName(projectPath))
                    : ExportManifest.Build(outputFolder, move.Placed, sources, Path.GetFileName(projectPath));
                manifest.Write(outputFolder);
            }
            catch (Exception ex)
            {
                // The data is already exported; failing to record it weakens the next
                // run, it does not invalidate this one.
                log.WriteLine($"WARNING: could not write .torvenex-export.json: {ex.Message}");
            }
        }

        /// <summary>
        /// Prints nothing when mirroring is off. A skip reason takes precedence over the removal
        /// count, which is reported only when no skip was recorded.
        /// </summary>
        private static void ReportMirror(bool mirror, ExportMoveResult move, TextWriter log)
        {
            if (!mirror) return;
            if (move.MirrorSkipped != null)
            {
                log.WriteLine($"Mirror  : skipped — {move.MirrorSkipped}; nothing was removed.");
                return;
            }
            if (move.Removed.Count == 0)
            {
                log.WriteLine("Mirror  : no stale files.");
                return;
            }

            log.WriteLine($"Mirror  : removed {move.Removed.Count} stale file(s) the project no longer has:");
            // Lists the first MaxListed removed paths, with a count line for any beyond that.
            foreach (var path in move.Removed.Take(MaxListed))
                log.WriteLine($"  - {path}");
            if (move.Removed.Count > MaxListed)
                log.WriteLine($"  ... and {move.Removed.Count - MaxListed} more");
        }
    }
}
