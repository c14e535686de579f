using System.Text.RegularExpressions;
using JalroLin.Models;

namespace JalroLin.Services;

/// <summary>
/// Statistics about a loaded workspace.
/// </summary>
public class WorkspaceStats
{
    /// <summary>
    /// ToReport requires every collection property to be set, because it enumerates them without
    /// null checks.
    /// </summary>
    public int TotalBlocks { get; set; }
    public Dictionary<string, int> BlocksByType { get; set; }
    public Dictionary<string, int> BlocksByLanguage { get; set; }
    public int TotalNetworks { get; set; }
    public int TotalVariables { get; set; }
    public List<string> UniqueAuthors { get; set; }
    public List<string> UniqueVersions { get; set; }
    public List<string> UniqueFamilies { get; set; }
    public List<string> UniqueDataTypes { get; set; }

    public string ToReport()
    {
        var lines = new List<string>
        {
            $"Total blocks: {TotalBlocks}",
            $"Total networks: {TotalNetworks}",
            $"Total variables: {TotalVariables}",
            ""
        };

        lines.Add("By type:");
        foreach (var kv in BlocksByType.OrderBy(k => k.Key))
            lines.Add($"  {kv.Key}: {kv.Value}");

        lines.Add("");
        lines.Add("By language:");
        foreach (var kv in BlocksByLanguage.OrderBy(k => k.Key))
            lines.Add($"  {kv.Key}: {kv.Value}");

        if (UniqueAuthors.Count > 0)
        {
            lines.Add("");
            lines.Add("Authors: " + string.Join(", ", UniqueAuthors));
        }
        if (UniqueVersions.Count > 0)
            lines.Add("Versions: " + string.Join(", ", UniqueVersions));
        if (UniqueFamilies.Count > 0)
            lines.Add("Families: " + string.Join(", ", UniqueFamilies));

        if (UniqueDataTypes.Count > 0)
        {
            lines.Add("");
            lines.Add($"Unique datatypes ({UniqueDataTypes.Count}):");
            foreach (var dt in UniqueDataTypes)
                lines.Add("  " + dt);
        }

        return string.Join(Environment.NewLine, lines);
    }
}

/// <summary>
/// Represents an issue found by FindIssues().
/// </summary>
public class ConsistencyIssue
{
    public IssueSeverity Severity { get; set; }
    public string Category { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Gives text of the form "[Severity] Category: Description".
    /// </summary>
    public string DisplayText => $"[{Severity}] {Category}: {Description}";
}

/// <summary>
/// Represents a loaded XML workspace: a collection of SimaticML documents
/// loaded from a folder. Provides bulk editing and search capabilities.
/// </summary>
public class XmlWorkspace
{
    /// <summary>
    /// Keys are paths relative to FolderPath, compared case-insensitively, so two files whose paths
    /// differ only in case count as one block and the later one loaded replaces the earlier.
    /// </summary>
    private readonly Dictionary<string, SimaticMlDocument> _blocks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Action<string> _log;

    public string FolderPath { get; private set; }
    public bool IsLoaded => _blocks.Count > 0;
    public int BlockCount => _blocks.Count;

    /// <summary>
    /// Get all loaded blocks.
    /// </summary>
    public IReadOnlyDictionary<string, SimaticMlDocument> Blocks => _blocks;

    /// <summary>
    /// Get all loaded blocks as a list.
    /// </summary>
    public IReadOnlyList<SimaticMlDocument> AllBlocks => _blocks.Values.ToList();

    /// <summary>
    /// Get blocks that have unsaved changes.
    /// </summary>
    public IReadOnlyList<SimaticMlDocument> DirtyBlocks =>
        _blocks.Values.Where(b => b.IsDirty).ToList();

    public XmlWorkspace(Action<string>? log = null)
    {
        // A null log becomes a no-op delegate, so the rest of the class can call _log without
        // checking for null.
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// Load all XML files from a folder (recursively).
    /// Returns the number of blocks loaded.
    /// </summary>
    public int LoadFolder(string folderPath)
    {
        if (!Directory.Exists(folderPath))
            throw new DirectoryNotFoundException($"Folder not found: {folderPath}");

        // FolderPath must be absolute before GetRelativePath runs, because that method cuts the
        // first FolderPath.Length characters from each file path returned by Directory.GetFiles.
        FolderPath = Path.GetFullPath(folderPath);
        // Reloading replaces the workspace and does not merge, so any unsaved edits in the
        // previous set of blocks are dropped.
        _blocks.Clear();

        var xmlFiles = Directory.GetFiles(FolderPath, "*.xml", SearchOption.AllDirectories);
        var loaded = 0;
        var errors = 0;

        foreach (var file in xmlFiles)
        {
            try
            {
                var doc = SimaticMlDocument.Load(file);
                var relativePath = GetRelativePath(file);
                _blocks[relativePath] = doc;
                loaded++;
            }
            catch (Exception ex)
            {
                // A file that fails to parse is skipped and counted rather than aborting the load,
                // so the returned count can be lower than the number of XML files found.
                errors++;
                _log($"  Warning: could not parse {Path.GetFileName(file)}: {ex.Message}");
            }
        }

        _log($"Workspace loaded: {loaded} blocks from {FolderPath}" +
             (errors > 0 ? $" ({errors} parse errors)" : ""));

        return loaded;
    }

    /// <summary>
    /// Reload a single file from disk.
    /// </summary>
    public void ReloadFile(string relativePath)
    {
        // The path must be relative to FolderPath, as produced by LoadFolder; the dictionary
        // lookup ignores case.
        var fullPath = Path.Combine(FolderPath, relativePath);
        if (!File.Exists(fullPath))
        {
            // A file that has been deleted from disk is dropped from the workspace instead of
            // raising an error.
            _blocks.Remove(relativePath);
            return;
        }
        // Unlike LoadFolder, a parse failure here propagates to the caller, and the block already
        // in the workspace is kept.
        _blocks[relativePath] = SimaticMlDocument.Load(fullPath);
    }

    // ─── Search ──────────────────────────────────────────────────

    /// <summary>
    /// Find a block by its exact block name (case-insensitive).
    /// </summary>
    public SimaticMlDocument? FindByName(string name)
    {
        // When several blocks share a name, the first one in dictionary order is returned.
        return _blocks.Values.FirstOrDefault(b =>
            name.Equals(b.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Find blocks by block number.
    /// </summary>
    public SimaticMlDocument? FindByNumber(string number)
    {
        return _blocks.Values.FirstOrDefault(b =>
            number.Equals(b.Number, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Find all blocks matching a block type (FC, FB, OB, DB, UDT, Global DB, Instance DB, etc.).
    /// </summary>
    public IReadOnlyList<SimaticMlDocument> FindByType(string blockType)
    {
        return _blocks.Values.Where(b =>
            blockType.Equals(b.BlockType, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Find all blocks matching a block language (FBD, LAD, STL, SCL, GRAPH, DB).
    /// </summary>
    public IReadOnlyList<SimaticMlDocument> FindByLanguage(string language)
    {
        return _blocks.Values.Where(b =>
            language.Equals(b.Language, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Find blocks whose name matches the given pattern (supports * and ? wildcards).
    /// </summary>
    public IReadOnlyList<SimaticMlDocument> FindByNamePattern(string pattern)
    {
        return _blocks.Values.Where(b =>
            b.Name != null && MatchWildcard(b.Name, pattern)).ToList();
    }

    /// <summary>
    /// Find blocks by a specific header field value (e.g. Author, Version, Family).
    /// </summary>
    public IReadOnlyList<SimaticMlDocument> FindByHeaderValue(string fieldName, string value)
    {
        return _blocks.Values.Where(b =>
        {
            var fieldVal = b.GetHeaderValue(fieldName);
            return fieldVal != null && fieldVal.Equals(value, StringComparison.OrdinalIgnoreCase);
        }).ToList();
    }

    /// <summary>
    /// Find blocks that contain a variable with the given name (in any interface section).
    /// </summary>
    public IReadOnlyList<SimaticMlDocument> FindByVariable(string variableName)
    {
        return _blocks.Values.Where(b =>
            b.FindVariable(variableName) != null).ToList();
    }

    /// <summary>
    /// Find blocks whose rendered network content contains a specific text.
    /// </summary>
    public IReadOnlyList<SimaticMlDocument> FindByNetworkContent(string textPattern)
    {
        // This is a plain substring test, not a regex or wildcard match, despite the parameter
        // name.
        return _blocks.Values.Where(b =>
            b.Networks.Any(n => n.RenderedContent != null &&
                n.RenderedContent.Contains(textPattern, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    /// <summary>
    /// Full-text search across all blocks. Returns matches with relevance info.
    /// </summary>
    public List<SearchHit> Search(string query)
    {
        var hits = new List<SearchHit>();
        // The query is trimmed once, so leading and trailing spaces never affect matching.
        var q = query.Trim();

        foreach (var (path, doc) in _blocks)
        {
            var reasons = new List<string>();

            // Block name
            if (doc.Name != null && doc.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                reasons.Add($"Name contains \"{q}\"");

            // Block number
            if (doc.Number != null && doc.Number.Equals(q, StringComparison.OrdinalIgnoreCase))
                reasons.Add($"Block number = {q}");

            // Interface variables
            foreach (var section in doc.Sections)
            {
                foreach (var v in section.Variables)
                {
                    if (v.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                    {
                        reasons.Add($"Variable: {section.Name}.{v.Name} : {v.Datatype}");
                        // Only the first matching variable in each section is reported, which
                        // gives at most one reason per section.
                        break;
                    }
                }
            }

            // Network content
            for (int i = 0; i < doc.Networks.Count; i++)
            {
                var net = doc.Networks[i];
                if (net.RenderedContent != null && net.RenderedContent.Contains(q, StringComparison.OrdinalIgnoreCase))
                {
                    // The first content match ends the network scan, so title matches in later
                    // networks are not reported. Title matches that come before it are all kept.
                    reasons.Add($"Network {net.Index}: content match");
                    break;
                }
                if (net.Title != null && net.Title.Contains(q, StringComparison.OrdinalIgnoreCase))
                {
                    reasons.Add($"Network {net.Index}: title match");
                }
            }

            // Header fields
            foreach (var field in doc.HeaderFields)
            {
                if (field.Value != null && field.Value.Contains(q, StringComparison.OrdinalIgnoreCase))
                    reasons.Add($"Header {field.Name} = \"{field.Value}\"");
            }

            // A block appears at most once in the results, with one reason for each place it
            // matched.
            if (reasons.Count > 0)
            {
                hits.Add(new SearchHit
                {
                    RelativePath = path,
                    Document = doc,
                    MatchReasons = reasons
                });
            }
        }

        // Blocks with a null type or name sort first under the default comparer.
        return hits.OrderBy(h => h.Document.BlockType).ThenBy(h => h.Document.Name).ToList();
    }

    // ─── Bulk operations ─────────────────────────────────────────

    /// <summary>
    /// Apply an edit action to the blocks matching the predicate (all blocks if null)
    /// and save those that changed. Returns the count of modified blocks.
    /// </summary>
    public int BulkEdit(Func<SimaticMlDocument, bool> predicate, Action<SimaticMlDocument> editAction)
    {
        var modified = 0;
        foreach (var (path, doc) in _blocks)
        {
            // A null predicate selects every block.
            if (predicate == null || predicate(doc))
            {
                editAction(doc);
                // Only blocks that the action actually marked dirty are saved and counted. Blocks
                // that were already dirty before the call are also saved here if they match.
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

    /// <summary>
    /// Save all dirty blocks to disk.
    /// </summary>
    public int SaveAll()
    {
        var saved = 0;
        foreach (var (_, doc) in _blocks)
        {
            if (doc.IsDirty)
            {
                doc.Save();
                saved++;
            }
        }
        _log($"Saved {saved} modified blocks");
        return saved;
    }

    /// <summary>
    /// Generate a workspace summary report.
    /// </summary>
    public string GetSummary()
    {
        var lines = new List<string>
        {
            $"Workspace: {FolderPath}",
            $"Total blocks: {_blocks.Count}",
            ""
        };

        // By type
        var byType = _blocks.Values.GroupBy(b => b.BlockType ?? "Unknown").OrderBy(g => g.Key);
        lines.Add("By type:");
        foreach (var group in byType)
            lines.Add($"  {group.Key}: {group.Count()}");

        // By language
        var byLang = _blocks.Values.GroupBy(b => b.Language ?? "Unknown").OrderBy(g => g.Key);
        lines.Add("");
        lines.Add("By language:");
        foreach (var group in byLang)
            lines.Add($"  {group.Key}: {group.Count()}");

        // Dirty blocks
        var dirty = DirtyBlocks;
        if (dirty.Count > 0)
        {
            lines.Add("");
            lines.Add($"Unsaved changes: {dirty.Count} blocks");
            foreach (var doc in dirty)
                lines.Add($"  - {doc.Name} ({doc.BlockType})");
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Dump the full text content of all blocks.
    /// </summary>
    public string GetFullDump()
    {
        var lines = new List<string> { GetSummary(), "" };
        foreach (var doc in _blocks.Values.OrderBy(b => b.BlockType).ThenBy(b => b.Name))
        {
            // A separator line of 80 characters between block dumps.
            lines.Add(new string('═', 80));
            lines.Add(doc.ToFullTextDump());
            lines.Add("");
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Build a call graph: which blocks call which blocks.
    /// </summary>
    public Dictionary<string, List<string>> BuildCallGraph()
    {
        // Keys are the called blocks and values are their callers, which is the reverse of a
        // caller-to-callee map.
        var callGraph = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // Names are deduplicated ignoring case so that each graph key is unique under the
        // case-insensitive comparer.
        var blockNames = _blocks.Values.Where(b => b.Name != null).Select(b => b.Name!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Initialize graph
        foreach (var name in blockNames)
            callGraph[name] = [];

        // Scan networks for calls
        foreach (var (_, doc) in _blocks)
        {
            if (doc.Name == null) continue;
            var content = string.Join(" ", doc.Networks.Select(n => n.RenderedContent ?? ""));

            foreach (var name in blockNames)
            {
                // Self references are skipped, so a block never appears as its own caller.
                if (name.Equals(doc.Name, StringComparison.OrdinalIgnoreCase)) continue;
                // Any substring occurrence counts as a call. For example, a block named "Motor" is
                // also found inside "Motor_2", so the edges are approximate.
                if (content.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                    callGraph[name].Add(doc.Name);
            }
        }
        return callGraph;
    }

    /// <summary>
    /// Find all blocks that call a specific block.
    /// </summary>
    public IReadOnlyList<SimaticMlDocument> FindCallers(string blockName)
    {
        return _blocks.Values.Where(b =>
        {
            foreach (var net in b.Networks)
            {
                // This check is case-sensitive and matches either an STL-style "CALL name" or the
                // name in double quotes. It can therefore disagree with BuildCallGraph, which
                // matches case-insensitively anywhere in the text.
                if (net.RenderedContent != null &&
                    (net.RenderedContent.Contains("CALL " + blockName) ||
                     net.RenderedContent.Contains("\"" + blockName + "\"")))
                    return true;
            }
            return false;
        }).ToList();
    }

    // ─── Private helpers ─────────────────────────────────────────

    private string GetRelativePath(string fullPath)
    {
        // This assumes fullPath begins with FolderPath. Separators are trimmed so that keys never
        // start with a slash.
        return fullPath[FolderPath.Length..]
            .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static bool MatchWildcard(string input, string pattern)
    {
        // The pattern is escaped first, then the escaped * and ? are turned back into .* and ., so
        // every other regex character is matched literally. For example, "FB_*" becomes ^FB_.*$.
        var regexPattern = "^" + Regex.Escape(pattern)
            .Replace("\\*", ".*")
            .Replace("\\?", ".") + "$";
        return Regex.IsMatch(input, regexPattern, RegexOptions.IgnoreCase);
    }
}

/// <summary>
/// A search result with match reasons.
/// </summary>
public class SearchHit
{
    public string RelativePath { get; set; }
    public SimaticMlDocument Document { get; set; }
    public List<string> MatchReasons { get; set; } = [];
    /// <summary>
    /// This expects Document to be set, and a null Number still gives "(#)".
    /// </summary>
    public string DisplayTitle => $"{Document.BlockType} {Document.Name} (#{Document.Number})";
    public string DisplayReasons => string.Join("; ", MatchReasons);
}
