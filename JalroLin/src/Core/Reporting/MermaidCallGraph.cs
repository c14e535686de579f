/*
 * Renders an analysis index as a Mermaid flowchart inside a Markdown code fence, showing which
 * program blocks call which. Build first gives every named manifest entry a node id, then collects
 * call edges from each block's calls list, keeping only targets that are themselves manifest
 * entries. It then writes the styling, a summary node with counts, one subgraph per code block
 * type and a subgraph for called entries not yet drawn. Last come the links from the summary to
 * the roots and the call edges. NodeLine, ClassOf, Short and Esc format single nodes and labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalroLin.Core.Reporting
{
    public static class MermaidCallGraph
    {
        /// <summary>
        /// Mermaid style classes attached through the ':::' suffix on node lines; ClassOf chooses
        /// among the block classes, summary styles the SUM node, and the unreachable class adds a
        /// dashed border.
        /// </summary>
        private const string ClassDefs =
"  classDef summary fill:#FFFDE7,stroke:#F9A825,stroke-width:1.8px,color:#5D4037;\n" +
"  classDef blockOb fill:#E8EAF6,stroke:#3949AB,stroke-width:1.6px,color:#1A237E;\n" +
"  classDef blockFb fill:#FFF8E1,stroke:#FB8C00,stroke-width:1.5px,color:#E65100;\n" +
"  classDef blockFc fill:#E8F5E9,stroke:#2E7D32,stroke-width:1.5px,color:#1B5E20;\n" +
"  classDef blockDb fill:#FFF3E0,stroke:#EF6C00,stroke-width:1.2px,color:#BF360C;\n" +
"  classDef blockIdb fill:#F1F8E9,stroke:#7CB342,stroke-width:1.2px,color:#33691E;\n" +
"  classDef blockGeneric fill:#FFFFFF,stroke:#424242,stroke-width:1px,color:#111111;\n" +
"  classDef blockUnreachable fill:#FAFAFA,stroke:#9E9E9E,stroke-width:1.2px,color:#616161,stroke-dasharray: 5 3;";

        public static string Build(JalroLin.Core.Analysis.TorvenexIndex index)
        {
            var blocks = index.Manifest.ToList();
            // Case-insensitive so that name lookups agree with the node dictionary and the placed
            // set.
            var unreachable = new HashSet<string>(index.UnreachableBlocks(), StringComparer.OrdinalIgnoreCase);

            // node ids: N1, N2, ... per block name
            var nodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Ids follow manifest order, and a repeated name (ignoring case) keeps its first id;
            // e.g. entries A, B, a give A=N1 and B=N2.
            int n = 0;
            foreach (var e in blocks)
            {
                var nm = (string)e["name"];
                if (nm == null) continue;
                if (!nodes.ContainsKey(nm)) nodes[nm] = "N" + (++n);
            }

            var edges = new List<(string from, string to, string instance)>();
            foreach (var e in blocks)
            {
                // The edge source name comes from the full block fetched by id, not from the
                // manifest entry; an entry whose block is not found or has no name adds no edges.
                var block = index.GetBlock((string)e.SelectToken("id"));
                var nm = (string)block?["name"];
                if (nm == null) continue;
                var calls = block["calls"] as Newtonsoft.Json.Linq.JArray;
                foreach (var c in (calls ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>())
                {
                    var target = (string)c.SelectToken("target");
                    // Calls to targets outside the manifest are dropped, so both ends of every
                    // edge have a node id for the lookups when edges are written.
                    if (target != null && nodes.ContainsKey(target))
                        edges.Add((nm, target, (string)c.SelectToken("instance")));
                }
            }

            var codeTypes = new HashSet<string> { "OB", "FB", "FC" };
            var callable = blocks.Where(e => codeTypes.Contains((string)e.SelectToken("type"))).ToList();
            var obs = blocks.Where(e => (string)e.SelectToken("type") == "OB").ToList();
            // Counts OB, FB and FC entries whose names are not in the unreachable set.
            var reachableCount = callable.Count(e => !unreachable.Contains((string)e.SelectToken("name")));

            var sb = new System.Text.StringBuilder();

            sb.AppendLine("```mermaid");
            sb.AppendLine("%%{init: {'flowchart': {'htmlLabels': true, 'curve': 'basis', 'nodeSpacing': 38, 'rankSpacing': 66, 'padding': 14, 'useMaxWidth': false}, 'theme': 'base', 'themeVariables': {'fontSize': '13px', 'fontFamily': 'Segoe UI', 'lineColor': '#546E7A'}}}%%");
            sb.AppendLine("flowchart LR");
            sb.AppendLine();
            sb.AppendLine(ClassDefs);
            sb.AppendLine();

            // A missing project or plcs array yields an empty string, which leaves the bold part
            // of the summary label empty.
            var plcs = string.Join(", ", index.Project?["plcs"] as Newtonsoft.Json.Linq.JArray is var pa && pa != null ? pa.Select(x => (string)x) : new string[0]);
            sb.AppendLine("  SUM[\"PLC Call Map &nbsp;<b>" + Esc(plcs) + "</b><br/>"
                + $"Callable blocks: {callable.Count} &nbsp;·&nbsp; Reachable: {reachableCount} &nbsp;·&nbsp; "
                + $"OB roots: {obs.Count} &nbsp;·&nbsp; Call edges: {edges.Count}\"]:::summary");
            sb.AppendLine();

            var layers = new[] {
                ("Entry (OB)", new Func<Newtonsoft.Json.Linq.JObject, bool>(e => (string)e.SelectToken("type") == "OB")),
                ("Function blocks", new Func<Newtonsoft.Json.Linq.JObject, bool>(e => (string)e.SelectToken("type") == "FB")),
                ("Functions", new Func<Newtonsoft.Json.Linq.JObject, bool>(e => (string)e.SelectToken("type") == "FC")),
            };
            var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int li = 0; li < layers.Length; li++)
            {
                // placed.Add both filters and records, so a name already drawn in an earlier
                // layer, or repeated within this one, appears once; ToList runs the filter a
                // single time. Ordering compares number as strings, so "10" sorts before "2".
                var layer = callable.Where(layers[li].Item2).Where(e => (string)e.SelectToken("name") != null && placed.Add((string)e.SelectToken("name"))).OrderBy(e => (string)e.SelectToken("number"), StringComparer.OrdinalIgnoreCase).ToList();
                // An empty layer emits no subgraph, which can leave gaps in the L indices.
                if (layer.Count == 0) continue;
                    sb.AppendLine($"  subgraph L{li} [\"{layers[li].Item1} &nbsp;({layer.Count})\"]");
                sb.AppendLine("  direction TB");
                foreach (var e in layer)
                {
                    sb.AppendLine("    " + NodeLine(e, index, nodes, unreachable));
                }
                sb.AppendLine("  end");
                sb.AppendLine();
            }

            // System blocks & instructions
            var leftover = blocks.Where(e => edges.Any(x => string.Equals(x.to, (string)e.SelectToken("name"), StringComparison.OrdinalIgnoreCase)) && placed.Add((string)e.SelectToken("name"))).OrderBy(e => (string)e.SelectToken("name")).ToList();
            if (leftover.Count > 0)
            {
                sb.AppendLine($"  subgraph LSYS [\"System &amp; instructions &nbsp;({leftover.Count})\"]");
                sb.AppendLine("  direction TB");
                foreach (var e in leftover)
                    sb.AppendLine("    " + NodeLine(e, index, nodes, unreachable));
                sb.AppendLine("  end");
                sb.AppendLine();
            }

            // Links the summary node to each OB, marking the OBs as the entry roots.
            foreach (var e in obs.Where(x => (string)x.SelectToken("name") != null))
                sb.AppendLine($"  SUM --> {nodes[(string)e.SelectToken("name")]}");
            sb.AppendLine();

            foreach (var e in edges)
            {
                var from = nodes[e.from];
                var to = nodes[e.to];
                // The instance name labels the arrow, cut to 22 characters; e.g. a 30-character
                // name keeps 21 characters plus an ellipsis.
                if (!string.IsNullOrEmpty(e.instance))
                    sb.AppendLine($"  {from} -->|\"{Esc(Short(e.instance, 22))}\"| {to}");
                else
                    sb.AppendLine($"  {from} --> {to}");
            }

            sb.AppendLine("```");
            return sb.ToString();
        }

        private static string NodeLine(Newtonsoft.Json.Linq.JObject e, JalroLin.Core.Analysis.TorvenexIndex index, IDictionary<string, string> ids, HashSet<string> unreachable)
        {
            var name = (string)e.SelectToken("name");
            var type = (string)e.SelectToken("type");
            var number = (string)e.SelectToken("number");
            var lang = (string)e.SelectToken("lang");
            var nets = (int?)e.SelectToken("networks") ?? 0;
            var fid = (string)e.SelectToken("fidelity");
            // Counts every call entry of the block, including targets outside the manifest that
            // produced no edge, so this can exceed the number of arrows drawn.
            var callsCount = (index.GetBlock((string)e.SelectToken("id"))?["calls"] as Newtonsoft.Json.Linq.JArray)?.Count ?? 0;
            var lines = new List<string>
            {
                $"{type} {number}",
                $"<b>{Esc(name)}</b>",
                $"{lang} · {nets} net · Calls: {callsCount}",
            };
            // Only fidelity values other than native or derived add a warning line.
            if (fid != null && fid != "native" && fid != "derived") lines.Add($"⚠ {fid}");
            if (unreachable.Contains(name)) lines.Add("UNREACHABLE");
            return $"{ids[name]}[\"{string.Join("<br/>", lines)}\"]:::{ClassOf(type, unreachable.Contains(name))}";
        }

        private static string ClassOf(string type, bool unreachable)
        {
            // Unreachable styling takes priority over the colour for the type.
            if (unreachable) return "blockUnreachable";
            switch (type)
            {
                case "OB": return "blockOb";
                case "FB": return "blockFb";
                case "FC": return "blockFc";
                case "GlobalDB": return "blockDb";
                case "InstanceDB": return "blockIdb";
                default: return "blockGeneric";
            }
        }

        private static bool Pre(string s, string p) => s != null && s.StartsWith(p, StringComparison.Ordinal);
        private static bool IsOneOf(string s, params string[] opts) => opts.Any(o => string.Equals(s, o, StringComparison.Ordinal));

        private static string Short(string s, int max) => s == null ? "" : (s.Length <= max ? s : s.Substring(0, max - 1) + "…");
        /// <summary>
        /// Double quotes delimit node and edge labels and pipes delimit edge labels, so both are
        /// replaced; newlines become spaces so each Mermaid statement stays on one line.
        /// </summary>
        private static string Esc(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace("\"", "'").Replace("|", "/").Replace("\n", " ");
    }
}
