/*
 * Keeps an in-memory set of SimaticMlDocument objects loaded from a folder tree, keyed by each
 * file's path relative to that folder, and answers queries, searches and cross-reference questions
 * over them. LoadFolder must run first: it sets FolderPath, which ReloadFile and GetRelativePath
 * rely on, and it replaces the whole set. Every query scans all loaded documents one by one,
 * matching names, numbers, header values, variables or rendered network text. BulkEdit saves each
 * document its edit leaves dirty at once, SaveAll writes whatever is still dirty, and the summary
 * and dump methods render the set as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalroLin.Models;

namespace JalroLin.Services
{
    /// <summary>
    /// Holds a collection of parsed SimaticML blocks loaded from a folder.
    /// Provides query, search, edit, and save operations.
    /// </summary>
    public class XmlWorkspace
    {
        /// <summary>
        /// Keys are relative paths compared ignoring case, so two files whose paths differ only in
        /// letter case share one entry and the later-loaded one wins.
        /// </summary>
        private readonly Dictionary<string, SimaticMlDocument> _blocks = new Dictionary<string, SimaticMlDocument>(StringComparer.OrdinalIgnoreCase);
        private readonly Action<string> _log;

        public string FolderPath { get; private set; }
        public bool IsLoaded => _blocks.Count > 0;
        public int BlockCount => _blocks.Count;

        public IReadOnlyDictionary<string, SimaticMlDocument> Blocks => _blocks;
        /// <summary>
        /// Both lists are built fresh on each access, so callers get a snapshot that does not
        /// follow later loads or edits.
        /// </summary>
        public IReadOnlyList<SimaticMlDocument> AllBlocks => _blocks.Values.ToList();
        public IReadOnlyList<SimaticMlDocument> DirtyBlocks => _blocks.Values.Where(b => b.IsDirty).ToList();

        public XmlWorkspace(Action<string> log = null)
        {
            // A no-op default lets every method call _log without a null check.
            _log = log ?? (_ => { });
        }

        // ---- Loading ----

        public int LoadFolder(string folderPath)
        {
            // Checked before any state changes, so a missing folder leaves the previously loaded
            // workspace untouched.
            if (!Directory.Exists(folderPath))
                throw new DirectoryNotFoundException($"Folder not found: {folderPath}");

            // A full path is needed because GetRelativePath cuts FolderPath.Length characters off
            // the paths GetFiles returns, and those paths start with this same string.
            FolderPath = Path.GetFullPath(folderPath);
            // Old blocks are dropped even if every new file then fails to parse.
            _blocks.Clear();

            // Searches subfolders too, so relative keys can contain directory parts such as
            // "FB\Motor.xml".
            var xmlFiles = Directory.GetFiles(FolderPath, "*.xml", SearchOption.AllDirectories);
            int loaded = 0, failed = 0;

            foreach (var file in xmlFiles)
            {
                try
                {
                    var doc = SimaticMlDocument.Load(file);
                    string relativePath = GetRelativePath(file);
                    _blocks[relativePath] = doc;
                    loaded++;
                }
                catch (Exception ex)
                {
                    // A file that fails to parse is skipped and logged, and loading goes on; the
                    // return value counts only successful loads.
                    failed++;
                    _log($"  Warning: could not parse {Path.GetFileName(file)}: {ex.Message}");
                }
            }

            _log($"Workspace loaded: {loaded} blocks from {FolderPath}" +
                 (failed > 0 ? $" ({failed} parse errors)" : ""));
            return loaded;
        }

        public void ReloadFile(string relativePath)
        {
            // relativePath is resolved against FolderPath, so LoadFolder must have run first.
            var fullPath = Path.Combine(FolderPath, relativePath);
            if (!File.Exists(fullPath))
            {
                // A file deleted on disk is silently removed from the workspace rather than
                // reported.
                _blocks.Remove(relativePath);
                return;
            }
            // Unlike LoadFolder, a parse failure here is not caught and propagates to the caller.
            _blocks[relativePath] = SimaticMlDocument.Load(fullPath);
        }

        // ---- Queries ----

        public SimaticMlDocument FindByName(string name)
        {
            // Returns the first match in dictionary enumeration order, so with duplicate names
            // which block comes back is not fixed; name must not be null.
            return _blocks.Values.FirstOrDefault(b =>
                name.Equals(b.Name, StringComparison.OrdinalIgnoreCase));
        }

        public SimaticMlDocument FindByNumber(string number)
        {
            return _blocks.Values.FirstOrDefault(b =>
                number.Equals(b.Number, StringComparison.OrdinalIgnoreCase));
        }

        public IReadOnlyList<SimaticMlDocument> FindByType(string blockType)
        {
            return _blocks.Values.Where(b =>
                blockType.Equals(b.BlockType, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public IReadOnlyList<SimaticMlDocument> FindByLanguage(string language)
        {
            return _blocks.Values.Where(b =>
                language.Equals(b.Language, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public IReadOnlyList<SimaticMlDocument> FindByNamePattern(string pattern)
        {
            // Blocks with no name are skipped; e.g. pattern "FB_*" matches "fb_motor" but not
            // "MyFB_Motor", since the whole name must match.
            return _blocks.Values.Where(b => b.Name != null && MatchWildcard(b.Name, pattern)).ToList();
        }

        public IReadOnlyList<SimaticMlDocument> FindByHeaderValue(string fieldName, string value)
        {
            return _blocks.Values.Where(b =>
            {
                var fieldValue = b.GetHeaderValue(fieldName);
                // Blocks lacking the header field (null value) never match.
                return fieldValue != null && fieldValue.Equals(value, StringComparison.OrdinalIgnoreCase);
            }).ToList();
        }

        public IReadOnlyList<SimaticMlDocument> FindByVariable(string variableName)
        {
            return _blocks.Values.Where(b => b.FindVariable(variableName) != null).ToList();
        }

        public IReadOnlyList<SimaticMlDocument> FindByNetworkContent(string textPattern)
        {
            // Plain case-insensitive substring test; networks without rendered content are
            // ignored.
            return _blocks.Values.Where(b =>
                b.Networks.Any(n => n.RenderedContent != null &&
                    n.RenderedContent.IndexOf(textPattern, StringComparison.OrdinalIgnoreCase) >= 0)
            ).ToList();
        }

        /// <summary>
        /// Unified search across all content: names, variables, network logic, comments.
        /// Returns matches with context.
        /// </summary>
        public List<SearchHit> Search(string query)
        {
            var hits = new List<SearchHit>();
            // The query is trimmed and must not be null; an empty query matches every named block,
            // because IndexOf with an empty string returns 0.
            var q = query.Trim();

            foreach (var kvp in _blocks)
            {
                var doc = kvp.Value;
                var reasons = new List<string>();

                // Check block name
                if (doc.Name != null && doc.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                    reasons.Add($"Name contains \"{q}\"");

                // Check block number
                if (doc.Number != null && doc.Number.Equals(q, StringComparison.OrdinalIgnoreCase))
                    reasons.Add($"Block number = {q}");

                // Check variables
                foreach (var sec in doc.Sections)
                {
                    foreach (var v in sec.Variables)
                    {
                        if (v.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            reasons.Add($"Variable: {sec.Name}.{v.Name} : {v.Datatype}");
                            break; // one match per section for variables is enough
                        }
                    }
                }

                // Check network renders
                for (int i = 0; i < doc.Networks.Count; i++)
                {
                    // A content match ends the loop, so later networks are not checked at all;
                    // title matches before it each add a reason. E.g. title hit in network 1,
                    // content hit in network 2, title hit in network 3 gives reasons for networks
                    // 1 and 2 only.
                    var n = doc.Networks[i];
                    if (n.RenderedContent != null && n.RenderedContent.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        reasons.Add($"Network {n.Index}: content match");
                        break; // one match per block for network
                    }
                    if (n.Title != null && n.Title.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                        reasons.Add($"Network {n.Index}: title match");
                }

                // Check header fields
                foreach (var f in doc.HeaderFields)
                {
                    if (f.Value != null && f.Value.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                        reasons.Add($"Header {f.Name} = \"{f.Value}\"");
                }

                // Only blocks with at least one reason become hits; reasons keep the order name,
                // number, variables, networks, headers.
                if (reasons.Count > 0)
                {
                    hits.Add(new SearchHit
                    {
                        RelativePath = kvp.Key,
                        Document = doc,
                        MatchReasons = reasons
                    });
                }
            }

            // Hits are sorted by block type, then by name.
            return hits.OrderBy(h => h.Document.BlockType).ThenBy(h => h.Document.Name).ToList();
        }

        // ---- Bulk operations ----

        public int BulkEdit(Func<SimaticMlDocument, bool> predicate, Action<SimaticMlDocument> editAction)
        {
            int modified = 0;
            foreach (var doc in _blocks.Values)
            {
                // A null predicate applies the edit to every block; editAction must not be null.
                if (predicate == null || predicate(doc))
                {
                    editAction(doc);
                    // Only blocks the edit actually left dirty are saved and counted, so an edit
                    // that changes nothing writes no file.
                    if (doc.IsDirty)
                    {
                        doc.Save();
                        modified++;
                    }
                }
            }
            _log($"Bulk edit: {modified} blocks modified");
            return modified;
        }

        public int SaveAll()
        {
            int saved = 0;
            foreach (var doc in _blocks.Values.Where(b => b.IsDirty))
            {
                doc.Save();
                saved++;
            }
            // The count covers blocks that were dirty when saving began; clean blocks are never
            // rewritten.
            _log($"Saved {saved} modified blocks");
            return saved;
        }

        // ---- Reports / dump ----

        public string GetSummary()
        {
            var lines = new List<string>
            {
                $"Workspace: {FolderPath}",
                $"Total blocks: {_blocks.Count}",
                ""
            };

            // Group by type
            var byType = _blocks.Values.GroupBy(b => b.BlockType ?? "Unknown").OrderBy(g => g.Key);
            // Blocks with no type or language are counted under "Unknown", and groups are listed
            // sorted by key.
            lines.Add("By type:");
            foreach (var group in byType)
                lines.Add($"  {group.Key}: {group.Count()}");

            // Group by language
            var byLang = _blocks.Values.GroupBy(b => b.Language ?? "Unknown").OrderBy(g => g.Key);
            lines.Add("");
            lines.Add("By language:");
            foreach (var group in byLang)
                lines.Add($"  {group.Key}: {group.Count()}");

            // Unsaved changes
            var dirty = DirtyBlocks;
            // The unsaved section is added only when at least one block is dirty.
            if (dirty.Count > 0)
            {
                lines.Add("");
                lines.Add($"Unsaved changes: {dirty.Count} blocks");
                foreach (var b in dirty)
                    lines.Add($"  - {b.Name} ({b.BlockType})");
            }

            return string.Join(Environment.NewLine, lines);
        }

        public string GetFullDump()
        {
            var lines = new List<string>();
            // The dump starts with the summary, then each block's full text, sorted by type then
            // name, with an 80-character rule above each.
            lines.Add(GetSummary());
            lines.Add("");

            foreach (var doc in _blocks.Values.OrderBy(b => b.BlockType).ThenBy(b => b.Name))
            {
                lines.Add(new string('═', 80));
                lines.Add(doc.ToFullTextDump());
                lines.Add("");
            }

            return string.Join(Environment.NewLine, lines);
        }

        // ---- Cross-reference (find callers) ----

        /// <summary>
        /// Find all blocks that reference a given block name in their network logic.
        /// </summary>
        public IReadOnlyList<SimaticMlDocument> FindCallers(string blockName)
        {
            // Unlike the other queries this match is case-sensitive, and it accepts either a "CALL
            // name" fragment or the name in double quotes anywhere in a network's rendered text.
            return _blocks.Values.Where(b =>
                b.Networks.Any(n =>
                    n.RenderedContent != null &&
                    (n.RenderedContent.Contains($"CALL {blockName}") ||
                     n.RenderedContent.Contains($"\"{blockName}\"")))
            ).ToList();
        }

        /// <summary>
        /// Build a call-graph: which blocks call which other blocks.
        /// </summary>
        public Dictionary<string, List<string>> BuildCallGraph()
        {
            // Maps each callee name to the blocks whose logic mentions it, i.e. callers are the
            // values; e.g. if Main's logic contains "Motor", graph["Motor"] holds "Main".
            var graph = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Every distinct non-null name gets a key, so blocks nobody calls still appear with an
            // empty list.
            var knownNames = _blocks.Values.Where(b => b.Name != null).Select(b => b.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            foreach (var name in knownNames)
                graph[name] = new List<string>();

            foreach (var doc in _blocks.Values)
            {
                if (doc.Name == null) continue;
                // All networks are joined with spaces so one case-insensitive substring search
                // covers the block's whole logic.
                var allLogic = string.Join(" ", doc.Networks.Select(n => n.RenderedContent ?? ""));

                foreach (var callee in knownNames)
                {
                    // A block naming itself is not recorded as its own caller.
                    if (callee.Equals(doc.Name, StringComparison.OrdinalIgnoreCase)) continue;
                    if (allLogic.IndexOf(callee, StringComparison.OrdinalIgnoreCase) >= 0)
                        graph[callee].Add(doc.Name);
                }
            }

            return graph;
        }

        // ---- Helpers ----

        private string GetRelativePath(string fullPath)
        {
            // Assumes fullPath starts with FolderPath; e.g. FolderPath "C:\proj" and file
            // "C:\proj\FB\Motor.xml" give "FB\Motor.xml" once the leading separator is trimmed.
            return fullPath.Substring(FolderPath.Length)
                .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>Simple wildcard matching: * matches any sequence, ? matches one char.</summary>
        private static bool MatchWildcard(string input, string pattern)
        {
            // Escaping first makes regex characters in the pattern literal; only the escaped * and
            // ? are turned back into ".*" and ".", and ^...$ force a whole-string match.
            string regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
                .Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(input, regex,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
    }

    /// <summary>Represents a search result with context.</summary>
    public class SearchHit
    {
        public string RelativePath { get; set; }
        /// <summary>
        /// DisplayTitle dereferences Document, so it must be set before display.
        /// </summary>
        public SimaticMlDocument Document { get; set; }
        /// <summary>
        /// Starts as an empty list so DisplayReasons works even when no reasons are assigned.
        /// </summary>
        public List<string> MatchReasons { get; set; } = new List<string>();

        /// <summary>
        /// E.g. an FB named Motor with number 12 displays as "FB Motor (#12)".
        /// </summary>
        public string DisplayTitle => $"{Document.BlockType} {Document.Name} (#{Document.Number})";
        public string DisplayReasons => string.Join("; ", MatchReasons);
    }
}
