/*
 * Builds one Markdown document from a scanned cache index. Manifest rows are filtered by id and
 * sorted by PLC, type and name, then split into tag tables, HMI screens and the remaining blocks.
 * The output has a count summary and a block catalogue, then one section per block with its
 * interface members, calls, callers and optional SCL, followed by the tag tables and screens. Html
 * renders that Markdown with pipe tables inside a print stylesheet, and Cell keeps every value
 * inside one table cell.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Analysis
{
    /// <summary>
    /// Project documentation in one document, from a scanned cache: the block catalogue, each
    /// block's interface, calls and callers, the tag tables with their addresses and the HMI
    /// screens. Markdown first; the HTML is that Markdown rendered for printing.
    /// </summary>
    public static class DocExporter
    {
        /// <summary>The project's name: the exports folder the cache was scanned from, else the cache folder.</summary>
        public static string ProjectName(TorvenexIndex index)
        {
            // The project record's "source" is preferred; without it the cache root is used.
            var source = (string)index.Project?["source"];
            var root = !string.IsNullOrWhiteSpace(source) ? source : index.Root;
            // Trailing separators are trimmed so GetFileName returns the last folder, e.g.
            // "C:\exports\Line1\" gives "Line1".
            return Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        /// <summary>The documentation as Markdown; <paramref name="filter"/> keeps only ids containing it.</summary>
        public static string Markdown(TorvenexIndex index, string filter, bool includeScl)
        {
            // The filter is a case-insensitive substring of the id; an empty or null filter keeps
            // every row. A row with no id matches only an empty filter.
            var rows = index.Manifest
                .Where(r => string.IsNullOrEmpty(filter) || ((string)r["id"] ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(r => (string)r["plc"], StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => (string)r["type"], StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => (string)r["name"], StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Keeps only the screens that are among the filtered rows, in the order ListScreens
            // returns them.
            var screens = index.ListScreens().Where(rows.Contains).ToList();
            var tables = rows.Where(r => (string)r["type"] == "PlcTagTable").ToList();
            // Everything not of kind "hmi" and not a tag table counts as a block, including rows
            // with no kind. Except also drops duplicate rows.
            var blocks = rows.Where(r => (string)r["kind"] != "hmi").Except(tables).ToList();

            var sb = new StringBuilder();
            sb.AppendLine("# " + ProjectName(index));
            sb.AppendLine();
            // Example summary line: "12 block(s) and type(s), 3 tag table(s), 2 HMI screen(s)."
            sb.AppendLine($"{blocks.Count} block(s) and type(s), {tables.Count} tag table(s), {screens.Count} HMI screen(s).");
            sb.AppendLine();

            sb.AppendLine("## Block catalogue");
            sb.AppendLine();
            sb.AppendLine("| PLC | Type | Name | Language | Title | Fidelity |");
            sb.AppendLine("|---|---|---|---|---|---|");
            foreach (var r in blocks)
                sb.AppendLine($"| {Cell(r["plc"])} | {Cell(r["type"])} | {Cell(r["name"])} | {Cell(r["lang"])} | {Cell(r["title"])} | {Cell(r["fidelity"])} |");
            sb.AppendLine();

            foreach (var r in blocks)
            {
                var name = (string)r["name"];
                // LoadRecord may give null; the null-conditional reads below then give no
                // interface sections and no networks.
                var record = index.LoadRecord(r);
                sb.AppendLine($"## {r["type"]} {name}");
                sb.AppendLine();
                if (!string.IsNullOrWhiteSpace((string)r["title"])) sb.AppendLine((string)r["title"]).AppendLine();
                // Each interface section becomes a subheading with its own member table. Nested
                // members are indented by Members.
                foreach (var section in (record?["interface"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    sb.AppendLine($"### {section["section"]}");
                    sb.AppendLine();
                    sb.AppendLine("| Member | Type | Start | Comment |");
                    sb.AppendLine("|---|---|---|---|");
                    Members(sb, section["members"] as JArray, 0);
                    sb.AppendLine();
                }
                // Targets are taken by block name, and a block called several times is listed
                // once.
                var calls = index.Calls(name);
                if (calls.Count > 0)
                    sb.AppendLine("Calls: " + string.Join(", ", calls.Select(c => (string)c["target"]).Distinct())).AppendLine();
                // Callers are found by block name as well, and each caller appears once.
                var callers = index.WhoCalls(name);
                if (callers.Count > 0)
                    sb.AppendLine("Called by: " + string.Join(", ", callers.Select(c => (string)c["caller"]).Distinct())).AppendLine();
                // SCL is printed only on request, and only for networks that have SCL text.
                if (includeScl)
                {
                    foreach (var network in (record?["networks"] as JArray ?? new JArray()).OfType<JObject>())
                    {
                        if (string.IsNullOrWhiteSpace((string)network["scl"])) continue;
                        sb.AppendLine($"Network {network["index"]}" + (string.IsNullOrWhiteSpace((string)network["title"]) ? "" : ": " + network["title"]));
                        sb.AppendLine();
                        sb.AppendLine("```");
                        // TrimEnd drops trailing blank lines so the closing fence follows the code
                        // directly.
                        sb.AppendLine(((string)network["scl"]).TrimEnd());
                        sb.AppendLine("```");
                        sb.AppendLine();
                    }
                }
            }

            // The whole section is left out when the filter kept no tag tables.
            if (tables.Count > 0)
            {
                sb.AppendLine("## Tag tables");
                sb.AppendLine();
                foreach (var r in tables)
                {
                    sb.AppendLine($"### {r["plc"]} / {r["name"]}");
                    sb.AppendLine();
                    sb.AppendLine("| Tag | Type | Address | Comment |");
                    sb.AppendLine("|---|---|---|---|");
                    // The rows come from the table's loaded record; a null record or a missing
                    // "tags" array gives an empty table.
                    foreach (var tag in (index.LoadRecord(r)?["tags"] as JArray ?? new JArray()).OfType<JObject>())
                        sb.AppendLine($"| {Cell(tag["name"])} | {Cell(tag["type"])} | {Cell(tag["address"])} | {Cell(tag["comment"])} |");
                    sb.AppendLine();
                }
            }

            // Like the tag tables, this section appears only when screens remain.
            if (screens.Count > 0)
            {
                sb.AppendLine("## HMI screens");
                sb.AppendLine();
                sb.AppendLine("| Device | Kind | Name | Objects |");
                sb.AppendLine("|---|---|---|---|");
                foreach (var r in screens)
                    sb.AppendLine($"| {Cell(r["plc"])} | {Cell(r["type"])} | {Cell(r["name"])} | {Cell(r["objects"])} |");
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>The Markdown rendered as a standalone HTML page, styled for printing.</summary>
        public static string Html(string markdown, string title)
        {
            // UsePipeTables makes the "| a | b |" lines render as HTML tables instead of
            // paragraphs of text.
            var pipeline = Markdig.MarkdownExtensions.UsePipeTables(new Markdig.MarkdownPipelineBuilder()).Build();
            // The title is HTML-encoded. The stylesheet gives the tables borders and wraps long
            // SCL lines in pre blocks for printing.
            return "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(title) + "</title>\n" +
                   "<style>body{font-family:Segoe UI,Arial,sans-serif;font-size:10pt;margin:2em}" +
                   "table{border-collapse:collapse;margin:0.5em 0}th,td{border:1px solid #999;padding:2px 6px;text-align:left}" +
                   "pre{background:#f4f4f4;padding:6px;white-space:pre-wrap}h2{page-break-before:auto;border-bottom:1px solid #ccc}</style>\n" +
                   "</head><body>\n" + Markdig.Markdown.ToHtml(markdown, pipeline) + "</body></html>\n";
        }

        /// <summary>
        /// Recurses into nested "members" arrays, indenting two non-breaking spaces per level:
        /// depth 2 gives four. Ordinary spaces would be trimmed from a pipe-table cell.
        /// </summary>
        static void Members(StringBuilder sb, JArray members, int depth)
        {
            foreach (var m in (members ?? new JArray()).OfType<JObject>())
            {
                // Each member is written before its children, so a structure's rows follow the
                // structure itself.
                sb.AppendLine($"| {new string('\u00a0', depth * 2)}{Cell(m["name"])} | {Cell(m["type"])} | {Cell(m["start_value"])} | {Cell(m["comment"])} |");
                Members(sb, m["members"] as JArray, depth + 1);
            }
        }

        /// <summary>A table cell: no line breaks, and a pipe cannot end the cell.</summary>
        static string Cell(JToken value)
            => ((string)value ?? "").Replace("\r", " ").Replace("\n", " ").Replace("|", "\\|");
    }
}
