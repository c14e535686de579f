/*
 * Answers read-only queries over a parsed workspace by walking workspace.AllBlocks and then each
 * block's networks or interface sections. Tag and call lookups are case-insensitive substring
 * searches in each network's RenderedContent. Variable lookup matches a substring of each
 * variable's Datatype. Statistics and consistency checks aggregate header fields, block numbers
 * and counts. Each query builds a fresh result list of the model classes declared at the end,
 * which format themselves through DisplayText or ToReport, so no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalroLin.Models;

namespace JalroLin.Services
{
    /// <summary>
    /// Provides search and cross-reference queries over parsed SimaticML workspaces.
    /// </summary>
    public static class XmlSearchService
    {
        /// <summary>
        /// Find all network usages of a given tag/symbol name across the workspace.
        /// </summary>
        public static List<TagUsage> FindTagUsages(XmlWorkspace workspace, string tagName)
        {
            var results = new List<TagUsage>();
            // The guard is needed because IndexOf with an empty pattern returns the start index
            // and the loop below would then advance by zero forever.
            if (string.IsNullOrEmpty(tagName))
                return results;

            foreach (var block in workspace.AllBlocks)
            {
                for (int i = 0; i < block.Networks.Count; i++)
                {
                    var net = block.Networks[i];
                    // Networks without rendered content cannot be searched and are skipped rather
                    // than counted as zero matches.
                    if (net.RenderedContent == null)
                        continue;

                    // Count occurrences
                    string content = net.RenderedContent;
                    int idx = 0;
                    var positions = new List<int>();

                    // Matches are plain substrings, so "Motor" also counts inside "Motor1". The
                    // search resumes after each whole match, so matches never overlap: "AA" in
                    // "AAAA" is found at 0 and 2, giving a count of 2, not 3.
                    while ((idx = content.IndexOf(tagName, idx, StringComparison.OrdinalIgnoreCase)) >= 0)
                    {
                        positions.Add(idx);
                        idx += tagName.Length;
                    }

                    if (positions.Count > 0)
                    {
                        // At most one entry is made per network, however many matches it has. The
                        // snippet shows only the first match.
                        results.Add(new TagUsage
                        {
                            BlockName = block.Name,
                            BlockType = block.BlockType,
                            NetworkIndex = net.Index,
                            NetworkTitle = net.Title,
                            OccurrenceCount = positions.Count,
                            ContextSnippet = ExtractContext(content, positions[0], tagName.Length),
                        });
                    }
                }
            }

            // The ordering uses the block name with the default string comparer, then the
            // network's own Index value rather than the loop position i.
            return results.OrderBy(u => u.BlockName).ThenBy(u => u.NetworkIndex).ToList();
        }

        /// <summary>
        /// Find all interface variable declarations of a given data type across the workspace.
        /// </summary>
        public static List<VariableHit> FindVariablesByType(XmlWorkspace workspace, string datatype)
        {
            // There is no guard here: a null datatype makes IndexOf throw, and an empty one
            // matches every variable whose Datatype is not null. Because the test is a substring
            // test, "Int" also matches "DInt" and "UInt".
            var results = new List<VariableHit>();

            foreach (var block in workspace.AllBlocks)
            {
                foreach (var section in block.Sections)
                {
                    foreach (var variable in section.Variables)
                    {
                        // Variables without a declared Datatype can never match and are skipped
                        // before the comparison.
                        if (variable.Datatype != null &&
                            variable.Datatype.IndexOf(datatype, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            results.Add(new VariableHit
                            {
                                BlockName = block.Name,
                                BlockType = block.BlockType,
                                Section = section.Name,
                                VariableName = variable.Name,
                                Datatype = variable.Datatype,
                                StartValue = variable.StartValue,
                                Comment = variable.Comment,
                            });
                        }
                    }
                }
            }

            // Hits are returned in workspace, section and declaration order, unsorted.
            return results;
        }

        /// <summary>
        /// Find where a block is called (based on CALL statements in STL or rendered content).
        /// </summary>
        public static List<CallReference> FindCallReferences(XmlWorkspace workspace, string calledBlockName)
        {
            var results = new List<CallReference>();

            foreach (var block in workspace.AllBlocks)
            {
                for (int i = 0; i < block.Networks.Count; i++)
                {
                    var net = block.Networks[i];
                    if (net.RenderedContent == null)
                        continue;

                    // The checks run from most to least specific and stop once one succeeds. The
                    // last one accepts any occurrence of the name, so every network whose content
                    // contains the name is reported. An empty name therefore reports every network
                    // that has content.
                    bool found = false;
                    string content = net.RenderedContent;

                    // Check for direct CALL statements
                    if (content.IndexOf("CALL " + calledBlockName, StringComparison.OrdinalIgnoreCase) >= 0)
                        found = true;

                    // Check for call syntax with parentheses, quoted or unquoted
                    if (!found)
                    {
                        if (content.IndexOf("\"" + calledBlockName + "\"(", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            content.IndexOf(calledBlockName + "(", StringComparison.OrdinalIgnoreCase) >= 0)
                            found = true;
                    }

                    // Also check for references in LAD/FBD (just name reference)
                    if (!found && content.IndexOf(calledBlockName, StringComparison.OrdinalIgnoreCase) >= 0)
                        found = true;

                    // One reference is recorded per network, with no count of how many calls it
                    // holds.
                    if (found)
                    {
                        results.Add(new CallReference
                        {
                            CallerName = block.Name,
                            CallerType = block.BlockType,
                            NetworkIndex = net.Index,
                            NetworkTitle = net.Title,
                            CalledBlockName = calledBlockName,
                        });
                    }
                }
            }

            // References come back in workspace and network order, unsorted.
            return results;
        }

        /// <summary>
        /// Get workspace statistics.
        /// </summary>
        public static WorkspaceStats GetStatistics(XmlWorkspace workspace)
        {
            // TotalBlocks comes from workspace.BlockCount, while every other figure is computed
            // from AllBlocks. Null BlockType or Language values are grouped under the key
            // "Unknown". Authors, versions and families are deduplicated case-insensitively,
            // keeping the first spelling met, in encounter order. Only the datatypes are sorted,
            // using the default comparer. For example, "Int" and "INT" collapse to whichever
            // appears first.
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
                    .ToList(),
                UniqueDataTypes = workspace.AllBlocks
                    .SelectMany(b => b.Sections)
                    .SelectMany(s => s.Variables)
                    .Select(v => v.Datatype)
                    .Where(d => !string.IsNullOrEmpty(d))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(d => d)
                    .ToList(),
            };

            return stats;
        }

        /// <summary>
        /// Check for duplicate block numbers, consistency issues.
        /// </summary>
        public static List<ConsistencyIssue> CheckConsistency(XmlWorkspace workspace)
        {
            // Issues are appended with all duplicate-number errors first, followed by the
            // per-block header warnings in block order.
            var issues = new List<ConsistencyIssue>();

            // Check for blocks with duplicate numbers (blocks without a number are skipped)
            var duplicates = workspace.AllBlocks
                .Where(b => b.Number != null)
                .GroupBy(b => b.BlockType + "#" + b.Number)
                .Where(g => g.Count() > 1);

            // Blocks are grouped by a key built from type and number. For example, two blocks of
            // type FB with Number 10 share the key "FB#10" and produce one Error, "FB#10 used by:
            // A, B". A null BlockType contributes an empty string, giving "#10". The key
            // comparison is case-sensitive.
            foreach (var dup in duplicates)
            {
                issues.Add(new ConsistencyIssue
                {
                    Severity = IssueSeverity.Error,
                    Category = "Duplicate Number",
                    Description = dup.Key + " used by: " + string.Join(", ", dup.Select(b => b.Name)),
                });
            }

            // Check for blocks with empty headers
            foreach (var block in workspace.AllBlocks)
            {
                // The two header checks are independent, so a block lacking both author and
                // version yields two separate warnings.
                if (string.IsNullOrEmpty(block.HeaderAuthor))
                {
                    issues.Add(new ConsistencyIssue
                    {
                        Severity = IssueSeverity.Warning,
                        Category = "Missing Author",
                        Description = block.BlockType + " " + block.Name + " has no HeaderAuthor",
                    });
                }
                if (string.IsNullOrEmpty(block.HeaderVersion))
                {
                    issues.Add(new ConsistencyIssue
                    {
                        Severity = IssueSeverity.Warning,
                        Category = "Missing Version",
                        Description = block.BlockType + " " + block.Name + " has no HeaderVersion",
                    });
                }
            }

            return issues;
        }

        #region Private helpers

        /// <summary>
        /// Takes up to 40 characters on each side of the match, clamped to the content bounds. For
        /// example, with content of length 100, matchIndex 10 and matchLength 5: the start is 0 and
        /// the end is 55. The result is a 55-character slice with no leading "..." and a trailing
        /// "..." because 55 &lt; 100.
        /// </summary>
        private static string ExtractContext(string content, int matchIndex, int matchLength)
        {
            int contextStart = Math.Max(0, matchIndex - 40);
            int contextEnd = Math.Min(content.Length, matchIndex + matchLength + 40);

            string context = content.Substring(contextStart, contextEnd - contextStart);
            // Line breaks become spaces so the snippet stays on one display line. A CRLF pair
            // turns into two spaces.
            context = context.Replace('\r', ' ').Replace('\n', ' ');

            if (contextStart > 0)
                context = "..." + context;
            if (contextEnd < content.Length)
                context = context + "...";

            return context;
        }

        #endregion
    }

    #region Search result models

    /// <summary>
    /// Holds one network's result from FindTagUsages.
    /// </summary>
    public class TagUsage
    {
        public string BlockName { get; set; }
        public string BlockType { get; set; }
        public int NetworkIndex { get; set; }
        public string NetworkTitle { get; set; }
        public int OccurrenceCount { get; set; }
        public string ContextSnippet { get; set; }

        /// <summary>
        /// Produces text such as "FB Motor — Network 3: Start (2 occurrences)". The title part is
        /// dropped when it is empty, and the plural "s" is added only for counts above one.
        /// </summary>
        public string DisplayText
            => BlockType + " " + BlockName + " — Network " + NetworkIndex
               + (string.IsNullOrEmpty(NetworkTitle) ? "" : ": " + NetworkTitle)
               + " (" + OccurrenceCount + " occurrence" + (OccurrenceCount > 1 ? "s" : "") + ")";
    }

    /// <summary>
    /// Holds one matching interface variable from FindVariablesByType. StartValue and Comment are
    /// carried along for display but are not part of DisplayText.
    /// </summary>
    public class VariableHit
    {
        public string BlockName { get; set; }
        public string BlockType { get; set; }
        public string Section { get; set; }
        public string VariableName { get; set; }
        public string Datatype { get; set; }
        public string StartValue { get; set; }
        public string Comment { get; set; }

        public string DisplayText
            => BlockType + " " + BlockName + " → " + Section + "." + VariableName + " : " + Datatype;
    }

    /// <summary>
    /// Holds one calling network from FindCallReferences. CalledBlockName echoes the searched name
    /// as given, not the spelling found in the content.
    /// </summary>
    public class CallReference
    {
        public string CallerName { get; set; }
        public string CallerType { get; set; }
        public int NetworkIndex { get; set; }
        public string NetworkTitle { get; set; }
        public string CalledBlockName { get; set; }

        public string DisplayText
            => CallerType + " " + CallerName + " → Network " + NetworkIndex
               + (string.IsNullOrEmpty(NetworkTitle) ? "" : ": " + NetworkTitle);
    }

    /// <summary>
    /// Filled by GetStatistics, which sets every collection property. ToReport reads all of them
    /// without null checks.
    /// </summary>
    public class WorkspaceStats
    {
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
            // The header lines always appear, even when every total is zero.
            var lines = new List<string>
            {
                string.Format("Total blocks: {0}", TotalBlocks),
                string.Format("Total networks: {0}", TotalNetworks),
                string.Format("Total variables: {0}", TotalVariables),
                "",
                "By type:",
            };

            // Both breakdowns are printed sorted by key, so "Unknown" sits alphabetically among
            // the real types and languages.
            foreach (var kv in BlocksByType.OrderBy(k => k.Key))
                lines.Add(string.Format("  {0}: {1}", kv.Key, kv.Value));

            lines.Add("");
            lines.Add("By language:");
            foreach (var kv in BlocksByLanguage.OrderBy(k => k.Key))
                lines.Add(string.Format("  {0}: {1}", kv.Key, kv.Value));

            // Only the authors line is preceded by a blank line. If there are no authors, the
            // versions and families lines follow the language list directly.
            if (UniqueAuthors.Count > 0)
            {
                lines.Add("");
                lines.Add("Authors: " + string.Join(", ", UniqueAuthors));
            }
            if (UniqueVersions.Count > 0)
                lines.Add("Versions: " + string.Join(", ", UniqueVersions));
            if (UniqueFamilies.Count > 0)
                lines.Add("Families: " + string.Join(", ", UniqueFamilies));

            // The datatype list keeps the sorted order set by GetStatistics, one entry per
            // indented line.
            if (UniqueDataTypes.Count > 0)
            {
                lines.Add("");
                lines.Add(string.Format("Unique datatypes ({0}):", UniqueDataTypes.Count));
                foreach (var dt in UniqueDataTypes)
                    lines.Add("  " + dt);
            }

            // Environment.NewLine is used, so the line ending follows the platform the report is
            // built on.
            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// Holds one finding from CheckConsistency. Category is a fixed label such as "Duplicate
    /// Number" or "Missing Author".
    /// </summary>
    public class ConsistencyIssue
    {
        public IssueSeverity Severity { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }

        public string DisplayText
            => string.Format("[{0}] {1}: {2}", Severity, Category, Description);
    }

    #endregion
}
