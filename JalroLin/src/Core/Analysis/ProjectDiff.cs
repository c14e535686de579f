/*
 * Compares two project indexes and produces a sorted list of added, removed and changed blocks,
 * then renders that list as text. Compare matches manifest entries by id, ignoring case, loads the
 * records found on both sides and asks DiffRecord for readable detail lines. An entry counts as
 * changed only when that list is non-empty. DiffRecord checks fixed header fields, interface
 * members and their attributes, networks by position (using LineDiff for SCL text), calls, tags
 * and objects. It falls back to a whole-record comparison only when none of those checks found
 * anything.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
namespace JalroLin.Core.Analysis
{
public static class ProjectDiff
{
    /// <summary>
    /// Kind holds "added", "removed" or "changed"; Compare fills Details only for "changed"
    /// entries.
    /// </summary>
    public sealed class Change { public string Id, Name, Type, Kind; public List<string> Details = new List<string>(); }

    public static List<Change> Compare(TorvenexIndex a, TorvenexIndex b, string filter = null)
    {
        // Entries with no id group under "", and ids that differ only in case share a group; only
        // the first entry of each group is kept.
        var left  = a.Manifest.Where(e => Match(e, filter)).GroupBy(e => (string)e["id"] ?? "", System.StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), System.StringComparer.OrdinalIgnoreCase);
        var right = b.Manifest.Where(e => Match(e, filter)).GroupBy(e => (string)e["id"] ?? "", System.StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), System.StringComparer.OrdinalIgnoreCase);
        var changes = new List<Change>();
        foreach (var r in right.Where(r => !left.ContainsKey(r.Key)))
            changes.Add(new Change { Id = r.Key, Name = (string)r.Value["name"], Type = (string)r.Value["type"], Kind = "added" });
        foreach (var l in left.Where(l => !right.ContainsKey(l.Key)))
            changes.Add(new Change { Id = l.Key, Name = (string)l.Value["name"], Type = (string)l.Value["type"], Kind = "removed" });
        foreach (var l in left.Where(l => right.ContainsKey(l.Key)))
        {
            var ra = a.LoadRecord(l.Value); var rb = b.LoadRecord(right[l.Key]);
            // If either record fails to load, the entry is skipped rather than reported as
            // changed.
            if (ra == null || rb == null) continue;
            var details = DiffRecord(ra, rb);
            if (details.Count > 0) changes.Add(new Change { Id = l.Key, Name = (string)l.Value["name"], Type = (string)l.Value["type"], Kind = "changed", Details = details });
        }
        // Orders added (0) first, then removed (1), then changed (2), each group sorted by id
        // ignoring case.
        return changes.OrderBy(c => c.Kind == "changed" ? 2 : c.Kind == "added" ? 0 : 1).ThenBy(c => c.Id, System.StringComparer.OrdinalIgnoreCase).ToList();
    }
    /// <summary>
    /// A blank filter matches every entry; otherwise it is a case-insensitive substring test on the
    /// id, so "mot" matches "FB_Motor".
    /// </summary>
    private static bool Match(JObject e, string filter) { return string.IsNullOrWhiteSpace(filter) || ((string)e["id"] ?? "").IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) >= 0; }

    // ---- record-level semantic diff --------------------------------------------------
    private static readonly string[] Ignored = { "file", "fidelity_note", "id_collision_with" };
    public static readonly string[] MemberAttributes = { "remanence", "external_accessible", "external_visible", "external_writable", "setpoint" };

    public static List<string> DiffRecord(JObject a, JObject b)
    {
        var d = new List<string>();
        foreach (var p in new[] { "number", "title", "comment", "raw_language", "group_path", "is_protected", "is_consistent", "header" })
            if (!JToken.DeepEquals(a[p], b[p])) d.Add(p + ": " + Short(a[p]) + " → " + Short(b[p]));

        // interface members: paths present, types, start values
        var ma = Members(a); var mb = Members(b);
        // Member keys are dotted paths such as "Input.Start"; values are the type plus any start
        // value, so a start value change appears as a "~" line.
        foreach (var k in mb.Keys.Except(ma.Keys)) d.Add("+ member " + k + " : " + mb[k]);
        foreach (var k in ma.Keys.Except(mb.Keys)) d.Add("- member " + k + " : " + ma[k]);
        foreach (var k in ma.Keys.Intersect(mb.Keys).Where(k => ma[k] != mb[k])) d.Add("~ member " + k + " : " + ma[k] + " → " + mb[k]);

        // per-member attributes (remanence, accessibility, setpoint)
        var oa = MemberMap(a); var ob = MemberMap(b);
        // Only members present on both sides are checked here, since additions and removals were
        // already listed; an attribute missing on both sides counts as equal.
        foreach (var k in oa.Keys.Intersect(ob.Keys, System.StringComparer.OrdinalIgnoreCase))
            foreach (var at in MemberAttributes)
                if (!JToken.DeepEquals(oa[k][at], ob[k][at]))
                    d.Add("~ member " + k + " [" + at + "] : " + Short(oa[k][at]) + " → " + Short(ob[k][at]));

        // networks: compared by position; differing SCL is shown as a line diff, otherwise title changes
        var na = (a["networks"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
        // Networks are matched by index, so inserting one in the middle shows every later network
        // as changed and one extra network at the end.
        var nb = (b["networks"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
        if (na.Count != nb.Count) d.Add($"networks: {na.Count} → {nb.Count}");
        for (int i = 0; i < System.Math.Min(na.Count, nb.Count); i++)
        {
            var sa = (string)na[i]["scl"] ?? ""; var sb = (string)nb[i]["scl"] ?? "";
            // The title shown comes from the right-hand network.
            if (sa != sb) d.Add($"~ network {i + 1}{Title(nb[i])}:\n{LineDiff(sa, sb)}");
            else if (!JToken.DeepEquals(na[i]["title"], nb[i]["title"])) d.Add($"~ network {i + 1} title: {Short(na[i]["title"])} → {Short(nb[i]["title"])}");
        }
        // At most one of these two loops runs, depending on which side has more networks.
        for (int i = na.Count; i < nb.Count; i++) d.Add($"+ network {i + 1}{Title(nb[i])}");
        for (int i = nb.Count; i < na.Count; i++) d.Add($"- network {i + 1}{Title(na[i])}");

        // calls and tags
        var ca = Set(a["calls"], "target"); var cb = Set(b["calls"], "target");
        foreach (var k in cb.Except(ca)) d.Add("+ calls " + k);
        foreach (var k in ca.Except(cb)) d.Add("- calls " + k);
        // Tags are keyed by name and compared as compact JSON of their other properties, so any
        // attribute change shows the whole before and after row.
        var ta = Rows(a["tags"]); var tb = Rows(b["tags"]);
        foreach (var k in tb.Keys.Except(ta.Keys)) d.Add("+ tag " + k + " " + tb[k]);
        foreach (var k in ta.Keys.Except(tb.Keys)) d.Add("- tag " + k + " " + ta[k]);
        foreach (var k in ta.Keys.Intersect(tb.Keys).Where(k => ta[k] != tb[k])) d.Add("~ tag " + k + ": " + ta[k] + " → " + tb[k]);

        // objects
        var xa = Rows(a["objects"]); var xb = Rows(b["objects"]);
        foreach (var k in xb.Keys.Except(xa.Keys)) d.Add("+ object " + k);
        foreach (var k in xa.Keys.Except(xb.Keys)) d.Add("- object " + k);
        foreach (var k in xa.Keys.Intersect(xb.Keys).Where(k => xa[k] != xb[k])) d.Add("~ object " + k);

        // everything else (body XML etc.)
        if (d.Count == 0)
        {
            // Runs only when nothing specific was found, on clones so the loaded records are not
            // altered; it reports each top-level property that differs.
            var copyA = (JObject)a.DeepClone(); var copyB = (JObject)b.DeepClone();
            foreach (var k in Ignored) { copyA.Remove(k); copyB.Remove(k); }
            if (!JToken.DeepEquals(copyA, copyB))
                foreach (var p in copyB.Properties().Select(p => p.Name).Union(copyA.Properties().Select(p => p.Name)))
                    if (!JToken.DeepEquals(copyA[p], copyB[p])) d.Add("~ " + p + " changed");
        }
        return d;
    }

    /// <summary>
    /// Returns a leading space and the quoted title, or "" when the title is missing or empty.
    /// </summary>
    private static string Title(JObject n) => string.IsNullOrEmpty((string)n["title"]) ? "" : $" \"{n["title"]}\"";

    /// <summary>
    /// Keys are "Section.Name.Child" paths, ignoring case; a null block or a missing interface
    /// gives an empty map, and a repeated path keeps the last member.
    /// </summary>
    public static Dictionary<string, JObject> MemberMap(JObject block)
    {
        var map = new Dictionary<string, JObject>(System.StringComparer.OrdinalIgnoreCase);
        var sections = block?["interface"] as JArray; if (sections == null) return map;
        foreach (var s in sections.OfType<JObject>()) WalkMap((string)s["section"], s["members"] as JArray, map);
        return map;
    }
    private static void WalkMap(string prefix, JArray members, Dictionary<string, JObject> map)
    {
        if (members == null) return;
        foreach (var m in members.OfType<JObject>())
        {
            var p = prefix + "." + (string)m["name"];
            // Dropping nested members keeps a struct's own attributes from looking changed when
            // only a child changed.
            var attrs = (JObject)m.DeepClone(); attrs.Remove("members");
            map[p] = attrs;
            WalkMap(p, m["members"] as JArray, map);
        }
    }

    /// <summary>
    /// Unlike MemberMap this needs a non-null block; a value looks like "Int := 5" or just "Bool"
    /// when there is no start value.
    /// </summary>
    private static Dictionary<string, string> Members(JObject block)
    {
        var map = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        var sections = block["interface"] as JArray; if (sections == null) return map;
        foreach (var s in sections.OfType<JObject>()) Walk((string)s["section"], s["members"] as JArray, map);
        return map;
    }
    private static void Walk(string prefix, JArray members, Dictionary<string, string> map)
    {
        if (members == null) return;
        foreach (var m in members.OfType<JObject>())
        {
            var p = prefix + "." + (string)m["name"];
            map[p] = (string)m["type"] + (m["start_value"] != null ? " := " + m["start_value"] : "");
            Walk(p, m["members"] as JArray, map);
        }
    }
    /// <summary>
    /// Objects that lack the field contribute "".
    /// </summary>
    private static HashSet<string> Set(JToken arr, string field) => new HashSet<string>((arr as JArray)?.OfType<JObject>().Select(o => (string)o[field] ?? "") ?? Enumerable.Empty<string>(), System.StringComparer.OrdinalIgnoreCase);
    private static Dictionary<string, string> Rows(JToken arr)
    {
        var dict = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var o in (arr as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
        {
            // Rows without a name are dropped.
            var name = (string)o["name"]; if (name == null) continue;
            var attrs = (JObject)o.DeepClone(); attrs.Remove("name");
            dict[name] = attrs.ToString(Newtonsoft.Json.Formatting.None);
        }
        return dict;
    }

    /// <summary>
    /// Null tokens print as ∅, strings print unquoted and everything else prints as compact JSON;
    /// text over 80 characters is cut to 77 characters plus "…".
    /// </summary>
    private static string Short(JToken t) { string x = t == null || t.Type == JTokenType.Null ? "∅" : t.Type == JTokenType.String ? (string)t : t.ToString(Newtonsoft.Json.Formatting.None); return x.Length > 80 ? x.Substring(0, 77) + "…" : x; }

    /// <summary>Minimal line-LCS diff of two SCL bodies (lines unique to either side, prefixed - / +,
    /// shared context omitted). Logic changes are usually a handful of lines, so DP on whole lines is enough.</summary>
    public static string LineDiff(string a, string b)
    {
        // Normalising CRLF keeps line endings alone from counting as changes.
        var xa = a.Replace("\r\n", "\n").Split('\n');
        var xb = b.Replace("\r\n", "\n").Split('\n');
        // Caps the table size; for example, 2001 by 2000 lines would need just over 4,000,000 int
        // cells.
        if ((long)xa.Length * xb.Length > 4_000_000) return $"    (too large to diff: {xa.Length} → {xb.Length} lines)";
        // LCS table
        var dp = new int[xa.Length + 1, xb.Length + 1];
        // dp[i, j] is the longest common subsequence length of the suffixes starting at i and j;
        // filling backwards makes each cell depend only on cells already computed.
        for (int i = xa.Length - 1; i >= 0; i--)
            for (int j = xb.Length - 1; j >= 0; j--)
                dp[i, j] = xa[i] == xb[j] ? dp[i + 1, j + 1] + 1 : System.Math.Max(dp[i + 1, j], dp[i, j + 1]);
        var sb = new StringBuilder(); int shown = 0;
        int x = 0, y = 0;
        // Output stops after 60 diff lines, and a trailing "…" marks the cut.
        while ((x < xa.Length || y < xb.Length) && shown < 60)
        {
            // Matching lines are skipped, so shared context is never printed.
            if (x < xa.Length && y < xb.Length && xa[x] == xb[y]) { x++; y++; continue; }
            // An insertion is taken when skipping b's line keeps at least as long a common
            // subsequence, or when a is used up; so in a replaced run the "+" lines print before
            // the "-" lines.
            if (y < xb.Length && (x == xa.Length || dp[x, y + 1] >= dp[x + 1, y])) { sb.Append("    + ").AppendLine(xb[y++].TrimEnd()); shown++; continue; }
            sb.Append("    - ").AppendLine(xa[x++].TrimEnd()); shown++;
        }
        if (shown >= 60) sb.AppendLine("    …");
        // The trailing newline is trimmed so Render can indent the block as one detail.
        return sb.ToString().TrimEnd('\n', '\r');
    }

    public static string Render(List<Change> changes, string leftLabel, string rightLabel)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Diff {leftLabel} → {rightLabel}: {changes.Count(c => c.Kind == "added")} added, {changes.Count(c => c.Kind == "removed")} removed, {changes.Count(c => c.Kind == "changed")} changed.");
        foreach (var c in changes)
        {
            var sign = c.Kind == "added" ? "+" : c.Kind == "removed" ? "-" : "~";
            sb.AppendLine($"{sign} {c.Type} {c.Name}  [{c.Id}]");
            // Multi-line details such as network line diffs are re-indented so every line sits
            // under its change.
            foreach (var d in c.Details) sb.AppendLine("    " + d.Replace("\n", "\n    "));
        }
        return sb.ToString();
    }
}}
