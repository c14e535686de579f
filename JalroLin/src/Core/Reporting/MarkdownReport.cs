/*
 * Renders an analysed PLC project index into a folder of GitHub-flavoured Markdown pages with
 * embedded Mermaid diagrams. Generate is the single entry point: it creates the output folder and
 * a blocks subfolder, writes seven fixed project-wide pages, then writes one page for each
 * manifest entry whose block resolves. Each Build method reads the manifest and block JSON through
 * TorvenexIndex and returns a whole page as a string, and the Build methods share no state with
 * each other. Safe and Id turn block names into file names and Mermaid node ids the same way
 * everywhere, which keeps links between pages and node references inside a diagram consistent.
 * Escape and the shared classDef block are used by every table and diagram.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;

namespace JalroLin.Core.Reporting
{
    /// <summary>
    /// Turns a TorvenexIndex into a folder of Markdown.
    ///
    /// The JSON output still exists, but it is deliberately machine-shaped.
    /// This is the documentation a maintenance engineer actually reads:
    /// a call graph, a wiring list, and one page per block with its logic
    /// as SCL text, because that is what people can search.
    /// </summary>
    public static class MarkdownReport
    {
        // Nobody reads a 500-node Mermaid diagram. Above this the page says
        // so and shows the heavily-connected core instead of nothing.
        private const int MaxGraphNodes = 60;

        /// <summary>
        /// Returns the number of files written: the seven fixed pages plus one per manifest entry
        /// that resolves through GetBlock. An entry that does not resolve is skipped without a
        /// message and is not counted. For example, 40 manifest entries of which 2 fail to resolve
        /// return 45. Existing files with the same names are overwritten, because Write uses
        /// File.WriteAllText.
        /// </summary>
        public static int Generate(TorvenexIndex index, string outFolder, Action<string> log = null)
        {
            // Replacing a null logger with a no-op lets the final log call run unconditionally.
            log = log ?? (_ => { });
            // CreateDirectory does nothing when the folder already exists, so repeated runs into
            // the same folder simply overwrite the pages. The blocks subfolder must exist before
            // the per-block writes below.
            Directory.CreateDirectory(outFolder);
            Directory.CreateDirectory(Path.Combine(outFolder, "blocks"));
            // Counts files as they are written, so the returned figure matches the log line.
            var n = 0;

            // Each fixed page adds one to n. These file names are the targets of the hard-coded
            // links in BuildOverview and of the relative links on block pages, so renaming one
            // here means changing those links too.
            Write(Path.Combine(outFolder, "README.md"),        BuildOverview(index));     n++;
            Write(Path.Combine(outFolder, "call-graph.md"),    BuildCallGraph(index));    n++;
            Write(Path.Combine(outFolder, "call-map.md"),     BuildCallMap(index));     n++;
            Write(Path.Combine(outFolder, "io-map.md"),        BuildIoMap(index));        n++;
            Write(Path.Combine(outFolder, "tags.md"),          BuildTagCrossReference(index)); n++;
            Write(Path.Combine(outFolder, "dead-code.md"),     BuildDeadCode(index));     n++;
            Write(Path.Combine(outFolder, "types.md"),         BuildTypeUsage(index));    n++;

            foreach (var e in index.Manifest)
            {
                // Blocks are looked up by manifest id, but the file name comes from the block's
                // own name through Safe. Every link in the set is built with the same function, so
                // a link to blocks/X.md lands on this file.
                var b = index.GetBlock((string)e["id"]);
                if (b == null) continue;
                var name = (string)b["name"];
                Write(Path.Combine(outFolder, "blocks", Safe(name) + ".md"), BuildBlockPage(index, b));
                n++;
            }

            // Reports the same count that is returned.
            log(string.Format("Wrote {0} Markdown file(s) to {1}", n, outFolder));
            return n;
        }

        // ------------------------------------------------------------------
        // Overview

        private static string BuildOverview(TorvenexIndex index)
        {
            // The project object may be absent, so every read from p and c below goes through ?.
            // and prints as empty text instead of throwing.
            var p = index.Project;
            var sb = new StringBuilder();
            sb.AppendLine("# Project overview");
            sb.AppendLine();

            // A stale export is flagged before anything else on the page.
            var warn = index.StalenessWarning();
            // A non-null result becomes a GitHub alert block placed above the metadata.
            if (warn != null)
            {
                sb.AppendLine("> [!WARNING]");
                sb.AppendLine("> " + warn);
                sb.AppendLine();
            }
            // string.Format prints a null token as nothing, so a missing field leaves an empty
            // code span rather than failing.
            sb.AppendLine(string.Format("- Generated: `{0}`", p?["generated_utc"]));
            sb.AppendLine(string.Format("- Source: `{0}`", p?["source"]));
            // Each PLC name is wrapped in backticks. If plcs is missing or is not an array, the ??
            // yields an empty sequence and the line reads just "PLCs: ".
            sb.AppendLine("- PLCs: " + string.Join(", ", (p?["plcs"] as JArray)?.Select(x => "`" + x + "`") ?? Enumerable.Empty<string>()));
            sb.AppendLine();

            // The counts object feeds both the bold headline and the two side-by-side tables.
            var c = p?["counts"];
            sb.AppendLine("## Inventory");
            sb.AppendLine();
            // A page count is usually noise in a project this size. Network
            // count is the closest thing we have to a real complexity figure
            // and the manifest actually carries it.
            sb.AppendLine(string.Format("**{0} artifacts · {1} networks**", c?["artifacts"], c?["networks"]));
            sb.AppendLine();

            // Two independent two-column tables share one five-column Markdown table, with an
            // empty middle column acting as a spacer.
            sb.AppendLine("| Type | Count |    | Language | Count |");
            sb.AppendLine("|---|---:|---|---|---:|");
            // A missing or non-object by_type or by_language becomes an empty list, which leaves
            // only the header rows.
            var byType = (c?["by_type"] as JObject)?.Properties().ToList() ?? new List<JProperty>();
            var byLang = (c?["by_language"] as JObject)?.Properties().ToList() ?? new List<JProperty>();
            // The row count is the longer of the two lists, and the shorter side is padded with an
            // empty " | " pair so every row keeps five cells. For example, 4 types and 2 languages
            // give 4 rows, and the last two have blank language cells.
            for (var i = 0; i < Math.Max(byType.Count, byLang.Count); i++)
            {
                var left  = i < byType.Count ? string.Format("{0} | {1}", byType[i].Name, byType[i].Value) : " | ";
                var right = i < byLang.Count ? string.Format("{0} | {1}", byLang[i].Name, byLang[i].Value) : " | ";
                sb.AppendLine("| " + left + " |  | " + right + " |");
            }
            sb.AppendLine();

            // Honest coverage. A documentation set that says nothing about
            // what it could not read is the most dangerous documentation
            // there is, because it looks complete.
            sb.AppendLine("## How much of this project can be read");
            sb.AppendLine();
            // The percentage is printed exactly as the project object carries it; nothing here
            // computes it.
            sb.AppendLine(string.Format("**{0}% readable** (native + derived)", p?["readable_percent"]));
            sb.AppendLine();
            sb.AppendLine("| State | Count | Meaning |");
            sb.AppendLine("|---|---:|---|");
            // Each fidelity state gets its meaning by looking up the same property name in the
            // legend object. A state with no legend entry prints an empty Meaning cell.
            var legend = (JObject)p?["fidelity_legend"];
            foreach (var f in ((JObject)p?["fidelity"])?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                sb.AppendLine(string.Format("| `{0}` | {1} | {2} |", f.Name, f.Value, legend?[f.Name]));
            }
            sb.AppendLine();

            // Only the first 20 failures are named, but the headline uses the full array length.
            // With 35 failures, the heading says 35 and lists 20.
            var failures = p?["failures"] as JArray;
            if (failures != null && failures.Count > 0)
            {
                sb.AppendLine("> [!CAUTION]");
                sb.AppendLine(string.Format("> **{0} artifact(s) failed to parse and are missing from this documentation.**", failures.Count));
                sb.AppendLine(">");
                foreach (var f in failures.Take(20))
                    sb.AppendLine(string.Format("> - `{0}` — {1}", f["file"], f["reason"]));
                sb.AppendLine();
            }

            sb.AppendLine("## Program structure");
            sb.AppendLine();
            // The layer diagram is embedded in the overview itself rather than given its own page.
            sb.AppendLine(BuildLayerDiagram(index));
            sb.AppendLine();

            sb.AppendLine("## Pages");
            sb.AppendLine();
            sb.AppendLine("- [Call graph](call-graph.md)");
            sb.AppendLine("- [I/O map](io-map.md)");
            sb.AppendLine("- [Tag cross-reference](tags.md)");
            sb.AppendLine("- [UDT usage](types.md)");
            sb.AppendLine("- [Dead code](dead-code.md)");
            sb.AppendLine();

            sb.AppendLine("## Blocks");
            sb.AppendLine();
            sb.AppendLine("| Type | Name | Lang | Networks | Fidelity | Title |");
            sb.AppendLine("|---|---|---|---:|---|---|");
            // Sorting by type and then name groups all blocks of one type together. Each name
            // links to the page Generate wrote for it, through the same Safe mapping. Only the
            // title goes through Escape, because it is free text that may hold a pipe or newline
            // that would split the row.
            foreach (var e in index.Manifest.OrderBy(x => (string)x["type"]).ThenBy(x => (string)x["name"]))
            {
                var name = (string)e["name"];
                sb.AppendLine(string.Format("| {0} | [{1}](blocks/{2}.md) | {3} | {4} | `{5}` | {6} |",
                    e["type"], name, Safe(name), e["lang"], e["networks"], e["fidelity"],
                    Escape((string)e["title"])));
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------
        // Call map — the only relationship diagram in the set.

        private static string BuildCallMap(TorvenexIndex index)
        {
            // The diagram itself comes entirely from MermaidCallGraph.Build; this method only adds
            // the heading, the explanation above it and the legend below it.
            var sb = new StringBuilder();
            sb.AppendLine("# Call map");
            sb.AppendLine();
            sb.AppendLine("Every callable block on one canvas, grouped by architecture layer. Node colour = block");
            sb.AppendLine("type; dashed grey = unreachable from any OB; edge labels are the instance names. Edges");
            sb.AppendLine("come from `CallInfo` (authoritative).");
            sb.AppendLine();
            sb.AppendLine(MermaidCallGraph.Build(index));
            sb.AppendLine();
            sb.AppendLine("**Legend** — 🟦 OB · 🟧 FB · 🟩 FC · dashed = unreachable · ⚠ = not fully readable.");
            return sb.ToString();
        }

        // ------------------------------------------------------------------

        // Node class for a block name: what it IS. Names that are not in the
        // export at all (library calls such as strncpy) get the "missing"
        // style so they stand out — they are edges into nothing and almost
        // always explain a confusing diagram.
        private static string ClassOf(TorvenexIndex index, string name)
        {
            // The name is matched case-insensitively, so a call target spelled in different case
            // still picks up its block's class. Each call scans the whole manifest, so colouring k
            // names costs k linear scans. Both DB types share the "db" class, and any type not
            // listed, such as a tag table, falls back to "fb".
            var entry = index.Manifest.FirstOrDefault(m =>
                string.Equals((string)m["name"], name, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return "miss";
            switch ((string)entry["type"])
            {
                case "OB":         return "ob";
                case "FB":         return "fb";
                case "FC":         return "fc";
                case "GlobalDB":
                case "InstanceDB": return "db";
                case "PlcStruct":  return "udt";
                default:           return "fb";
            }
        }

        // One class line per distinct class, declared once. Mermaid's
        // classDef is not redeclarable, and on a large canvas this is the
        // difference between colours and grey.
        private static void AppendClassAssignments(StringBuilder sb, TorvenexIndex index, IEnumerable<string> names)
        {
            // Names are de-duplicated case-insensitively before grouping, so a block added to the
            // list many times is assigned once. For names OB1, FB2 and FB3, the output is "class
            // n_OB1 ob;" followed by "class n_FB2,n_FB3 fb;".
            foreach (var grp in names.Distinct(StringComparer.OrdinalIgnoreCase)
                                     .GroupBy(n => ClassOf(index, n)))
            {
                var ids = string.Join(",", grp.Select(Id));
                sb.AppendLine("  class " + ids + " " + grp.Key + ";");
            }
        }

        // Subgraphs, not node styles, are what make a flowchart readable
        // rather than merely possible. Each OB owns everything it reaches;
        // a block can sit under two owners, which is correct, because it is
        // genuinely shared.
        //
        // direction TB inside matters as much as LR outside it: a single OB
        // fans out to a dozen FBs, and without it those stack vertically
        // into a column nobody can read.
        private static string BuildLayerDiagram(TorvenexIndex index)
        {
            var sb = new StringBuilder();
            // OBs are selected by an exact, case-sensitive match on the type string "OB".
            var obs = index.Manifest.Where(e => (string)e["type"] == "OB").ToList();
            // The return value is placed straight into the overview, so an export without OBs
            // shows an italic sentence instead of an empty diagram.
            if (obs.Count == 0) return "_No organisation blocks in this export._";

            sb.AppendLine("```mermaid");
            sb.AppendLine("flowchart LR");

            var all = new List<string>();
            foreach (var ob in obs)
            {
                var name = (string)ob["name"];
                // The OB's block is fetched by its name, whereas Generate fetches by manifest id.
                // A missing block or a missing calls array leaves the list empty.
                var calls = (index.GetBlock(name)?["calls"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
                // The OB is drawn as a rounded stadium node outside any subgraph. It is recorded
                // in all so it gets coloured even when it calls nothing.
                sb.AppendLine("  " + Id(name) + "([\"" + Escape(name) + "\"])");
                all.Add(name);
                // An OB with no calls stays a lone node, and no subgraph or edges are written for
                // it.
                if (calls.Count == 0) continue;

                // The subgraph id is "sg_" plus the OB's node id, so it can never equal the OB's
                // own "n_" id.
                sb.AppendLine("  subgraph sg_" + Id(name) + " [\"" + Escape(name) + " calls\"]");
                sb.AppendLine("  direction TB");
                foreach (var c in calls)
                    sb.AppendLine("    " + Id((string)c["target"]) + "[\"" + Escape((string)c["target"]) + "\"]");
                sb.AppendLine("  end");

                foreach (var c in calls)
                {
                    var t = (string)c["target"];
                    sb.AppendLine("  " + Id(name) + " --> " + Id(t));
                    // Every target is recorded, including names with no manifest entry, so ClassOf
                    // can mark those as "miss".
                    all.Add(t);
                }
            }
            // The classDefs and class lines come after all nodes and edges of the diagram.
            sb.AppendLine(MermaidClasses);
            AppendClassAssignments(sb, index, all);
            sb.AppendLine("```");
            return sb.ToString();
        }

        // ------------------------------------------------------------------

        private static string BuildCallGraph(TorvenexIndex index)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# Call graph");
            sb.AppendLine();
            sb.AppendLine("Edges come from the export's `CallInfo`, which is authoritative — not from");
            sb.AppendLine("matching block names against text.");
            sb.AppendLine();

            // Each edge is stored as caller, target and call kind. The kind is used only in the
            // table below the diagram.
            var edges = new List<(string caller, string target, string kind)>();
            // This set counts distinct names case-insensitively, and that count decides whether
            // the diagram must be cut down.
            var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in index.Manifest)
            {
                var b = index.GetBlock((string)e["id"]);
                // A manifest entry whose block does not resolve, or whose block has no name,
                // contributes nothing. The null check also guards the b["calls"] read below.
                var name = (string)b?["name"];
                if (name == null) continue;
                var calls = (b["calls"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
                foreach (var c in calls)
                {
                    // Targets are counted even when they have no manifest entry, so library calls
                    // add to the node total and appear in the diagram.
                    var t = (string)c["target"];
                    edges.Add((name, t, (string)c["block_type"]));
                    all.Add(name); all.Add(t);
                }
            }

            // Without edges there is nothing to draw or tabulate, so the page ends after its
            // introduction.
            if (edges.Count == 0)
            {
                sb.AppendLine("_No call edges found._");
                return sb.ToString();
            }

            // For example, 61 distinct names exceed MaxGraphNodes, which triggers the note and the
            // reduced diagram.
            var busy = all.Count > MaxGraphNodes;
            if (busy)
            {
                sb.AppendLine("> [!NOTE]");
                sb.AppendLine(string.Format("> This project has **{0} blocks** in the call graph, which is more than", all.Count));
                sb.AppendLine(string.Format("> Mermaid can lay out readably. The diagram below shows the **{0} most-called**", MaxGraphNodes));
                sb.AppendLine("> blocks and their edges. The complete edge list follows as a table.");
                sb.AppendLine();
            }

            // Select by usage, not alphabetically: the core runtime loop is
            // what someone opening the page wants to see.
            var degree = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Degree counts every edge end, duplicates included. A caller that calls the same
            // block twice therefore adds 2 to both entries, and a self-call adds 2 to a single
            // entry.
            foreach (var (a, b, _) in edges)
            {
                degree[a] = degree.TryGetValue(a, out var x) ? x + 1 : 1;
                degree[b] = degree.TryGetValue(b, out var y) ? y + 1 : 1;
            }
            // When the graph is busy, only the 60 highest-degree names are kept. Otherwise the
            // full set is used, so the filter below removes nothing.
            var shown = busy
                ? new HashSet<string>(
                    degree.OrderByDescending(k => k.Value).Take(MaxGraphNodes).Select(k => k.Key),
                    StringComparer.OrdinalIgnoreCase)
                : all;

            sb.AppendLine("```mermaid");
            sb.AppendLine("flowchart LR");
            var diag = new List<string>();
            // Distinct compares caller, target and kind with default string equality. An edge is
            // drawn only when both of its ends are kept, so a kept block whose partners were all
            // dropped does not appear in the diagram.
            foreach (var (a, b, _) in edges.Distinct())
            {
                if (!shown.Contains(a) || !shown.Contains(b)) continue;
                // Both endpoints carry their label on each edge line, so no separate node
                // declarations are needed.
                sb.AppendLine("  " + Id(a) + "[\"" + Escape(a) + "\"] --> " + Id(b) + "[\"" + Escape(b) + "\"]");
                // Only names that were actually drawn are passed on for colouring, so the class
                // lines refer only to ids that exist in this diagram.
                diag.Add(a);
                diag.Add(b);
            }
            sb.AppendLine(MermaidClasses);
            AppendClassAssignments(sb, index, diag);
            sb.AppendLine("```");
            sb.AppendLine();

            sb.AppendLine("## All call edges");
            sb.AppendLine();
            sb.AppendLine("| Caller | Calls | Type |");
            sb.AppendLine("|---|---|---|");
            // The table lists every distinct edge, including those hidden from a busy diagram.
            // Only the caller is linked, because it is known to have a block page.
            foreach (var kv in edges.Distinct().OrderBy(x => x.caller).ThenBy(x => x.target))
                sb.AppendLine("| [" + kv.caller + "](blocks/" + Safe(kv.caller) + ".md) | " + kv.target + " | " + kv.kind + " |");

            return sb.ToString();
        }

        // ------------------------------------------------------------------

        private static string BuildIoMap(TorvenexIndex index)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# I/O map");
            sb.AppendLine();
            sb.AppendLine("Physical addresses declared in the PLC tag tables.");
            sb.AppendLine();

            // Tag tables are found by a case-insensitive substring match on the type, so any type
            // containing "TagTable" qualifies. A null type becomes "" and never matches.
            foreach (var e in index.Manifest.Where(e => ((string)e["type"] ?? "").IndexOf("TagTable", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                var b = index.GetBlock((string)e["id"]);
                var tags = b?["tags"] as JArray;
                // Tables with no tags produce no heading at all.
                if (tags == null || tags.Count == 0) continue;

                sb.AppendLine(string.Format("## {0}  ({1} tags)", b["name"], tags.Count));
                sb.AppendLine();

                // Group by tag-name prefix. Full addresses such as %IW34 say
                // *that* a tag is an input word but hide which physical device
                // it is on; the comment often holds that ("... CHANGED 87.0
                // Enable IO Module ..."), so group on the prefix and surface
                // the comment rather than guessing a device name from it.
                foreach (var g in tags.OfType<JObject>().GroupBy(t => DevicePrefix((string)t["name"])).OrderByDescending(g => g.Count()))
                {
                    sb.AppendLine(string.Format("### {0}  ({1})", g.Key, g.Count()));
                    sb.AppendLine();
                    sb.AppendLine("| Address | Tag | Type | Comment |");
                    sb.AppendLine("|---|---|---|---|");
                    foreach (var t in g.OrderBy(x => (string)x["address"], StringComparer.OrdinalIgnoreCase))
                        sb.AppendLine(string.Format("| `{0}` | {1} | {2} | {3} |", t["address"], t["name"], t["type"], Escape((string)t["comment"])));
                    sb.AppendLine();
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Further cases: a bare "IO" has only one part and stays "IO", a name without underscores
        /// is its own group, and "_X" splits to an empty first part, which gives an empty group
        /// key.
        /// </summary>
        private static string DevicePrefix(string tagName)
        {
            if (string.IsNullOrEmpty(tagName)) return "(unnamed)";
            var parts = tagName.Split('_');
            // IO_PLC_Cubicle_... -> PLC ; Motor_... -> Motor.
            if (parts.Length >= 2 && parts[0].Equals("IO", StringComparison.OrdinalIgnoreCase))
                return parts[1];
            return parts[0];
        }

        // ------------------------------------------------------------------
        // Tag cross-reference — where each global symbol is written and read.

        private static string BuildTagCrossReference(TorvenexIndex index)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# Tag cross-reference");
            sb.AppendLine();
            sb.AppendLine("Where each global symbol is written and read. Direction comes from LAD/FBD wire");
            sb.AppendLine("topology (exact) or SCL token order. STL and GRAPH contribute no edges rather");
            sb.AppendLine("than guesses, so a symbol used only there will not appear.");
            sb.AppendLine();

            // Two case-insensitive maps from symbol to "block · net N" entries. "Motor" and
            // "MOTOR" therefore share one row.
            var writes = new SortedDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var reads  = new SortedDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (var e in index.Manifest)
            {
                var b = index.GetBlock((string)e["id"]);
                var name = (string)b?["name"];
                if (name == null) continue;
                foreach (var n in (b["networks"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                {
                    // A network without an index is recorded as net 0.
                    Collect(writes, n["writes"] as JArray, name, (int?)n["index"] ?? 0);
                    Collect(reads,  n["reads"]  as JArray, name, (int?)n["index"] ?? 0);
                }
            }

            // Names starting with '#' are block-local and do not name a
            // global symbol.
            var keys = writes.Keys.Concat(reads.Keys).Where(k => !k.StartsWith("#", StringComparison.Ordinal))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(k => k, StringComparer.OrdinalIgnoreCase);

            sb.AppendLine("| Symbol | Written by | Read by |");
            sb.AppendLine("|---|---|---|");
            foreach (var k in keys)
            {
                // Each cell shows at most six distinct entries, in the order they were collected,
                // joined by HTML line breaks that GitHub renders inside a table cell.
                var w = writes.TryGetValue(k, out var wl) ? string.Join("<br>", wl.Distinct().Take(6)) : "";
                var r = reads.TryGetValue(k, out var rl)  ? string.Join("<br>", rl.Distinct().Take(6)) : "";
                // The mark compares block names, taken as the text before "·", across all writes
                // and not just the six shown. "Main · net 1" and "Main · net 4" count as one
                // block, while "Main · net 1" and "Pump · net 2" count as two and add the mark. wl
                // is null when the symbol has no writes, and the ?? turns that into zero.
                var multi = (wl?.Select(x => x.Split('·')[0].Trim()).Distinct().Count() ?? 0) > 1 ? " ⚠️" : "";
                sb.AppendLine("| `" + k + "`" + multi + " | " + w + " | " + r + " |");
            }
            sb.AppendLine();
            sb.AppendLine("⚠️ = written by more than one block. In PLC scan order the last write wins,");
            sb.AppendLine("so execution order matters for these.");
            return sb.ToString();
        }

        /// <summary>
        /// Adds one "block · net N" entry for each symbol occurrence and creates the list the first
        /// time a symbol appears. Null or empty symbols are skipped. The "·" separator is what
        /// BuildTagCrossReference splits on to recover the block name.
        /// </summary>
        private static void Collect(IDictionary<string, List<string>> into, JArray syms, string block, int network)
        {
            if (syms == null) return;
            foreach (var s in syms.Select(x => (string)x))
            {
                if (string.IsNullOrEmpty(s)) continue;
                if (!into.TryGetValue(s, out var list)) into[s] = list = new List<string>();
                list.Add(string.Format("{0} · net {1}", block, network));
            }
        }

        // ------------------------------------------------------------------
        // Dead code

        private static string BuildDeadCode(TorvenexIndex index)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# Dead code");
            sb.AppendLine();

            // The names are listed in the order UnreachableBlocks returns them, with no re-sorting
            // here.
            var dead = index.UnreachableBlocks();
            if (dead.Count == 0)
            {
                sb.AppendLine("Every code block is reachable from an organisation block.");
                return sb.ToString();
            }

            sb.AppendLine(string.Format("**{0} code block(s)** are never reached from any OB.", dead.Count));
            sb.AppendLine();
            sb.AppendLine("> [!NOTE]");
            sb.AppendLine("> Library blocks that ship with the project but are unused in this configuration");
            sb.AppendLine("> appear here too, as do blocks called only from a PLC that was not scanned.");
            sb.AppendLine("> This is a list to review, not a list to delete.");
            sb.AppendLine();
            // Each name links to its block page, so a reviewer can check the logic before deciding
            // anything.
            foreach (var name in dead)
                sb.AppendLine("- [" + name + "](blocks/" + Safe(name) + ".md)");
            return sb.ToString();
        }

        // ------------------------------------------------------------------
        // UDT usage

        private static string BuildTypeUsage(TorvenexIndex index)
        {
            // The set holds every PlcStruct name, compared case-insensitively, and defines which
            // type names count as UDTs below.
            var udts = new HashSet<string>(
                index.Manifest.Where(m => (string)m["type"] == "PlcStruct").Select(m => (string)m["name"]),
                StringComparer.OrdinalIgnoreCase);

            // type -> blocks using it
            var uses = new SortedDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in index.Manifest)
            {
                var b = index.GetBlock((string)e["id"]);
                var name = (string)b?["name"];
                if (name == null) continue;

                // This is root-member types, so a struct that contains a UDT
                // does not count as "using" it — that is a different relation.
                var rootTypes = (b["uses_types"] as JArray)?.Select(x => (string)x) ?? Enumerable.Empty<string>();
                // Entries are matched as stored, so a null entry or one that is not a known
                // PlcStruct name is ignored. A block that lists a type twice is added twice; the
                // output below applies Distinct when it prints consumers.
                foreach (var t in rootTypes.Where(t => t != null && udts.Contains(t)))
                {
                    if (!uses.TryGetValue(t, out var l)) uses[t] = l = new List<string>();
                    l.Add(name);
                }
            }

            var sb = new StringBuilder();
            sb.AppendLine("# UDT usage");
            sb.AppendLine();
            if (uses.Count == 0)
            {
                sb.AppendLine("_No user-defined types are referenced by any block interface._");
                return sb.ToString();
            }
            // uses.Count is the number of distinct UDTs that are referenced, and udts.Count is the
            // number defined, which gives, for example, "7 of 10".
            sb.AppendLine(string.Format("{0} of {1} user-defined types are referenced by a block interface.", uses.Count, udts.Count));
            sb.AppendLine();

            // Only the 12 types with the longest consumer lists are drawn; the table below lists
            // every type.
            var top = uses.OrderByDescending(k => k.Value.Count).Take(12).ToList();
            sb.AppendLine("```mermaid");
            sb.AppendLine("flowchart LR");
            var diag = new List<string>();
            foreach (var kv in top)
            {
                // Types are drawn with Mermaid's cylinder shape so they stand apart from block
                // nodes.
                sb.AppendLine("  " + Id(kv.Key) + "[(\"" + Escape(kv.Key) + "\")]");
                diag.Add(kv.Key);
                foreach (var consumer in kv.Value.Distinct().Take(6))
                {
                    // A consumer's node id comes from its name, so a block that uses several of
                    // the drawn types becomes one node with several incoming arrows.
                    sb.AppendLine("  " + Id(kv.Key) + " --> " + Id(consumer) + "[\"" + Escape(consumer) + "\"]");
                    diag.Add(consumer);
                }
            }
            sb.AppendLine(MermaidClasses);
            AppendClassAssignments(sb, index, diag);
            sb.AppendLine("```");
            sb.AppendLine();
            // The figures in this sentence repeat the Take(12) and Take(6) above, so the two must
            // change together.
            sb.AppendLine("_Diagram shows the 12 most-used types, up to 6 consumers each._");
            sb.AppendLine();

            sb.AppendLine("| Type | Used by | Blocks |");
            sb.AppendLine("|---|---:|---|");
            // Each type links to a page named after it. Generate writes a page for every manifest
            // entry that resolves, PlcStruct entries included.
            foreach (var kv in uses.OrderByDescending(k => k.Value.Count))
                sb.AppendLine(string.Format("| [{0}](blocks/{1}.md) | {2} | ", kv.Key, Safe(kv.Key), kv.Value.Distinct().Count())
                    + string.Join(", ", kv.Value.Distinct().OrderBy(x => x).Select(x => "[" + x + "](blocks/" + Safe(x) + ".md)")) + " |");

            // These are UDTs that are defined but have no entry in uses, listed alphabetically.
            var unused = udts.Where(u => !uses.ContainsKey(u)).OrderBy(x => x).ToList();
            if (unused.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(string.Format("## Not referenced by any interface ({0})", unused.Count));
                sb.AppendLine();
                sb.AppendLine("These may still be used inside logic or nested in other UDTs — this list is");
                sb.AppendLine("based on interface declarations only, so treat it as a starting point.");
                sb.AppendLine();
                foreach (var u in unused) sb.AppendLine("- " + u);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Walks a member tree recursively. It strips surrounding double quotes from each type name
        /// before matching it against the UDT set and adds every match found at any depth. The walk
        /// stops at members that have no nested members array.
        /// </summary>
        private static void CollectTypes(JArray members, HashSet<string> udts, HashSet<string> into)
        {
            if (members == null) return;
            foreach (var m in members.OfType<JObject>())
            {
                var t = ((string)m["type"] ?? "").Trim('"');
                if (t.Length > 0 && udts.Contains(t)) into.Add(t);
                CollectTypes(m["members"] as JArray, udts, into);
            }
        }

        // ------------------------------------------------------------------
        // Per-block page

        private static string BuildBlockPage(TorvenexIndex index, JObject b)
        {
            var name = (string)b["name"];
            var sb = new StringBuilder();
            sb.AppendLine(string.Format("# {0} {1}", b["type"], name));
            sb.AppendLine();
            // The title is optional, but the blank line is always written so the metadata line
            // starts its own paragraph.
            if (b["title"] != null) sb.AppendLine("**" + Escape((string)b["title"]) + "**");
            sb.AppendLine();
            sb.AppendLine(string.Format("`{0}` · number `{1}` · language `{2}` · group `{3}`",
                b["id"], b["number"], b["raw_language"], b["group_path"]));
            sb.AppendLine();

            var fidelity = (string)b["fidelity"];
            // Any value other than the exact string "native", including a missing one, shows the
            // notice. A missing fidelity prints as an empty code span.
            if (fidelity != "native")
            {
                sb.AppendLine("> [!IMPORTANT]");
                sb.AppendLine(string.Format("> Fidelity: **`{0}`** — {1}", fidelity, b["fidelity_note"]));
                sb.AppendLine();
            }
            // The bool? cast treats a missing flag like false.
            if ((bool?)b["is_safety"] == true)
            {
                sb.AppendLine("> [!CAUTION]");
                sb.AppendLine("> This is a **safety** block.");
                sb.AppendLine();
            }
            if (b["comment"] != null)
            {
                sb.AppendLine("## Description");
                sb.AppendLine();
                sb.AppendLine(Escape((string)b["comment"]));
                sb.AppendLine();
            }

            // Each interface section gets its own table, and AppendMembers writes nested members
            // directly under their parent.
            var iface = b["interface"] as JArray;
            if (iface != null && iface.Count > 0)
            {
                sb.AppendLine("## Interface");
                sb.AppendLine();
                foreach (var sect in iface.OfType<JObject>())
                {
                    sb.AppendLine(string.Format("### {0}", sect["section"]));
                    sb.AppendLine();
                    sb.AppendLine("| Member | Type | Start | Comment |");
                    sb.AppendLine("|---|---|---|---|");
                    AppendMembers(sb, sect["members"] as JArray, 0);
                    sb.AppendLine();
                }
            }

            var calls = b["calls"] as JArray;
            // The callers come from the index rather than from this block's JSON; calls lists only
            // outgoing edges.
            var callers = index.WhoCalls(name);
            // A block that neither calls nor is called gets no Neighbourhood section at all.
            if ((calls != null && calls.Count > 0) || callers.Count > 0)
            {
                sb.AppendLine("## Neighbourhood");
                sb.AppendLine();
                sb.AppendLine("```mermaid");
                sb.AppendLine("flowchart LR");
                // The diagram starts with the block itself so that it is coloured as well.
                var diag = new List<string> { name };
                sb.AppendLine("  " + Id(name) + "([\"" + Escape(name) + "\"])");
                if (callers.Count > 0)
                {
                    // Node ids all begin with "n_", so they cannot collide with the fixed subgraph
                    // ids "callers" and "callees". Each page holds only one diagram, so fixed ids
                    // are enough.
                    sb.AppendLine("  subgraph callers [\"called by\"]");
                    sb.AppendLine("  direction TB");
                    foreach (var c in callers)
                        sb.AppendLine("    " + Id((string)c["caller"]) + "[\"" + Escape((string)c["caller"]) + "\"]");
                    sb.AppendLine("  end");
                    foreach (var c in callers)
                    {
                        // Arrows run from callers into the block and from the block to its
                        // callees, so the left-to-right layout reads as the flow of calls.
                        sb.AppendLine("  " + Id((string)c["caller"]) + " --> " + Id(name));
                        diag.Add((string)c["caller"]);
                    }
                }
                if (calls != null && calls.Count > 0)
                {
                    sb.AppendLine("  subgraph callees [\"calls\"]");
                    sb.AppendLine("  direction TB");
                    foreach (var c in calls.OfType<JObject>())
                        sb.AppendLine("    " + Id((string)c["target"]) + "[\"" + Escape((string)c["target"]) + "\"]");
                    sb.AppendLine("  end");
                    foreach (var c in calls.OfType<JObject>())
                    {
                        sb.AppendLine("  " + Id(name) + " --> " + Id((string)c["target"]));
                        diag.Add((string)c["target"]);
                    }
                }
                sb.AppendLine(MermaidClasses);
                AppendClassAssignments(sb, index, diag);
                sb.AppendLine("```");
                sb.AppendLine();

                if (callers.Count > 0)
                {
                    // Links use "./" because block pages sit together in the blocks folder,
                    // whereas the project-wide pages link with a "blocks/" prefix.
                    sb.AppendLine("**Called by:** " + string.Join(", ", callers.Select(c => string.Format("[{0}](./{1}.md)", c["caller"], Safe((string)c["caller"])))));
                    sb.AppendLine();
                }
                if (calls != null && calls.Count > 0)
                {
                    // One bullet per call, with the call kind in bold and the instance name added
                    // only when the call has one.
                    foreach (var c in calls.OfType<JObject>())
                        sb.AppendLine(string.Format("- **{0}** [{1}](./{2}.md)",
                            c["block_type"], c["target"], Safe((string)c["target"]))
                            + (c["instance"] != null ? string.Format(" — instance `{0}`", c["instance"]) : ""));
                    sb.AppendLine();
                }
            }

            // Tags appear in the order stored, unlike the I/O map, which groups and sorts them.
            var tags = b["tags"] as JArray;
            if (tags != null && tags.Count > 0)
            {
                sb.AppendLine(string.Format("## Tags ({0})", tags.Count));
                sb.AppendLine();
                sb.AppendLine("| Address | Tag | Type | Comment |");
                sb.AppendLine("|---|---|---|---|");
                foreach (var t in tags.OfType<JObject>())
                    sb.AppendLine(string.Format("| `{0}` | {1} | {2} | {3} |", t["address"], t["name"], t["type"], Escape((string)t["comment"])));
                sb.AppendLine();
            }

            var networks = b["networks"] as JArray;
            if (networks != null && networks.Count > 0)
            {
                sb.AppendLine("## Logic");
                sb.AppendLine();
                foreach (var n in networks.OfType<JObject>())
                {
                    var title = (string)n["title"];
                    sb.AppendLine(string.Format("### Network {0}{1}", n["index"], string.IsNullOrEmpty(title) ? "" : ": " + Escape(title)));
                    sb.AppendLine();

                    // An empty network shows only its heading and this note; its comment, code and
                    // symbol lists are skipped.
                    if ((bool?)n["empty"] == true) { sb.AppendLine("_Empty network._"); sb.AppendLine(); continue; }

                    // Network comments are almost always the only sentence that
                    // explains the intent, so they belong next to the logic.
                    if (n["comment"] != null) { sb.AppendLine("> " + Escape((string)n["comment"]).Replace("\n", "\n> ")); sb.AppendLine(); }

                    // Explain an unreadable network instead of leaving nothing.
                    // A blank section looks like a bug in the viewer.
                    if (n["reason"] != null) { sb.AppendLine(string.Format("_Not decoded: {0}_", n["reason"])); sb.AppendLine(); continue; }

                    // SCL is Pascal-derived, so a pascal fence gives usable highlighting. The text
                    // is written raw because a code fence needs no table or Mermaid escaping.
                    sb.AppendLine("```pascal");
                    sb.AppendLine((string)n["scl"]);
                    sb.AppendLine("```");
                    sb.AppendLine();

                    var writes = n["writes"] as JArray;
                    var reads  = n["reads"] as JArray;
                    if ((writes?.Count ?? 0) > 0 || (reads?.Count ?? 0) > 0)
                    {
                        if ((writes?.Count ?? 0) > 0)
                            sb.AppendLine("**Writes:** " + string.Join(", ", writes.Select(x => "`" + x + "`")) + "  ");
                        if ((reads?.Count ?? 0) > 0)
                            sb.AppendLine("**Reads:** " + string.Join(", ", reads.Select(x => "`" + x + "`")));
                        sb.AppendLine();
                    }
                }
            }

            // The footer link climbs one level with "../" because the page sits in the blocks
            // folder.
            sb.AppendLine("---");
            sb.AppendLine();
            sb.AppendLine("[← Overview](../README.md)");
            return sb.ToString();
        }

        /// <summary>
        /// Nested members follow their parent immediately, each level indented two more spaces in
        /// the first cell. A struct inside a struct therefore produces rows at depths 0, 1 and 2.
        /// </summary>
        private static void AppendMembers(StringBuilder sb, JArray members, int depth)
        {
            if (members == null) return;
            foreach (var m in members.OfType<JObject>())
            {
                var indent = new string(' ', depth * 2);
                // An array object with an element count shows "×N". An array without one shows
                // "(size unresolved)", and a member that is not an array shows nothing.
                var arr = (m["array"] is JObject a) ? (a["elements"] != null ? string.Format(" **×{0}**", a["elements"]) : " **(size unresolved)**") : "";
                // For user types, the shown text is type, but the link target is built from
                // element_type through Safe.
                var type = (bool?)m["is_user_type"] == true
                    ? string.Format("[`{0}`](./{1}.md)", m["type"], Safe((string)m["element_type"]))
                    : string.Format("`{0}`", m["type"]);
                sb.AppendLine(string.Format("| {0}{1} | {2}{3} | {4} | {5} |",
                    indent, m["name"], type, arr, m["start_value"], Escape((string)m["comment"])));
                AppendMembers(sb, m["members"] as JArray, depth + 1);
            }
        }

        // ------------------------------------------------------------------

        private static void Write(string path, string content)
        {
            // UTF-8 without a byte-order mark, so each file begins directly with its heading
            // characters.
            File.WriteAllText(path, content, new UTF8Encoding(false));
        }

        /// <summary>
        /// Every character that is not a letter, digit, hyphen or underscore becomes one
        /// underscore, so the length is kept: "Motor Ctrl.1" becomes "Motor_Ctrl_1". Non-ASCII
        /// letters pass through unchanged. Null or empty input gives "unnamed".
        /// </summary>
        private static string Safe(string s)
        {
            if (string.IsNullOrEmpty(s)) return "unnamed";
            var sb = new StringBuilder(s.Length);
            foreach (var c in s) sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            return sb.ToString();
        }

        /// <summary>
        /// The prefix keeps a block named "end", a Mermaid keyword, from being read as one
        /// ("n_end"). It also keeps node ids apart from the fixed subgraph ids.
        /// </summary>
        private static string Id(string s) => "n_" + Safe(s);

        // Class definitions are emitted after the nodes of each diagram.
        private const string MermaidClasses =
            "  classDef ob fill:#16382a,stroke:#3ddc97,stroke-width:2px,color:#e8ecf2;\n" +
            "  classDef fb fill:#152a42,stroke:#4da3ff,color:#e8ecf2;\n" +
            "  classDef fc fill:#241f3d,stroke:#a78bfa,color:#e8ecf2;\n" +
            "  classDef db fill:#3a2f14,stroke:#ffb020,color:#e8ecf2;\n" +
            "  classDef udt fill:#0e3038,stroke:#22d3ee,color:#e8ecf2;\n" +
            "  classDef miss fill:#3a1a1a,stroke:#ff5c5c,stroke-dasharray:4 3,color:#e8ecf2;";

        // Only characters that break Mermaid or a table cell. No entity
        // encoding: GitHub renders those literally, which reads worse than a
        // plain apostrophe.
        private static string Escape(string s)
        {
            // A pipe is backslash-escaped, and a double quote becomes an apostrophe so it cannot
            // close a Mermaid label. CR is dropped and LF becomes a space, so a two-line comment
            // becomes one line. Null gives an empty string.
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("|", "\\|").Replace("\"", "'").Replace("\r", "").Replace("\n", " ");
        }
    }
}
