using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace JalroLin.Core.Serialization
{
    /// <summary>
    /// The incremental export (<see cref="ScanOptions.Incremental"/>): decides, per point of the planned
    /// export, whether the artifact on disk is still the build of the same source, so a full export
    /// becomes a handful of writes after a small edit.
    ///
    /// The destination's manifest must describe the same project and the same tool version; otherwise
    /// the export is a full one. Files are only removed or seeded inside their own folders.
    /// </summary>
    public sealed class IncrementalExport
    {
        private readonly ExportManifest _previous;
        private readonly string _destination;
        private readonly Func<string, string> _hashOf;
        private readonly Func<string, string> _readText;
        private readonly Dictionary<string, ExportManifestEntry> _kept;
        private readonly Dictionary<string, string> _keptNames;
        private readonly Dictionary<IncrementalVerdict, int> _counts = new Dictionary<IncrementalVerdict, int>();

        /// <summary>
        /// Device folder name → element names this export rewrites under Blocks or Types; the set
        /// compares names ordinally.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _exported =
            new Dictionary<string, HashSet<string>>(ExportMirror.PathComparer);

        public IncrementalExport(ExportManifest previous, string destination,
                                 Func<string, string> hashOf = null, Func<string, string> readText = null)
        {
            _previous = previous ?? throw new ArgumentNullException("previous");
            // Held as a full path so IsInside and ThroughLink compare against one fixed root.
            _destination = Path.GetFullPath(destination ?? throw new ArgumentNullException("destination"));
            _hashOf = hashOf ?? HashFile;
            _readText = readText ?? ReadFile;
            _kept = new Dictionary<string, ExportManifestEntry>(ExportMirror.PathComparer);
            _keptNames = new Dictionary<string, string>(ExportMirror.PathComparer);
        }

        public ExportManifest Previous { get { return _previous; } }
        public IReadOnlyDictionary<string, ExportManifestEntry> Kept { get { return _kept; } }

        public int Count(IncrementalVerdict verdict)
        {
            int c; return _counts.TryGetValue(verdict, out c) ? c : 0;
        }

        // ------------------------------------------------------------------ applicability

        /// <summary>
        /// Why a scan cannot be incremental: null when it can, otherwise words for the progress line
        /// ("no manifest", "another project …", "version changed").
        /// </summary>
        public static string FullExportReason(ExportManifest previous, string projectFileName, string toolVersion)
        {
            // Checks run in order and the first failing one names the reason; project compares
            // case-insensitively, tool version exactly.
            if (previous == null) return "no usable .torvenex-export.json in the destination (missing or unreadable)";
            if (!string.Equals(previous.Project ?? "", projectFileName ?? "", StringComparison.OrdinalIgnoreCase))
                return "the manifest describes '" + (previous.Project ?? "(unknown)") + "', not '" +
                       projectFileName + "' (another project, or another TIA version)";
            if (!string.Equals(previous.ToolVersion ?? "", toolVersion ?? "", StringComparison.Ordinal))
                return "the manifest was written by JalroLin " + (previous.ToolVersion ?? "(unknown)") +
                       ", this is " + toolVersion;
            // An empty manifest gives nothing to keep, so it also forces a full export.
            if (previous.Artifacts.Count == 0) return "the manifest lists no artifacts";
            return null;
        }

        // ------------------------------------------------------------------ per-point verdicts

        /// <summary>
        /// Decides one point of the planned export from its source timestamp (<paramref name="modified"/>;
        /// <c>null</c> when the project stores none) and the interface and code timestamps inside it
        /// (<paramref name="interfaceModified"/>, <paramref name="codeModified"/>). <paramref name="name"/>
        /// is the artifact's element name; null derives it from the path's file name.
        ///
        /// <para>Keep needs an owned path recorded in the previous manifest, the same source timestamp,
        /// no newer interface or code timestamp, and a destination file whose hash still matches what the
        /// manifest recorded (a manual edit is rewritten). A missing date is never trusted as a match.</para>
        /// </summary>
        public IncrementalVerdict Decide(string relativePath, DateTime? modified, DateTime? interfaceModified = null,
                                         DateTime? codeModified = null, string name = null)
        {
            var rel = Normalize(relativePath);
            var verdict = DecideCore(rel, modified, interfaceModified, codeModified);
            // Kept and exported names are tracked separately: kept ones may later be demoted by
            // Dependents, exported ones are what dependents are checked against.
            var elementName = string.IsNullOrEmpty(name) ? Path.GetFileNameWithoutExtension(rel) : name;
            if (verdict == IncrementalVerdict.Keep)
                _keptNames[rel] = elementName;
            else
                NoteExported(rel, elementName);
            return verdict;
        }

        private IncrementalVerdict DecideCore(string rel, DateTime? modified,
                                              DateTime? interfaceModified, DateTime? codeModified)
        {
            // A path no export owns (empty, rooted, or with a dot-prefixed segment) is treated as New
            // even when the manifest lists it.
            ExportManifestEntry recorded = null;
            // Exact lookup first; TryFind only adds a case-insensitive fallback where paths are
            // case-insensitive.
            if (!Owned(rel) || (!_previous.Artifacts.TryGetValue(rel, out recorded) && !TryFind(rel, out recorded)))
                return Tally(IncrementalVerdict.New);

            // Either side lacking a timestamp cannot prove "unchanged", so the artifact is
            // rewritten.
            if (modified == null || recorded.Modified == null)
                return Tally(IncrementalVerdict.NoDate);

            var recordedMod = recorded.Modified.Value;
            // An interface or code stamp newer than the recorded source stamp means a change even
            // when the source stamp itself matches.
            var codeChanged = Newer(interfaceModified, recordedMod) || Newer(codeModified, recordedMod);

            if (!SameInstant(modified.Value, recordedMod) || codeChanged)
            {
                return Tally(IncrementalVerdict.Modified);
            }

            // Hashing runs last because it reads the whole file; all cheaper date checks come
            // first.
            var hash = _hashOf(Path.Combine(_destination, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (hash == null) return Tally(IncrementalVerdict.FileMissing);
            if (!string.Equals(hash, recorded.Sha256, StringComparison.OrdinalIgnoreCase))
                return Tally(IncrementalVerdict.FileChanged);

            // Keyed by the recorded path (its manifest spelling), while _keptNames uses the
            // normalized request path; the stored Modified is the current one.
            _kept[recorded.Path] = new ExportManifestEntry
            {
                Path = recorded.Path, Type = recorded.Type, Device = recorded.Device, Name = recorded.Name,
                Modified = modified,
                Sha256 = recorded.Sha256
            };
            return Tally(IncrementalVerdict.Keep);
        }

        /// <summary>
        /// Applied once after the whole verdict pass: a kept artifact whose text names an artifact of its
        /// device that this very export re-exports cannot keep its bytes, and is re-exported. A kept file
        /// that cannot be read is re-exported too. A re-exported dependent joins the exported names, so the
        /// pass repeats until a chain broken further up has followed completely.
        /// With <paramref name="device"/> given, only artifacts of that device are considered.
        /// </summary>
        public List<string> Dependents(string device = null)
        {
            var promoted = new List<string>();
            var progressed = true;

            while (progressed)
            {
                progressed = false;
                // Snapshot of the keys, since the loop removes from _kept.
                foreach (var rel in _kept.Keys.ToList())
                {
                    var normalized = Normalize(rel);
                    var artifactDevice = DeviceOf(normalized);
                    if (device != null && !ExportMirror.PathComparer.Equals(artifactDevice, device)) continue;

                    HashSet<string> exported;
                    // A device with nothing re-exported cannot invalidate its kept artifacts.
                    if (!_exported.TryGetValue(artifactDevice, out exported) || exported.Count == 0) continue;

                    string own;
                    _keptNames.TryGetValue(normalized, out own);

                    var text = _readText(Path.Combine(_destination, normalized.Replace('/', Path.DirectorySeparatorChar)));

                    // An unreadable dependent cannot be verified, so it is re-exported; a body that names
                    // no re-exported artifact (other than itself) keeps its bytes.
                    if (text == null ||
                        exported.Any(name => !string.Equals(name, own, StringComparison.Ordinal) && Names(text, name)))
                    {
                        _kept.Remove(rel);
                        // The Keep count is corrected so totals across verdicts still add up to
                        // the number of Decide calls.
                        _counts[IncrementalVerdict.Keep] = Count(IncrementalVerdict.Keep) - 1;
                        Tally(IncrementalVerdict.DependencyChanged);
                        promoted.Add(normalized);
                        // Adding the demoted name can demote further kept files, which is why the
                        // outer loop repeats; it ends because each pass only removes from _kept.
                        NoteExported(normalized, own ?? Path.GetFileNameWithoutExtension(normalized));
                        progressed = true;
                    }
                }
            }

            // Ordinal sort keeps the result independent of dictionary order.
            promoted.Sort(StringComparer.Ordinal);
            return promoted;
        }

        /// <summary>
        /// Records, per device, the name of a block or type (<c>Blocks</c> / <c>Types</c> folder) this
        /// export re-writes.
        /// </summary>
        private void NoteExported(string rel, string name)
        {
            var segments = rel.Split('/');
            // Path must be device/folder/..., e.g. "PLC_1/Blocks/Main.xml" → device "PLC_1", name
            // recorded under it.
            if (segments.Length < 3 || string.IsNullOrEmpty(name)) return;
            if (!string.Equals(segments[1], "Blocks", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(segments[1], "Types", StringComparison.OrdinalIgnoreCase)) return;

            HashSet<string> names;
            if (!_exported.TryGetValue(segments[0], out names))
                _exported[segments[0]] = names = new HashSet<string>(StringComparer.Ordinal);
            names.Add(name);
        }

        private static string DeviceOf(string rel)
        {
            var slash = rel.IndexOf('/');
            return slash < 0 ? "" : rel.Substring(0, slash);
        }

        /// <summary>
        /// Does an exported text name <paramref name="name"/>? The name is escaped as XML writes it and
        /// looked for in quotes, as a Name attribute value or between tags — always delimited, so a
        /// longer name (<c>MyFb1</c>) does not match <c>MyFb</c>.
        /// </summary>
        internal static bool Names(string xml, string name)
        {
            // XML text escaping; the &quot; form covers names that themselves sit inside attribute
            // values.
            var plain = name.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
            var quoted = plain.Replace("\"", "&quot;");
            return xml.IndexOf("&quot;" + quoted + "&quot;", StringComparison.Ordinal) >= 0
                || xml.IndexOf("\"" + plain + "\"", StringComparison.Ordinal) >= 0
                || xml.IndexOf("Name=\"" + quoted + "\"", StringComparison.Ordinal) >= 0
                || xml.IndexOf(">" + plain + "<", StringComparison.Ordinal) >= 0;
        }

        // ------------------------------------------------------------------ discard stale + next manifest

        /// <summary>
        /// Destination-relative file names recorded by the previous manifest that this export neither
        /// produced nor kept (block deleted or renamed). <paramref name="produced"/> is every relative path
        /// of the export report.
        /// </summary>
        public List<string> Stale(IEnumerable<string> produced)
        {
            var made = new HashSet<string>((produced ?? Enumerable.Empty<string>()).Select(Normalize),
                                           ExportMirror.PathComparer);
            // A failed scan (nothing produced, nothing kept) must never wipe a valid destination.
            if (made.Count == 0 && _kept.Count == 0) return new List<string>();

            // Paths not owned are never proposed for deletion even if the manifest lists them.
            return _previous.Artifacts.Keys.Select(Normalize)
                .Where(rel => !made.Contains(rel) && !_kept.ContainsKey(rel) && Owned(rel))
                .Distinct(ExportMirror.PathComparer).OrderBy(rel => rel, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Removes the stale files found by <see cref="Stale"/>, then prunes the directories they left
        /// empty (never the export root). Every removal is contained to the destination; a file that
        /// cannot be removed — locked OneDrive sync copy, open in an editor — is reported, never fatal.
        /// </summary>
        public void RemoveStale(IEnumerable<string> stale, ICollection<string> removed, ICollection<string> failed)
        {
            var affected = new List<string>();
            foreach (var raw in stale ?? Enumerable.Empty<string>())
            {
                var rel = Normalize(raw);

                var full = Path.Combine(_destination, rel.Replace('/', Path.DirectorySeparatorChar));
                // Owned, containment and link checks are all needed: a relative path can still
                // resolve outside through ".." or a link.
                if (!Owned(rel) ||
                    !IsInside(full, _destination) ||
                    ExportMirror.ThroughLink(_destination, full))
                {
                    if (failed != null) failed.Add(raw + " — not a path inside the export folder; not removed");
                    continue;
                }
                try
                {
                    if (File.Exists(full)) File.Delete(full); // already gone counts: not reported, still tidied below
                    // Counted as affected even when already absent, so its empty parents are still
                    // pruned.
                    affected.Add(raw);
                    if (removed != null) removed.Add(raw);
                }
                catch (Exception ex)
                {
                    if (failed != null) failed.Add(raw + " — " + ex.Message);
                }
            }

            // Empty directories left behind (a removed block set its whole type folder free).
            var dirs = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var rel in affected)
            {
                var segments = Normalize(rel).Split('/');
                // Depth starts at 1 so the export root itself is never added, e.g. "A/B/c.xml"
                // adds "A/B" and "A".
                for (var depth = segments.Length - 1; depth >= 1; depth--)
                    dirs.Add(string.Join("/", segments, 0, depth));
            }
            // Deepest folders first, so a parent empties only after its children have been
            // removed.
            foreach (var rel in dirs.OrderByDescending(d => d.Count(c => c == '/')).ThenBy(d => d, StringComparer.Ordinal))
            {
                var full = Path.Combine(_destination, rel.Replace('/', Path.DirectorySeparatorChar));
                try
                {
                    if (Directory.Exists(full) && !Directory.EnumerateFileSystemEntries(full).Any())
                        Directory.Delete(full);
                }
                catch { /* a directory that cannot be pruned (locked, reparse) stays — never an error */ }
            }

        }

        /// <summary>
        /// The manifest after this export: the placed files with their timestamps, plus the kept entries
        /// for the files this export did not rewrite.
        /// </summary>
        public ExportManifest NextManifest(IEnumerable<string> placed,
                                           IDictionary<string, DateTime> modified, string project)
        {
            var next = ExportManifest.Build(_destination, placed, modified, project);
            foreach (var kept in _kept.Values)
            {
                // A path just placed wins over a kept entry of the same path.
                if (!next.Artifacts.ContainsKey(kept.Path)) next.Artifacts[kept.Path] = kept;
            }
            return next;
        }

        // ------------------------------------------------------------------ unprepared → seeded bootstrap

        /// <summary>
        /// Seeds a fresh, empty (or missing) destination from <paramref name="source"/> — the previous
        /// copy — when it describes the same project, so the next export can go incremental instead of
        /// re-exporting everything. <c>.torvenex-export.json</c> plus the manifested files are copied
        /// (recorded paths only, contained under the source), nothing else. Returns the files seeded;
        /// <c>-1</c> when the seed was not possible (no source, no source manifest, another project,
        /// destination not empty — the caller falls back to a full export).
        /// </summary>
        public static int Seed(string source, string destination, string projectFileName)
        {
            if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(destination)) return -1;

            var previous = ExportManifest.Read(source);
            if (previous == null || !string.Equals(previous.Project ?? "", projectFileName ?? "", StringComparison.OrdinalIgnoreCase))
                return -1;

            // Only an empty or missing destination is seeded, so no existing file is ever
            // overwritten.
            if (Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any()) return -1;
            Directory.CreateDirectory(destination);

            var sourceRoot = Path.GetFullPath(source);
            try
            {
                // The manifest is copied first; if that fails nothing else is copied and -1 is
                // returned.
                File.Copy(Path.Combine(sourceRoot, ".torvenex-export.json"),
                          Path.Combine(destination, ".torvenex-export.json"), false);
            }
            catch { return -1; }

            var seeded = 0;
            foreach (var rel in previous.Artifacts.Keys.Select(Normalize))
            {
                if (!Owned(rel)) continue;

                var sourceFull = Path.Combine(sourceRoot, rel.Replace('/', Path.DirectorySeparatorChar));
                var destinationFull = Path.Combine(destination, rel.Replace('/', Path.DirectorySeparatorChar));
                if (!IsInside(sourceFull, sourceRoot) || !IsInside(destinationFull, destination) ||
                    ExportMirror.ThroughLink(sourceRoot, sourceFull) || ExportMirror.ThroughLink(destination, destinationFull))
                    continue;
                try
                {
                    if (!File.Exists(sourceFull)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationFull));
                    // overwrite false: a file appearing meanwhile throws and is skipped rather
                    // than replaced.
                    File.Copy(sourceFull, destinationFull, false);
                    seeded++;
                }
                catch { /* an unreadable file is left to the full path of a later export */ }
            }
            return seeded;
        }

        // ------------------------------------------------------------------ helpers

        private bool TryFind(string rel, out ExportManifestEntry entry)
        {
            entry = null;
            // Probes the comparer itself: the case-insensitive fallback applies only where
            // PathComparer ignores case.
            if (ExportMirror.PathComparer.Equals("A", "a"))
                entry = _previous.Artifacts.Values.FirstOrDefault(
                    e => string.Equals(e.Path, rel, StringComparison.OrdinalIgnoreCase));
            return entry != null;
        }

        private IncrementalVerdict Tally(IncrementalVerdict v)
        {
            _counts[v] = Count(v) + 1;
            return v;
        }

        /// <summary>Same instant: an unspecified kind matches only another unspecified one by ticks;
        /// otherwise both are compared in UTC.</summary>
        public static bool SameInstant(DateTime a, DateTime b)
        {
            // Unspecified against a kind-bearing value cannot be converted consistently, so it is
            // never a match.
            if ((a.Kind == DateTimeKind.Unspecified) != (b.Kind == DateTimeKind.Unspecified)) return false;
            if (a.Kind == DateTimeKind.Unspecified) return a.Ticks == b.Ticks;
            return a.ToUniversalTime().Ticks == b.ToUniversalTime().Ticks;
        }

        // A candidate whose kind cannot be compared with the recorded one counts as newer.
        private static bool Newer(DateTime? candidate, DateTime recorded)
        {
            if (candidate == null) return false;
            var value = candidate.Value;
            // Mismatched kinds count as newer, which forces a rewrite rather than a wrongly kept
            // file.
            if ((value.Kind == DateTimeKind.Unspecified) != (recorded.Kind == DateTimeKind.Unspecified)) return true;
            if (value.Kind != DateTimeKind.Unspecified)
                return value.ToUniversalTime().Ticks > recorded.ToUniversalTime().Ticks;
            return value.Ticks > recorded.Ticks;
        }

        // A relative path the export owns: not rooted, not the manifest itself, no empty or
        // dot-prefixed segment.
        private static bool Owned(string rel)
        {
            // A colon rejects drive letters and alternate data streams as well as rooted paths.
            if (string.IsNullOrEmpty(rel) || rel.IndexOf(':') >= 0 || Path.IsPathRooted(rel)) return false;
            if (string.Equals(rel, ".torvenex-export.json", StringComparison.OrdinalIgnoreCase)) return false;
            return rel.Split('/').All(seg => seg.Length > 0 && !seg.StartsWith(".", StringComparison.Ordinal));
        }

        private static bool IsInside(string path, string folder)
        {
            // The trailing separator stops "C:\out2" passing as inside "C:\out".
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string rel)
        {
            // Backslashes become slashes and leading slashes drop, so "\PLC_1\Blocks\x.xml"
            // becomes "PLC_1/Blocks/x.xml"; null becomes "".
            return (rel ?? "").Replace('\\', '/').TrimStart('/');
        }

        private static string ReadFile(string fullPath)
        {
            try
            {
                return File.Exists(fullPath) ? File.ReadAllText(fullPath) : null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static string HashFile(string fullPath)
        {
            try
            {
                // Null on a missing or unreadable file maps to FileMissing in DecideCore, so the
                // file is rewritten.
                return File.Exists(fullPath) ? ParseCache.Sha256Hex(File.ReadAllBytes(fullPath)) : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
