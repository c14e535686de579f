/*
 * Gives read-only query access to a scanned cache folder. Open resolves the folder, parses
 * project.json when present, and parses every non-blank line of index.jsonl into an in-memory
 * manifest. Queries then load per-artifact record files on demand through LoadBlock, which
 * memoizes them by relative file path for the life of the instance. Manifest rows are split into
 * HMI rows (kind "hmi") and block rows, and each query (tag sites, callers, reachability, search,
 * blind spots, HMI tag usage) walks the matching rows and reads fields from the loaded records.
 * Staleness and format warnings come from project.json values, and the staleness result is cached
 * for a short TTL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Serialization;

namespace JalroLin.Core.Analysis
{
    /// <summary>
    /// Read-only access to a scanned cache. Loads index.jsonl (one line per
    /// artifact) eagerly — it is small — and block records lazily.
    /// </summary>
    public sealed class TorvenexIndex
    {
        /// <summary>
        /// Absolute directory that holds index.jsonl; every record's "file" field is resolved
        /// relative to it.
        /// </summary>
        private readonly string _root;
        /// <summary>
        /// One parsed row per non-blank index.jsonl line, in file order; first-match lookups and
        /// Search's limit follow this order.
        /// </summary>
        private readonly List<JObject> _index = new List<JObject>();
        /// <summary>
        /// Keyed by the row's "file" string, ignoring case; entries are never evicted, so a record
        /// file changed on disk after loading is not re-read by this instance.
        /// </summary>
        private readonly Dictionary<string, JObject> _blockCache =
            new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The last computed warning; a null result is reused too, because _staleCheckedUtc alone
        /// decides reuse.
        /// </summary>
        private string _staleCached;
        /// <summary>
        /// MinValue makes the first StalenessWarning call always compute.
        /// </summary>
        private DateTime _staleCheckedUtc = DateTime.MinValue;
        /// <summary>
        /// Static and writable, so one value governs every instance; zero or a negative span makes
        /// every call re-stat the export tree.
        /// </summary>
        public static TimeSpan StalenessCacheTtl = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Private: instances exist only through Open or TryOpen, so _index is always filled before
        /// use.
        /// </summary>
        private TorvenexIndex(string root) { _root = root; }

        /// <summary>Probe-only open (no exception): the index, or null with the
        /// reason — callers use this to keep working while an empty cache
        /// scans in the background, instead of erroring on a missing index.</summary>
        public static TorvenexIndex TryOpen(string path, out string reason)
        {
            // Stays null on success; set only on the failure paths below.
            reason = null;
            try
            {
                if (string.IsNullOrWhiteSpace(path)) { reason = "no cache path given"; return null; }
                // Resolve runs here only to probe for index.jsonl; Open resolves again from the
                // original path.
                string r = Resolve(path);
                if (!File.Exists(Path.Combine(r, "index.jsonl")))
                { reason = "no scanned cache at '" + r + "' yet"; return null; }
                // Any exception thrown inside Open, such as a malformed JSON line, is caught below
                // and its message becomes the reason.
                return Open(path);
            }
            catch (Exception ex) { reason = ex.Message; return null; }
        }

        /// <summary>
        /// Unlike TryOpen, this throws: FileNotFoundException without an index, and any parse error
        /// from CacheJson propagates.
        /// </summary>
        public static TorvenexIndex Open(string path)
        {
            string root = Resolve(path);
            var idx = new TorvenexIndex(root);

            // project.json is optional; without it Project stays null, CacheFormat reads 0,
            // RecordRevision reads 1 and StalenessWarning returns null.
            string proj = Path.Combine(root, "project.json");
            if (File.Exists(proj))
                idx.Project = CacheJson.ParseFile(proj);

            string indexFile = Path.Combine(root, "index.jsonl");
            if (!File.Exists(indexFile))
                throw new FileNotFoundException(
                    "No index.jsonl in '" + root + "'. Run 'torvenex scan <exports-folder>' first.", indexFile);

            // Lines are streamed; blank lines, including a trailing newline, are skipped instead
            // of being handed to the parser.
            foreach (string line in File.ReadLines(indexFile))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                idx._index.Add(CacheJson.Parse(line));
            }
            return idx;
        }

        /// <summary>
        /// Tries three folders in order and returns the first holding index.jsonl: the path itself,
        /// its .torvenex child, then a .torvenex beside it. Example: /work/exports checks
        /// /work/exports, then /work/exports/.torvenex, then /work/.torvenex.
        /// </summary>
        private static string Resolve(string path)
        {
            // Relative paths resolve against the process's current directory.
            path = Path.GetFullPath(path);
            if (File.Exists(Path.Combine(path, "index.jsonl"))) return path;
            string sub = Path.Combine(path, ".torvenex");          // scan root given instead
            if (File.Exists(Path.Combine(sub, "index.jsonl"))) return sub;
            // one level up: cwd may be the exports folder itself
            string up = Path.Combine(Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar)) ?? path, ".torvenex");
            // The trailing separator is trimmed so GetDirectoryName yields the parent rather than
            // the folder itself; at a filesystem root it returns null and the path itself is used
            // instead.
            if (File.Exists(Path.Combine(up, "index.jsonl"))) return up;
            // The unchanged full path reaches Open, whose missing-index exception names this
            // folder.
            return path; // let the index open raise a good error
        }

        /// <summary>
        /// Null when the cache has no project.json.
        /// </summary>
        public JObject Project { get; private set; }
        /// <summary>
        /// Read-only view over the live row list, HMI rows included.
        /// </summary>
        public IReadOnlyList<JObject> Manifest { get { return _index; } }
        public string Root { get { return _root; } }

        /// <summary>
        /// Warning text when the cache was built from exports that have since
        /// changed on disk (newest exported file is newer than at scan time);
        /// null when fresh or when staleness cannot be determined (older cache
        /// without the stamp, unreadable folder). Cheap — only file timestamps
        /// — and cached: the first call per instance stats the export tree,
        /// then reuses the result for a short TTL so per-query calls stay free
        /// while changes are still picked up within seconds.
        /// </summary>
        public string StalenessWarning()
        {
            DateTime now = DateTime.UtcNow;
            // Example with the 10-second TTL: a call 4 seconds after the last computation returns
            // the stored value, even if it is null.
            if (now - _staleCheckedUtc < StalenessCacheTtl) return _staleCached;
            _staleCached = ComputeStaleness();
            // now was read before the tree walk, so a slow walk shortens the reuse window rather
            // than extending it.
            _staleCheckedUtc = now;
            return _staleCached;
        }

        /// <summary>Ask the next StalenessWarning call to re-stat the export tree.</summary>
        public void InvalidateStaleness() { _staleCheckedUtc = DateTime.MinValue; }

        /// <summary>
        /// Returns null unless project.json has both the export folder and the scan-time stamp, the
        /// folder still exists, and the stamp parses.
        /// </summary>
        private string ComputeStaleness()
        {
            string source = (string)Project?["source"];
            string stamp = (string)Project?["source_newest_utc"];
            if (source == null || stamp == null) return null;
            if (!Directory.Exists(source)) return null; // folder moved away: cannot judge
            DateTime scanned;
            if (!CacheJson.TryParseUtc(stamp, out scanned)) return null;
            // With no .xml files under the folder, newest stays MinValue and the result is null.
            DateTime newest = DateTime.MinValue;
            try
            {
                // Only .xml files in any subfolder are stat'ed; other file types never make the
                // cache stale.
                foreach (string f in Directory.EnumerateFiles(source, "*.xml", SearchOption.AllDirectories))
                {
                    DateTime w = File.GetLastWriteTimeUtc(f);
                    if (w > newest) newest = w;
                }
            }
            catch { return null; }
            // A 2-second tolerance: with a scan stamp of 12:00:00, a file written at 12:00:01.5
            // passes and one at 12:00:03 reports STALE. Both times are UTC.
            if (newest > scanned.AddSeconds(2))
                return "STALE: exports changed at " + string.Format("{0:u}", newest) +
                       " but this cache was built from data " +
                       string.Format("as of {0:u}", scanned) + ". Re-run 'torvenex scan' before trusting these answers.";
            return null;
        }

        // ---- row filtering --------------------------------------------------

        private static bool IsCodeType(string t)
        {
            // Only FB, FC and OB rows count as code; data blocks and other types are left out of
            // reachability and blind-spot counting.
            return Eq(t, "FB") || Eq(t, "FC") || Eq(t, "OB");
        }

        private IEnumerable<JObject> BlockRows
        {
            // Any row whose kind is not "hmi" counts here, including rows with no kind at all.
            get { return _index.Where(r => !IsHmiRow(r)); }   // code blocks + PLC data blocks
        }

        private IEnumerable<JObject> HmiRows
        {
            get { return _index.Where(IsHmiRow); }
        }

        private static bool IsHmiRow(JObject r)
        {
            // A missing kind compares as not equal, so such rows are never HMI rows.
            return Eq((string)r["kind"], "hmi");
        }

        // ---- blocks -------------------------------------------------------

        /// <summary>Find a block record by cache id, name, or device-qualified name.</summary>
        public JObject GetBlock(string idOrName)
        {
            if (string.IsNullOrWhiteSpace(idOrName)) return null;
            // Three full passes in priority order: exact id, exact name, then id ending in "/"
            // plus the query. An exact name match therefore beats an earlier suffix match. The
            // slash keeps "MASTER" from matching an id ending "/MB_MASTER".
            JObject hit =
                BlockRows.FirstOrDefault(r => Eq((string)r["id"], idOrName)) ??            // sci:BLOCK:MB_MASTER
                BlockRows.FirstOrDefault(r => Eq((string)r["name"], idOrName)) ??           // MB_MASTER
                BlockRows.FirstOrDefault(r => ((string)r["id"] ?? "")
                    .EndsWith("/" + idOrName, StringComparison.OrdinalIgnoreCase));       // Plc/MB_MASTER
            // Null either when nothing matched or when the matched row's record file is missing.
            return hit == null ? null : LoadBlock(hit);
        }

        public IReadOnlyList<JObject> FindBlocksByName(string nameFragment)
        {
            // A null fragment matches nothing; an empty fragment matches every named row, because
            // an empty needle is found in any string.
            return BlockRows.Where(r => Contains((string)r["name"], nameFragment)).ToList();
        }

        /// <summary>The block record a row points at (from its file field).</summary>
        public JObject LoadRecord(JObject entry) { return LoadBlock(entry); }

        /// <summary>
        /// Shared loader for block and HMI records; everything that reads record content goes
        /// through it and its cache.
        /// </summary>
        private JObject LoadBlock(JObject entry)
        {
            string file = (string)entry["file"];
            if (file == null) return null;
            JObject cached;
            if (_blockCache.TryGetValue(file, out cached)) return cached;
            // Cache paths use forward slashes and are converted to the local separator before
            // touching the disk.
            string abs = Path.Combine(_root, file.Replace('/', Path.DirectorySeparatorChar));
            // A missing file is not cached, so each later request checks the disk again.
            if (!File.Exists(abs)) return null;
            JObject b = CacheJson.ParseFile(abs);
            _blockCache[file] = b;
            return b;
        }

        // ---- tag access sites (direct) ------------------------------------

        public sealed class TagSite
        {
            /// <summary>
            /// Direction is "write" or "read"; Scl holds at most 400 characters of the network's
            /// text plus an ellipsis.
            /// </summary>
            public string BlockId, BlockName, NetworkTitle, Direction, Confidence, Scl;
            public int Network;
        }

        /// <summary>
        /// direction is matched as a prefix of "writes" or "reads", so "w" or "write" selects
        /// writes only. null selects both, and a value that prefixes neither yields an empty list.
        /// </summary>
        public IReadOnlyList<TagSite> FindTagSites(string symbol, string direction = null, bool exact = false)
        {
            var sites = new List<TagSite>();
            if (string.IsNullOrWhiteSpace(symbol)) return sites;
            // Loads every block record, so the first call reads the whole cache from disk.
            foreach (JObject entry in BlockRows)
            {
                JObject b = LoadBlock(entry);
                var nets = b?["networks"] as JArray;
                if (nets == null) continue;
                foreach (JObject n in nets.OfType<JObject>())
                {
                    // Writes are checked before reads, so a network that does both yields its
                    // write site first.
                    foreach (string dirName in new[] { "writes", "reads" })
                    {
                        if (direction != null && !dirName.StartsWith(direction, StringComparison.OrdinalIgnoreCase)) continue;
                        var list = n[dirName] as JArray;
                        if (list == null) continue;
                        // Non-string or null entries in the access list are skipped.
                        foreach (var t in list.Select(v => (string)v))
                        {
                            if (t == null) continue;
                            // exact matching (symbol queries): substring matching
                            // conflates e.g. Axis2.Absolute with Axis1.Absolute,
                            // which is dangerous for write/risk analysis
                            bool m = exact ? Eq(t, symbol) : Contains(t, symbol);
                            if (!m) continue;
                            // A missing network index becomes 0, so 0 does not prove the network
                            // was the first one.
                            sites.Add(new TagSite
                            {
                                BlockId = (string)b["id"],
                                BlockName = (string)b["name"],
                                Network = (int?)n["index"] ?? 0,
                                NetworkTitle = (string)n["title"],
                                Direction = dirName == "writes" ? "write" : "read",
                                Confidence = (string)n["edge_confidence"],
                                Scl = Trim((string)n["scl"], 400)
                            });
                            // At most one site per network and direction, even when several listed
                            // tags match; a network that reads and writes the symbol gives two
                            // sites.
                            break;
                        }
                    }
                }
            }
            return sites;
        }

        // ---- blind spots (STL / GRAPH / lossy / protected) ----------------

        /// <summary>
        /// Code that the tool cannot fully read. A "no writer found" or "no usages
        /// found" answer is NOT a clean bill of health while any of these exist —
        /// GRAPH and know-how protected blocks are common in Siemens projects and
        /// carry no readable logic.
        /// </summary>
        public sealed class BlindSpotReport
        {
            public int Stl;                       // code with STL networks
            public int Graph;                     // code with GRAPH networks
            public int Lossy;                     // LAD/FBD reconstructed lossily — gaps possible
            public int Protected;                 // know-how protected
            public int OtherUnreadable;           // projection_partial / unrepresentable / absent without classification
            public readonly System.Collections.Generic.List<string> TextMentions =
                new System.Collections.Generic.List<string>();   // raw SCL/STL text that mentions the queried symbol

            /// <summary>
            /// The four categories can overlap, e.g. a block with STL and lossy networks counts in
            /// both, so the sum is not a count of blocks.
            /// </summary>
            public bool Any { get { return Stl + Graph + Lossy + Protected + OtherUnreadable > 0; } }

            public string Describe(string symbol)
            {
                if (!Any) return "Blind spots: none — no STL, GRAPH, lossy or know-how protected code blocks in this cache.";
                var parts = new System.Collections.Generic.List<string>();
                if (Stl > 0) parts.Add(Stl + " with STL networks");
                if (Graph > 0) parts.Add(Graph + " GRAPH");
                if (Lossy > 0) parts.Add(Lossy + " lossy LAD/FBD reconstruction(s)");
                if (Protected > 0) parts.Add(Protected + " know-how protected");
                if (OtherUnreadable > 0) parts.Add(OtherUnreadable + " otherwise undecoded/unreadable");
                // With no symbol the text says "the symbol" instead of a quoted name.
                string text = "BLIND SPOTS — this answer is NOT proven complete. Code blocks the cache cannot "
                    + "fully see: " + string.Join(", ", parts)
                    + ". Any access to " + (symbol == null ? "the symbol" : "'" + symbol + "'") + " inside them is not in this answer.";
                // Lists at most 20 mentions; with 23 the text ends with "… and 3 more".
                if (TextMentions.Count > 0)
                    text += "\nText mentions inside blind spots (direction unknown — read the raw XML): "
                          + string.Join("; ", TextMentions.Take(20))
                          + (TextMentions.Count > 20 ? string.Format("; … and {0} more", TextMentions.Count - 20) : "");
                return text;
            }
        }

        /// <summary>
        /// The symbol only drives the text-mention scan; the counts are the same whether or not one
        /// is given.
        /// </summary>
        public BlindSpotReport BlindSpots(string symbol = null)
        {
            var report = new BlindSpotReport();
            // Only FB, FC and OB rows are examined; data blocks never appear in the report.
            foreach (JObject entry in BlockRows.Where(r => IsCodeType((string)r["type"])))
            {
                JObject b = LoadBlock(entry);
                // A code row whose record file is missing is skipped entirely and is not counted
                // as unreadable.
                if (b == null) continue;
                // Record fields win and the manifest row is the fallback for name, language and
                // fidelity.
                string name = (string)b["name"] ?? (string)entry["name"];
                string lang = (string)b["raw_language"] ?? (string)entry["lang"];
                string fid = (string)b["fidelity"] ?? (string)entry["fidelity"];
                // A record without a networks array is checked by its block-level fields only.
                List<JObject> nets = b["networks"] is JArray a ? a.OfType<JObject>().ToList() : new List<JObject>();

                // A block counts as STL when its own language says so or when any single network
                // does; GRAPH and lossy are decided the same way.
                bool hasStl = Eq(lang, "STL") || nets.Any(n => Eq((string)n["language"], "STL"));
                bool hasGraph = Eq(lang, "GRAPH") || nets.Any(n => Eq((string)n["language"], "GRAPH"));
                bool lossy = Eq(fid, "lossy") || nets.Any(n => Eq((string)n["fidelity"], "lossy"));
                // A missing protection flag counts as not protected.
                bool isProtected = (bool?)b["is_protected"] ?? false;

                if (hasStl) report.Stl++;
                if (hasGraph) report.Graph++;
                if (lossy) report.Lossy++;
                if (isProtected) report.Protected++;
                bool classified = hasStl || hasGraph || lossy || isProtected;
                // Partial, unrepresentable or absent fidelity is counted only when none of the
                // four flags above applied, so such a block is never counted twice.
                if (!classified && (Eq(fid, "projection_partial") || Eq(fid, "unrepresentable") || Eq(fid, "absent")))
                { report.OtherUnreadable++; classified = true; }

                // mention scan only when a symbol is being asked about; covers the
                // SCL text of STL/GRAPH networks and of lossy, opaque or partial ones
                if (!string.IsNullOrWhiteSpace(symbol))
                    foreach (JObject n in nets)
                    {
                        string nfid = (string)n["fidelity"];
                        // "opaque" is accepted here at network level but is not counted by the
                        // block-level tallies above. A block not yet counted that contributes a
                        // mention this way is counted once in OtherUnreadable.
                        bool opaque = HasLanguage(n, "STL") || HasLanguage(n, "GRAPH") || Eq(nfid, "lossy") || Eq(nfid, "opaque") || Eq(nfid, "projection_partial");
                        // The mention check is a case-insensitive substring test on the network's
                        // text, so "Blink" also finds "Blinker1".
                        if (opaque && Contains((string)n["scl"], symbol))
                        {
                            // The network's language is shown when present, otherwise the block's
                            // language.
                            report.TextMentions.Add(string.Format("{0} network {1} ({2})", name, (int?)n["index"] ?? 0, (string)n["language"] ?? lang));
                            if (!classified) { report.OtherUnreadable++; classified = true; }
                        }
                    }
            }
            return report;
        }

        /// <summary>
        /// A network without a language field never matches.
        /// </summary>
        internal static bool HasLanguage(JObject n, string lang) { return Eq((string)n["language"], lang); }

        // ---- call relations -------------------------------------------------

        public IReadOnlyList<JObject> WhoCalls(string blockName)
        {
            var result = new List<JObject>();
            if (string.IsNullOrWhiteSpace(blockName)) return result;
            // Loads every block record to read its calls.
            foreach (JObject entry in BlockRows)
            {
                JObject b = LoadBlock(entry);
                var calls = b?["calls"] as JArray;
                if (calls == null) continue;
                foreach (JObject c in calls.OfType<JObject>())
                {
                    // Targets are compared to the given name, ignoring case, not to ids or
                    // device-qualified names.
                    if (Eq((string)c["target"], blockName))
                    {
                        result.Add(new JObject
                        {
                            ["caller"] = b["name"],
                            ["caller_id"] = b["id"],
                            ["instance"] = c["instance"],
                            ["method"] = "callinfo"
                        });
                        // One entry per calling block even if it calls the target several times;
                        // instance comes from the first matching call.
                        break;
                    }
                }
            }
            return result;
        }

        public IReadOnlyList<JObject> Calls(string blockName)
        {
            // Goes through GetBlock, so an id, a name or a device-qualified name all work.
            JObject b = GetBlock(blockName);
            var calls = b?["calls"] as JArray;
            return calls != null ? calls.OfType<JObject>().ToList() : new List<JObject>();
        }

        /// <summary>
        /// Code blocks that neither an OB nor another parsed block reaches
        /// along their call edges — candidates for forgotten dead code. Only
        /// meaningful while the index covers the whole project (all PLCs).
        /// </summary>
        public IReadOnlyList<string> UnreachableBlocks()
        {
            // one entry per name: a name can exist under two folders
            // (FC/FC/FC11 and FC/OLD_FC/FC11), and first-wins must be
            // deterministic rather than dictionary-enumeration luck
            var byName = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            // Manifest order decides which row owns a duplicated name.
            foreach (JObject entry in BlockRows)
            {
                string n = (string)entry["name"];
                if (n != null && !byName.ContainsKey(n)) byName[n] = entry;
            }
            // Reachability is tracked by name, so two blocks sharing a name are reached or missed
            // together.
            var reachable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var frontier = new Queue<string>();
            foreach (JObject entry in BlockRows.Where(r => Eq((string)r["type"], "OB")))
            {
                string n = (string)entry["name"];
                // HashSet.Add returns false for a name already seen, so each name enters the queue
                // once and cycles terminate.
                if (n != null && reachable.Add(n)) frontier.Enqueue(n);
            }
            while (frontier.Count > 0)
            {
                string name = frontier.Dequeue();
                // A target with no row stays marked reachable but has no calls to follow.
                if (!byName.TryGetValue(name, out JObject entry)) continue; // external/unknown target
                // Only the first row for a name is expanded, so calls made only by a later
                // same-named block are not followed.
                JObject b = LoadBlock(entry);
                var calls = b?["calls"] as JArray;
                if (calls == null) continue;
                foreach (JObject c in calls.OfType<JObject>())
                {
                    string target = (string)c["target"];
                    if (target != null && reachable.Add(target)) frontier.Enqueue(target);
                }
            }
            // Names of FB, FC and OB rows never reached, sorted ignoring case; a name carried by
            // two unreached rows is listed twice.
            return BlockRows
                .Where(r => IsCodeType((string)r["type"]))
                .Select(r => (string)r["name"])
                .Where(n => n != null && !reachable.Contains(n))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // ---- search -------------------------------------------------------

        public IReadOnlyList<JObject> Search(string text, int limit = 50)
        {
            // A limit of 0 or less returns an empty list, because the limit check runs before
            // anything is added.
            var result = new List<JObject>();
            if (string.IsNullOrWhiteSpace(text)) return result;
            // Rows are scanned in manifest order, HMI rows included, until the limit is reached.
            foreach (JObject entry in _index)
            {
                if (result.Count >= limit) break;
                // A name or title hit is taken from the row alone, so the record file is loaded
                // only when this check fails.
                if (Contains((string)entry["name"], text) || Contains((string)entry["title"], text))
                {
                    result.Add(entry);
                    continue;
                }
                JObject b = LoadBlock(entry);
                if (b == null) continue;
                // HMI records use their own field layout and skip the block comment and network
                // checks.
                if (IsHmiRow(entry))
                {
                    if (HmiRecordMatches(b, text)) result.Add(entry);
                    continue;
                }
                // Block rows match on the record comment first, then on any network's text, title
                // or comment.
                if (Contains((string)b["comment"], text)) { result.Add(entry); continue; }
                var nets = b["networks"] as JArray;
                if (nets != null && nets.OfType<JObject>().Any(n =>
                        Contains((string)n["scl"], text) || Contains((string)n["title"], text) || Contains((string)n["comment"], text)))
                {
                    result.Add(entry);
                }
            }
            return result;
        }

        /// <summary>Match a search term against an HMI cache record (screen/popup/style/tag table).</summary>
        private static bool HmiRecordMatches(JObject rec, string text)
        {
            // tag usage and navigation targets
            var used = rec["tags_used"] as JArray;
            // Checks run in a fixed order and return on the first hit: used tags, navigations,
            // objects, tag-table rows, then entry texts.
            if (used != null && used.Any(v => Contains((string)v, text))) return true;
            var navs = rec["navigations"] as JArray;
            if (navs != null && navs.Any(v => Contains((string)v, text))) return true;
            var objs = rec["objects"] as JArray;
            if (objs != null)
                foreach (JObject o in objs.OfType<JObject>())
                {
                    if (Contains((string)o["name"], text)) return true;
                    var texts = o["texts"] as JObject;
                    // Every property value of the texts object is tested, whatever its key.
                    if (texts != null && texts.Properties().Any(p => Contains((string)p.Value, text))) return true;
                    var evs = o["events"] as JArray;
                    if (evs != null && evs.OfType<JObject>().Any(e => Contains((string)e["target"], text) || Contains((string)e["action"], text))) return true;
                    var binds = o["bindings"] as JArray;
                    if (binds != null && binds.OfType<JObject>().Any(b => Contains((string)b["tag"], text))) return true;
                }
            // tag table rows themselves (name / comment) and entry texts
            var tags = rec["tags"] as JArray;
            // Tag-table rows match on either their name or their comment.
            if (tags != null && tags.OfType<JObject>().Any(t => Contains((string)t["name"], text) || Contains((string)t["comment"], text))) return true;
            var entries = rec["entries"] as JArray;
            if (entries != null)
                foreach (JObject e in entries.OfType<JObject>())
                {
                    var texts = e["texts"] as JObject;
                    if (texts != null && texts.Properties().Any(p => Contains((string)p.Value, text))) return true;
                }
            return false;
        }

        // ---- HMI awareness ------------------------------------------------

        public int CacheFormat
        {
            get
            {
                var f = Project?["format"];
                // 0 when project.json is missing or its format value is not an integer.
                return (f != null && f.Type == JTokenType.Integer) ? (int)f : 0;
            }
        }

        /// <summary>
        /// Caches built before LAD/FBD coil-assignment support missed every
        /// write row from those languages and carried no remanence data;
        /// caches of an older record revision may show phantom interface sections.
        /// </summary>
        public string CacheTruthWarning()
        {
            // The format check runs first, so a cache that is both old-format and low-revision
            // reports only the format warning.
            if (CacheFormat < ProjectScanner.MinimumTrustedFormat)
                return "CACHE FORMAT " + CacheFormat + ": built by an older torvenex — LAD/FBD coil writes are missing "
                     + "from who_writes and member remanence/External* attributes are absent. Re-scan (refresh_scan or "
                     + "'torvenex scan') before trusting write/verify answers.";
            // A cache without a record_revision reads as revision 1 and so always gets this
            // warning.
            if (RecordRevision < 2)
                return "CACHE RECORD REVISION " + RecordRevision + ": built by an older torvenex — nested struct/UDT members "
                     + "may also appear as phantom 'None' interface sections and STL networks are reported as readable "
                     + "logic. Re-scan (refresh_scan or 'torvenex scan') before trusting interface or who_writes answers.";
            return null;
        }

        public int RecordRevision
        {
            get
            {
                var rv = Project?["record_revision"];
                // Defaults to 1 when absent or not an integer.
                return (rv != null && rv.Type == JTokenType.Integer) ? (int)rv : 1;
            }
        }

        /// <summary>null when the cache carries HMI data (format >= 2).</summary>
        public string HmiFormatWarning()
        {
            var f = Project?["format"];
            // Same rule as CacheFormat >= 2: a missing project.json or a non-integer format also
            // produces the warning.
            if (f != null && f.Type == JTokenType.Integer && (int)f >= 2) return null;
            return "This cache predates HMI support (format 1). Re-run: torvenex scan <exports> (torvenex >= 0.2.0).";
        }

        public IReadOnlyList<JObject> ListScreens(string device = null, string nameContains = null)
        {
            // A null device or name filter means no filtering; device is compared with the row's
            // "plc" field, ignoring case.
            return HmiRows
                .Where(r => ScreenRowTypes.Contains((string)r["type"] ?? ""))
                .Where(r => device == null || Eq((string)r["plc"], device))
                .Where(r => nameContains == null || Contains((string)r["name"], nameContains))
                .ToList();
        }

        public IReadOnlyList<JObject> FindScreensByName(string nameFragment)
        {
            // Unlike ListScreens, a null fragment here matches nothing and returns an empty list.
            return HmiRows
                .Where(r => ScreenRowTypes.Contains((string)r["type"] ?? ""))
                .Where(r => Contains((string)r["name"], nameFragment))
                .ToList();
        }

        /// <summary>
        /// Row types that ListScreens, FindScreensByName and GetScreen accept as screens, compared
        /// ignoring case.
        /// </summary>
        private static readonly HashSet<string> ScreenRowTypes =
            new HashSet<string>(new[] { "Screen", "ScreenTemplate", "ScreenPopup" },
                                StringComparer.OrdinalIgnoreCase);

        public JObject GetScreen(string idOrName)
        {
            if (string.IsNullOrWhiteSpace(idOrName)) return null;
            // The screen rows are collected once so the three lookup passes below do not re-filter
            // the manifest.
            var rows = HmiRows.Where(r => ScreenRowTypes.Contains((string)r["type"] ?? "")).ToList();
            // Same three-pass order as GetBlock: exact id, exact name, then id suffix after a
            // slash.
            JObject hit =
                rows.FirstOrDefault(r => Eq((string)r["id"], idOrName)) ??
                rows.FirstOrDefault(r => Eq((string)r["name"], idOrName)) ??
                rows.FirstOrDefault(r => ((string)r["id"] ?? "")
                    .EndsWith("/" + idOrName, StringComparison.OrdinalIgnoreCase));
            // Screen records share LoadBlock and its cache with block records.
            return hit == null ? null : LoadBlock(hit);
        }

        /// <summary>HMI tag table rows with the screens that use each tag.</summary>
        public IReadOnlyList<JObject> HmiTagMap(string filter = null)
        {
            // screen → the tags it uses
            var screenTags = new List<(string Screen, string Device, HashSet<string> Tags)>();
            // First pass: builds each screen's set of used tag names so every tag-table row can be
            // matched against all screens.
            foreach (JObject entry in HmiRows)
            {
                string type = (string)entry["type"] ?? "";
                // Screen detection here uses HmiJson.ScreenTypes, not the ScreenRowTypes set used
                // by ListScreens and GetScreen.
                if (!HmiJson.ScreenTypes.Contains(type)) continue;
                var b = LoadBlock(entry);
                var tags = b?["tags_used"] as JArray;
                // Screens with no used tags are skipped, since they could never appear in
                // screens_using.
                if (tags == null || tags.Count == 0) continue;
                // Null entries are dropped, and the set ignores case when tags are looked up.
                var set = new HashSet<string>(tags.Select(v => (string)v).Where(s => s != null), StringComparer.OrdinalIgnoreCase);
                screenTags.Add(((string)entry["name"], (string)entry["plc"], set));
            }

            var rows = new List<JObject>();
            // Second pass: one output row per named tag in each HMI tag table.
            foreach (JObject entry in HmiRows.Where(r => Eq((string)r["type"], "HmiTagTable")))
            {
                var b = LoadBlock(entry);
                var tags = b?["tags"] as JArray;
                if (tags == null) continue;
                string table = (string)b["name"];
                string device = (string)entry["plc"];
                foreach (JObject t in tags.OfType<JObject>())
                {
                    string tagName = (string)t["name"];
                    if (string.IsNullOrEmpty(tagName)) continue;
                    // The filter keeps a tag when either its own name or its table name contains
                    // it, so filter "Motor" keeps every tag of a table named "MotorTags".
                    if (filter != null && !Contains(tagName, filter) && !Contains(table, filter)) continue;
                    // Screens are matched on exact tag name, ignoring case, across all devices; a
                    // screen name held by two devices can appear twice.
                    var screens = screenTags
                        .Where(s => s.Tags.Contains(tagName))
                        .Select(s => s.Screen).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
                    rows.Add(new JObject
                    {
                        ["hmi_tag"] = tagName,
                        ["table"] = table,
                        ["device"] = device,             // the alias' own device (file provenance)
                        ["connection"] = t["connection"],
                        ["screens_using"] = new JArray(screens.Cast<object>().ToArray())
                    });
                }
            }
            return rows;
        }

        /// <summary>Inverted view: which screens/popups use a given HMI tag or an alias pointing at a PLC symbol.</summary>
        public JObject WhereIsTagUsedOnHmi(string symbol, bool exact = false)
        {
            // exact matching (symbol queries): substring matching conflates
            // Axis1.AxisState.Done with Axis2.…, and lets Blink find "Blinker1"
            Func<string, bool> m = candidate =>
                exact ? Eq(candidate, symbol) : Contains(candidate, symbol);
            // The name-match note is attached to every result, including the empty one.
            var tagUse = new JObject { ["note"] = HmiNameMatchNote };
            var screens = new JArray();
            var aliases = new JArray();
            // A blank symbol returns empty screens and hmi_tags arrays rather than matching
            // everything.
            if (string.IsNullOrWhiteSpace(symbol))
            {
                tagUse["screens"] = screens;
                tagUse["hmi_tags"] = aliases;
                return tagUse;
            }
            foreach (JObject entry in HmiRows)
            {
                string type = (string)entry["type"] ?? "";
                if (HmiJson.ScreenTypes.Contains(type))
                {
                    var b = LoadBlock(entry);
                    var used = b?["tags_used"] as JArray;
                    if (used == null) continue;
                    // Each screen reports only its matching tags, sorted ignoring case; screens
                    // with no hit are left out.
                    var hits = used.Select(v => (string)v).Where(m).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
                    if (hits.Count > 0)
                        screens.Add(new JObject
                        {
                            ["screen"] = entry["name"],
                            ["device"] = entry["plc"],
                            ["type"] = type,
                            ["tags"] = new JArray(hits.Cast<object>().ToArray())
                        });
                }
                else if (Eq(type, "HmiTagTable"))
                {
                    var b = LoadBlock(entry);
                    var tags = b?["tags"] as JArray;
                    if (tags == null) continue;
                    foreach (JObject t in tags.OfType<JObject>())
                    {
                        // Tag-table aliases are matched by their own name only, using the same
                        // exact or substring rule as screens.
                        if (!m((string)t["name"])) continue;
                        aliases.Add(new JObject
                        {
                            ["tag"] = t["name"],
                            ["table"] = b["name"],
                            ["device"] = entry["plc"],
                            ["connection"] = t["connection"]
                        });
                    }
                }
            }
            tagUse["screens"] = screens;
            tagUse["hmi_tags"] = aliases;
            return tagUse;
        }

        // ---- tiny helpers --------------------------------------------------

        public const string HmiNameMatchNote =
            "Matched by NAME: the SIMATIC ML export does not carry the HMI→PLC (ControllerTag) link, " +
            "so these are name matches between the PLC symbol and HMI tag/usage names, not wired connections.";

        /// <summary>
        /// Returns false when either side is null, so two nulls are never equal.
        /// </summary>
        private static bool Eq(string a, string b) { return a != null && b != null && a.Equals(b, StringComparison.OrdinalIgnoreCase); }
        private static bool Contains(string haystack, string needle)
        {
            // Case-insensitive substring test; an empty needle matches any non-null haystack.
            return haystack != null && needle != null && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        private static string Trim(string s, int max)
        {
            if (s == null) return null;
            // Example: a 500-character text becomes its first 400 characters followed by " …";
            // texts of 400 or fewer are returned unchanged.
            return s.Length <= max ? s : s.Substring(0, max) + " …";
        }
    }
}
