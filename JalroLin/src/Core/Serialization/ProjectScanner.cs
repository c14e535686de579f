using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Models;

namespace JalroLin.Core.Serialization;

/// <summary>
/// Scans a TIA Portal export folder — a tree holding one subfolder per PLC
/// (<c>PLC_0</c>, <c>PLC_1</c>, ...) or HMI device — and serialises every
/// SimaticML XML file found to an agent-readable JSON artifact on disk.
///
/// Folder schema:
/// <code>
/// TiaExported/                      the exports folder (scan target)
///   PLC_0/
///     Blocks/  Types/  TagTables/  ...    one or more of these category folders
/// </code>
/// Every <c>.xml</c> file under each known category folder is parsed — the
/// category is taken from the folder name, never from the XML content, so a
/// fresh torvenex export scans correctly with no configuration.
///
/// Output layout written beneath the output folder:
/// <code>
/// project.json    ProjectJson summary: counts, fidelity rollup, block index
/// index.jsonl     one line per block: { id, plc, category, type, name, number?, lang, file }
/// blocks/PLC_0_FB_120.json   one full artifact per block
/// </code>
///
/// Per-scan staging state is held in thread-static fields, so concurrent
/// scans on different threads do not share it.
/// </summary>
public static class ProjectScanner
{
    /// <summary>Tool version stamped into every artifact header.</summary>
    public const string Version = "0.2.0";

    private static readonly string[] Categories =
        { "Blocks", "Types", "TagTables", "WatchTables", "ExternalSources" };

    /// <summary>HMI category folders, parsed by <see cref="HmiJson"/>.</summary>
    private static readonly string[] HmiCategories =
        { "Screens", "ScreenTemplates", "ScreenPopups", "HmiTags", "Connections",
          "Cycles", "TextLists", "GraphicLists", "VBScripts" };

    /// <summary>HMI files directly in the device folder (no category folder).</summary>
    private static readonly string[] HmiDeviceFiles =
        { "ScreenGlobalElements.xml", "ScreenOverview.xml" };

    /// <summary>
    /// Scans <paramref name="exportsFolder"/> and writes the artifact tree
    /// under <paramref name="outputFolder"/>.
    /// </summary>
    /// <param name="exportsFolder">Folder holding one subfolder per PLC.</param>
    /// <param name="outputFolder">Folder to receive project.json, index.jsonl and blocks/.</param>
    /// <param name="log">Optional progress sink (one line per PLC and category).</param>
    /// <returns>The report also written as <c>project.json</c>.</returns>
    public static ScanReport Scan(string exportsFolder, string outputFolder, Action<string>? log = null)
        => Scan(exportsFolder, outputFolder, log, new ScanOptions());

    /// <summary>
    /// Scan with explicit options (incremental parse cache and parallelism).
    /// </summary>
    public static ScanReport Scan(string exportsFolder, string outputFolder, Action<string>? log, ScanOptions options)
    {
        log ??= _ => { };
        options ??= new ScanOptions();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // A MaxParallelism of zero or less means one worker per logical processor.
        var degree = options.MaxParallelism > 0 ? options.MaxParallelism : Environment.ProcessorCount;
        exportsFolder = Path.GetFullPath(exportsFolder);
        outputFolder = Path.GetFullPath(outputFolder);
        if (!Directory.Exists(exportsFolder))
            throw new DirectoryNotFoundException($"Exports folder not found: {exportsFolder}");

        var report = new ScanReport
        {
            SourceFolder = exportsFolder,
            OutputFolder = outputFolder,
            GeneratedUtc = DateTime.UtcNow,
        };

        var blocksOut = Path.Combine(outputFolder, "blocks");
        Directory.CreateDirectory(blocksOut);
        var indexPath = Path.Combine(outputFolder, "index.jsonl");
        // Shared by every device, so an id must be unique across the whole project, not just
        // within one PLC or HMI folder.
        var seenIds = new Dictionary<string, string>(StringComparer.Ordinal);   // id -> first source file

        var plcConstants = CollectPlcConstants(exportsFolder, degree, log);
        var constantsCount = plcConstants.Values.Sum(c => c.Count);
        if (constantsCount > 0)
            log($"Resolved {constantsCount} PLC user constant(s) for array bounds");

        // The cache key names the constants of the exports tree this scan
        // covers, so it is built for the scan.
        var cache = options.Incremental ? new ParseCache(
            Path.Combine(outputFolder, ".parse-cache"),
            ConstantsHash(plcConstants)) : null;
        // Every file is parsed up front, in parallel, before the sequential loop below. The loop
        // then only looks up results, so index.jsonl and project.json keep folder order whatever
        // the thread count.
        _prebuilt = PrebuildPlcRecords(exportsFolder, plcConstants, cache, degree, log);
        // HMI files are prebuilt the same way. The prebuilt skips folders that count as PLC
        // folders, which matches the PLC-wins rule in the loop below.
        _prebuiltHmi = PrebuildHmiRecords(exportsFolder, degree);
        var buildTime = sw.Elapsed;

        // The staging fields must be set before any device is scanned. When _pendingWrites is
        // null, WriteBlockFile writes straight to disk instead of batching.
        _written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _pendingWrites = new List<(string Name, JObject Record)>();
        _writeDegree = degree;
        _writeClock = new System.Diagnostics.Stopwatch();
        _cache = cache;
        using (var index = new StreamWriter(indexPath, append: false, new UTF8Encoding(false)))
        {
            // Devices are sorted case-insensitively so the index line order stays the same on
            // every run and every machine.
            foreach (var deviceFolder in Directory.GetDirectories(exportsFolder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                var device = Path.GetFileName(deviceFolder);
                var isPlc = Categories.Any(c => Directory.Exists(Path.Combine(deviceFolder, c)));
                var isHmi = HmiCategories.Any(c => Directory.Exists(Path.Combine(deviceFolder, c)))
                            || HmiDeviceFiles.Any(f => File.Exists(Path.Combine(deviceFolder, f)));

                // A folder can't honestly be both, but if one somehow is, the
                // PLC classification wins (Blocks/ is exclusive to PLC exports)
                // and the conflict is reported.
                if (isPlc && isHmi)
                    report.Diagnostics.Add($"Folder '{device}' has both PLC and HMI category folders — " +
                                           "treated as a PLC. A torvenex export never produces this; check the folder layout.");

                if (isPlc)
                    ScanPlcDevice(report, deviceFolder, device, exportsFolder, blocksOut, index, seenIds, ConstantsFor(plcConstants, device), log);
                else if (isHmi)
                    ScanHmiDevice(report, deviceFolder, device, exportsFolder, blocksOut, index, seenIds, log);
                else
                {
                    report.Diagnostics.Add($"Folder '{device}' contains no known PLC or HMI export categories — skipped.");
                    log($"skip {device} (no known export categories)");
                }
            }
        }

        // Parse/load accounting.
        foreach (var b in _prebuilt.Values)
        {
            // The counting is done once here from the prebuilt set, after all workers have
            // finished. Only PLC builds carry FromCache, so HMI files never count as parsed or
            // reused.
            if (b.FromCache) report.ReusedCount++;
            else report.ParsedCount++;
        }

        // This writes the last batch, which is smaller than WriteBatch. The pruning below runs
        // only after it.
        FlushBlockFiles(blocksOut, _pendingWrites, degree);
        var writeTime = _writeClock.Elapsed;
        // Index time is what is left over: the total so far, minus the prebuild time, minus the
        // time spent inside the flushes.
        var indexTime = sw.Elapsed - buildTime - writeTime;

        // Prune artifacts whose source disappeared (incremental scans): every
        // artifact is named by its id, so "written during this scan" is the
        // keep set. A full scan rewrites all of them, so its prune is a no-op.
        foreach (var f in Directory.GetFiles(blocksOut, "*.json"))
        {
            // _written holds file names, not paths, compared case-insensitively, matching how
            // BlockId.ToFileName names artifacts.
            if (!_written.Contains(Path.GetFileName(f)))
            {
                File.Delete(f);
                report.PrunedCount++;
            }
        }
        // Cache entries not touched during this scan are discarded here.
        cache?.Prune();
        if (options.Incremental)
            report.Diagnostics.Add($"Delta scan: {report.ParsedCount} parsed, " +
                                   $"{report.ReusedCount} unchanged (reused), {report.PrunedCount} removed.");
        log($"delta: {report.ParsedCount} parsed, {report.ReusedCount} reused, {report.PrunedCount} pruned");

        WriteProjectJson(report, outputFolder);

        // The thread-static staging is cleared so a later scan, or a direct call on this thread,
        // never reuses this scan's records or keep-set.
        _prebuilt = null;
        _prebuiltHmi = null;
        _written = null;
        _pendingWrites = null;
        _writeClock = null;
        _cache = null;
        sw.Stop();
        log(FormattableString.Invariant($"scan: {report.ArtifactCount + report.HmiArtifactCount} artifact(s) in {sw.Elapsed.TotalSeconds:0.00} s ") +
            FormattableString.Invariant($"(parse {buildTime.TotalSeconds:0.00} s, index {indexTime.TotalSeconds:0.00} s, ") +
            FormattableString.Invariant($"write {writeTime.TotalSeconds:0.00} s; {degree} thread(s))"));
        return report;
    }

    /// <summary>Incremental cache format version — bump to discard stale entries.</summary>
    public const int CacheFormat = 3;

    /// <summary>Minimum cache format accepted as trusted.</summary>
    public const int MinimumTrustedFormat = 3;

    /// <summary>Record revision stamped into every block artifact.</summary>
    public const int RecordRevision = 2;

    // Write staging: records gathered per scan, flushed through a
    // parallel, content-compared writer (see FlushBlockFiles).
    [ThreadStatic] private static Dictionary<string, BuildResult>? _prebuilt;
    [ThreadStatic] private static Dictionary<string, HmiBuild>? _prebuiltHmi;
    [ThreadStatic] private static HashSet<string>? _written;
    [ThreadStatic] private static List<(string Name, JObject Record)>? _pendingWrites;
    [ThreadStatic] private static int _writeDegree;
    [ThreadStatic] private static System.Diagnostics.Stopwatch? _writeClock;
    [ThreadStatic] private static ParseCache? _cache;

    /// <summary>Block artifacts are staged and flushed in bounded batches so a
    /// multi-thousand-block project never sits fully in memory.</summary>
    private const int WriteBatch = 256;

    /// <summary>
    /// Parses every PLC block file exactly once, across all threads, and caches
    /// the built record paired with its diagnostics (load error / parse error).
    /// <see cref="ProcessFile"/> then consumes these sequentially, so the index
    /// stream and project.json keep folder order.
    /// </summary>
    private static Dictionary<string, BuildResult> PrebuildPlcRecords(string exportsFolder, Dictionary<string, Dictionary<string, string>> plcConstants, ParseCache? cache, int parallelism, Action<string> log)
    {
        var tasks = new List<(string File, string Plc, string CategoryFolder)>();
        foreach (var deviceFolder in Directory.GetDirectories(exportsFolder))
        {
            // The same PLC test as in Scan, so only files that ScanPlcDevice will process get
            // prebuilt.
            if (!Categories.Any(c => Directory.Exists(Path.Combine(deviceFolder, c))))
                continue;
            var plc = Path.GetFileName(deviceFolder);
            // Iterate Categories in its fixed order so the task list is deterministic
            // regardless of parallelism; within a category, XML order doesn't affect output.
            foreach (var category in Categories)
            {
                var folder = Path.Combine(deviceFolder, category);
                if (!Directory.Exists(folder)) continue;
                foreach (var file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories))
                    tasks.Add((file, plc, folder));
            }
        }

        var results = new System.Collections.Concurrent.ConcurrentDictionary<string, BuildResult>(StringComparer.OrdinalIgnoreCase);
        var opts = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = parallelism > 0 ? parallelism : Environment.ProcessorCount };
        System.Threading.Tasks.Parallel.ForEach(tasks, opts, w =>
        {
            // Each PLC resolves only against its own constants. A PLC with no TagTables gets the
            // shared empty set.
            results[w.File] = BuildPlcRecord(w.File, w.Plc, w.CategoryFolder, exportsFolder, ConstantsFor(plcConstants, w.Plc), cache);
        });
        // The result is copied into a plain dictionary with the same case-insensitive comparer, so
        // later lookups by path match regardless of letter case.
        return new Dictionary<string, BuildResult>(results, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>HMI counterpart of <see cref="PrebuildPlcRecords"/> — pure in
    /// (file, device); the load error travels with the record.</summary>
    private static Dictionary<string, HmiBuild> PrebuildHmiRecords(string exportsFolder, int parallelism)
    {
        var tasks = new List<(string File, string Device)>();
        foreach (var deviceFolder in Directory.GetDirectories(exportsFolder))
        {
            // A folder that has any PLC category is skipped here, even if it also has HMI folders.
            // This mirrors the PLC-wins rule in Scan.
            if (Categories.Any(c => Directory.Exists(Path.Combine(deviceFolder, c))))
                continue;
            var device = Path.GetFileName(deviceFolder);
            foreach (var category in HmiCategories)
            {
                var folder = Path.Combine(deviceFolder, category);
                if (!Directory.Exists(folder)) continue;
                foreach (var file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories))
                    tasks.Add((file, device));
            }
            foreach (var file in HmiDeviceFiles)
            {
                var path = Path.Combine(deviceFolder, file);
                if (File.Exists(path)) tasks.Add((path, device));
            }
        }

        var results = new System.Collections.Concurrent.ConcurrentDictionary<string, HmiBuild>(StringComparer.OrdinalIgnoreCase);
        var opts = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = parallelism > 0 ? parallelism : Environment.ProcessorCount };
        System.Threading.Tasks.Parallel.ForEach(tasks, opts, w =>
        {
            var build = new HmiBuild();
            // Any load or build exception is stored with the record. ProcessHmiFile turns it into
            // a failure artifact.
            try { build.Record = HmiJson.Build(System.Xml.Linq.XDocument.Load(w.File), w.Device, Relative(exportsFolder, w.File)); }
            catch (Exception ex) { build.LoadError = ex.Message; }
            results[w.File] = build;
        });
        return new Dictionary<string, HmiBuild>(results, StringComparer.OrdinalIgnoreCase);
    }

    private sealed class HmiBuild
    {
        public JObject? Record;
        public string? LoadError;
    }

    /// <summary>
    /// Writes staged block artifacts in parallel, one task per target file;
    /// a file is rewritten only when its content differs.
    /// </summary>
    private static void FlushBlockFiles(string blocksOut, List<(string Name, JObject Record)> pending, int parallelism)
    {
        if (pending == null || pending.Count == 0) return;
        // The stopwatch is started and stopped around each flush, so it adds up the write time
        // across all batches.
        _writeClock?.Start();
        // Grouped by target name, in enumeration order within each group, so the
        // LAST block written to any one file is still the last enumerated.
        var groups = pending
            .Select((w, i) => (w.Name, w.Record, i))
            .GroupBy(w => w.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderBy(w => w.i).ToList())
            .ToList();
        var opts = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = parallelism > 0 ? parallelism : Environment.ProcessorCount };
        // Each group is written by one task, one file after another. No two tasks ever write the
        // same target file, and the last staged record for a name is the one left on disk.
        System.Threading.Tasks.Parallel.ForEach(groups, opts, g =>
        {
            foreach (var w in g) WriteRecordFile(blocksOut, w.Name, w.Record);
        });
        // The staging list is cleared in place so WriteBlockFile can keep adding to the same
        // instance.
        pending.Clear();
        _writeClock?.Stop();
    }

    /// <summary>One file's build: consult the cache, else load + parse + build
    /// and store. Pure in (file, plc, categoryFolder, exportsRoot, constants),
    /// so a cache hit equals a fresh build.
    ///
    /// <para><paramref name="constants"/> is this PLC's own bundle, so two
    /// PLCs never share a cache entry.</para></summary>
    internal static BuildResult BuildPlcRecord(string file, string plc, string categoryFolder, string exportsRoot, Dictionary<string, string> constants, ParseCache? cache)
    {
        var rel = Relative(exportsRoot, file);
        var group = BlockId.GroupPathOf(categoryFolder, file);
        string? key = null;
        if (cache != null)
        {
            // The key covers the file, the owning PLC, its group and its relative path. The same
            // XML under another PLC or folder therefore gets its own entry.
            key = cache.KeyFor(file, plc + "|" + group + "|" + rel);
            if (cache.Get(key) is { } hit)
                return new BuildResult
                {
                    Record = hit["record"] as JObject,
                    ParseError = (string?)hit["parseError"],
                    LoadError = (string?)hit["loadError"],
                    SerializeError = (string?)hit["serializeError"],
                    FromCache = true,
                };
        }

        var result = new BuildResult();
        try
        {
            var doc = SimaticMlDocument.Load(file);
            result.ParseError = doc.ParseError;
            try { result.Record = BlockJson.Build(doc, plc, group, rel, constants); }
            catch (Exception ex) { result.SerializeError = ex.Message; }
        }
        catch (Exception ex) { result.LoadError = ex.Message; }

        // Failures are cached too. A file that failed to load or build is not parsed again until
        // its key changes.
        if (cache != null && key != null)
            cache.Put(key, new JObject
            {
                ["record"] = result.Record,
                ["parseError"] = result.ParseError,
                ["loadError"] = result.LoadError,
                ["serializeError"] = result.SerializeError,
            });
        return result;
    }

    /// <summary>Scan-wide digest of every per-PLC constant bundle that fed
    /// this scan — part of every cache key so a change to ANY tag table
    /// re-keys the entries.</summary>
    private static string ConstantsHash(Dictionary<string, Dictionary<string, string>> plcConstants)
    {
        var sb = new StringBuilder("per-plc;");
        // PLC names are sorted ordinally and constant names case-insensitively, so the same
        // bundles always give the same digest whatever the dictionary order.
        foreach (var plc in plcConstants.OrderBy(p => p.Key, StringComparer.Ordinal))
            foreach (var kv in plc.Value.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                sb.Append(plc.Key).Append('|').Append(kv.Key).Append('=').Append(kv.Value).Append(';');
        return ParseCache.Sha256Hex(Encoding.UTF8.GetBytes(sb.ToString()));
    }

    /// <summary>This PLC's per-PLC bundle from the folder scan, else the
    /// shared empty set — the only sets a PLC may ever resolve against.</summary>
    private static Dictionary<string, string> ConstantsFor(Dictionary<string, Dictionary<string, string>> plcConstants, string? plc) =>
        plc != null && plcConstants != null && plcConstants.TryGetValue(plc, out var own) ? own : NoConstants;

    private static readonly Dictionary<string, string> NoConstants =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Stages an artifact for the batched, content-compared flush —
    /// or writes it directly when no staging set is active. <c>_written</c>
    /// records the keep-set for post-scan pruning.</summary>
    private static void WriteBlockFile(string blocksOut, string fileName, JObject record)
    {
        _written?.Add(fileName);
        // With no staging active, the record is written immediately. This path is used outside a
        // running Scan.
        if (_pendingWrites == null) { WriteRecordFile(blocksOut, fileName, record); return; }

        _pendingWrites.Add((fileName, record));
        // Flushing every 256 staged records limits how many records are held in memory at once.
        if (_pendingWrites.Count >= WriteBatch)
            FlushBlockFiles(blocksOut, _pendingWrites, _writeDegree);
    }

    /// <summary>Writes one file (indented, UTF-8 without BOM); an equal
    /// artifact is not rewritten.</summary>
    private static void WriteRecordFile(string blocksOut, string fileName, JObject record)
    {
        var path = Path.Combine(blocksOut, fileName);
        var content = record.ToString(Formatting.Indented);
        // The file length is compared with the UTF-8 byte count first, which is cheap and valid
        // because no BOM is written. The full read happens only when the lengths match.
        if (File.Exists(path) && new FileInfo(path).Length == Encoding.UTF8.GetByteCount(content)
            && File.ReadAllText(path) == content) return;
        File.WriteAllText(path, content, new UTF8Encoding(false));
    }

    /// <summary>Scans every known category folder under one PLC folder.</summary>
    private static void ScanPlcDevice(ScanReport report, string plcFolder, string plc, string exportsRoot, string blocksOut, StreamWriter index, Dictionary<string, string> seenIds, Dictionary<string, string> globalConstants, Action<string> log)
    {
        report.Plcs.Add(plc);
        log($"PLC {plc}");

        foreach (var category in Categories)
        {
            var categoryFolder = Path.Combine(plcFolder, category);
            if (!Directory.Exists(categoryFolder)) continue;

            // The same sort as Scan uses for devices, so records appear in a stable order within
            // each category.
            var files = Directory.GetFiles(categoryFolder, "*.xml", SearchOption.AllDirectories)
                                 .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                                 .ToList();
            if (files.Count == 0) continue;
            log($"  {category}: {files.Count} file(s)");

            foreach (var file in files)
            {
                TrackNewest(report, file);
                ProcessFile(report, file, plc, category, categoryFolder, exportsRoot, blocksOut, index, seenIds, globalConstants, log);
            }
        }
    }

    /// <summary>
    /// Scans one HMI device folder. HMI exports carry no PLC ownership,
    /// so the records' <c>plc</c> field holds the DEVICE NAME — that is the
    /// key under which <c>find</c>/<c>read</c> locate HMI artifacts.
    /// </summary>
    private static void ScanHmiDevice(ScanReport report, string deviceFolder, string device, string exportsRoot, string blocksOut, StreamWriter index, Dictionary<string, string> seenIds, Action<string> log)
    {
        var summary = new HmiDeviceSummary { Name = device };
        report.HmiDevices.Add(summary);
        log($"HMI {device}");

        foreach (var category in HmiCategories)
        {
            var categoryFolder = Path.Combine(deviceFolder, category);
            if (!Directory.Exists(categoryFolder)) continue;

            var files = Directory.GetFiles(categoryFolder, "*.xml", SearchOption.AllDirectories)
                                 .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                                 .ToList();
            if (files.Count == 0) continue;
            log($"  {category}: {files.Count} file(s)");

            // The device name is the device folder's own.
            foreach (var file in files)
            {
                TrackNewest(report, file);
                ProcessHmiFile(report, summary, file, device, category, exportsRoot, blocksOut, index, seenIds);
            }
        }

        // Device-level files outside any category folder.
        foreach (var name in HmiDeviceFiles)
        {
            var path = Path.Combine(deviceFolder, name);
            if (!File.Exists(path)) continue;
            TrackNewest(report, path);
            // Device-level files take the pseudo-category "Device" in both the artifact and the
            // index.
            ProcessHmiFile(report, summary, path, device, "Device", exportsRoot, blocksOut, index, seenIds);
        }
    }

    /// <summary>One HMI file → one artifact; HMI counters and the device's
    /// fidelity rollup. Unparseable/unreadable files still get an artifact
    /// (diagnostics carry the reason, like PLC failures).</summary>
    private static void ProcessHmiFile(ScanReport report, HmiDeviceSummary summary, string file, string device, string category, string exportsRoot, string blocksOut, StreamWriter index, Dictionary<string, string> seenIds)
    {
        var rel = Relative(exportsRoot, file);
        JObject record;
        try
        {
            if (_prebuiltHmi != null && _prebuiltHmi.TryGetValue(file, out var built))
            {
                // The stored load error is rethrown so prebuilt and fresh loads share the one
                // fallback path below.
                if (built.LoadError != null) throw new InvalidDataException(built.LoadError);
                record = built.Record!;
            }
            else
                record = HmiJson.Build(System.Xml.Linq.XDocument.Load(file), device, rel);
        }
        catch (Exception ex)
        {
            report.Failures.Add(new ScanFailure { File = rel, Reason = "load failed: " + ex.Message });
            // Even after a failure, an artifact still exists for the file, with fidelity "absent"
            // and the message as the reason.
            record = new JObject
            {
                ["id"] = BlockId.For(device, "Hmi", Path.GetFileNameWithoutExtension(file)),
                ["kind"] = "hmi",
                ["device"] = device,
                ["type"] = "Unknown",
                ["name"] = Path.GetFileNameWithoutExtension(file),
                ["file"] = rel,
                ["fidelity"] = "absent",
                ["reason"] = ex.Message,
            };
        }
        record["category"] = category;

        var id = (string)record["id"]!;
        if (seenIds.TryGetValue(id, out var first))
        {
            // The suffix depends only on the relative path, so the same colliding file gets the
            // same id on every run. The first file seen keeps the plain id.
            var newId = id + "#" + StableHash(rel);
            report.Diagnostics.Add($"Duplicate id '{id}' — '{rel}' collides with '{first}'. Emitted the second as '{newId}'.");
            record["id"] = newId;
            record["id_collision_with"] = first;
            id = newId;
        }
        // The new id is registered as well, so a third colliding file is checked against it.
        seenIds[id] = rel;

        var fileName = BlockId.ToFileName(id);
        WriteBlockFile(blocksOut, fileName, record);

        var idx = new JObject
        {
            ["id"] = id,
            ["plc"] = device,
            ["kind"] = "hmi",
            ["category"] = category,
            ["type"] = record["type"],
            ["name"] = record["name"],
        };
        if (record["number"] != null) idx["number"] = record["number"];
        var objects = record["objects"] as JArray;
        if (objects != null) idx["objects"] = objects.Count;
        var tags = record["tags"] as JArray;
        if (tags != null) idx["tags"] = tags.Count;
        idx["fidelity"] = record["fidelity"];
        idx["file"] = "blocks/" + fileName;
        index.WriteLine(idx.ToString(Formatting.None));

        report.HmiArtifactCount++;
        summary.ArtifactCount++;
        var type = (string?)record["type"];
        // The two device-level screen types are left out of the screen count.
        if (type != null && HmiJson.ScreenTypes.Contains(type)
            && type != "ScreenGlobalElements" && type != "ScreenOverview")
            summary.ScreenCount++;
        if (type == "HmiTagTable")
        {
            summary.TagTableCount++;
            summary.TagCount += (record["tags"] as JArray)?.Count ?? 0;
        }
        var fid = (string?)record["fidelity"] ?? "absent";
        summary.FidelityRollup[fid] = summary.FidelityRollup.TryGetValue(fid, out var fc) ? fc + 1 : 1;
    }

    /// <summary>Loads, serialises and records one block file.</summary>
    private static void ProcessFile(ScanReport report, string file, string plc, string category, string categoryFolder, string exportsRoot, string blocksOut, StreamWriter index, Dictionary<string, string> seenIds, Dictionary<string, string> globalConstants, Action<string> log)
    {
        var rel = Relative(exportsRoot, file);
        BuildResult? pre = null;
        // This falls back to building the record here when no prebuilt entry exists, for example
        // when called outside Scan.
        if (_prebuilt == null || !_prebuilt.TryGetValue(file, out pre))
            pre = BuildPlcRecord(file, plc, categoryFolder, exportsRoot, globalConstants, _cache);

        // A load failure counts as an artifact with fidelity "absent", but no file and no index
        // line are written for it.
        if (pre.LoadError != null)
        {
            report.Failures.Add(new ScanFailure { File = rel, Reason = "load failed: " + pre.LoadError });
            Bump(report.FidelityRollup, "absent");
            report.ArtifactCount++;
            return;
        }
        // A parse error is recorded, but a record built despite it is still written.
        if (pre.ParseError != null)
            report.Failures.Add(new ScanFailure { File = rel, Reason = "parse error: " + pre.ParseError });

        if (pre.SerializeError != null || pre.Record == null)
        {
            report.Failures.Add(new ScanFailure { File = rel, Reason = "serialize failed: " + (pre.SerializeError ?? "no record") });
            Bump(report.FidelityRollup, "absent");
            report.ArtifactCount++;
            return;
        }

        // Clone so duplicate-id fix-ups never mutate a cached front-end record.
        var record = (JObject)pre.Record.DeepClone();
        record["category"] = category;
        var id = (string)record["id"]!;

        if (seenIds.TryGetValue(id, out var first))
        {
            var newId = id + "#" + StableHash(rel);
            report.Diagnostics.Add($"Duplicate id '{id}' — '{rel}' collides with '{first}'. Emitted the second as '{newId}'.");
            record["id"] = newId;
            record["id_collision_with"] = first;
            id = newId;
        }
        seenIds[id] = rel;

        var fileName = BlockId.ToFileName(id);
        WriteBlockFile(blocksOut, fileName, record);

        var networks = record["networks"] as JArray;
        var idx = new JObject
        {
            ["id"] = id,
            ["plc"] = plc,
            ["category"] = category,
            ["type"] = record["type"],
            ["name"] = record["name"],
        };
        if (record["number"] != null) idx["number"] = record["number"];
        idx["lang"] = record["raw_language"];
        idx["group"] = record["group_path"];
        idx["networks"] = networks?.Count ?? 0;
        // Optional fields are copied only when present, so index lines stay short.
        if (record["networks_empty"] != null) idx["networks_empty"] = record["networks_empty"];
        if (record["has_logic"] != null) idx["has_logic"] = record["has_logic"];
        idx["fidelity"] = record["fidelity"];
        if (record["reason"] != null) idx["reason"] = record["reason"];
        // Lets a consumer classify block protection without opening the artifact.
        idx["is_safety"] = record["is_safety"];
        if (record["title"] != null) idx["title"] = record["title"];
        idx["file"] = "blocks/" + fileName;
        index.WriteLine(idx.ToString(Formatting.None));

        report.ArtifactCount++;
        report.NetworkCount += networks?.Count ?? 0;
        report.EmptyNetworkCount += (int?)record["networks_empty"] ?? 0;
        if ((bool?)record["has_logic"] == false) report.BlocksWithoutLogic++;
        Bump(report.CountsByType, (string?)record["type"] ?? "Unknown");
        var lang = (string?)record["raw_language"];
        if (!string.IsNullOrEmpty(lang)) Bump(report.CountsByLanguage, lang);
        Bump(report.FidelityRollup, (string?)record["fidelity"] ?? "absent");
    }

    /// <summary>Writes <c>project.json</c> — the catalogue of PLCs &amp; blocks.</summary>
    private static void WriteProjectJson(ScanReport report, string outputFolder)
    {
        var json = ProjectJson.Build(report);
        File.WriteAllText(Path.Combine(outputFolder, "project.json"), json.ToString(Formatting.Indented), new UTF8Encoding(false));
    }

    /// <summary>
    /// PLC user constants from every device's TagTables folder, one bundle per
    /// PLC. Files are read in path order and the last write wins within one
    /// PLC's bundle; unreadable files are skipped here.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> CollectPlcConstants(string exportsFolder, int parallelism, Action<string> log)
    {
        var files = new List<(string Plc, string File)>();
        foreach (var deviceFolder in Directory.GetDirectories(exportsFolder).OrderBy(d => d, StringComparer.Ordinal))
        {
            var tagFolder = Path.Combine(deviceFolder, "TagTables");
            if (!Directory.Exists(tagFolder)) continue;
            var plc = Path.GetFileName(deviceFolder);
            // Files are sorted by their path below TagTables, using forward slashes and ordinal
            // comparison. This fixes which file wins when two define the same constant.
            foreach (var file in Directory.GetFiles(tagFolder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f.Substring(tagFolder.Length).Replace('\\', '/'), StringComparer.Ordinal))
                files.Add((plc, file));
        }

        // Per-file extraction fan-out; the serial fold below is what preserves
        // the exact last-write-wins-by-file-order semantics of the single map.
        var perFile = new List<KeyValuePair<string, string>>?[files.Count];
        var opts = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = parallelism > 0 ? parallelism : Environment.ProcessorCount };
        System.Threading.Tasks.Parallel.For(0, files.Count, opts, i =>
        {
            // An unreadable file leaves a null entry, so the fold below skips it. The main scan
            // reports that file.
            try { perFile[i] = BlockJson.ExtractUserConstants(SimaticMlDocument.Load(files[i].File)).ToList(); } catch { /* unreadable handled by scan */ }
        });

        var byPlc = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < files.Count; i++)
        {
            // A PLC whose tag files all failed to read gets no bundle and so resolves against the
            // empty set.
            if (perFile[i] == null) continue;
            if (!byPlc.TryGetValue(files[i].Plc, out var map)) byPlc[files[i].Plc] = map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in perFile[i]!) map[kv.Key] = kv.Value;
        }
        return byPlc;
    }

    private static void TrackNewest(ScanReport report, string file)
    {
        try
        {
            var mod = System.IO.File.GetLastWriteTimeUtc(file);
            // The first readable timestamp sets the value. After that, only a newer one replaces
            // it.
            if (report.SourceNewestUtc == null || mod > report.SourceNewestUtc) report.SourceNewestUtc = mod;
        }
        catch { /* unreadable mtime is ignored */ }
    }

    /// <summary>Forward-slash path of <paramref name="full"/> relative to <paramref name="root"/>.</summary>
    private static string Relative(string root, string full)
    {
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var prefix = rootFull + Path.DirectorySeparatorChar;
        var file = Path.GetFullPath(full);
        // A path outside the root is returned whole, with forward slashes. For example, root C:\x
        // and file C:\x\PLC_0\Blocks\A.xml give "PLC_0/Blocks/A.xml".
        return (file.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? file.Substring(prefix.Length)
                : file).Replace('\\', '/');
    }

    /// <summary>
    /// Short deterministic hash (8 hex chars, FNV-1a 32-bit) — used to keep
    /// artifact ids unique when two files would otherwise collide. Unlike
    /// string hash-code seeding it is stable across runs and machines.
    /// </summary>
    public static string StableHash(string text)
    {
        unchecked
        {
            // These are the FNV-1a 32-bit offset basis and prime. Arithmetic is unchecked so the
            // multiply wraps modulo 2^32. Null and empty text hash alike.
            uint hash = 2166136261;
            foreach (var b in Encoding.UTF8.GetBytes(text ?? string.Empty))
            {
                hash ^= b;
                hash *= 16777619;
            }
            // "x8" pads the value to eight lowercase hex digits. For example, 0x1a2b becomes
            // "00001a2b".
            return hash.ToString("x8", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    private static void Bump(Dictionary<string, int> counter, string key)
    {
        // Null or empty keys are not counted at all.
        if (string.IsNullOrEmpty(key)) return;
        counter[key] = counter.TryGetValue(key, out var n) ? n + 1 : 1;
    }

    /// <summary>One file's build outcome plus paired diagnostics/attribution.</summary>
    internal sealed class BuildResult
    {
        public JObject? Record;
        public string? LoadError, ParseError, SerializeError;
        /// <summary>True when the record came from the parse cache — the scan
        /// counts reused-vs-parsed artifacts after the build, never from
        /// the worker that happened to build it.</summary>
        public bool FromCache;
    }
}
