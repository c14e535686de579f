/*
 * Compares a baseline cache with a candidate cache and returns a JSON receipt that holds a verdict
 * and the results of five checks. Run keys both manifests by id and sorts the entries into added,
 * removed and changed. Any of these that no declaration covers fails check 1. Changed records then
 * go through the attribute, interface and member checks, and project counts, the failure ledger,
 * readable percent and per-entry fidelity go through the scan-shape check. Every check is a
 * mutable Check that starts as pass. Result folds the five statuses into one verdict, and Render
 * formats that object, so it relies on the keys Result writes.
 */
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;
using JalroLin.Core.Serialization;

namespace JalroLin.Core.Verification;

/// Compares a candidate cache against its baseline after an apply. Only the
/// declared targets may change, and nothing else about them may change unless
/// declared. The result is a receipt, not only a print.
public static class VerifyGate
{
    public const string Schema = "jalrolin.verify/1";

    /// A check that did not run is inconclusive, not a pass.
    public static JObject Run(TorvenexIndex baseline, TorvenexIndex candidate, VerifyDeclaration? decl)
    {
        // A null declaration is replaced by a default one, so the code below can read decl's lists
        // without a null check.
        decl ??= new VerifyDeclaration();
        // Later code addresses these checks by position: index 3 is scan shape and index 4 is the
        // remanence check, so this order must stay as it is.
        var checks = new[]
        {
            new Check { Id = "1", Name = "blast radius" },
            new Check { Id = "2", Name = "block attributes" },
            new Check { Id = "3", Name = "interface" },
            new Check { Id = "4", Name = "scan shape" },
            new Check { Id = "5", Name = "remanence + External* per member" },
        };
        // With either cache missing, all five checks become inconclusive with one shared reason
        // and nothing is compared, so the verdict cannot be pass. When both are null, the message
        // names the baseline.
        if (baseline is null || candidate is null)
        {
            foreach (var c in checks)
                c.Inconclusive(baseline is null ? "no baseline cache" : "no candidate cache");
            return Result(checks, baseline, candidate, decl);
        }

        var left = Entries(baseline);
        var right = Entries(candidate);

        // The change's target may be an organizational folder while its members
        // are routed into subfolders, so a name allow-list that only knows the
        // folder would flag every one of them. An added block whose instance
        // data block instantiates a declared target belongs to that change even
        // when it lives in another folder.
        var targetFbs = new HashSet<string>(
            left.Values.Concat(right.Values).Where(e => DeclaredTarget(decl, e))
                .Select(e => (string)e["name"]!), StringComparer.OrdinalIgnoreCase);
        // Passing a null record limits the test to direct declaration by name or id. A loaded
        // record also lets a block join when its header's InstanceOfName names a declared target
        // block that exists in either cache.
        bool JoinsTarget(JObject entry, JObject? record) =>
            DeclaredTarget(decl, entry)
            || (string?)record?["header"]?["InstanceOfName"] is { } instance && targetFbs.Contains(instance);

        // Holds block names, not ids, for every added, removed or changed entry. The loop at the
        // end of this check reads it to spot declared targets that nothing touched.
        var touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var added = right.Where(r => !left.ContainsKey(r.Key)).ToList();
        var removed = left.Where(l => !right.ContainsKey(l.Key)).ToList();
        foreach (var r in added)
        {
            touched.Add((string)r.Value["name"]!);
            // An added record can only be loaded from the candidate. A removed record can only be
            // loaded from the baseline.
            if (!JoinsTarget(r.Value, candidate.LoadRecord(r.Value)))
                checks[0].Fail($"added, not declared: {r.Key}");
        }
        foreach (var l in removed)
        {
            touched.Add((string)l.Value["name"]!);
            if (!JoinsTarget(l.Value, baseline.LoadRecord(l.Value)))
                checks[0].Fail($"removed, not declared: {l.Key}");
        }

        var changed = new List<(string Id, JObject REntry, JObject LRec, JObject RRec)>();
        foreach (var common in left.Where(l => right.ContainsKey(l.Key)))
        {
            var l = baseline.LoadRecord(common.Value);
            var r = candidate.LoadRecord(right[common.Key]);
            // An unreadable record on either side makes check 1 inconclusive, unless it has
            // already failed. The entry is skipped, so its attributes and members are not compared
            // either.
            if (l is null || r is null)
            {
                checks[0].Inconclusive($"record unreadable: {common.Key}");
                continue;
            }
            var d = ProjectDiff.DiffRecord(l, r);
            // Only pairs that differ are collected, and checks 2, 3 and 5 below look at nothing
            // else.
            if (d.Count == 0) continue;
            changed.Add((common.Key, right[common.Key], l, r));
            touched.Add((string)common.Value["name"]!);
            if (!JoinsTarget(right[common.Key], r))
                checks[0].Fail($"changed, not declared: {common.Key} ({d.Count} difference(s), first: {First(d[0])})");
        }

        // Wildcard targets are skipped. A literal target that nothing touched gives only a
        // warning, so it never fails the check.
        foreach (var t in decl.Targets.Where(t => !t.Contains('*') && !touched.Contains(t)))
            checks[0].Warn($"declared target unchanged: {t}");

        // ── 2. block attributes ─────────────────────────────────────────────
        // remanence and External* are format 3: a cache without them cannot be
        // checked. Say so and move on rather than pass by absence.
        var members = baseline.CacheFormat >= 3 && candidate.CacheFormat >= 3;
        // If either cache is below format 3, check 5 is marked inconclusive and members is false,
        // which also turns off the per-member attribute loop further down. For example, formats 2
        // and 3 report "cache format 2/3".
        if (!members)
            checks[4].Inconclusive($"cache format {baseline.CacheFormat}/{candidate.CacheFormat}: remanence and External* are only captured from format 3 — re-scan both");

        foreach (var (id, rEntry, lRec, rRec) in changed)
        {
            var name = (string)rEntry["name"]!;
            // A match on the block name excuses differences in language, safety and header
            // attributes, and it also excuses every per-member attribute difference in this block.
            var allowed = VerifyDeclaration.Matches(decl.AttributeChanges, name);

            // The tokens are compared whole. A key that is present on one side and absent on the
            // other counts as a difference.
            foreach (var k in new[] { "raw_language", "is_safety" })
                if (!JToken.DeepEquals(lRec[k], rRec[k]) && !allowed)
                    checks[1].Fail($"{id}: {k} {S(lRec[k])} → {S(rRec[k])}");
            foreach (var k in HeaderAttributes)
                if (!JToken.DeepEquals(lRec["header"]?[k], rRec["header"]?[k]) && !allowed)
                    checks[1].Fail($"{id}: {k} {S(lRec["header"]?[k])} → {S(rRec["header"]?[k])}");

            var lm = ProjectDiff.MemberMap(lRec);
            var rm = ProjectDiff.MemberMap(rRec);
            // A declared interface delta hides added, removed and retyped members. It does not
            // hide start-value warnings.
            var waved = VerifyDeclaration.Matches(decl.InterfaceDelta, name);
            foreach (var n in rm.Keys.Except(lm.Keys, StringComparer.OrdinalIgnoreCase))
                if (!waved) checks[2].Fail($"{id}: + {n} : {(string)rm[n]["type"]!}");
            foreach (var n in lm.Keys.Except(rm.Keys, StringComparer.OrdinalIgnoreCase))
                if (!waved) checks[2].Fail($"{id}: - {n} : {(string)lm[n]["type"]!}");
            foreach (var n in lm.Keys.Intersect(rm.Keys, StringComparer.OrdinalIgnoreCase))
            {
                if (!JToken.DeepEquals(lm[n]["type"], rm[n]["type"]) && !waved)
                    checks[2].Fail($"{id}: ~ {n} : {S(lm[n]["type"])} → {S(rm[n]["type"])}");
                // A changed start value is only a warning and is reported even when the interface
                // delta is declared.
                if (!JToken.DeepEquals(lm[n]["start_value"], rm[n]["start_value"]))
                    checks[2].Warn($"{id}: start value {n} {S(lm[n]["start_value"])} → {S(rm[n]["start_value"])}");

                // This loop is skipped when the caches lack member attributes, when "Block.member"
                // is declared, or when the whole block is allowed. Setpoint is never compared
                // here.
                if (members && !(VerifyDeclaration.Matches(decl.AttributeChanges, name + "." + n) || allowed))
                    foreach (var a in ProjectDiff.MemberAttributes.Where(x => x != "setpoint"))
                        if (!JToken.DeepEquals(lm[n][a], rm[n][a]))
                            checks[4].Fail($"{id}: {n} [{a}] {S(lm[n][a])} → {S(rm[n][a])}");
            }
        }

        // ── 4. scan shape ───────────────────────────────────────────────────
        var pb = baseline.Project;
        var pa = candidate.Project;
        if (pb is null || pa is null)
            checks[3].Inconclusive("project.json missing");
        else
        {
            // A missing by_type object counts as empty, so every type then counts as 0 on that
            // side.
            var byType = pb["counts"]?["by_type"] as JObject ?? [];
            var byTypeA = pa["counts"]?["by_type"] as JObject ?? [];
            foreach (var type in byType.Properties().Select(p => p.Name)
                .Union(byTypeA.Properties().Select(p => p.Name)))
            {
                // A type that appears on only one side is compared against 0.
                var before = (int?)byType[type] ?? 0;
                var after = (int?)byTypeA[type] ?? 0;
                if (before == after) continue;
                // Expected count delta for this type: declared blocks added, minus declared blocks
                // removed, plus added minus removed blocks that join only through their instance record. For
                // example, 2 declared added, 1 declared removed and 1 instance data block of a
                // target give +2, so 10 → 12 passes and 10 → 13 fails.
                var changedN = right.Values.Count(e => (string)e["type"]! == type && !left.ContainsKey((string)e["id"]!) && JoinsTarget(e, null))
                             - left.Values.Count(e => (string)e["type"]! == type && !right.ContainsKey((string)e["id"]!) && JoinsTarget(e, null))
                             + right.Values.Count(e => (string)e["type"]! == type && !left.ContainsKey((string)e["id"]!) && !JoinsTarget(e, null) && JoinsTarget(e, candidate.LoadRecord(e)))
                             - left.Values.Count(e => (string)e["type"]! == type && !right.ContainsKey((string)e["id"]!) && !JoinsTarget(e, null) && JoinsTarget(e, baseline.LoadRecord(e)));
                // The format string shows the sign, so +2 prints as "+2", -1 as "-1" and zero as
                // "0".
                if (after - before != changedN)
                    checks[3].Fail($"{type}: {before} → {after} (declared {changedN:+#;-#;0})");
            }
            // A missing failures array counts as 0. Only growth fails, and an equal or shorter
            // ledger passes.
            var fb = (pb["failures"] as JArray)?.Count ?? 0;
            var fa = (pa["failures"] as JArray)?.Count ?? 0;
            if (fa > fb) checks[3].Fail($"export/scan failure ledger grew: {fb} → {fa}");

            var pctBefore = (double?)pb["readable_percent"];
            var pctAfter = (double?)pa["readable_percent"];
            // The tolerance is 0.05 percentage points, so 80.00 → 79.96 passes and 80.00 → 79.94
            // fails. If either value is missing, this comparison is skipped.
            if (pctBefore is not null && pctAfter is not null && pctAfter < pctBefore - 0.05)
                checks[3].Fail($"readable % dropped: {pctBefore} → {pctAfter}");
        }

        // A block that became less readable than it was fails the scan shape.
        foreach (var l in left.Where(l => right.ContainsKey(l.Key)))
        {
            // Only entries present in both caches are ranked. A higher rank means less readable,
            // so any move to a higher rank fails.
            var f1 = Rank((string)l.Value["fidelity"]!);
            var f2 = Rank((string)right[l.Key]["fidelity"]!);
            if (f2 > f1) checks[3].Fail($"fidelity regression {l.Key}: {(string)l.Value["fidelity"]!} → {(string)right[l.Key]["fidelity"]!}");
        }

        return Result(checks, baseline, candidate, decl);
    }

    public static readonly string[] HeaderAttributes = ["HeaderAuthor", "HeaderFamily", "HeaderVersion", "MemoryLayout"];
    /// <summary>
    /// The values run from most readable to least readable. The position of each value is its rank.
    /// </summary>
    private static readonly string[] FidelityOrder = ["native", "derived", "projection_partial", "lossy", "opaque", "unrepresentable", "absent"];

    /// <summary>
    /// An unknown or null fidelity gets rank 0, the same as native. A move to an unknown value
    /// therefore never fails, while unknown → lossy (0 → 3) does fail.
    /// </summary>
    private static int Rank(string f) => Array.IndexOf(FidelityOrder, f ?? "") is { } i and >= 0 ? i : 0;

    private static bool DeclaredTarget(VerifyDeclaration d, JObject entry) =>
        VerifyDeclaration.Matches(d.Targets, (string)entry["name"]!)
        || VerifyDeclaration.Matches(d.Targets, (string)entry["id"]!);

    /// <summary>
    /// Ids are compared case-insensitively. When an id appears more than once in a manifest, the
    /// first entry wins.
    /// </summary>
    private static Dictionary<string, JObject> Entries(TorvenexIndex ix) =>
        ix.Manifest.GroupBy(e => (string)e["id"]!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps only the first line of a diff description. A line longer than 100 characters is cut to
    /// 97 characters plus an ellipsis, so each finding stays on one line.
    /// </summary>
    private static string First(string s)
    {
        var line = s.Split('\n')[0];
        return line.Length <= 100 ? line : line[..97] + "…";
    }

    /// <summary>
    /// Null or JSON null prints as ∅, and strings print without quotes. Everything else prints as
    /// compact JSON, so the string "5" and the number 5 look the same in a message.
    /// </summary>
    private static string S(JToken? t) =>
        t is null || t.Type == JTokenType.Null ? "∅"
        : t.Type == JTokenType.String ? (string)t!
        : t.ToString(Newtonsoft.Json.Formatting.None);

    /// The result is a report AND a machine-readable verdict: fail,
    /// inconclusive or pass. The CLI may print; it must not be where the
    /// decision lives.
    private static JObject Result(Check[] checks, TorvenexIndex? a, TorvenexIndex? b, VerifyDeclaration d) =>
        new()
        {
            ["schema"] = Schema,
            ["verdict"] = checks.Any(c => c.Status == "fail") ? "fail"
                : checks.Any(c => c.Status == "inconclusive") ? "inconclusive" : "pass",
            ["at"] = CacheJson.FormatUtc(DateTime.UtcNow),
            ["baseline"] = a?.Root,
            ["candidate"] = b?.Root,
            ["declaration"] = d.ToJson(),
            ["checks"] = new JArray(checks.Select(c => c.ToJson())),
        };

    public static string Render(JObject r)
    {
        var sb = new System.Text.StringBuilder();
        var verb = (string)r["verdict"]!;
        // The inconclusive banner says outright that this is not a pass, because that verdict can
        // come from checks that never ran.
        sb.AppendLine("VERIFY: " + verb.ToUpperInvariant()
            + (verb == "inconclusive" ? " — at least one check could not run; this is NOT a pass."
              : verb == "fail" ? " — do not continue; fix or revert." : ""));
        sb.AppendLine($"baseline  {(string)r["baseline"]!}");
        sb.AppendLine($"candidate {(string)r["candidate"]!}");
        foreach (var c in r["checks"]!.OfType<JObject>())
        {
            // The check name is left-aligned in a 34-character column so the statuses line up.
            sb.AppendLine($"{(string)c["id"]!}. {(string)c["name"]!,-34} {((string)c["status"]!).ToUpperInvariant()}");
            // At most 25 findings and 10 warnings are printed. Only extra findings are announced;
            // extra warnings are dropped from the text and appear only in the JSON.
            foreach (var f in ((JArray)c["findings"]!).Take(25))
                sb.AppendLine("     ✗ " + (string)f!);
            if (((JArray)c["findings"]!).Count > 25)
                sb.AppendLine($"     … {((JArray)c["findings"]!).Count - 25} more (verify.json)");
            foreach (var w in ((JArray)c["warnings"]!).Take(10))
                sb.AppendLine("     ! " + (string)w!);
        }
        return sb.ToString();
    }

    private sealed class Check
    {
        /// <summary>
        /// Status starts as pass. Fail always sets it to fail, and Inconclusive never overrides a
        /// fail, while a later Fail does override inconclusive. Inconclusive notes go into Findings
        /// with a "cannot check:" prefix, and warnings never change the status.
        /// </summary>
        public string Id, Name;
        public string Status = "pass";
        public List<string> Findings = [];
        public List<string> Warnings = [];
        public void Fail(string m) { Status = "fail"; Findings.Add(m); }
        public void Warn(string m) => Warnings.Add(m);
        public void Inconclusive(string m) { if (Status != "fail") Status = "inconclusive"; Findings.Add("cannot check: " + m); }
        public JObject ToJson() => new()
        {
            ["id"] = Id,
            ["name"] = Name,
            ["status"] = Status,
            ["findings"] = new JArray(Findings),
            ["warnings"] = new JArray(Warnings),
        };
    }
}
