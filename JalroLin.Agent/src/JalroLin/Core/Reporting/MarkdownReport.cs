/*
 * Generate writes a set of Markdown pages from a TorvenexIndex. These are seven project-wide pages
 * in the output folder plus one page per resolvable manifest entry under blocks/. Each Build*
 * method reads manifest entries and the block JSON that GetBlock resolves from them, and returns a
 * complete page string. Diagrams are Mermaid flowcharts that share three helpers: Id for node ids,
 * MermaidClasses for the style definitions, and AppendClassAssignments to colour nodes by block
 * type. Safe builds both the per-block file names and every link to them, so links stay consistent
 * only while all of them go through Safe.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;

namespace JalroLin.Core.Reporting;

/// <summary>
/// Renders the .torvenex index as human-readable Markdown sitting beside the JSON.
/// <list type="bullet">
/// <item>Diagrams are <b>Mermaid</b> blocks, which GitHub renders inline.</item>
/// <item>Mermaid node ids are sanitised; the raw name is used as the label.</item>
/// <item>There is an overview, a set of project-wide pages and one page per block
/// with that block's own neighbourhood.</item>
/// </list>
/// </summary>
public static class MarkdownReport
{
    /// <summary>
    /// Upper bound on the number of nodes drawn in the call-graph diagram; the edge table under the
    /// diagram is not limited by it.
    /// </summary>
    private const int MaxGraphNodes = 60;

    /// <summary>
    /// Returns the number of files written, counting only pages actually written. For example, a
    /// manifest of 10 entries where 2 do not resolve gives 7 + 8 = 15. Block names that sanitise to
    /// the same string, such as "A.B" and "A B", map to one file, and the later write replaces the
    /// earlier one.
    /// </summary>
    public static int Generate(TorvenexIndex index, string outFolder, Action<string>? log = null)
    {
        // A null logger becomes a no-op, so the final log call needs no null check.
        log ??= _ => { };
        Directory.CreateDirectory(outFolder);
        // The blocks subfolder must exist before the per-block loop writes into it;
        // CreateDirectory does nothing if the folder is already there.
        Directory.CreateDirectory(Path.Combine(outFolder, "blocks"));

        int written = 0;
        // Every page goes through this helper so the returned count matches the files written;
        // UTF8Encoding(false) writes the text without a byte-order mark.
        void Write(string path, string content) { File.WriteAllText(path, content, new UTF8Encoding(false)); written++; }

        Write(Path.Combine(outFolder, "README.md"), BuildOverview(index));
        Write(Path.Combine(outFolder, "call-graph.md"), BuildCallGraph(index));
        Write(Path.Combine(outFolder, "call-map.md"), BuildCallMap(index));
        Write(Path.Combine(outFolder, "io-map.md"), BuildIoMap(index));
        Write(Path.Combine(outFolder, "tags.md"), BuildTagCrossReference(index));
        Write(Path.Combine(outFolder, "dead-code.md"), BuildDeadCode(index));
        Write(Path.Combine(outFolder, "types.md"), BuildTypeUsage(index));

        foreach (JObject entry in index.Manifest)
        {
            // Manifest entries are looked up by their "id"; the page itself is named from the
            // resolved block's "name".
            JObject? block = index.GetBlock((string)entry["id"]!);
            // Unresolvable entries get no page and are not counted.
            if (block is null) continue;
            string name = (string)block["name"]!;
            Write(Path.Combine(outFolder, "blocks", Safe(name) + ".md"), BuildBlockPage(index, block));
        }

        log($"Wrote {written} Markdown file(s) to {outFolder}");
        return written;
    }

    /// <summary>
    /// Every project field is read through null-conditionals, so a missing project or field renders
    /// as an empty value instead of throwing.
    /// </summary>
    private static string BuildOverview(TorvenexIndex index)
    {
        JObject? project = index.Project;
        StringBuilder sb = new();
        sb.AppendLine("# Project overview");
        sb.AppendLine();

        // A non-null staleness message is shown first, as a GitHub warning alert.
        string? stale = index.StalenessWarning();
        if (stale is not null)
        {
            sb.AppendLine("> [!WARNING]");
            sb.AppendLine("> " + stale);
            sb.AppendLine();
        }

        sb.AppendLine($"- Generated: `{project?["generated_utc"]}`");
        sb.AppendLine($"- Source: `{project?["source"]}`");
        // Each PLC name is wrapped in backticks; a missing "plcs" array yields an empty list.
        sb.AppendLine($"- PLCs: {string.Join(", ", (project?["plcs"] as JArray)?.Select(x => $"`{x}`") ?? Enumerable.Empty<string>())}");
        sb.AppendLine();

        // Inventory
        JObject? counts = project?["counts"] as JObject;
        sb.AppendLine("## Inventory");
        sb.AppendLine();
        sb.AppendLine($"**{counts?["artifacts"]} artifacts · {counts?["networks"]} networks**");
        sb.AppendLine();
        sb.AppendLine("| Type | Count |    | Language | Count |");
        sb.AppendLine("|---|---:|---|---|---:|");
        List<JProperty> types = (counts?["by_type"] as JObject)?.Properties().ToList() ?? new();
        List<JProperty> langs = (counts?["by_language"] as JObject)?.Properties().ToList() ?? new();
        // Type counts and language counts share rows side by side, so the row count is the larger
        // of the two lists. With 3 types and 1 language, rows 2 and 3 get an empty " | " pair in
        // the language columns.
        for (int i = 0; i < Math.Max(types.Count, langs.Count); i++)
        {
            string t = i < types.Count ? $"{types[i].Name} | {types[i].Value}" : " | ";
            string l = i < langs.Count ? $"{langs[i].Name} | {langs[i].Value}" : " | ";
            sb.AppendLine($"| {t} |  | {l} |");
        }
        sb.AppendLine();

        // Fidelity
        sb.AppendLine("## How much of this project can be read");
        sb.AppendLine();
        sb.AppendLine($"**{project?["readable_percent"]}% readable** (native + derived)");
        sb.AppendLine();
        sb.AppendLine("| State | Count | Meaning |");
        sb.AppendLine("|---|---:|---|");
        JObject? legend = project?["fidelity_legend"] as JObject;
        // Each fidelity state is printed with the legend text stored under the same key; a state
        // without a legend entry gets an empty Meaning cell.
        foreach (JProperty f in (project?["fidelity"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
        {
            sb.AppendLine($"| `{f.Name}` | {f.Value} | {legend?[f.Name]} |");
        }
        sb.AppendLine();

        JArray? failures = project?["failures"] as JArray;
        if (failures is not null && failures.Count > 0)
        {
            sb.AppendLine("> [!CAUTION]");
            sb.AppendLine($"> **{failures.Count} artifact(s) failed to parse and are missing from this documentation.**");
            sb.AppendLine(">");
            // The caution header reports the full failure count, but at most the first 20 files
            // are listed.
            foreach (JToken f in failures.Take(20))
            {
                sb.AppendLine($"> - `{f["file"]}` — {f["reason"]}");
            }
            sb.AppendLine();
        }

        // Architecture: OBs and what they call. This is the top-down reading order.
        sb.AppendLine("## Program structure");
        sb.AppendLine();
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
        // Rows are sorted by block type, then by name; the link target uses Safe(name), the same
        // rule Generate uses for file names.
        foreach (JObject entry in index.Manifest.OrderBy(x => (string)x["type"]!).ThenBy(x => (string)x["name"]!))
        {
            string name = (string)entry["name"]!;
            sb.AppendLine($"| {entry["type"]} | [{name}](blocks/{Safe(name)}.md) | {entry["lang"]} | {entry["networks"]} | `{entry["fidelity"]}` | {Escape((string?)entry["title"])} |");
        }
        return sb.ToString();
    }

    /// <summary>
    /// The whole export drawn on one canvas: every callable block, grouped by the
    /// architecture layer it sits in, with call edges between them.
    /// </summary>
    private static string BuildCallMap(TorvenexIndex index)
    {
        // The page text is fixed; the diagram itself comes entirely from MermaidCallGraph.Build.
        StringBuilder sb = new();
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

    /// <summary>
    /// Finds the first manifest entry whose name matches case-insensitively and maps its type to
    /// one of the class names defined in MermaidClasses. A name with no entry becomes "miss", which
    /// draws as a dashed red node. Any type not listed falls back to "fb"; for example,
    /// "InstanceDB" gives "db". Each call scans the whole manifest.
    /// </summary>
    private static string ClassOf(TorvenexIndex index, string name)
    {
        JObject? e = index.Manifest.FirstOrDefault(m => string.Equals((string)m["name"]!, name, StringComparison.OrdinalIgnoreCase));
        if (e is null) return "miss";
        return (string)e["type"]! switch
        {
            "OB" => "ob",
            "FB" => "fb",
            "FC" => "fc",
            "GlobalDB" or "InstanceDB" => "db",
            "PlcStruct" => "udt",
            _ => "fb",
        };
    }

    /// <summary>
    /// Names are de-duplicated case-insensitively, then grouped by ClassOf, producing one "class
    /// id1,id2 cls;" line per style class. Each diagram calls this right after appending
    /// MermaidClasses.
    /// </summary>
    private static void AppendClassAssignments(StringBuilder sb, TorvenexIndex index, IEnumerable<string> names)
    {
        foreach (var group in names.Distinct(StringComparer.OrdinalIgnoreCase).GroupBy(n => ClassOf(index, n)))
        {
            sb.AppendLine($"  class {string.Join(",", group.Select(Id))} {group.Key};");
        }
    }

    /// <summary>
    /// One subgraph per OB containing the blocks it calls, with those blocks wired to
    /// OBs in the outer graph.
    /// </summary>
    private static string BuildLayerDiagram(TorvenexIndex index)
    {
        // Each OB is drawn as a rounded node. When it has calls, its targets are listed in a
        // subgraph named after it and linked from the OB with edges.
        StringBuilder sb = new();
        List<JObject> obs = index.Manifest.Where(e => (string)e["type"]! == "OB").ToList();
        if (obs.Count == 0)
        {
            // Returns a plain italic note rather than an empty Mermaid fence when the manifest has
            // no OBs.
            return "_No organisation blocks in this export._";
        }

        sb.AppendLine("```mermaid");
        sb.AppendLine("flowchart LR");
        // Collects every node drawn so that the class assignments at the end cover all of them.
        List<string> styled = new();

        foreach (JObject ob in obs)
        {
            string obName = (string)ob["name"]!;
            JObject? block = index.GetBlock(obName);
            List<JObject> calls = (block?["calls"] as JArray)?.OfType<JObject>().ToList() ?? new();

            sb.AppendLine($"  {Id(obName)}([\"{Escape(obName)}\"])");
            styled.Add(obName);

            // An OB with no calls is still drawn, as a lone node without a subgraph.
            if (calls.Count == 0)
            {
                continue;
            }

            sb.AppendLine($"  subgraph sg_{Id(obName)} [\"{Escape(obName)} calls\"]");
            sb.AppendLine("  direction TB");
            foreach (JObject c in calls)
            {
                string target = (string)c["target"]!;
                sb.AppendLine($"    {Id(target)}[\"{Escape(target)}\"]");
            }
            sb.AppendLine("  end");

            // The edges are emitted after the subgraph's "end" line, so they sit in the outer
            // graph and cross from the OB into its subgraph.
            foreach (JObject c in calls)
            {
                string target = (string)c["target"]!;
                sb.AppendLine($"  {Id(obName)} --> {Id(target)}");
                styled.Add(target);
            }
        }

        sb.AppendLine(MermaidClasses);
        AppendClassAssignments(sb, index, styled);
        sb.AppendLine("```");
        return sb.ToString();
    }

    private static string BuildCallGraph(TorvenexIndex index)
    {
        StringBuilder sb = new();
        sb.AppendLine("# Call graph");
        sb.AppendLine();
        sb.AppendLine("Edges come from the export's `CallInfo`, which is authoritative — not from");
        sb.AppendLine("matching block names against text.");
        sb.AppendLine();

        // Each call becomes one edge tuple, and repeated calls stay as separate entries. The node
        // set is case-insensitive, so "Main" and "MAIN" count as one node.
        var edges = new List<(string Caller, string Target, string Kind)>();
        var allNodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (JObject entry in index.Manifest)
        {
            JObject? block = index.GetBlock((string)entry["id"]!);
            string? caller = (string?)block?["name"];
            // Entries that do not resolve to a named block contribute no edges.
            if (caller is null) continue;
            foreach (JObject c in (block?["calls"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                string target = (string)c["target"]!;
                edges.Add((caller, target, (string)c["block_type"]!));
                allNodes.Add(caller);
                allNodes.Add(target);
            }
        }

        // With no edges, the page ends after the intro text, with no diagram and no table.
        if (edges.Count == 0)
        {
            sb.AppendLine("_No call edges found._");
            return sb.ToString();
        }

        // Mermaid gets slow and visually useless past roughly this size. Keep the
        // graph to the most-connected blocks and let the full list below carry the rest.
        bool large = allNodes.Count > MaxGraphNodes;
        // The note appears only when the distinct node count exceeds MaxGraphNodes, for example 61
        // or more.
        if (large)
        {
            sb.AppendLine("> [!NOTE]");
            sb.AppendLine($"> This project has **{allNodes.Count} blocks** in the call graph, which is more than");
            sb.AppendLine($"> Mermaid can lay out readably. The diagram below shows the **{MaxGraphNodes} most-called**");
            sb.AppendLine("> blocks and their edges. The complete edge list follows as a table.");
            sb.AppendLine();
        }

        // Each edge adds one to both its caller and its target, so the value is the number of edge
        // ends at a node, counting duplicates. For example, if A calls B twice and B calls C once,
        // the counts are A 2, B 3, C 1.
        var inDeg = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach ((string caller, string target, string _) in edges)
        {
            inDeg[caller] = inDeg.TryGetValue(caller, out int c) ? c + 1 : 1;
            inDeg[target] = inDeg.TryGetValue(target, out int d) ? d + 1 : 1;
        }
        // When the graph is large, only the nodes with the highest counts are kept; otherwise
        // every node is shown.
        HashSet<string> shown = large
            ? new HashSet<string>(inDeg.OrderByDescending(kv => kv.Value).Take(MaxGraphNodes).Select(kv => kv.Key), StringComparer.OrdinalIgnoreCase)
            : allNodes;

        sb.AppendLine("```mermaid");
        sb.AppendLine("flowchart LR");
        var styled = new List<string>();
        // Duplicate tuples are removed with exact, case-sensitive string equality. An edge is
        // drawn only when both its ends are in the shown set, so a kept node linked only to
        // dropped nodes does not appear in the diagram.
        foreach ((string caller, string target, string _) in edges.Distinct())
        {
            if (!shown.Contains(caller) || !shown.Contains(target)) continue;
            sb.AppendLine($"  {Id(caller)}[\"{Escape(caller)}\"] --> {Id(target)}[\"{Escape(target)}\"]");
            styled.Add(caller);
            styled.Add(target);
        }
        sb.AppendLine(MermaidClasses);
        AppendClassAssignments(sb, index, styled);
        sb.AppendLine("```");
        sb.AppendLine();

        sb.AppendLine("## All call edges");
        sb.AppendLine();
        sb.AppendLine("| Caller | Calls | Type |");
        sb.AppendLine("|---|---|---|");
        // The table lists every distinct edge, whatever the cap. Only the caller links to a page;
        // the target is plain text.
        foreach ((string caller, string target, string kind) in edges.Distinct().OrderBy(x => x.Caller).ThenBy(x => x.Target))
        {
            sb.AppendLine($"| [{caller}](blocks/{Safe(caller)}.md) | {target} | {kind} |");
        }

        return sb.ToString();
    }

    /// <summary>
    /// A tag table is any manifest entry whose type contains "TagTable", matched
    /// case-insensitively. Tables that resolve to no tags, or to an empty list, get no section.
    /// </summary>
    private static string BuildIoMap(TorvenexIndex index)
    {
        StringBuilder sb = new();
        sb.AppendLine("# I/O map");
        sb.AppendLine();
        sb.AppendLine("Physical addresses declared in the PLC tag tables.");
        sb.AppendLine();
        var tables = index.Manifest.Where(e => ((string?)e["type"])?.IndexOf("TagTable", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        foreach (JObject entry in tables)
        {
            JObject? block = index.GetBlock((string)entry["id"]!);
            JArray? tags = block?["tags"] as JArray;
            if (tags is null || tags.Count == 0) continue;
            sb.AppendLine($"## {block!["name"]}  ({tags.Count} tags)");
            sb.AppendLine();
            // Group by device prefix, largest group first.
            var grouped = tags.OfType<JObject>().GroupBy(t => DevicePrefix((string)t["name"]!)).OrderByDescending(g => g.Count());
            // Groups come from DevicePrefix and are listed largest first.
            foreach (var group in grouped)
            {
                sb.AppendLine($"### {group.Key}  ({group.Count()})");
                sb.AppendLine();
                sb.AppendLine("| Address | Tag | Type | Comment |");
                sb.AppendLine("|---|---|---|---|");
                // Addresses are sorted as case-insensitive strings, not as numbers, so "%I10.0"
                // comes before "%I2.0".
                foreach (JObject t in group.OrderBy(x => (string)x["address"]!, StringComparer.OrdinalIgnoreCase))
                {
                    sb.AppendLine($"| `{t["address"]}` | {t["name"]} | {t["type"]} | {Escape((string?)t["comment"])} |");
                }
                sb.AppendLine();
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Groups tags by the first underscore-separated segment of their name, or by
    /// the second one when the name starts with <c>IO_</c>.
    /// </summary>
    private static string DevicePrefix(string tagName)
    {
        // Examples: "IO_Pump1_Run" gives "Pump1", "Valve_Open" gives "Valve", and a bare "IO" has
        // only one part, so it gives "IO". "IO_" splits into "IO" and "", so it gives an empty
        // group name.
        if (string.IsNullOrEmpty(tagName)) return "(unnamed)";
        string[] parts = tagName.Split('_');
        return parts.Length >= 2 && parts[0].Equals("IO", StringComparison.OrdinalIgnoreCase)
            ? parts[1]
            : parts[0];
    }

    private static string BuildTagCrossReference(TorvenexIndex index)
    {
        StringBuilder sb = new();
        sb.AppendLine("# Tag cross-reference");
        sb.AppendLine();
        sb.AppendLine("Where each global symbol is written and read. Direction comes from LAD/FBD wire");
        sb.AppendLine("topology (exact) or SCL token order. STL and GRAPH contribute no edges rather");
        sb.AppendLine("than guesses, so a symbol used only there will not appear.");
        sb.AppendLine();

        // These are two case-insensitive sorted maps from a symbol to its "block · net N" entries,
        // one map for writes and one for reads; a network with no "index" is recorded as net 0.
        var writes = new SortedDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var reads = new SortedDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (JObject entry in index.Manifest)
        {
            JObject? block = index.GetBlock((string)entry["id"]!);
            string? name = (string?)block?["name"];
            if (name is null) continue;
            foreach (JObject net in (block?["networks"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                Collect(writes, net["writes"] as JArray, name, (int?)net["index"] ?? 0);
                Collect(reads, net["reads"] as JArray, name, (int?)net["index"] ?? 0);
            }
        }

        // The row set is the union of written and read symbols, without names that start with '#',
        // de-duplicated and sorted case-insensitively.
        var all = writes.Keys.Concat(reads.Keys).Where(k => !k.StartsWith("#", StringComparison.Ordinal))
                        .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(k => k, StringComparer.OrdinalIgnoreCase);
        sb.AppendLine("| Symbol | Written by | Read by |");
        sb.AppendLine("|---|---|---|");
        foreach (string k in all)
        {
            // Each cell shows at most 6 distinct entries, separated by HTML line breaks so they
            // stay inside one table cell.
            string w = writes.TryGetValue(k, out var ws) ? string.Join("<br>", ws.Distinct().Take(6)) : "";
            string r = reads.TryGetValue(k, out var rs) ? string.Join("<br>", rs.Distinct().Take(6)) : "";
            // Writers are counted as distinct block names, taken as the text before '·', across
            // all entries and not only the 6 shown. For example, "Main · net 1", "Main · net 3"
            // and "Pump · net 2" give 2 writers, so the symbol is flagged. A single block writing
            // in several networks is not flagged. When the symbol has no writes, ws is null and
            // the count is 0.
            int writers = ws?.Select(x => x.Split('·')[0].Trim()).Distinct().Count() ?? 0;
            string flag = writers > 1 ? " ⚠\uFE0F" : "";
            sb.AppendLine($"| `{k}`{flag} | {w} | {r} |");
        }
        sb.AppendLine();
        sb.AppendLine("⚠\uFE0F = written by more than one block. In PLC scan order the last write wins,");
        sb.AppendLine("so execution order matters for these.");
        return sb.ToString();
    }

    /// <summary>
    /// Adds one "block · net N" entry for each non-empty symbol, creating the list the first time a
    /// symbol is seen. Duplicates are kept here and removed later with Distinct when the table is
    /// rendered.
    /// </summary>
    private static void Collect(IDictionary<string, List<string>> into, JArray? syms, string block, int network)
    {
        if (syms is null) return;
        foreach (string? s in syms.Select(x => (string?)x))
        {
            if (string.IsNullOrEmpty(s)) continue;
            if (!into.TryGetValue(s, out List<string>? list)) into[s] = list = new();
            list.Add($"{block} · net {network}");
        }
    }

    /// <summary>
    /// The list comes directly from index.UnreachableBlocks, in the order it returns; when the list
    /// is empty, the page is a single sentence.
    /// </summary>
    private static string BuildDeadCode(TorvenexIndex index)
    {
        StringBuilder sb = new();
        sb.AppendLine("# Dead code");
        sb.AppendLine();
        IReadOnlyList<string> dead = index.UnreachableBlocks();
        if (dead.Count == 0)
        {
            sb.AppendLine("Every code block is reachable from an organisation block.");
            return sb.ToString();
        }
        sb.AppendLine($"**{dead.Count} code block(s)** are never reached from any OB.");
        sb.AppendLine();
        sb.AppendLine("> [!NOTE]");
        sb.AppendLine("> Library blocks that ship with the project but are unused in this configuration");
        sb.AppendLine("> appear here too, as do blocks called only from a PLC that was not scanned.");
        sb.AppendLine("> This is a list to review, not a list to delete.");
        sb.AppendLine();
        foreach (string name in dead)
        {
            sb.AppendLine($"- [{name}](blocks/{Safe(name)}.md)");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Which user-defined types are used where, based on the types each block
    /// lists as used.
    /// </summary>
    private static string BuildTypeUsage(TorvenexIndex index)
    {
        // The known user-defined types are the manifest names of type PlcStruct. Only names in
        // this set count when scanning each block's "uses_types", so references to other types are
        // ignored.
        var udts = new HashSet<string>(index.Manifest
            .Where(m => (string?)m["type"] == "PlcStruct")
            .Select(m => (string?)m["name"]!)!, StringComparer.OrdinalIgnoreCase);

        var uses = new SortedDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (JObject entry in index.Manifest)
        {
            JObject? block = index.GetBlock((string)entry["id"]!);
            string? owner = (string?)block?["name"];
            if (owner is null) continue;
            foreach (string? t in (block?["uses_types"] as JArray)?.Select(x => (string?)x) ?? Enumerable.Empty<string?>())
            {
                if (t is null || !udts.Contains(t)) continue;
                if (!uses.TryGetValue(t, out List<string>? list)) uses[t] = list = new();
                list.Add(owner);
            }
        }

        StringBuilder sb = new();
        sb.AppendLine("# UDT usage");
        sb.AppendLine();
        // When nothing is referenced, the page stops here, so the unreferenced-types list is not
        // printed either.
        if (uses.Count == 0)
        {
            sb.AppendLine("_No user-defined types are referenced by any block interface._");
            return sb.ToString();
        }
        sb.AppendLine($"{uses.Count} of {udts.Count} user-defined types are referenced by a block interface.");
        sb.AppendLine();

        // Diagram the twelve most-used types so the page stays readable on a real project.
        var top = uses.OrderByDescending(k => k.Value.Count).Take(12).ToList();
        // The top 12 are ranked by raw entry count, duplicates included. OrderByDescending is
        // stable, so types with equal counts keep the map's alphabetical order.
        sb.AppendLine("```mermaid");
        sb.AppendLine("flowchart LR");
        var styled = new List<string>();
        foreach (var kv in top)
        {
            // The [( )] shape draws each type as a cylinder, with edges to at most 6 distinct
            // consuming blocks.
            sb.AppendLine($"  {Id(kv.Key)}[(\"{Escape(kv.Key)}\")]");
            styled.Add(kv.Key);
            foreach (string o in kv.Value.Distinct().Take(6))
            {
                sb.AppendLine($"  {Id(kv.Key)} --> {Id(o)}[\"{Escape(o)}\"]");
                styled.Add(o);
            }
        }
        sb.AppendLine(MermaidClasses);
        AppendClassAssignments(sb, index, styled);
        sb.AppendLine("```");
        sb.AppendLine();
        sb.AppendLine("_Diagram shows the 12 most-used types, up to 6 consumers each._");
        sb.AppendLine();

        sb.AppendLine("| Type | Used by | Blocks |");
        sb.AppendLine("|---|---:|---|");
        foreach (var kv in uses.OrderByDescending(k => k.Value.Count))
        {
            // The count column counts distinct blocks. Both the type and its users link to
            // per-block pages named through Safe.
            sb.AppendLine($"| [{kv.Key}](blocks/{Safe(kv.Key)}.md) | {kv.Value.Distinct().Count()} | " +
                          $"{string.Join(", ", kv.Value.Distinct().OrderBy(x => x).Select(x => $"[{x}](blocks/{Safe(x)}.md)"))} |");
        }

        // These are the types in the manifest that no block lists in "uses_types".
        List<string> orphans = udts.Where(u => !uses.ContainsKey(u)).OrderBy(x => x).ToList();
        if (orphans.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"## Not referenced by any interface ({orphans.Count})");
            sb.AppendLine();
            sb.AppendLine("These may still be used inside logic or nested in other UDTs — this list is");
            sb.AppendLine("based on interface declarations only, so treat it as a starting point.");
            sb.AppendLine();
            foreach (string o in orphans) sb.AppendLine($"- {o}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Walks a member tree depth-first, strips surrounding double quotes from each type, and adds
    /// the type to `into` when it is a known user type. For example, the type "\"Motor\"" becomes
    /// Motor. Nested "members" arrays are searched at every level.
    /// </summary>
    private static void CollectTypes(JArray? members, HashSet<string> udts, HashSet<string> into)
    {
        if (members is null) return;
        foreach (JObject m in members.OfType<JObject>())
        {
            string t = ((string?)m["type"] ?? "").Trim('"');
            if (t.Length > 0 && udts.Contains(t)) into.Add(t);
            CollectTypes(m["members"] as JArray, udts, into);
        }
    }

    private static string BuildBlockPage(TorvenexIndex index, JObject b)
    {
        // Sections appear in a fixed order: heading, title, identity line, fidelity and safety
        // alerts, description, interface, neighbourhood, tags, logic, and a back link. Each
        // optional section is skipped when its data is missing or empty.
        string name = (string)b["name"]!;
        StringBuilder sb = new();
        sb.AppendLine($"# {b["type"]} {name}");
        sb.AppendLine();
        // The title is printed only when present, but the following blank line is always written.
        if (b["title"] != null) sb.AppendLine($"**{Escape((string?)b["title"])}**");
        sb.AppendLine();
        sb.AppendLine($"`{b["id"]}` · number `{b["number"]}` · language `{b["raw_language"]}` · group `{b["group_path"]}`");
        sb.AppendLine();

        // Any value other than "native", including a missing field (null), produces the fidelity
        // alert.
        string fidelity = (string)b["fidelity"]!;
        if (fidelity != "native")
        {
            sb.AppendLine("> [!IMPORTANT]");
            sb.AppendLine($"> Fidelity: **`{fidelity}`** — {b["fidelity_note"]}");
            sb.AppendLine();
        }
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
            sb.AppendLine(Escape((string?)b["comment"]));
            sb.AppendLine();
        }

        // Each interface section gets its own table; nested members are indented by AppendMembers,
        // starting at depth 0.
        if (b["interface"] is JArray iface && iface.Count > 0)
        {
            sb.AppendLine("## Interface");
            sb.AppendLine();
            foreach (JObject section in iface.OfType<JObject>())
            {
                sb.AppendLine($"### {section["section"]}");
                sb.AppendLine();
                sb.AppendLine("| Member | Type | Start | Comment |");
                sb.AppendLine("|---|---|---|---|");
                AppendMembers(sb, section["members"] as JArray, 0);
                sb.AppendLine();
            }
        }

        var calls = b["calls"] as JArray;
        // WhoCalls returns objects whose "caller" field names the calling block.
        var callers = index.WhoCalls(name);
        // The neighbourhood diagram is drawn only when the block has at least one callee or one
        // caller.
        if ((calls is not null && calls.Count > 0) || callers.Count > 0)
        {
            sb.AppendLine("## Neighbourhood");
            sb.AppendLine();
            sb.AppendLine("```mermaid");
            sb.AppendLine("flowchart LR");
            // The block itself is drawn as a rounded node, with callers in one subgraph and
            // callees in another.
            var styled = new List<string> { name };
            sb.AppendLine($"  {Id(name)}([\"{Escape(name)}\"])");
            if (callers.Count > 0)
            {
                sb.AppendLine("  subgraph callers [\"called by\"]");
                sb.AppendLine("  direction TB");
                foreach (JObject c in callers)
                {
                    sb.AppendLine($"    {Id((string)c["caller"]!)}[\"{Escape((string)c["caller"]!)}\"]");
                }
                sb.AppendLine("  end");
                foreach (JObject c in callers)
                {
                    sb.AppendLine($"  {Id((string)c["caller"]!)} --> {Id(name)}");
                    styled.Add((string)c["caller"]!);
                }
            }
            if (calls is not null && calls.Count > 0)
            {
                sb.AppendLine("  subgraph callees [\"calls\"]");
                sb.AppendLine("  direction TB");
                foreach (JObject c in calls.OfType<JObject>())
                {
                    sb.AppendLine($"    {Id((string)c["target"]!)}[\"{Escape((string)c["target"]!)}\"]");
                }
                sb.AppendLine("  end");
                foreach (JObject c in calls.OfType<JObject>())
                {
                    sb.AppendLine($"  {Id(name)} --> {Id((string)c["target"]!)}");
                    styled.Add((string)c["target"]!);
                }
            }
            sb.AppendLine(MermaidClasses);
            AppendClassAssignments(sb, index, styled);
            sb.AppendLine("```");
            sb.AppendLine();

            if (callers.Count > 0)
            {
                // The links are relative to ./ because every block page sits in the same blocks/
                // folder.
                sb.AppendLine("**Called by:** " + string.Join(", ", callers.Select(c => $"[{c["caller"]}](./{Safe((string)c["caller"]!)}.md)")));
                sb.AppendLine();
            }
            if (calls is not null && calls.Count > 0)
            {
                foreach (JObject c in calls.OfType<JObject>())
                {
                    // Each callee line shows the called block's type, and also its instance name
                    // when the call has one.
                    sb.AppendLine($"- **{c["block_type"]}** [{c["target"]}](./{Safe((string)c["target"]!)}.md)" +
                                  (c["instance"] != null ? $" — instance `{c["instance"]}`" : ""));
                }
                sb.AppendLine();
            }
        }

        var tags = b["tags"] as JArray;
        if (tags is not null && tags.Count > 0)
        {
            sb.AppendLine($"## Tags ({tags.Count})");
            sb.AppendLine();
            sb.AppendLine("| Address | Tag | Type | Comment |");
            sb.AppendLine("|---|---|---|---|");
            foreach (JObject t in tags.OfType<JObject>())
            {
                sb.AppendLine($"| `{t["address"]}` | {t["name"]} | {t["type"]} | {Escape((string?)t["comment"])} |");
            }
            sb.AppendLine();
        }

        var networks = b["networks"] as JArray;
        if (networks is not null && networks.Count > 0)
        {
            sb.AppendLine("## Logic");
            sb.AppendLine();
            foreach (JObject net in networks.OfType<JObject>())
            {
                string title = (string?)net["title"] ?? "";
                sb.AppendLine($"### Network {net["index"]}{(string.IsNullOrEmpty(title) ? "" : ": " + Escape(title))}");
                sb.AppendLine();
                // An empty network gets its heading and a note, but nothing else.
                if ((bool?)net["empty"] == true)
                {
                    sb.AppendLine("_Empty network._");
                    sb.AppendLine();
                    continue;
                }
                if (net["comment"] != null)
                {
                    sb.AppendLine("> " + Escape((string?)net["comment"])!.Replace("\n", "\n> "));
                    sb.AppendLine();
                }
                // A network with a "reason" is shown as not decoded, and its SCL and symbol lists
                // are skipped.
                if (net["reason"] != null)
                {
                    sb.AppendLine($"_Not decoded: {net["reason"]}_");
                    sb.AppendLine();
                    continue;
                }
                // The decoded logic goes in a "pascal" fence so renderers apply syntax
                // highlighting to it.
                sb.AppendLine("```pascal");
                sb.AppendLine((string)net["scl"]!);
                sb.AppendLine("```");
                sb.AppendLine();
                var writes = net["writes"] as JArray;
                var reads = net["reads"] as JArray;
                if ((writes?.Count ?? 0) > 0 || (reads?.Count ?? 0) > 0)
                {
                    // The two trailing spaces force a Markdown line break, so Reads appears on its
                    // own line when both lists are present.
                    if (writes?.Count > 0) sb.AppendLine($"**Writes:** {string.Join(", ", writes.Select(x => $"`{x}`"))}  ");
                    if (reads?.Count > 0) sb.AppendLine($"**Reads:** {string.Join(", ", reads.Select(x => $"`{x}`"))}");
                    sb.AppendLine();
                }
            }
        }

        sb.AppendLine("---");
        sb.AppendLine();
        // The link goes up one level because block pages live in blocks/, below README.md.
        sb.AppendLine("[← Overview](../README.md)");
        return sb.ToString();
    }

    /// <summary>
    /// Writes one table row per member, then recurses into that member's nested "members" with
    /// depth + 1, giving two spaces of indent per level (for example, depth 2 gives 4 spaces). An
    /// array member gets a "×N" suffix, or "(size unresolved)" when "elements" is missing. A user
    /// type links to the page named from "element_type", not from "type".
    /// </summary>
    private static void AppendMembers(StringBuilder sb, JArray? members, int depth)
    {
        if (members is null) return;
        foreach (JObject m in members.OfType<JObject>())
        {
            string indent = new(' ', depth * 2);
            string arr = "";
            if (m["array"] is JObject arrInfo)
            {
                arr = arrInfo["elements"] is null ? " **(size unresolved)**" : $" **×{arrInfo["elements"]}**";
            }
            string typeCell = (bool?)m["is_user_type"] == true
                ? $"[`{m["type"]}`](./{Safe((string?)m["element_type"] ?? "")}.md)"
                : $"`{m["type"]}`";
            sb.AppendLine($"| {indent}{m["name"]} | {typeCell}{arr} | {m["start_value"]} | {Escape((string?)m["comment"])} |");
            AppendMembers(sb, m["members"] as JArray, depth + 1);
        }
    }

    // Mermaid styling. classDef fills are dark enough to carry light text.
    private const string MermaidClasses = """
          classDef ob fill:#16382a,stroke:#3ddc97,stroke-width:2px,color:#e8ecf2;
          classDef fb fill:#152a42,stroke:#4da3ff,color:#e8ecf2;
          classDef fc fill:#241f3d,stroke:#a78bfa,color:#e8ecf2;
          classDef db fill:#3a2f14,stroke:#ffb020,color:#e8ecf2;
          classDef udt fill:#0e3038,stroke:#22d3ee,color:#e8ecf2;
          classDef miss fill:#3a1a1a,stroke:#ff5c5c,stroke-dasharray:4 3,color:#e8ecf2;
        """;

    // Mermaid node id built from the sanitised name; the label carries the real name.
    private static string Id(string s)
    {
        // The "n_" prefix keeps ids from being bare reserved words such as "end", which would
        // break a Mermaid flowchart. Because Safe merges characters, "Main.Pump" and "Main Pump"
        // both become n_Main_Pump and are drawn as a single node.
        return "n_" + Safe(s);
    }

    /// <summary>Replaces every character other than a letter, digit, '-' or '_' with '_'.</summary>
    private static string Safe(string s)
    {
        // Empty or null input becomes "unnamed". char.IsLetterOrDigit also accepts non-ASCII
        // letters, so "Förder 1.x" becomes "Förder_1_x".
        if (string.IsNullOrEmpty(s)) return "unnamed";
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Escaping for table cells and diagram labels.
    /// </summary>
    private static string Escape(string? s)
    {
        // Pipes are escaped so they do not split table cells, and double quotes become single
        // quotes because labels are wrapped in double quotes. CR is removed and LF becomes a
        // space, so the text stays on one table row or label line.
        if (string.IsNullOrEmpty(s)) return "";
        return s.Replace("|", "\\|").Replace("\"", "'").Replace("\r", "").Replace("\n", " ");
    }
}
