using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace JalroLin.Core.Knowledge
{
    // ---------------------------------------------------------------
    //  Locate the knowledge folder
    // ---------------------------------------------------------------
    // The knowledge ships NEXT TO the .exe as plain files. That is
    // deliberate: it lets a developer or an AI session add or correct
    // an entry without recompiling.
    // ---------------------------------------------------------------
    public static class KnowledgePaths
    {
        /// <summary>Explicit override used by tests.</summary>
        public static string Override;

        /// <summary>
        /// The currently open workspace folder (MCP: where the active plant's
        /// export and backup live), or null when none is open. Supplied by the
        /// host — the CLI deliberately has no workspace concept and leaves this
        /// unset, so its learned knowledge lives at the user level only.
        /// </summary>
        public static Func<string> ActiveWorkspace;

        /// <summary>
        /// Test-only override of the user-level knowledge folder. An empty string
        /// means "none" (so a test never writes into the real %APPDATA%).
        /// </summary>
        public static string UserOverride;

        public static string KnowledgeDir()
        {
            // An override that names a missing folder is ignored and the search falls through to
            // the environment variable, so a mistyped override fails silently.
            if (!string.IsNullOrWhiteSpace(Override) && Directory.Exists(Override)) return Override;

            var env = Environment.GetEnvironmentVariable("JALROLIN_KNOWLEDGE");
            if (!string.IsNullOrWhiteSpace(env) && Directory.Exists(env)) return env;

            // Walk up from the application's base directory looking for knowledge\INDEX.md
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // At most eight levels are searched, enough to climb from a build output folder back
            // to the source tree; the loop also ends once the path runs out at the drive root.
            for (int i = 0; i < 8 && !string.IsNullOrEmpty(dir); i++)
            {
                var candidate = Path.Combine(dir, "knowledge");
                if (Directory.Exists(candidate) && File.Exists(Path.Combine(candidate, "INDEX.md")))
                    return candidate;
                // The trailing separator is trimmed first because GetDirectoryName of "C:\app\"
                // returns "C:\app" itself, which would repeat the same folder.
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            }
            return null;    // absent => callers treat the index as empty, never an error
        }

        /// <summary>
        /// Where machine-LEARNED troubleshooting lives. Deliberately OUTSIDE the
        /// install: a diagnosed error teaches the hub about THIS machine's
        /// plants, and that must survive an uninstall and a rebuild.
        /// </summary>
        public static string UserKnowledgeDir()
        {
            // Null means "not set"; an empty string means "no user folder at all". Those two must
            // stay distinct.
            if (UserOverride != null) return UserOverride.Length == 0 ? null : UserOverride;

            var env = Environment.GetEnvironmentVariable("JALROLIN_USER_KNOWLEDGE");
            if (!string.IsNullOrWhiteSpace(env)) return env;

            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return string.IsNullOrEmpty(appData) ? null : Path.Combine(appData, "JalroLin", "knowledge");
        }

        /// <summary>
        /// Learned knowledge kept by the workspace that produced it: it is about
        /// THAT plant — its device names and its software version — so a second
        /// plant must not inherit it. Null when no workspace is open.
        /// </summary>
        public static string WorkspaceKnowledgeDir()
        {
            string ws = null;
            // Any exception from the host callback is swallowed and treated as no workspace, so
            // looking up knowledge never fails because of the host.
            try { ws = ActiveWorkspace?.Invoke(); } catch { /* a failing host callback means no workspace */ }
            return string.IsNullOrWhiteSpace(ws) ? null : Path.Combine(ws, "knowledge");
        }

        /// <summary>
        /// Every existing learned-knowledge folder, highest precedence first.
        /// The workspace one may deliberately shadow a hub entry with the same
        /// filename ("this plant works differently").
        /// </summary>
        public static IReadOnlyList<(string dir, string label)> LearnedRoots()
        {
            var roots = new List<(string dir, string label)>();
            var ws = WorkspaceKnowledgeDir();
            var user = UserKnowledgeDir();
            if (ws != null && Directory.Exists(ws)) roots.Add((ws, "workspace/"));
            // When the user folder and the workspace folder resolve to the same place, it is
            // listed once so its entries are not loaded twice.
            if (user != null && Directory.Exists(user) && !SamePath(user, ws)) roots.Add((user, "user/"));
            return roots;
        }

        private static bool SamePath(string a, string b)
        {
            // Paths are compared case-insensitively and without trailing slashes, matching Windows
            // file system rules.
            return a != null && b != null &&
                   string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                                 Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Forward-slashed path of a file relative to the root, e.g. "sub/entry.md";
        /// a file outside the root keeps its full path.
        /// </summary>
        public static string Relative(string root, string file)
        {
            // The trailing separator is added so that "C:\kb" does not count as a prefix of
            // "C:\kbx\file.md".
            var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                         + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(file);
            return (full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full.Substring(prefix.Length) : full)
                .Replace('\\', '/');
        }
    }

    // ---------------------------------------------------------------
    //  One entry
    // ---------------------------------------------------------------
    public sealed class KnowledgeEntry
    {
        public string Path;            // absolute file path
        public string RelPath;         // forward-slashed, relative to the root — the entry's cite address
        public string Title;
        public string Rule;
        public List<string> Symptoms = new List<string>();

        // Where it came from — kept OUT of the file format on purpose, so
        // nothing that reads the shipped files has to change. "builtin" =
        // shipped with the plugin; "learned" = written by an AI session
        // through knowledge_add.
        public string Origin = "builtin";
        public bool IsLearned { get { return Origin == "learned"; } }

        public string Uri { get { return "jalrolin://knowledge/" + RelPath; } }
    }

    // ---------------------------------------------------------------
    //  One match, with a reason — never a bare score
    // ---------------------------------------------------------------
    public sealed class KnowledgeHit
    {
        public KnowledgeEntry Entry;
        public double Score;            // 0..1
        public string MatchedSymptom;   // the entry text that matched
        public string How;              // "containment" | "trigram"
        public double Specificity;      // overlap with the entry's OWN symptom
    }

    // ---------------------------------------------------------------
    //  The index
    // ---------------------------------------------------------------
    public sealed class KnowledgeIndex
    {
        /// <summary>
        /// Minimum score that is SHOWN. Below this the honest answer is "nothing
        /// matched" — a weak suggestion dressed up as a diagnosis is worse than
        /// saying so. Containment is 1.0, so any entry quoted verbatim shows.
        /// </summary>
        public const double Threshold = 0.35;

        public string Root { get; }
        public IReadOnlyList<KnowledgeEntry> Entries { get { return _entries; } }
        private readonly List<KnowledgeEntry> _entries = new List<KnowledgeEntry>();

        private KnowledgeIndex(string root) { Root = root; }

        // Parsing every file per call is needless disk I/O, so cache it — but
        // keyed on the learned folders' contents, not the process alone, so a
        // long-running host sees entries written since.
        private static readonly object CacheLock = new object();
        private static KnowledgeIndex _cached;
        private static string _cachedKey;

        public static KnowledgeIndex Default()
        {
            var root = KnowledgePaths.KnowledgeDir();
            var learned = KnowledgePaths.LearnedRoots();
            if (root == null && learned.Count == 0) return null;

            // The cache key includes each learned folder's file count and newest write time, so
            // adding or editing a learned file changes the key and forces a reload. The shipped
            // root is keyed by path only, so edits there need Invalidate.
            var key = root + "|" + string.Join("|", learned.Select(l => l.label + l.dir + "#" + Stamp(l.dir)));
            lock (CacheLock)
            {
                // The whole index is rebuilt under the lock; concurrent callers wait rather than
                // parsing the same files in parallel.
                if (_cached == null || !string.Equals(_cachedKey, key, StringComparison.OrdinalIgnoreCase))
                {
                    _cached = Load(root, learned);
                    _cachedKey = key;
                }
                return _cached;
            }
        }

        /// <summary>Forget the in-memory index: the next call re-reads the folder.</summary>
        public static void Invalidate()
        {
            lock (CacheLock) { _cached = null; _cachedKey = null; }
        }

        /// <summary>
        /// Gives "count:newestTicks", e.g. "3:638000000000000000". A deleted file lowers the count
        /// even when no write time changes. Any I/O error gives "?", which still forms a stable
        /// key.
        /// </summary>
        private static string Stamp(string dir)
        {
            try
            {
                var files = Directory.GetFiles(dir, "*.md", System.IO.SearchOption.AllDirectories);
                long newest = 0;
                foreach (var f in files) newest = Math.Max(newest, File.GetLastWriteTimeUtc(f).Ticks);
                return files.Length + ":" + newest;
            }
            catch (Exception) { return "?"; }
        }

        /// <summary>Backwards-compatible entry point: the shipped folder only.</summary>
        public static KnowledgeIndex Load(string root) { return Load(root, null); }

        public static KnowledgeIndex Load(string root, IEnumerable<(string dir, string label)> learned)
        {
            var idx = new KnowledgeIndex(root);
            if (root != null && Directory.Exists(root))
            {
                // The ordinal sort keeps the entry order, and the order of exact ties in Explain,
                // the same across machines.
                foreach (var file in Directory.GetFiles(root, "*.md", System.IO.SearchOption.AllDirectories)
                                              .OrderBy(x => x, StringComparer.Ordinal))
                {
                    var rel = KnowledgePaths.Relative(root, file);
                    // INDEX.md is the router, not an entry — and deliberately has
                    // no H1, so it would otherwise surface as "(untitled)".
                    if (rel.Equals("INDEX.md", StringComparison.OrdinalIgnoreCase)) continue;
                    // Unlike learned files, a shipped file that cannot be read throws out of Load,
                    // so one bad shipped file fails the whole index.
                    idx._entries.Add(ParseEntry(file, rel, File.ReadAllText(file)));
                }
            }
            foreach (var (dir, label) in learned ?? Enumerable.Empty<(string, string)>())
            {
                if (!Directory.Exists(dir)) continue;
                foreach (var file in Directory.GetFiles(dir, "*.md", System.IO.SearchOption.AllDirectories)
                                              .OrderBy(x => x, StringComparer.Ordinal))
                {
                    // Only IOException is caught. Other failures, such as access denied, still
                    // propagate.
                    try
                    {
                        // The label is part of the NAME, not the origin, so the
                        // hits block tells the reader which of the hub / user /
                        // workspace folder an entry came from.
                        var e = ParseEntry(file, label + KnowledgePaths.Relative(dir, file), File.ReadAllText(file));
                        e.Origin = "learned";
                        idx._entries.Add(e);
                    }
                    catch (IOException) { /* one unreadable file must not hide the rest */ }
                }
            }
            return idx;
        }

        /// <summary>
        /// Pull the searchable pieces out of one entry. The symptom is anything
        /// after a "**Symptom" label up to the next bold label or a blank line;
        /// a fenced block may be that label's ANSWER, so fences are followed,
        /// not just prose. An explicit "## Symptom" heading is also taken,
        /// blank lines and all, up to the next heading.
        /// Parsing lives here, in one place, so it cannot drift.
        /// </summary>
        public static KnowledgeEntry ParseEntry(string path, string rel, string text)
        {
            var e = new KnowledgeEntry { Path = path, RelPath = rel };
            var lines = text.Replace("\r\n", "\n").Split('\n');

            for (int i = 0; i < lines.Length; i++)
            {
                var l = lines[i];
                // Only the first H1 and the first Rule line count; later ones are ignored.
                if (e.Title == null && l.StartsWith("# ")) e.Title = l.Substring(2).Trim();
                // 9 is the length of "**Rule:**".
                if (e.Rule == null && l.StartsWith("**Rule:**")) e.Rule = l.Substring(9).Trim();

                bool boldSym = Regex.IsMatch(l, @"^\*\*Symptom[^*]*:\*\*");
                // A "## Symptom" heading keeps blank lines, because the `head` flag is checked
                // when a blank line is met below.
                bool head = Regex.IsMatch(l, @"^#{2,4}\s+Symptom", RegexOptions.IgnoreCase);
                if (!boldSym && !head) continue;

                var sb = new StringBuilder();
                if (boldSym)
                {
                    var rest = Regex.Replace(l, @"^\*\*Symptom[^*]*:\*\*", "").Trim();
                    if (rest.Length > 0) sb.AppendLine(rest);
                }

                bool fence = false;
                // Text on the label line itself counts as already answered, so the first blank
                // line after it ends the symptom.
                bool started = sb.Length > 0;
                for (int j = i + 1; j < lines.Length; j++)
                {
                    var x = lines[j];
                    if (x.TrimStart().StartsWith("```"))
                    {
                        // Fence markers are dropped from the symptom text. Inside a fence, bold
                        // labels, headings and blank lines are kept as content.
                        fence = !fence; started = true; continue;
                    }
                    if (!fence)
                    {
                        // A heading or any bold "**Label:**" ends the symptom, which is why
                        // learned entries indent such lines in their bodies.
                        if (Regex.IsMatch(x, @"^\*\*[A-Z][^*]*:\*\*") || x.StartsWith("#")) break;
                        if (x.Trim().Length == 0)
                        {
                            // A blank line before anything is answered is fine:
                            // entries whose ANSWER is a fenced block put the fence
                            // after a blank line.
                            if (!started || head) continue;
                            break;
                        }
                    }
                    sb.AppendLine(x);
                    started = true;
                }
                var s = sb.ToString().Trim();
                if (s.Length > 0) e.Symptoms.Add(s);
            }
            // An entry with no H1 is titled by its relative path, so Render always has something
            // to show.
            if (e.Title == null) e.Title = rel;
            return e;
        }

        // ---------------------------------------------------------------
        //  Core engine: ranked match
        // ---------------------------------------------------------------
        /// <summary>
        /// Rank entries against an error. Two methods, best kept:
        /// containment (a symptom's substance appears verbatim in the input —
        /// score 1.0) and character-trigram Jaccard over normalised text
        /// (tolerant of version numbers, addresses and resource ids changing).
        /// An entry's score is its BEST symptom's score; the matched symptom is
        /// reported so the caller can show WHY it was offered.
        /// </summary>
        public List<KnowledgeHit> Explain(string errorText, int limit = 5)
        {
            var results = new List<KnowledgeHit>();
            var q = Normalise(errorText);
            // Input that normalises to fewer than 4 characters matches nothing, so very short
            // queries give an empty result.
            if (q.Length < 4) return results;

            var qTri = Trigrams(q);

            foreach (var e in _entries)
            {
                KnowledgeHit best = null;
                foreach (var s in e.Symptoms)
                {
                    // Score each LINE of a multi-line symptom separately, as well
                    // as the whole block. A large block drags the character-
                    // trigram score down on its own; a verbatim hit against any
                    // one line is the strongest thing this engine can say, so
                    // the best line's evidence stands for the entry.
                    var candidates = new List<string> { s };
                    // Lines under 12 characters are skipped as candidates because they would also
                    // fail the containment length rule and add only noise.
                    candidates.AddRange(s.Split('\n').Select(x => x.Trim()).Where(x => x.Length >= 12));
                    foreach (var c in candidates)
                    {
                        var n = Normalise(c);
                        // Under 8 normalised characters a candidate is too generic even for
                        // trigram scoring.
                        if (n.Length < 8) continue;

                        // containment: the strongest kind of evidence
                        double containment = (n.Length >= 12 && q.Contains(n)) ||
                                             (q.Length >= 12 && n.Contains(q)) ? 1.0 : 0.0;
                        double score;
                        string howWord;
                        if (containment > 0) { score = 1.0; howWord = "containment"; }
                        else { score = Jaccard(qTri, Trigrams(n)); howWord = "trigram"; }

                        // Specificity: how much of THIS symptom's distinguishing
                        // substance the input carries, judged on the whole block.
                        double specificity = Jaccard(qTri, Trigrams(Normalise(s)));

                        // Prefer the stronger method; on equal evidence prefer the
                        // MORE SPECIFIC entry.
                        if (best == null || score > best.Score ||
                            (score == best.Score && specificity > best.Specificity))
                        {
                            best = new KnowledgeHit
                            {
                                Entry = e, Score = score, MatchedSymptom = c,
                                How = howWord, Specificity = specificity
                            };
                        }
                    }
                }
                // Entries below the threshold are dropped before the limit is applied, so fewer
                // than `limit` hits can come back.
                if (best != null && best.Score >= Threshold) results.Add(best);
            }

            return results
                .OrderByDescending(h => h.Score)
                .ThenByDescending(h => h.Specificity)
                .ThenBy(h => h.Entry.RelPath, StringComparer.Ordinal)   // deterministic on exact ties
                .Take(Math.Max(1, limit))
                .ToList();
        }

        /// <summary>
        /// Lower-case, punctuation-to-space, whitespace-collapsed.
        /// </summary>
        public static string Normalise(string s)
        {
            if (s == null) return "";
            var sb = new StringBuilder(s.Length);
            bool sp = false;
            foreach (var ch in s.ToLowerInvariant())
            {
                // Every run of non-alphanumerics becomes one space and leading ones are dropped,
                // e.g. "  Error: 0x80!" becomes "error 0x80".
                if (char.IsLetterOrDigit(ch)) { sb.Append(ch); sp = false; }
                else if (!sp && sb.Length > 0) { sb.Append(' '); sp = true; }
            }
            return sb.ToString().Trim();
        }

        private static HashSet<string> Trigrams(string s)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            // Two leading spaces and one trailing space let the first letters and word end form
            // their own trigrams, e.g. "ab" gives "  a", " ab", "ab ".
            var padded = "  " + s + " ";
            for (int i = 0; i + 3 <= padded.Length; i++) set.Add(padded.Substring(i, 3));
            return set;
        }

        private static double Jaccard(HashSet<string> a, HashSet<string> b)
        {
            // An empty set on either side scores 0, which also avoids dividing 0 by 0.
            if (a.Count == 0 || b.Count == 0) return 0;
            int inter = a.Count(b.Contains);
            // Intersection over union: sets of 10 and 8 sharing 6 give 6/12 = 0.5.
            return (double)inter / (a.Count + b.Count - inter);
        }

        /// <summary>Plain text for humans and for the strings the tools return.</summary>
        public static string Render(IReadOnlyList<KnowledgeHit> hits, bool brief = false)
        {
            if (hits == null || hits.Count == 0) return "No knowledge-base entry matches this error.";
            var sb = new StringBuilder();
            foreach (var h in hits)
            {
                sb.AppendLine(string.Format("• {0}  [{1}]  score {2:0.00} ({3})",
                    h.Entry.Title, h.Entry.Uri, h.Score, h.How)
                    + (h.Entry.IsLearned ? "  — learned entry (knowledge_add), not reviewed" : ""));
                if (!brief)
                {
                    if (!string.IsNullOrEmpty(h.Entry.Rule)) sb.AppendLine("  Rule: " + h.Entry.Rule);
                    sb.AppendLine("  Matched symptom: " + Shorten(h.MatchedSymptom, 200));
                }
            }
            return sb.ToString().TrimEnd();
        }

        private static string Shorten(string s, int n)
        {
            s = (s ?? "").Replace("\n", " ").Trim();
            // n-1 characters plus the ellipsis keep the result at exactly n characters.
            return s.Length <= n ? s : s.Substring(0, n - 1) + "…";
        }
    }
}
