/*
 * Compares two exported projects block by block, using each index's manifest entries keyed by id.
 * Ids on only one side become "added" or "removed" changes without any record being loaded. For
 * ids on both sides, both records are loaded and passed to DiffRecord, which returns readable
 * detail lines for scalar fields, interface members, member attributes, networks (line-diffed
 * through LineDiff), calls, tags and objects, with a catch-all pass over the remaining keys.
 * Render then turns the ordered Change list into a text report.
 */
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Analysis;

/// <summary>
/// Block-level diff between two exported projects. Compares the index (metadata), so no
/// record file is read unless both sides have it.
/// </summary>
public static class ProjectDiff
{
    public sealed class Change
    {
        public string Id = null!;
        public string Name = null!;
        /// <summary>DB / FB / FC / UDT</summary>
        public string Type = null!;
        /// <summary>added | removed | changed</summary>
        public string Kind = null!;
        /// <summary>
        /// Stays empty for added and removed blocks; only "changed" entries carry detail lines.
        /// </summary>
        public List<string> Details = new();
    }

    /// <summary>
    /// A pair whose record fails to load on either side is skipped, so it appears neither as
    /// changed nor as unchanged-with-error.
    /// </summary>
    public static List<Change> Compare(TorvenexIndex a, TorvenexIndex b, string? filter = null)
    {
        // Grouping before ToDictionary keeps the first manifest entry for ids that differ only in
        // case, instead of letting ToDictionary throw on a duplicate key.
        var left = a.Manifest.Where(e => Match(e, filter))
                             .GroupBy(e => (string)e["id"]!, StringComparer.OrdinalIgnoreCase)
                             .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var right = b.Manifest.Where(e => Match(e, filter))
                              .GroupBy(e => (string)e["id"]!, StringComparer.OrdinalIgnoreCase)
                              .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var changes = new List<Change>();
        // Added and removed depend only on id presence after filtering, so a block whose id
        // changed shows as one removal plus one addition.
        foreach (var r in right.Where(r => !left.ContainsKey(r.Key)))
            changes.Add(new Change { Id = r.Key, Name = (string)r.Value["name"]!, Type = (string)r.Value["type"]!, Kind = "added" });
        foreach (var l in left.Where(l => !right.ContainsKey(l.Key)))
            changes.Add(new Change { Id = l.Key, Name = (string)l.Value["name"]!, Type = (string)l.Value["type"]!, Kind = "removed" });
        foreach (var l in left.Where(l => right.ContainsKey(l.Key)))
        {
            var recA = a.LoadRecord(l.Value);
            var recB = b.LoadRecord(right[l.Key]);
            if (recA == null || recB == null) continue;
            var details = DiffRecord(recA, recB);
            if (details.Count > 0)
                changes.Add(new Change { Id = l.Key, Name = (string)l.Value["name"]!, Type = (string)l.Value["type"]!, Kind = "changed", Details = details });
        }
        // Sort key puts added (0) before removed (1) before changed (2), then orders by id
        // case-insensitively within each group.
        return changes.OrderBy(c => c.Kind == "changed" ? 2 : c.Kind == "added" ? 0 : 1)
                       .ThenBy(c => c.Id, StringComparer.OrdinalIgnoreCase)
                       .ToList();
    }

    /// <summary>
    /// A blank filter matches every entry; otherwise this is a case-insensitive substring test on
    /// the id, with a missing id treated as "".
    /// </summary>
    private static bool Match(JObject e, string? filter) =>
        string.IsNullOrWhiteSpace(filter) || ((string?)e["id"] ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>What changed inside one block, in human language. Compares the record
    /// JSON directly rather than re-rendering.
    /// </summary>
    public static List<string> DiffRecord(JObject a, JObject b)
    {
        var o = new List<string>();
        // Scalar header fields are compared as JSON tokens, so a number that changes from 1 to 2
        // yields "number: 1 → 2".
        foreach (var f in new[] { "number", "title", "comment", "raw_language", "group_path", "is_protected", "is_consistent", "header" })
            if (!JToken.DeepEquals(a[f], b[f]))
                o.Add($"{f}: {Short(a[f])} → {Short(b[f])}");

        // Interface members: by structural path.
        var ma = Members(a);
        var mb = Members(b);
        foreach (var k in mb.Keys.Except(ma.Keys)) o.Add("+ member " + k + " : " + mb[k]);
        foreach (var k in ma.Keys.Except(mb.Keys)) o.Add("- member " + k + " : " + ma[k]);
        // Members are compared by their "type := start" string, e.g. "Int := 0" against "Int := 5"
        // yields "~ member Static.x : Int := 0 → Int := 5".
        foreach (var k in ma.Keys.Intersect(mb.Keys).Where(k => ma[k] != mb[k]))
            o.Add($"~ member {k} : {ma[k]} → {mb[k]}");

        // Member attributes beside type/start value (e.g. remanence).
        var fa = MemberMap(a);
        var fb = MemberMap(b);
        // Attributes are checked only on paths present in both records, because added and removed
        // members were already reported above.
        foreach (var p in fa.Keys.Intersect(fb.Keys, StringComparer.OrdinalIgnoreCase))
            foreach (var key in MemberAttributes)
                if (!JToken.DeepEquals(fa[p][key], fb[p][key]))
                    o.Add($"~ member {p} [{key}] : {Short(fa[p][key])} → {Short(fb[p][key])}");

        // Networks: positional.
        var na = (a["networks"] as JArray)?.OfType<JObject>().ToList() ?? new();
        var nb = (b["networks"] as JArray)?.OfType<JObject>().ToList() ?? new();
        // Networks are matched by position, so inserting one at the front makes every later
        // network report as changed, plus one trailing "+ network".
        if (na.Count != nb.Count) o.Add($"networks: {na.Count} → {nb.Count}");
        for (int i = 0; i < Math.Min(na.Count, nb.Count); i++)
        {
            // Missing SCL counts as empty text, and a title change is reported separately only
            // when the SCL is equal, since the SCL line already shows the new title.
            string sa = (string?)na[i]["scl"] ?? "", sb = (string?)nb[i]["scl"] ?? "";
            if (sa != sb) o.Add($"~ network {i + 1}{Title(nb[i])}:\n{LineDiff(sa, sb)}");
            else if (!JToken.DeepEquals(na[i]["title"], nb[i]["title"]))
                o.Add($"~ network {i + 1} title: {Short(na[i]["title"])} → {Short(nb[i]["title"])}");
        }
        // At most one of these two loops runs. For example, 3 networks against 4 yields only "+
        // network 4".
        for (int i = na.Count; i < nb.Count; i++) o.Add($"+ network {i + 1}{Title(nb[i])}");
        for (int i = nb.Count; i < na.Count; i++) o.Add($"- network {i + 1}{Title(na[i])}");

        // Calls are compared as sets of target names, so order and repeated calls to the same
        // target are not reported.
        var calls = Set(a["calls"], "target");
        var callsR = Set(b["calls"], "target");
        foreach (var k in callsR.Except(calls)) o.Add("+ calls " + k);
        foreach (var k in calls.Except(callsR)) o.Add("- calls " + k);

        // Each tag's value is the compact JSON of its other fields. Any field change, or a
        // different property order, therefore shows as "~ tag".
        var ta = Rows(a["tags"]);
        var tb = Rows(b["tags"]);
        foreach (var k in tb.Keys.Except(ta.Keys)) o.Add("+ tag " + k + " " + tb[k]);
        foreach (var k in ta.Keys.Except(tb.Keys)) o.Add("- tag " + k + " " + ta[k]);
        foreach (var k in ta.Keys.Intersect(tb.Keys).Where(k => ta[k] != tb[k]))
            o.Add($"~ tag {k}: {ta[k]} → {tb[k]}");

        var oa = Rows(a["objects"]);
        var ob = Rows(b["objects"]);
        foreach (var k in ob.Keys.Except(oa.Keys)) o.Add("+ object " + k);
        foreach (var k in oa.Keys.Except(ob.Keys)) o.Add("- object " + k);
        // Changed objects are reported by name only, without saying which field differs.
        foreach (var k in oa.Keys.Intersect(ob.Keys).Where(k => oa[k] != ob[k])) o.Add("~ object " + k);

        // Catch-all: record keys the named diffs above don't look at.
        if (o.Count == 0)
        {
            // The catch-all runs only when no named diff found anything. It works on clones so
            // that removing the Ignored keys leaves the caller's records untouched.
            var ca = (JObject)a.DeepClone();
            var cb = (JObject)b.DeepClone();
            foreach (var k in Ignored) { ca.Remove(k); cb.Remove(k); }
            // Each top-level key that still differs is named once. This covers, for example,
            // network fields other than scl and title.
            if (!JToken.DeepEquals(ca, cb))
                foreach (var k in cb.Properties().Select(p => p.Name)
                                    .Union(ca.Properties().Select(p => p.Name)))
                    if (!JToken.DeepEquals(ca[k], cb[k]))
                        o.Add("~ " + k + " changed");
        }
        return o;
    }

    private static string Title(JObject n) =>
        string.IsNullOrEmpty((string?)n["title"]) ? "" : $" \"{n["title"]}\"";

    /// <summary>Every interface member keyed by its structural path
    /// (Section.Name(.Name…)), mapped to its whole signature.</summary>
    public static Dictionary<string, JObject> MemberMap(JObject block)
    {
        var map = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        // Returns an empty map for a null block or a missing interface array rather than throwing.
        if (block?["interface"] is not JArray sections) return map;
        foreach (var s in sections.OfType<JObject>())
            WalkMap((string)s["section"]!, s["members"] as JArray, map);
        return map;
    }

    private static void WalkMap(string prefix, JArray? members, Dictionary<string, JObject> map)
    {
        if (members == null) return;
        foreach (var m in members.OfType<JObject>())
        {
            // Keys nest by dotted path, e.g. "Static.Motor.Speed". A repeated path overwrites the
            // earlier entry.
            var key = prefix + "." + (string)m["name"]!;
            // Cloning lets "members" be removed without altering the record being diffed.
            var val = (JObject)m.DeepClone();
            val.Remove("members"); // compare the member's own signature; children get their own entries
            map[key] = val;
            WalkMap(key, m["members"] as JArray, map);
        }
    }

    private static Dictionary<string, string> Members(JObject block)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (block["interface"] is not JArray sections) return map;
        foreach (var s in sections.OfType<JObject>())
            Walk((string)s["section"]!, s["members"] as JArray, map);
        return map;
    }

    private static void Walk(string prefix, JArray? members, Dictionary<string, string> map)
    {
        if (members == null) return;
        foreach (var m in members.OfType<JObject>())
        {
            var key = prefix + "." + (string)m["name"]!;
            // A member with type "Bool" and start_value true maps to "Bool := true", and one
            // without a start value maps to plain "Bool".
            string type = (string?)m["type"] + (m["start_value"] != null ? " := " + m["start_value"] : "");
            map[key] = type;
            Walk(key, m["members"] as JArray, map);
        }
    }

    /// <summary>
    /// Entries without the field contribute "", and a non-array token yields an empty set.
    /// </summary>
    private static HashSet<string> Set(JToken? arr, string field) =>
        new((arr as JArray)?.OfType<JObject>().Select(o => (string?)o[field] ?? "") ?? Enumerable.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rows without a name are skipped, and a later row with the same name (case-insensitive)
    /// replaces the earlier one.
    /// </summary>
    private static Dictionary<string, string> Rows(JToken? arr)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in (arr as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
        {
            var name = (string?)o["name"];
            if (name == null) continue;
            var rest = (JObject)o.DeepClone();
            rest.Remove("name");
            map[name] = rest.ToString(Newtonsoft.Json.Formatting.None);
        }
        return map;
    }

    private static string Short(JToken? t)
    {
        // A null or missing value shows as "∅", strings appear without quotes, and other tokens
        // appear as compact JSON. Anything over 80 characters is cut to 77 plus "…".
        var s = t == null || t.Type == JTokenType.Null ? "∅" : t.Type == JTokenType.String ? (string)t! : t.ToString(Newtonsoft.Json.Formatting.None);
        return s.Length <= 80 ? s : s[..77] + "…";
    }

    /// <summary>Line-level diff between two SCL texts (LCS over lines). Used to show
    /// WHICH lines of a changed network changed.</summary>
    public static string LineDiff(string a, string b)
    {
        // Normalising CRLF keeps line-ending differences from showing as changed lines.
        var la = a.Replace("\r\n", "\n").Split('\n');
        var lb = b.Replace("\r\n", "\n").Split('\n');
        // The cap bounds the size of the int table below, which holds one cell per pair of lines.
        if ((long)la.Length * lb.Length > 4_000_000) // ~2000x2000 lines
            return $"    (too large to diff: {la.Length} → {lb.Length} lines)";
        int[,] d = new int[la.Length + 1, lb.Length + 1];
        int i, j;
        // d[i, j] holds the LCS length of the suffixes la[i..] and lb[j..]. Filling from the end
        // guarantees that row i+1 and column j+1 are ready, and the extra row and column stay zero
        // as the base case.
        for (i = la.Length - 1; i >= 0; i--)
            for (j = lb.Length - 1; j >= 0; j--)
                d[i, j] = la[i] == lb[j] ? d[i + 1, j + 1] + 1 : Math.Max(d[i + 1, j], d[i, j + 1]);
        var sb = new System.Text.StringBuilder();
        int shown = 0; i = 0; j = 0;
        // Matching lines are skipped with no context lines printed, and output stops after 60
        // added or removed lines.
        while ((i < la.Length || j < lb.Length) && shown < 60)
        {
            if (i < la.Length && j < lb.Length && la[i] == lb[j]) { i++; j++; continue; }
            // Checking i == la.Length first keeps d[i + 1, j] from being read out of range. On
            // ties the addition comes first: for "x\ny" against "x\nz" the output is "+ z" then "-
            // y".
            if (j < lb.Length && (i == la.Length || d[i, j + 1] >= d[i + 1, j])) { sb.Append("    + ").AppendLine(lb[j++].TrimEnd()); shown++; }
            else { sb.Append("    - ").AppendLine(la[i++].TrimEnd()); shown++; }
        }
        if (shown >= 60) sb.AppendLine("    …");
        // Trimming removes the final newline so callers can embed the diff inside a detail line.
        return sb.ToString().TrimEnd('\n', '\r');
    }

    /// <summary>Renders the changes as text: which blocks changed and, within them,
    /// what changed.</summary>
    public static string Render(List<Change> changes, string leftLabel, string rightLabel)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Diff {leftLabel} → {rightLabel}: {changes.Count(c => c.Kind == "added")} added, {changes.Count(c => c.Kind == "removed")} removed, {changes.Count(c => c.Kind == "changed")} changed.");
        foreach (var c in changes)
        {
            string mark = c.Kind == "added" ? "+" : c.Kind == "removed" ? "-" : "~";
            sb.AppendLine($"{mark} {c.Type} {c.Name}  [{c.Id}]");
            // Multi-line details such as network line diffs are indented on every continuation
            // line, so they stay under their block heading.
            foreach (var d in c.Details) sb.AppendLine("    " + d.Replace("\n", "\n    "));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Used only by DiffRecord's catch-all pass, where these keys are removed before comparing.
    /// </summary>
    private static readonly string[] Ignored = { "file", "fidelity_note", "id_collision_with" };
    /// <summary>
    /// DiffRecord compares each of these attributes for every member path present in both records.
    /// </summary>
    public static readonly string[] MemberAttributes =
    {
        "remanence", "external_accessible", "external_visible", "external_writable", "setpoint",
    };
}
