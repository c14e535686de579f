using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json;
using JalroLin;
using JalroLin.Core.Runtime;
using JalroLin.Services;

namespace Torvenex.Verbs
{
    /// <summary>
    /// Everything in one Portal connection, in the order that works.
    ///
    ///   1. Hardware first  — signal modules are placeholders and the tags point at them,
    ///      so the modules must exist before tags or TIA cannot resolve the I/O addresses.
    ///   2. Tag tables      — by name, overwrite anything already there.
    ///   3. SCL blocks      — UDTs -> DBs -> FCs -> OBs in dependency order (the service
    ///      sorts; random order fails with "undefined UDT" mid-import).
    ///   4. HMI tags        — AFTER the SCL blocks. An HMI tag binds to a PLC symbol, and
    ///      the compiler refuses a binding the project cannot resolve, so a tag the
    ///      generated blocks provide must already exist when the panel's tags are
    ///      imported. This is the exact trap v18 hit, where every panel binding was
    ///      rejected. The PLC work is saved first, so a failure here costs nothing done
    ///      above it.
    ///   5. Compile everything and save.
    ///
    /// One connection matters: every round trip re-run the licence activation probe
    /// (activate/deactivate noise in the log) and fights the connection that was just
    /// disposed.
    /// </summary>
    public sealed class BuildVerb : IVerb
    {
        public string Name => "build";
        public string Summary => "Generate hardware, tags and SCL blocks into a project (WRITES; needs TIA Portal)";

        /// <summary>
        /// Uppercased block kind -> quoted name, for every block an .scl source defines.
        /// TYPE (a PLC data type, i.e. a UDT) is in this list: a UDT restructure is exactly
        /// the case that leaves orphans behind, and --delete-blocks is how they get removed.
        /// </summary>
        private static readonly Regex SclBlockHeader =
            new Regex(@"^\s*(ORGANIZATION_BLOCK|FUNCTION_BLOCK|DATA_BLOCK|FUNCTION|TYPE)\s+(""[^""]+""|[A-Za-z_][A-Za-z0-9_]*)",
                      RegexOptions.IgnoreCase | RegexOptions.Multiline);

        public string Usage => @"torvenex build <project.apXX> <source-folder> [options]

Applies a source folder to a project, in this order:
  1. hardware.json  — plug/remove signal modules and set their start addresses
  2. TagTables\*.xml — PLC tag tables (overwritten by name)
  3. HmiTags\*.xml   — HMI tag tables (needs the blocks, so it runs after them)
  4. compile         — every PLC and HMI target

The PLC work is saved before the HMI stage runs, so a failure there cannot roll back
the tag table and the generated blocks.

ARGUMENTS
  <project.apXX>    Target project. Version must match an installed Openness version.
  <source-folder>   Folder holding hardware.json, TagTables\ and .scl files.

OPTIONS
  --plc <name>      The PLC that receives the tag tables, SCL sources and deletes
                    (its name, device item or station). Required when the project
                    has more than one PLC: torvenex never picks one, so an unnamed or
                    unknown target fails with AMBIGUOUS_TARGET / NOT_FOUND and the
                    list of candidates, before anything is changed. Also selects the
                    station when hardware.json names none.
  --hmi <name>      The HMI that receives HmiTags\ (same rules as --plc).
  --dry-run         Print what WOULD happen — the SCL files and the block names
                    inside them, the tag tables, the hardware.json plan and the
                    delete list — then exit 0 without starting TIA Portal at all.
                    Costs seconds, opens nothing, modifies nothing. Run it first.
  --no-hardware     Skip step 1.
  --no-hmi-tags     Skip step 3 (HMI tag tables).
  --no-compile      Skip step 4.
  --keep-sources    Keep the external source files 'build' adds (one per .scl).
                    By default they are DELETED right after generation, because
                    leftover sources break TIA's Search and Cross-references.
                    Use 'torvenex clean-sources' to clean projects built earlier.
  --delete-blocks <a,b,c>
                    Delete these blocks by name after the SCL sources have been
                    generated. Use it when a restructure leaves the previous
                    program's blocks behind: they are orphans, but they still
                    compile and they still contain assignments to the same
                    outputs, so leaving them is how a project ends up with two
                    programs in it. Names only, never a pattern.
  --delete-types <a,b,c>
                    Delete these PLC data types (UDTs) by name, after the blocks above.
                    A restructure that renames or drops types leaves the old ones behind;
                    they are invisible until one references a constant the new tag table
                    no longer defines, and then the project stops compiling against a type
                    nobody calls. Multi-pass, so orphans that reference each other resolve.
  --messages <n>    How many compiler messages to print (default 60; 0 = all).
                    A restructure produces thousands and the default hides them.
  --no-backup       Skip the automatic zip backup. NOT recommended.
  --backup-dir <d>  Where to write the backup zip (default: beside the project folder).
  --allow-tia-running
                    Proceed even though a TIA Portal process is running. Only for
                    deliberate attach scenarios; you own the coordination then.
  --timeout <min>   Abort if the operation exceeds this many minutes (default 30).
  --trace           Print full stack traces on failure.

hardware.json FORMAT
  {
    ""station"": ""S7-1200 station_1"",
    ""remove"": [ ""U21"", ""U22"" ],
    ""modules"": [
      { ""articleNumber"": ""6ES7222-1BF32-0XB0"", ""name"": ""U21"",
        ""position"": 2, ""outputStartByte"": 2 }
    ]
  }

  ""station"" may be omitted: the station holding the target PLC is used. A named
  station must exist (no fallback) and must hold the --plc PLC when both are given.

  TIA Portal must be CLOSED (the project cannot be open in the UI).

EXIT CODES
  0  built and compiled clean      2  built, but the compile reported errors
  1  failed (restore the backup)

EXAMPLE
  torvenex build ""...\MyProject.ap21"" ""...\PLC Source""
  torvenex build ""...\Line2.ap19"" ""...\Line2 Source"" --plc PLC_Line2 --hmi HMI_Line2";

        public int Run(VerbArgs args, TextWriter log)
        {
            var projectPath = Path.GetFullPath(args.PositionalAt(0, "project.apXX"));
            var sourceFolder = Path.GetFullPath(args.PositionalAt(1, "source-folder"));
            var backup = !args.HasFlag("no-backup");
            var doHardware = !args.HasFlag("no-hardware");
            var doCompile = !args.HasFlag("no-compile");
            var skipHmiTags = args.HasFlag("no-hmi-tags");
            var keepSources = args.HasFlag("keep-sources");
            // A whole number of minutes; the default of 30 applies when --timeout is not given.
            var timeout = TimeSpan.FromMinutes(args.GetInt("timeout", 30));

            // The Portal project a "PLC" resolves on. Omit it on a one-PLC project; on anything
            // else torvenex refuses, because the old "first device item" pick is how a restructure ends
            // up writing generated blocks onto a machine the operator did not ask for.
            var plcName = args.GetString("plc");
            // The HMI on the project. A panel's tags point at tags this same build generates,
            // so without a name torvenex can import them onto the wrong panel, or into the PLC.
            var hmiName = args.GetString("hmi");

            // Exact block names to remove once generation is done. A small explicit set,
            // not a pattern: a wildcard here would delete the wrong block.
            var blocksToDelete = (args.GetString("delete-blocks") ?? "")
                .Split(new[] { ',' })
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();
            // PLC data types (UDTs), same rule: exact names only, never a pattern.
            var typesToDelete = (args.GetString("delete-types") ?? "")
                .Split(new[] { ',' })
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();

            if (!Directory.Exists(sourceFolder))
                throw new DirectoryNotFoundException("Source folder not found: " + sourceFolder);

            // Sorted by path so generation order and log output are the same on every run,
            // whatever order the file system returns.
            var sclFiles = Directory.GetFiles(sourceFolder, "*.scl").OrderBy(f => f).ToList();
            var tagFolder = Path.Combine(sourceFolder, "TagTables");
            var hardwareFile = Path.Combine(sourceFolder, "hardware.json");

            // The dry run returns before the Openness version is resolved, the Portal check and
            // the backup, so it works without TIA Portal installed.
            if (args.HasFlag("dry-run"))
                return DryRun(projectPath, sourceFolder, sclFiles, tagFolder, hardwareFile,
                              blocksToDelete, doHardware, skipHmiTags, doCompile, plcName, hmiName, log);

            var opennessVersion = OpennessSession.ResolveRequiredVersion(projectPath);

            log.WriteLine("Project : " + projectPath);
            log.WriteLine("Source  : " + sourceFolder);
            log.WriteLine("Openness: " + opennessVersion.DisplayName);
            log.WriteLine($"Found   : {sclFiles.Count} SCL source(s), " +
                          $"{(Directory.Exists(tagFolder) ? Directory.GetFiles(tagFolder, "*.xml").Length : 0)} tag table(s), " +
                          "hardware.json " + (File.Exists(hardwareFile) ? "yes" : "no"));
            log.WriteLine();

            // Checked before the backup, so a running Portal stops the build before any zip is
            // written.
            TiaGuard.EnsurePortalClosed(args.HasFlag("allow-tia-running"));

            if (backup)
            {
                var zip = BackupProject(projectPath, args.GetString("backup-dir"), log);
                log.WriteLine("Backup  : " + zip);
                log.WriteLine();
            }
            else
            {
                log.WriteLine("WARNING: --no-backup set. If this goes wrong there is no automatic way back.");
                log.WriteLine();
            }

            HardwarePlan hardwarePlan = null;
            // Parsed before the project is opened, so a malformed hardware.json throws without
            // starting a Portal session.
            if (doHardware && File.Exists(hardwareFile))
                hardwarePlan = JsonConvert.DeserializeObject<HardwarePlan>(File.ReadAllText(hardwareFile));

            log.WriteLine("Opening project (TIA Portal must be closed). First run may show a security dialog.");
            log.WriteLine();

            var sw = Stopwatch.StartNew();
            var errors = 0;
            var warnings = 0;
            var compileMessages = new List<string>();
            string hmiTagError = null;

            OpennessSession.WithProject(projectPath, log.WriteLine, svc =>
            {
                // The PLC name is resolved here whenever a later step will need it, so an
                // ambiguous or unknown --plc fails before any module, tag or block is written. A
                // hardware plan with no station also needs it, because the station is then taken
                // from the PLC.
                if (Directory.Exists(tagFolder) || sclFiles.Count > 0 || blocksToDelete.Count > 0 || typesToDelete.Count > 0
                    || (hardwarePlan != null && string.IsNullOrWhiteSpace(hardwarePlan.station))
                    || !string.IsNullOrWhiteSpace(plcName))
                {
                    // Say it before anything is written, so the log shows what is about to change.
                    log.WriteLine("Target  : PLC " + svc.ResolvePlcName(plcName));
                }

                var hmiTags = Path.Combine(sourceFolder, "HmiTags");
                // The HMI is only announced when HmiTags holds at least one device folder; a
                // project without any HMI station throws NotSupportedException, which is ignored
                // here because there is nothing to target.
                if (!skipHmiTags && Directory.Exists(hmiTags) && Directory.GetDirectories(hmiTags).Length > 0)
                {
                    try { log.WriteLine("Target  : HMI " + svc.ResolveHmiName(hmiName)); }
                    catch (NotSupportedException) { /* no HMI station at all: nothing to target */ }
                }
                log.WriteLine();

                // 1. Hardware BEFORE anything else. The tags reference the module signals, and
                //    the block generation depends on both. Doing this last or in the middle is
                //    the v14/v18 conflict trap this whole tool exists to avoid.
                if (hardwarePlan != null)
                {
                    log.WriteLine("Hardware:");
                    var hw = svc.ApplyModules(hardwarePlan.station, hardwarePlan.remove, hardwarePlan.modules, plcName);
                    foreach (var r in hw.Removed)     log.WriteLine("  - removed " + r);
                    foreach (var a in hw.Added)       log.WriteLine("  + added   " + a);
                    foreach (var m in hw.Readdressed) log.WriteLine("  ~ address " + m);

                    // Problems are checked only after all module edits are logged, so the log
                    // lists exactly which edits already happened before the stop.
                    if (hw.Problems.Count > 0)
                    {
                        foreach (var p in hw.Problems) log.WriteLine("  ! " + p);
                        throw new InvalidOperationException(
                            $"{hw.Problems.Count} hardware problem(s); stopped before touching the software. " +
                            "The project is unchanged apart from any module edits listed above — restore the backup if unsure.");
                    }
                    log.WriteLine();
                }

                if (Directory.Exists(tagFolder))
                {
                    log.WriteLine("Tag tables:");
                    var imported = svc.ImportPlcTagTables(tagFolder, plcName);
                    log.WriteLine($"  {imported} imported");
                    log.WriteLine();
                }

                if (sclFiles.Count > 0)
                {
                    log.WriteLine("SCL sources:");
                    foreach (var scl in sclFiles)
                    {
                        var generated = svc.GenerateBlocksFromScl(scl, plcName);
                        log.WriteLine($"  {Path.GetFileName(scl)} -> {generated.Count} block(s): {string.Join(", ", generated)}");
                    }

                    log.WriteLine();

                    // Generation leaves one external source per block. Keep them and TIA's Search
                    // and Cross-references skip assignments in those sources ("some objects could
                    // not be taken into account"). Clean by default; --keep-sources opts out.
                    if (!keepSources)
                    {
                        log.WriteLine("External sources (cleanup, --keep-sources to skip):");
                        // Source names are taken from the .scl file names without extension, so
                        // the cleanup only removes external sources that match a file in this
                        // folder.
                        var names = sclFiles.Select(f => Path.GetFileNameWithoutExtension(f)).ToList();
                        var removed = svc.DeleteExternalSources(names, false, plcName);
                        log.WriteLine($"  {removed.Count} removed");
                        log.WriteLine();
                    }
                }

                if (blocksToDelete.Count > 0)
                {
                    log.WriteLine("Obsolete blocks:");
                    var (deleted, notFound) = svc.DeleteBlocks(blocksToDelete, plcName);
                    foreach (var d in deleted)  log.WriteLine("  - deleted " + d);
                    foreach (var n in notFound) log.WriteLine("  ? not found (already gone?) " + n);
                    log.WriteLine();
                }

                if (typesToDelete.Count > 0)
                {
                    log.WriteLine("Obsolete PLC data types:");
                    var (deleted, notFound) = svc.DeleteTypes(typesToDelete, plcName);
                    foreach (var d in deleted)  log.WriteLine("  - deleted " + d);
                    foreach (var n in notFound) log.WriteLine("  ? kept " + n);
                    log.WriteLine();
                }

                // Save the PLC work BEFORE the HMI stage. A failure in HMI tag import or the
                // panel compile must not be able to roll back tags, modules and blocks above —
                // one failed stage discarded all of that last time.
                log.WriteLine("Saving the PLC work before continuing...");
                // This save runs before the HMI try block, so an HMI exception caught below cannot
                // undo the tag tables, modules or blocks written above.
                svc.SaveProject();
                log.WriteLine();

                var hmiTagsFolder = Path.Combine(sourceFolder, "HmiTags");
                if (!skipHmiTags && Directory.Exists(hmiTagsFolder))
                {
                    // AFTER the SCL blocks on purpose. An HMI tag binds to a PLC symbol and the
                    // compiler rejects a binding the project cannot resolve, so a tag the
                    // generated blocks provide must already exist when the panel's tags are
                    // imported — the v18 trap, where every panel binding compiled as rejected.
                    log.WriteLine("HMI tags:");
                    // One folder per HMI device. A failure here is reported but does NOT throw:
                    // the PLC side was already saved above, and discarding an hour of tags work
                    // because a panel binding was rejected is what the swallowed-exception bug cost.
                    try
                    {
                        foreach (var hmiFolder in Directory.GetDirectories(hmiTagsFolder))
                        {
                            var deviceName = Path.GetFileName(hmiFolder);
                            var (count, failures) = svc.ImportHmiTags(hmiFolder, deviceName, hmiName);
                            log.WriteLine($"  {deviceName}: {count} tag(s) imported, {failures.Count} failed");
                            foreach (var f in failures.Take(10)) log.WriteLine("    ! " + f);
                            if (failures.Count > 10) log.WriteLine($"    ... and {failures.Count - 10} more");
                            // Only the last device with failures is recorded, but any non-null
                            // value is enough to print the failure banner after the run.
                            if (failures.Count > 0) hmiTagError = $"{failures.Count} tag(s) failed to import";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures raised through reflection arrive wrapped in
                        // TargetInvocationException, whose own message says nothing useful, so the
                        // inner message is reported when there is one.
                        hmiTagError = (ex as System.Reflection.TargetInvocationException)?.InnerException?.Message ?? ex.Message;
                        log.WriteLine("  FAILED: " + hmiTagError);
                        log.WriteLine("  The PLC work above is already saved and is unaffected.");
                    }
                    log.WriteLine();
                }

                if (doCompile)
                {
                    log.WriteLine("Compile:");
                    // No device filter: every PLC and every HMI, so a row imported above cannot
                    // compile here as an unresolved binding.
                    var (e, w, msgs) = svc.CompileEverything();
                    errors = e; warnings = w; compileMessages = msgs;
                    log.WriteLine();
                }

                // The second save keeps the HMI tags and the compile results; the earlier save
                // only covered the PLC stages.
                svc.SaveProject();
                return true;
            }, timeout);

            sw.Stop();

            if (compileMessages.Count > 0)
            {
                var limit = args.GetInt("messages", 60);
                // A limit of zero or below shows every message; any positive value caps the list,
                // for example 60 of 2,500 messages prints 60 and then "... and 2440 more".
                var shown = limit <= 0 ? compileMessages.Count : limit; // 0 = all
                log.WriteLine("COMPILER MESSAGES");
                foreach (var m in compileMessages.Take(shown))
                    log.WriteLine("  " + m);
                if (compileMessages.Count > shown)
                    log.WriteLine($"  ... and {compileMessages.Count - shown} more (use --messages 0 for all)");
                log.WriteLine();
            }

            log.WriteLine($"Done in {sw.Elapsed.TotalSeconds:0.#}s.");

            if (hmiTagError != null)
            {
                log.WriteLine();
                log.WriteLine("HMI TAG IMPORT FAILED — the PLC side is saved, the panel tags are not:");
                log.WriteLine("  " + hmiTagError);
            }

            // Without a compile there is no error count to judge, so the exit code is 0 even
            // though nothing was checked.
            if (!doCompile)
            {
                log.WriteLine("Not compiled (--no-compile). Compile before trusting anything here.");
                return 0;
            }

            // Exit code 2 separates a finished build with compile errors from a failure, which
            // surfaces as an exception rather than a return value.
            if (errors > 0)
            {
                log.WriteLine($"COMPILE FAILED: {errors} error(s), {warnings} warning(s).");
                log.WriteLine("The blocks are in the project but it will not download until these are fixed.");
                return 2;
            }

            log.WriteLine($"Compiled clean: 0 errors, {warnings} warning(s).");
            return 0;
        }

        /// <summary>
        /// What a build would do, without opening TIA Portal, taking a lock or writing a byte.
        /// A real import is the slow and riskiest path, so this is how a source folder is
        /// checked first: it reads the files on disk and nothing else. Exit 0 because there is
        /// no build to fail.
        /// </summary>
        private static int DryRun(string projectPath, string sourceFolder,
            List<string> sclFiles, string tagFolder, string hardwareFile,
            List<string> blocksToDelete, bool doHardware, bool skipHmiTags, bool doCompile,
            string plcName, string hmiName, TextWriter log)
        {
            log.WriteLine("DRY RUN — nothing opened, nothing modified, TIA Portal not started.");
            log.WriteLine();
            log.WriteLine("Project : " + projectPath);
            log.WriteLine("Source  : " + sourceFolder);
            log.WriteLine("PLC     : " + (string.IsNullOrWhiteSpace(plcName)
                ? "(not named — must be the project's only PLC)" : plcName));
            log.WriteLine("HMI     : " + (string.IsNullOrWhiteSpace(hmiName)
                ? "(not named — must be the project's only HMI)" : hmiName));
            log.WriteLine();

            if (doHardware && File.Exists(hardwareFile))
            {
                log.WriteLine("Hardware plan (hardware.json):");
                try
                {
                    var plan = JsonConvert.DeserializeObject<HardwarePlan>(File.ReadAllText(hardwareFile));
                    log.WriteLine("  station: " + (plan.station ?? "(not set)"));
                    // A hardware.json that sets "remove" or "modules" to null leaves the list null
                    // here; the resulting exception is caught below and reported as a parse
                    // failure.
                    log.WriteLine("  remove : " + (plan.remove.Count == 0 ? "(none)" : string.Join(", ", plan.remove)));
                    if (plan.modules.Count == 0) log.WriteLine("  add    : (none)");
                    foreach (var m in plan.modules)
                        log.WriteLine($"  add    : {m.Name} ({m.ArticleNumber}) at position {m.Position}");
                }
                catch (Exception ex)
                {
                    // A malformed plan is exactly what a dry run is for: catch it before the
                    // expensive real run does.
                    log.WriteLine("  ! hardware.json could not be parsed: " + ex.Message);
                    log.WriteLine("  A real run would fail on this before touching the software.");
                }
                log.WriteLine();
            }

            var tagTables = Directory.Exists(tagFolder)
                ? Directory.GetFiles(tagFolder, "*.xml").OrderBy(f => f).ToList()
                : new List<string>();
            log.WriteLine($"Tag tables ({tagTables.Count}):");
            foreach (var f in tagTables)
            {
                // The name inside the XML is what gets created; the file name often differs.
                var name = ReadTagTableName(f) ?? Path.GetFileNameWithoutExtension(f);
                log.WriteLine($"  {name}  ({Path.GetFileName(f)})");
            }
            log.WriteLine();

            log.WriteLine($"SCL sources ({sclFiles.Count}):");
            foreach (var scl in sclFiles)
            {
                log.WriteLine($"  {Path.GetFileName(scl)}");
                // Each header in a file is listed, so one .scl defining several blocks or types
                // shows all of them. Quoted names keep spaces and lose only their quotes.
                foreach (Match m in SclBlockHeader.Matches(File.ReadAllText(scl)))
                {
                    var kind = m.Groups[1].Value.ToUpperInvariant();
                    var name = m.Groups[2].Value.Trim('"');
                    log.WriteLine($"    {kind,-18} {name}");
                }
            }
            log.WriteLine();

            if (blocksToDelete.Count > 0)
            {
                log.WriteLine($"Would DELETE after generation ({blocksToDelete.Count}):");
                foreach (var b in blocksToDelete) log.WriteLine("  " + b);
                log.WriteLine();
            }

            var hmiTags = Path.Combine(sourceFolder, "HmiTags");
            if (!skipHmiTags && Directory.Exists(hmiTags))
            {
                var folders = Directory.GetDirectories(hmiTags);
                log.WriteLine($"HMI tag tables ({folders.Length}):");
                foreach (var f in folders)
                    log.WriteLine($"  {Path.GetFileName(f)}: {Directory.GetFiles(f, "*.xml").Length} tag file(s)");
                log.WriteLine();
            }

            log.WriteLine(doCompile
                ? "Would then compile every PLC and HMI target and save."
                : "Would NOT compile (--no-compile) — remember to compile before trusting the result.");
            log.WriteLine();
            log.WriteLine("Dry run complete. Re-run without --dry-run to apply.");
            return 0;
        }

        /// <summary>The tag-table name is inside the XML and need not match the file name.</summary>
        private static string ReadTagTableName(string xmlPath)
        {
            try
            {
                var doc = XDocument.Load(xmlPath);
                // The name comes from the first root child whose element name starts with
                // "SW.Tags.", read from its AttributeList/Name. Any missing step yields null, and
                // the caller then uses the file name.
                return doc.Root?.Elements()
                    .FirstOrDefault(e => e.Name.LocalName.StartsWith("SW.Tags.", StringComparison.Ordinal))
                    ?.Element("AttributeList")?.Elements()
                    .FirstOrDefault(e => e.Name.LocalName == "Name")?.Value?.Trim();
            }
            catch { return null; }
        }

        /// <summary>Zip the whole project folder before anything is written.</summary>
        internal static string BackupProject(string projectPath, string backupDir, TextWriter log)
        {
            // 'pre-write' in the reason marks this as the safety net taken before building,
            // so it is never confused with a deliberate named backup.
            var info = ProjectBackup.Create(projectPath, backupDir, log, "pre-write (torvenex build)");
            // Keeps at most 20 backups for this project, so repeated builds do not fill the disk.
            ProjectBackup.Prune(projectPath, backupDir, ProjectBackup.DefaultKeep);
            return info.ZipPath;
        }

        /// <summary>
        /// Field names are in lower case so they line up with the keys used in hardware.json. The
        /// lists start empty, so keys left out of the file still give empty lists.
        /// </summary>
        private sealed class HardwarePlan
        {
            public string station;
            public List<string> remove = new List<string>();
            public List<ModuleSpec> modules = new List<ModuleSpec>();
        }
    }
}
