using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalroLin.Services;

/// <summary>A node of a TIA Portal compiler messages tree: folder / block / message.</summary>
public sealed class CompilerNode
{
    public string Path;
    public string Description;
    public string State;
    public readonly List<CompilerNode> Children = new();
}

/// <summary>One compiler message, flattened, with where it belongs.</summary>
public sealed class CompileMessage
{
    /// <summary>The compiled object, e.g. "PLC_1 / Program blocks".</summary>
    public string Target;
    /// <summary>Block the message points at, when one block is selected; else null.</summary>
    public string Block;
    public int? Network;
    public int? Line;
    public string Severity;
    public string Text;
    /// <summary>The compiler tree's path to the message, node texts joined with "/".</summary>
    public string Path;
    public readonly List<Core.Knowledge.KnowledgeHit> KnowledgeHits = new();
}

/// <summary>
/// Compile buys errors, so it is not a background school for the methodology: every Error
/// and Warning names a spot, and each spot carries the methodology text that backs it.
/// </summary>
public sealed class CompileReport
{
    public readonly List<string> Targets = new();
    /// <summary>The readable lines: one per Error/Warning with text, the bare path of one without, and one per uncompiled target.</summary>
    public readonly List<string> Lines = new();
    /// <summary>Flattened: each message as TIA listed it, with the block it belongs to and (when it names them) its network and SCL line, and the methodology passages that speak to it. <see cref="Lines"/> is this list rendered as text.</summary>
    public readonly List<CompileMessage> Messages = new();
    /// <summary>
    /// AddUncompiled counts every target that never compiled as one error.
    /// </summary>
    public int Errors, Warnings;

    /// <summary>A node path naming a network: "Network 3", "NW 3".</summary>
    static readonly Regex NetworkLocation = new(@"^(?:Network|NW)\s*(?<n>\d+)\b", RegexOptions.IgnoreCase);
    /// <summary>A node path that is a bare number: the line.</summary>
    static readonly Regex LineLocation = new(@"^(?<n>\d+)$");

    public void Add(string target, IEnumerable<CompilerNode> roots, Core.Knowledge.KnowledgeIndex knowledge = null)
    {
        Targets.Add(target);
        // Each target starts with an empty ancestor chain, so block lookup never sees another
        // target's nodes.
        Walk(target, roots, 0, new(), knowledge);
    }

    /// <summary>
    /// TIA didn't hand back a tree for this target. Reporting "0 errors" for a target
    /// that never compiled is the one thing this report mustn't do, so it counts as an error.
    /// </summary>
    public void AddUncompiled(string target, string reason)
    {
        Targets.Add(target);
        Errors++;
        Lines.Add(target + ": " + reason);
        Messages.Add(new CompileMessage { Target = target, Severity = "error", Text = reason, Path = target });
    }

    void Walk(string target, IEnumerable<CompilerNode> nodes, int depth, List<string> chain, Core.Knowledge.KnowledgeIndex knowledge)
    {
        // Nodes deeper than depth 10 are ignored, which bounds the recursion. Depth starts at 0,
        // so 11 levels are read.
        if (nodes == null || depth > 10) return;
        foreach (var n in nodes)
        {
            if (n == null) continue;
            var state = n.State ?? "";
            var desc = (n.Description ?? "").Trim();
            var path = (n.Path ?? "").Trim();
            // The comparison is exact and case-sensitive. Nodes in other states are not reported,
            // but their children are still walked.
            bool isProblem = state == "Error" || state == "Warning";
            if (isProblem)
            {
                // A problem without text produces only an indented Lines entry, with no Messages
                // entry. Indentation is two spaces per depth.
                if (desc.Length > 0) { Lines.Add($"{new string(' ', depth * 2)}[{state}] {path}: {desc}"); Messages.Add(ToMessage(target, chain, path, desc, state, knowledge)); if (state == "Error") Errors++; else Warnings++; }
                else if (path.Length > 0) Lines.Add(new string(' ', depth * 2) + path);
            }

            // The chain holds the ancestors of the children being walked, including empty paths.
            // Removing the entry afterwards keeps siblings from seeing each other.
            chain.Add(path);
            Walk(target, n.Children, depth + 1, chain, knowledge);
            chain.RemoveAt(chain.Count - 1);
        }
    }

    /// <summary>
    /// Example: chain ["PLC_1", "Main (OB1)"] and path "Network 2" give Path "PLC_1/Main
    /// (OB1)/Network 2", Block "Main" and Network 2. Block comes from the ancestors only.
    /// </summary>
    static CompileMessage ToMessage(string target, List<string> chain, string path, string text, string state, Core.Knowledge.KnowledgeIndex knowledge)
    {
        var msg = new CompileMessage
        {
            Target = target,
            Severity = state == "Error" ? "error" : "warning",
            Text = text,
            Path = string.Join("/", chain.Where(p => p.Length > 0).Concat(path.Length > 0 ? new[] { path } : Array.Empty<string>())),
            Block = BlockOf(chain),
        };
        var net = NetworkLocation.Match(path);
        // The two patterns exclude each other, since a line path is digits only. A message
        // therefore never gets both Network and Line.
        if (net.Success) msg.Network = int.Parse(net.Groups["n"].Value, System.Globalization.CultureInfo.InvariantCulture);
        var ln = LineLocation.Match(path);
        // NumberStyles.None rejects signs and spaces. A number that overflows leaves Line null.
        if (ln.Success && int.TryParse(ln.Groups["n"].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int lineNumber)) msg.Line = lineNumber;
        if (knowledge != null)
            try { msg.KnowledgeHits.AddRange(knowledge.Explain(text, 3)); } catch { /* The KB is optional; an exception must not reach the compiler report. */ }
        return msg;
    }

    /// <summary>The nearest enclosing node that names a block: "Main (OB1)" -> "Main", "FB_Valve [FB12]" -> "FB_Valve".</summary>
    public static string BlockOf(IReadOnlyList<string> chain)
    {
        // Scanning from innermost to outermost lets the nearest block-naming node win.
        for (int i = chain.Count - 1; i >= 0; i--)
        {
            var m = BlockNode.Match(chain[i] ?? "");
            if (m.Success) return m.Groups["name"].Value.Trim();
        }
        // No "(OB1)"-style node: with at least two levels, the innermost node's text
        // is taken as the block name.
        if (chain.Count >= 2 && !string.IsNullOrWhiteSpace(chain[chain.Count - 1]))
            return chain[chain.Count - 1].Trim();
        return null;
    }

    /// <summary>
    /// The number is optional, so "Data (DB)" matches as well. The lazy name drops the spaces
    /// before the bracket.
    /// </summary>
    static readonly Regex BlockNode = new(@"^(?<name>.+?)\s*[\(\[](?<kind>OB|FB|FC|DB|SFB|SFC|UDT)\s*\d*[\)\]]\s*$", RegexOptions.IgnoreCase);

    /// <summary>Stable JSON for MCP: the same targets and messages as <see cref="Lines"/>.</summary>
    public Newtonsoft.Json.Linq.JObject ToJson()
    {
        // A null Network or Line becomes JSON null, and the score is rounded to two decimals.
        var msgs = new Newtonsoft.Json.Linq.JArray();
        foreach (var m in Messages)
            msgs.Add(new Newtonsoft.Json.Linq.JObject
            {
                ["target"] = m.Target,
                ["block"] = m.Block,
                ["network"] = m.Network,
                ["line"] = m.Line,
                ["severity"] = m.Severity,
                ["text"] = m.Text,
                ["path"] = m.Path,
                ["kb_hits"] = new Newtonsoft.Json.Linq.JArray(m.KnowledgeHits.Select(h => new Newtonsoft.Json.Linq.JObject
                {
                    ["title"] = h.Entry.Title,
                    ["entry"] = h.Entry.RelPath,
                    ["uri"] = h.Entry.Uri,
                    ["score"] = Math.Round(h.Score, 2),
                })),
            });
        return new Newtonsoft.Json.Linq.JObject
        {
            ["errors"] = Errors,
            ["warnings"] = Warnings,
            ["targets"] = new Newtonsoft.Json.Linq.JArray(Targets.Cast<object>().ToArray()),
            ["messages"] = msgs,
        };
    }
}

/// <summary>Depth-first walk of project structure, deduplicating by reference.</summary>
public static class DeviceEnumerator
{
    /// <summary>
    /// Every device in the project: those under <c>Devices</c>, under <c>DeviceGroups</c>
    /// (and their nested <c>Groups</c>), and under <c>UngroupedDevicesGroup</c> (its devices
    /// and those of its direct groups), each object yielded once. Properties are read by
    /// reflection.
    /// </summary>
    public static IEnumerable<object> All(object project)
    {
        // This is an iterator, so the null check and all reflection run only when the result is
        // enumerated.
        if (project == null) yield break;
        // The same device object can be reachable more than once; yield each instance once.
        var seen = new HashSet<object>(ReferenceComparer.Instance);

        foreach (var d in Items(Get(project, "Devices")))
            if (seen.Add(d)) yield return d;

        // Reversing before the push makes groups pop in their listed order. The explicit stack
        // walks nesting of any depth without recursion.
        var stack = new Stack<object>(Items(Get(project, "DeviceGroups")).Reverse());
        while (stack.Count > 0)
        {
            var group = stack.Pop();
            foreach (var d in Items(Get(group, "Devices"))) if (seen.Add(d)) yield return d;
            foreach (var sub in Items(Get(group, "Groups")).Reverse()) stack.Push(sub);
        }

        var ungrouped = Get(project, "UngroupedDevicesGroup");
        if (ungrouped != null)
        {
            foreach (var d in Items(Get(ungrouped, "Devices"))) if (seen.Add(d)) yield return d;
            foreach (var g in Items(Get(ungrouped, "Groups")))
                foreach (var d in Items(Get(g, "Devices"))) if (seen.Add(d)) yield return d;
        }
    }

    /// <summary>The devices of type <typeparamref name="T"/>.</summary>
    public static IEnumerable<T> Devices<T>(object project) => All(project).OfType<T>();

    private static object Get(object o, string prop)
    {
        if (o == null) return null;
        // A missing property or a throwing getter both give null, which Items turns into an empty
        // sequence.
        try { return o.GetType().GetProperty(prop, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(o); }
        catch { return null; }
    }

    private static IEnumerable<object> Items(object composition)
    {
        // A string is excluded so its characters are never yielded as items. Null fails the
        // pattern and gives empty.
        if (composition is not System.Collections.IEnumerable e || composition is string) return Enumerable.Empty<object>();
        return e.Cast<object>();
    }

    /// <summary>
    /// Identity is used so that devices overriding Equals or GetHashCode are never merged.
    /// RuntimeHelpers.GetHashCode ignores those overrides.
    /// </summary>
    private sealed class ReferenceComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceComparer Instance = new();
        public bool Equals(object x, object y) => ReferenceEquals(x, y);
        public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
    }
}
