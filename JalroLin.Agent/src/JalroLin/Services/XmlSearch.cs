/*
 * Read-only queries over a loaded XmlWorkspace, each walking workspace.AllBlocks and turning
 * matches into small result classes that carry a ready-made DisplayText. Tag and call searches
 * scan each network's RenderedContent with case-insensitive IndexOf, and the variable search does
 * the same on interface datatypes. GetStatistics rolls counts and distinct header values into a
 * WorkspaceStats, while CheckConsistency reports duplicate block numbers and missing header
 * fields. All methods are static and share no state, so they can be called in any order on the
 * same workspace.
 */
using System.Linq;
using JalroLin.Models;

namespace JalroLin.Services;

/// <summary>
/// XML-based tag and variable search across a workspace of SimaticML blocks.
/// Searches interface variables, network rendered content, and block metadata.
/// </summary>
public static class XmlSearchService
{
    /// <summary>Find all networks/blocks referencing a tag name in an XML workspace.</summary>
    public static List<TagUsage> FindTagUsages(XmlWorkspace workspace, string tagName)
    {
        var results = new List<TagUsage>();
        // This early return is required: IndexOf with an empty string returns the start index, so
        // the loop below would add idx + 0 forever and never end.
        if (tagName == "") return results;

        foreach (var block in workspace.AllBlocks)
        {
            for (int i = 0; i < block.Networks.Count; i++)
            {
                var net = block.Networks[i];
                // Networks without rendered content cannot be searched and are silently skipped
                // rather than counted as non-matches.
                if (net.RenderedContent == null) continue;

                // Search rendered content for the tag reference
                var content = net.RenderedContent;
                int idx = 0;
                var matches = new List<int>();

                // Matching is a case-insensitive substring search, so a tag name also matches
                // inside longer names; for example, "Start" matches "StartDelay". An empty tagName
                // matches nothing.
                while ((idx = content.IndexOf(tagName, idx, StringComparison.OrdinalIgnoreCase)) >= 0)
                {
                    matches.Add(idx);
                    // Skipping past the whole match counts non-overlapping hits: "aa" in "aaaa"
                    // gives 2, not 3.
                    idx += tagName.Length;
                }

                // Only networks with at least one hit produce a TagUsage, and the snippet is taken
                // around the first hit only.
                if (matches.Count > 0)
                {
                    results.Add(new TagUsage
                    {
                        BlockName = block.Name,
                        BlockType = block.BlockType,
                        NetworkIndex = net.Index,
                        NetworkTitle = net.Title,
                        OccurrenceCount = matches.Count,
                        ContextSnippet = ExtractContext(content, matches[0], tagName.Length)
                    });
                }
            }
        }

        // Sorting uses the network's own Index, not the loop counter i, so the order follows the
        // numbering stored on each network.
        return results
            .OrderBy(u => u.BlockName)
            .ThenBy(u => u.NetworkIndex)
            .ToList();
    }

    /// <summary>Find all interface variables of a given type across all blocks.</summary>
    public static List<VariableHit> FindVariablesByType(XmlWorkspace workspace, string datatype)
    {
        var results = new List<VariableHit>();

        foreach (var block in workspace.AllBlocks)
        {
            foreach (var section in block.Sections)
            {
                foreach (var v in section.Variables)
                {
                    // Variables with no datatype are skipped, so they never match, even when
                    // datatype is empty.
                    if (v.Datatype == null) continue;
                    // This is a case-insensitive substring test, so "Int" also matches "DInt",
                    // "UInt" and "Array[0..3] of Int"; an empty datatype matches every variable
                    // with a non-null type.
                    if (v.Datatype.IndexOf(datatype, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        results.Add(new VariableHit
                        {
                            BlockName = block.Name,
                            BlockType = block.BlockType,
                            Section = section.Name,
                            VariableName = v.Name,
                            Datatype = v.Datatype,
                            StartValue = v.StartValue,
                            Comment = v.Comment
                        });
                    }
                }
            }
        }

        // Results stay in workspace and section order, unlike FindTagUsages, which sorts.
        return results;
    }

    /// <summary>Find all networks that reference a block (CALL statements, call syntax or plain name).</summary>
    public static List<CallReference> FindCallReferences(XmlWorkspace workspace, string calledBlockName)
    {
        var results = new List<CallReference>();

        foreach (var block in workspace.AllBlocks)
        {
            for (int i = 0; i < block.Networks.Count; i++)
            {
                var net = block.Networks[i];
                if (net.RenderedContent == null) continue;

                // The checks run from most specific to least, and each later one runs only if
                // nothing matched yet; the result records that a network matched, not which check
                // matched.
                bool found = false;
                var content = net.RenderedContent;

                // Search for CALL statements referring to this block
                if (content.IndexOf("CALL " + calledBlockName, StringComparison.OrdinalIgnoreCase) >= 0)
                    found = true;

                if (!found &&
                    (content.IndexOf("\"" + calledBlockName + "\"(", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     content.IndexOf(calledBlockName + "(", StringComparison.OrdinalIgnoreCase) >= 0))
                    found = true;

                // Fall back to any mention of the block name
                if (!found && content.IndexOf(calledBlockName, StringComparison.OrdinalIgnoreCase) >= 0)
                    found = true;

                // One CallReference is added per matching network, however many times the name
                // appears in it.
                if (found)
                {
                    results.Add(new CallReference
                    {
                        CallerName = block.Name,
                        CallerType = block.BlockType,
                        NetworkIndex = net.Index,
                        NetworkTitle = net.Title,
                        CalledBlockName = calledBlockName
                    });
                }
            }
        }

        return results;
    }

    /// <summary>Get statistics about a workspace.</summary>
    public static WorkspaceStats GetStatistics(XmlWorkspace workspace)
    {
        // Null block types and languages are grouped under "Unknown", so every block is counted
        // once in each dictionary.
        var stats = new WorkspaceStats
        {
            TotalBlocks = workspace.BlockCount,
            BlocksByType = workspace.AllBlocks.GroupBy(b => b.BlockType ?? "Unknown")
                .ToDictionary(g => g.Key, g => g.Count()),
            BlocksByLanguage = workspace.AllBlocks.GroupBy(b => b.Language ?? "Unknown")
                .ToDictionary(g => g.Key, g => g.Count()),
            TotalNetworks = workspace.AllBlocks.Sum(b => b.Networks.Count),
            TotalVariables = workspace.AllBlocks.Sum(b => b.Sections.Sum(s => s.Variables.Count)),
            UniqueAuthors = workspace.AllBlocks
                .Select(b => b.HeaderAuthor)
                .Where(a => !string.IsNullOrEmpty(a))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            UniqueVersions = workspace.AllBlocks
                .Select(b => b.HeaderVersion)
                .Where(v => !string.IsNullOrEmpty(v))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            UniqueFamilies = workspace.AllBlocks
                .Select(b => b.HeaderFamily)
                .Where(f => !string.IsNullOrEmpty(f))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
        };

        // Collect unique datatypes from all interface variables
        stats.UniqueDataTypes = workspace.AllBlocks
            .SelectMany(b => b.Sections)
            .SelectMany(s => s.Variables)
            .Select(v => v.Datatype)
            .Where(d => !string.IsNullOrEmpty(d))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(d => d)
            .ToList();

        return stats;
    }

    /// <summary>Check for consistency issues across the workspace.</summary>
    public static List<ConsistencyIssue> CheckConsistency(XmlWorkspace workspace)
    {
        var issues = new List<ConsistencyIssue>();

        // Check for duplicate numbers
        var duplicates = workspace.AllBlocks
            .Where(b => b.Number != null)
            .GroupBy(b => b.BlockType + "#" + b.Number)
            .Where(g => g.Count() > 1);

        // Duplicate-number errors are added before any per-block warning, so they lead the
        // returned list.
        foreach (var dup in duplicates)
        {
            issues.Add(new ConsistencyIssue
            {
                Severity = IssueSeverity.Error,
                Category = "Duplicate Number",
                Description = dup.Key + " used by: " + string.Join(", ", dup.Select(b => b.Name))
            });
        }

        // Check for missing HeaderAuthor
        foreach (var block in workspace.AllBlocks)
        {
            // Author and version are checked separately, so a block missing both yields two
            // warnings.
            if (string.IsNullOrEmpty(block.HeaderAuthor))
            {
                issues.Add(new ConsistencyIssue
                {
                    Severity = IssueSeverity.Warning,
                    Category = "Missing Author",
                    Description = $"{block.BlockType} {block.Name} has no HeaderAuthor"
                });
            }

            if (string.IsNullOrEmpty(block.HeaderVersion))
            {
                issues.Add(new ConsistencyIssue
                {
                    Severity = IssueSeverity.Warning,
                    Category = "Missing Version",
                    Description = $"{block.BlockType} {block.Name} has no HeaderVersion"
                });
            }
        }

        return issues;
    }

    /// <summary>
    /// Builds a single-line preview of up to 40 characters on each side of the match, marking
    /// trimmed ends with "...".
    /// </summary>
    private static string ExtractContext(string content, int matchIndex, int matchLength)
    {
        // Example: a match at 10 of length 5 in 200 characters gives start 0 and end 55, so only a
        // trailing "..." is added.
        int start = Math.Max(0, matchIndex - 40);
        int end = Math.Min(content.Length, matchIndex + matchLength + 40);
        // Line breaks become spaces so the snippet fits on one display line; each break becomes
        // one space, so the snippet keeps its length.
        var snippet = content[start..end].Replace('\r', ' ').Replace('\n', ' ');
        if (start > 0) snippet = "..." + snippet;
        if (end < content.Length) snippet += "...";
        return snippet;
    }
}

/// <summary>Result of a tag usage search in XML workspace.</summary>
public class TagUsage
{
    public string BlockName { get; set; } = "";
    public string BlockType { get; set; } = "";
    public int NetworkIndex { get; set; }
    public string? NetworkTitle { get; set; }
    public int OccurrenceCount { get; set; }
    public string? ContextSnippet { get; set; }

    /// <summary>
    /// Reads like "FB Motor — Network 2: Start (3 occurrences)"; the title part is dropped when
    /// empty, and a count of 1 gives the singular "occurrence".
    /// </summary>
    public string DisplayText => $"{BlockType} {BlockName} — Network {NetworkIndex}"
        + (string.IsNullOrEmpty(NetworkTitle) ? "" : $": {NetworkTitle}")
        + $" ({OccurrenceCount} occurrence{(OccurrenceCount > 1 ? "s" : "")})";
}

/// <summary>Result of a variable search.</summary>
public class VariableHit
{
    public string BlockName { get; set; } = "";
    public string BlockType { get; set; } = "";
    public string Section { get; set; } = "";
    public string VariableName { get; set; } = "";
    public string? Datatype { get; set; }
    public string? StartValue { get; set; }
    public string? Comment { get; set; }

    /// <summary>
    /// Shows the hit as block, then section-qualified variable name and its datatype, e.g. "FB
    /// Motor → Input.Start : Bool".
    /// </summary>
    public string DisplayText => $"{BlockType} {BlockName} → {Section}.{VariableName} : {Datatype}";
}

/// <summary>Result of a CALL reference search.</summary>
public class CallReference
{
    public string CallerName { get; set; } = "";
    public string CallerType { get; set; } = "";
    public int NetworkIndex { get; set; }
    public string? NetworkTitle { get; set; }
    public string CalledBlockName { get; set; } = "";

    /// <summary>
    /// As in TagUsage, the ": title" suffix appears only when the network has a non-empty title.
    /// </summary>
    public string DisplayText => $"{CallerType} {CallerName} → Network {NetworkIndex}"
        + (string.IsNullOrEmpty(NetworkTitle) ? "" : $": {NetworkTitle}");
}
