/*
 * Compares two cached scans of a project, a baseline and a candidate, against a declaration of
 * intended targets and allowed changes, and produces a JSON verdict plus a text rendering. Run
 * creates five Check objects and feeds each through Fail, Warn or Inconclusive while it walks the
 * added, removed and changed manifest entries. Result then folds them into one verdict, and Render
 * formats that JSON for the console. The blast-radius pass also collects the changed pairs, and
 * checks 2, 3 and 5 read only those pairs, so it must run first. The scan-shape check reads
 * project-level counts, failure ledgers and fidelity instead of block records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;
using JalroLin.Core.Serialization;

namespace JalroLin.Core.Verification
{
    /// <summary>
    /// <c>verify diff</c>. Five checks; the verdict is the conjunction.
    ///
    /// Evidence = two caches (<see cref="TorvenexIndex"/>) plus an optional declaration. The baseline is never written.
    ///
    /// A check that does not run is <b>inconclusive</b>, never a pass: no baseline, an unreadable record,
    /// an old cache format, a missing project.json. The five are (1) blast radius, (2) block
    /// attributes, (3) interface, (4) scan shape, (5) remanence + ExternalAccessible.
    /// </summary>
    public static class VerifyGate
    {
        /// <summary>
        /// Stamped into every result object as its "schema" field.
        /// </summary>
        public const string Schema = "jalrolin.verify/1";

        /// <summary>The block attributes compared from the block header.</summary>
        public static readonly string[] HeaderAttributes = { "HeaderAuthor", "HeaderFamily", "HeaderVersion", "MemoryLayout" };

        /// <summary>
        /// Ordered best to worst, so a higher index means a worse projection; for example derived
        /// (1) to lossy (3) counts as a regression.
        /// </summary>
        static readonly string[] FidelityOrder = { "native", "derived", "projection_partial", "lossy", "opaque", "unrepresentable", "absent" };

        public static JObject Run(TorvenexIndex baseline, TorvenexIndex candidate, VerifyDeclaration decl)
        {
            // A null declaration is replaced so that later code can call its members and serialize
            // it without null checks on decl.
            decl = decl ?? new VerifyDeclaration();

            var blast = new Check { Id = "1", Name = "blast radius" };
            var attrs = new Check { Id = "2", Name = "block attributes" };
            var iface = new Check { Id = "3", Name = "interface" };
            var scan = new Check { Id = "4", Name = "scan shape" };
            var rem = new Check { Id = "5", Name = "remanence + External* per member" };

            var all = new[] { blast, attrs, iface, scan, rem };

            // If either cache is missing, every check becomes inconclusive rather than passing.
            // The message names the baseline when both are missing.
            if (baseline == null || candidate == null)
            {
                foreach (var c in all) c.Inconclusive(baseline == null ? "no baseline cache" : "no candidate cache");
                return Result(all, baseline, candidate, decl);
            }

            // Both maps are keyed by manifest id, ignoring case; when ids repeat, the first entry
            // wins.
            var left = Entries(baseline);
            var right = Entries(candidate);

            // Declared targets. Only these count.
            var targetFbs = new HashSet<string>(right.Values.Concat(left.Values).Where(e => DeclaredTarget(decl, e)).Select(e => (string)e["name"]), StringComparer.OrdinalIgnoreCase);
            // An entry is covered when its own name or id matches a target, or when its record
            // header names an FB instance whose name belongs to a declared entry on either side.
            // With a null record only the direct match applies, which is how scan shape uses it.
            bool Covered(JObject entry, JObject @record)
            {
                if (DeclaredTarget(decl, entry)) return true;
                // Membership change: the target names its FB instance.
                var inst = (string)@record?["header"]?["InstanceOfName"];
                return inst != null && targetFbs.Contains(inst);
            }

            // Names of every added, removed or changed block, used afterwards to warn about
            // declared targets that did not move.
            var touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1. Blast radius.
            foreach (var a in right.Where(r => !left.ContainsKey(r.Key)))
            {
                touched.Add((string)a.Value["name"]);
                if (!Covered(a.Value, candidate.LoadRecord(a.Value))) blast.Fail("added, not declared: " + a.Key);
            }
            foreach (var r in left.Where(l => !right.ContainsKey(l.Key)))
            {
                touched.Add((string)r.Value["name"]);
                if (!Covered(r.Value, baseline.LoadRecord(r.Value))) blast.Fail("removed, not declared: " + r.Key);
            }

            // Each tuple holds the id, the candidate entry and both records; only these pairs are
            // examined by checks 2, 3 and 5.
            var changes = new List<(string Id, JObject B, JObject RecA, JObject RecB)>();
            foreach (var pair in left.Where(l => right.ContainsKey(l.Key)))
            {
                var ra = baseline.LoadRecord(pair.Value);
                var rb = candidate.LoadRecord(right[pair.Key]);
                // An unreadable record on either side makes blast radius inconclusive, and the
                // pair is skipped by all later per-block checks.
                if (ra == null || rb == null) { blast.Inconclusive("record unreadable: " + pair.Key); continue; }

                var diff = ProjectDiff.DiffRecord(ra, rb);
                // Records with no differences are not counted as touched.
                if (diff.Count == 0) continue;
                changes.Add((pair.Key, right[pair.Key], ra, rb));
                touched.Add((string)pair.Value["name"]);
                if (!Covered(right[pair.Key], rb)) blast.Fail($"changed, not declared: {pair.Key} ({diff.Count} difference(s), first: {First(diff[0])})");
            }

            // Wildcard targets are skipped here because a pattern need not match anything. An
            // unchanged exact target only warns.
            foreach (var t in decl.Targets.Where(t => !t.Contains("*") && !touched.Contains(t)))
                blast.Warn("declared target unchanged: " + t);

            // Remanence + ExternalAccessible need CacheFormat 3.
            bool persisted = baseline.CacheFormat >= 3 && candidate.CacheFormat >= 3;
            // Check 5 is marked inconclusive once here; the persisted flag then suppresses its
            // per-member comparisons below.
            if (!persisted) rem.Inconclusive($"cache format {baseline.CacheFormat}/{candidate.CacheFormat}: remanence and External* are only captured from format 3 — re-scan both");

            // 2 + 3 + 5 over changed pairs.
            foreach (var (id, a, ra, rb) in changes)
            {
                // The candidate entry's name is what AttributeChanges and InterfaceDelta are
                // matched against.
                string name = (string)a["name"];

                // 2: block attributes.
                bool attrAllowed = VerifyDeclaration.Matches(decl.AttributeChanges, name);
                // raw_language and is_safety are top-level record fields, while the
                // HeaderAttributes sit under "header"; any difference fails unless the block is
                // listed in AttributeChanges.
                foreach (string f in new[] { "raw_language", "is_safety" })
                    if (!JToken.DeepEquals(ra[f], rb[f]) && !attrAllowed) attrs.Fail($"{id}: {f} {S(ra[f])} → {S(rb[f])}");
                foreach (string h in HeaderAttributes)
                    if (!JToken.DeepEquals(ra["header"]?[h], rb["header"]?[h]) && !attrAllowed)
                        attrs.Fail($"{id}: {h} {S(ra["header"]?[h])} → {S(rb["header"]?[h])}");

                // 3: interface.
                var ma = ProjectDiff.MemberMap(ra);
                var mb = ProjectDiff.MemberMap(rb);
                // Members are matched by name ignoring case; an added, removed or retyped member
                // fails unless the block is listed in InterfaceDelta.
                bool ifaceAllowed = VerifyDeclaration.Matches(decl.InterfaceDelta, name);
                foreach (var added in mb.Keys.Except(ma.Keys, StringComparer.OrdinalIgnoreCase))
                    if (!ifaceAllowed) iface.Fail($"{id}: + {added} : {(string)mb[added]["type"]}");
                foreach (var removed in ma.Keys.Except(mb.Keys, StringComparer.OrdinalIgnoreCase))
                    if (!ifaceAllowed) iface.Fail($"{id}: - {removed} : {(string)ma[removed]["type"]}");
                // For each shared member, the type and start value are compared, and then check 5
                // runs. Check 5 compares every ProjectDiff.MemberAttributes entry except
                // "setpoint", but only under cache format 3 and only when neither the block nor
                // "block.member" is allowed in AttributeChanges.
                foreach (var shared in ma.Keys.Intersect(mb.Keys, StringComparer.OrdinalIgnoreCase))
                {
                    if (!JToken.DeepEquals(ma[shared]["type"], mb[shared]["type"]) && !ifaceAllowed)
                        iface.Fail($"{id}: ~ {shared} : {S(ma[shared]["type"])} → {S(mb[shared]["type"])}");
                    // A changed start value is content, not a failure — but it is reported.
                    if (!JToken.DeepEquals(ma[shared]["start_value"], mb[shared]["start_value"]))
                        iface.Warn($"{id}: start value {shared} {S(ma[shared]["start_value"])} → {S(mb[shared]["start_value"])}");

                    // 5: remanence + ExternalAccessible, per member.
                    if (persisted && !VerifyDeclaration.Matches(decl.AttributeChanges, name + "." + shared) && !attrAllowed)
                        foreach (string attr in JalroLin.Core.Analysis.ProjectDiff.MemberAttributes.Where(x => x != "setpoint"))
                            if (!JToken.DeepEquals(ma[shared][attr], mb[shared][attr]))
                                rem.Fail($"{id}: {shared} [{attr}] {S(ma[shared][attr])} → {S(mb[shared][attr])}");
                }
            }

            // 4: scan shape.
            var pa = baseline.Project;
            var pb = candidate.Project;
            // If either cache lacks project data, the whole scan-shape check is inconclusive,
            // including its failure-ledger and readable-percent parts.
            if (pa == null || pb == null) scan.Inconclusive("project.json missing");
            else
            {
                // By type: count changes must be accounted for by declared adds/removes.
                var ta = pa["counts"]?["by_type"] as JObject ?? new JObject();
                var tb = pb["counts"]?["by_type"] as JObject ?? new JObject();
                // The union of type names means a type present on only one side is compared
                // against a count of 0.
                foreach (var type in ta.Properties().Select(p => p.Name).Union(tb.Properties().Select(p => p.Name)))
                {
                    int before = (int?)ta[type] ?? 0, after = (int?)tb[type] ?? 0;
                    if (before == after) continue;
                    // Counts only manifest entries with no record load, so a block counts as
                    // declared here only when its own name or id matches a target. Block
                    // membership through an FB instance is counted separately by changedHere and removedHere.
                    int added = right.Values.Count(e => (string)e["type"] == type && !left.ContainsKey((string)e["id"]) && Covered(e, null));
                    int removed = left.Values.Count(e => (string)e["type"] == type && !right.ContainsKey((string)e["id"]) && Covered(e, null));
                    // changedHere and removedHere count added and removed entries covered only
                    // through their record's FB instance. For example, if FB goes 4 → 6, with one
                    // added entry matching a target directly and one joining via a target
                    // instance, the net is 1 + 1 − 0 − 0 = 2 and passes. The declared net prints
                    // as +2, -1 or 0.
                    int changedHere = right.Values.Count(e => (string)e["type"] == type && !left.ContainsKey((string)e["id"]) && !Covered(e, null)
                        && Covered(e, candidate.LoadRecord(e)));
                    int removedHere = left.Values.Count(e => (string)e["type"] == type && !right.ContainsKey((string)e["id"]) && !Covered(e, null)
                        && Covered(e, baseline.LoadRecord(e)));
                    // A material move is the net of all four.
                    if (after - before != added + changedHere - removed - removedHere)
                        scan.Fail($"{type}: {before} → {after} (declared {added + changedHere - removed - removedHere:+#;-#;0})");
                }

                // Only growth of the failure ledger fails; a shrinking ledger passes.
                int failBefore = (pa["failures"] as JArray)?.Count ?? 0;
                int failAfter = (pb["failures"] as JArray)?.Count ?? 0;
                if (failAfter > failBefore) scan.Fail($"export/scan failure ledger grew: {failBefore} → {failAfter}");

                double? pctA = (double?)pa["readable_percent"], pctB = (double?)pb["readable_percent"];
                // A tolerance of 0.05 points applies, so 80.0 → 79.96 passes and 80.0 → 79.9
                // fails. The check is skipped when either value is absent.
                if (pctA.HasValue && pctB.HasValue && pctB < pctA - 0.05)
                    scan.Fail($"readable % dropped: {pctA} → {pctB}");
            }

            // Projection fidelity must not regress for any block the candidate carries.
            foreach (var kv in left.Where(l => right.ContainsKey(l.Key)))
            {
                // This runs for every id present in both caches, whether or not its record
                // changed. An unknown or missing fidelity ranks 0, the same as native.
                int before = Rank((string)kv.Value["fidelity"]);
                int after = Rank((string)right[kv.Key]["fidelity"]);
                if (after > before) scan.Fail($"fidelity regression {kv.Key}: {(string)kv.Value["fidelity"]} → {(string)right[kv.Key]["fidelity"]}");
            }

            return Result(all, baseline, candidate, decl);
        }

        static int Rank(string f)
        {
            // A null fidelity becomes an empty string, which is never in the list and so ranks 0.
            int i = Array.IndexOf(FidelityOrder, f ?? "");
            return i < 0 ? 0 : i;
        }

        /// <summary>
        /// A target may name a block either by its name or by its manifest id.
        /// </summary>
        static bool DeclaredTarget(VerifyDeclaration d, JObject entry)
            => VerifyDeclaration.Matches(d.Targets, (string)entry["name"]) || VerifyDeclaration.Matches(d.Targets, (string)entry["id"]);

        static Dictionary<string, JObject> Entries(TorvenexIndex ix)
            => ix.Manifest.GroupBy(e => (string)e["id"], StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        static string First(string s)
        {
            string line = s.Split('\n')[0];
            // A first line longer than 100 characters is cut to 97 characters plus an ellipsis.
            return line.Length <= 100 ? line : line.Substring(0, 97) + "…";
        }

        /// <summary>
        /// Null and JSON null print as ∅, strings print unquoted, and other tokens print as compact
        /// JSON.
        /// </summary>
        static string S(JToken t) => t == null || t.Type == JTokenType.Null ? "∅" : t.Type == JTokenType.String ? (string)t : t.ToString(Formatting.None);

        // ------------------------------------------------------------------ result

        sealed class Check
        {
            public string Id, Name;
            /// <summary>
            /// Status only moves away from "pass"; once "fail" is set, Inconclusive keeps it, so
            /// the call order among checks never hides a failure.
            /// </summary>
            public string Status = "pass";
            public List<string> Findings = new List<string>();
            public List<string> Warnings = new List<string>();
            public void Fail(string m) { Status = "fail"; Findings.Add(m); }
            /// <summary>
            /// Warnings are reported but never change the status.
            /// </summary>
            public void Warn(string m) { Warnings.Add(m); }
            public void Inconclusive(string m) { if (Status != "fail") Status = "inconclusive"; Findings.Add("cannot check: " + m); }
            public JObject ToJson() => new JObject
            {
                ["id"] = Id, ["name"] = Name, ["status"] = Status,
                ["findings"] = new JArray(Findings), ["warnings"] = new JArray(Warnings),
            };
        }

        static JObject Result(Check[] checks, TorvenexIndex a, TorvenexIndex b, VerifyDeclaration d)
        {
            // The verdict takes the worst status across checks: any fail wins over any
            // inconclusive, which wins over pass.
            string verdict = checks.Any(c => c.Status == "fail") ? "fail" : checks.Any(c => c.Status == "inconclusive") ? "inconclusive" : "pass";

            // baseline and candidate are null when the corresponding cache was missing.
            return new JObject
            {
                ["schema"] = Schema,
                ["verdict"] = verdict,
                ["at"] = CacheJson.FormatUtc(DateTime.UtcNow),
                ["baseline"] = a?.Root,
                ["candidate"] = b?.Root,
                ["declaration"] = d.ToJson(),
                ["checks"] = new JArray(checks.Select(c => c.ToJson())),
            };
        }

        public static string Render(JObject r)
        {
            var sb = new StringBuilder();
            string verdict = (string)r["verdict"];
            // An inconclusive verdict is spelled out explicitly as not a pass.
            sb.AppendLine("VERIFY: " + verdict.ToUpperInvariant()
                + (verdict == "inconclusive" ? " — at least one check could not run; this is NOT a pass." :
                   verdict == "fail" ? " — do not continue; fix or revert." : ""));
            // A null root from a missing cache prints as an empty value after the label.
            sb.AppendLine("baseline  " + (string)r["baseline"]);
            sb.AppendLine("candidate " + (string)r["candidate"]);
            foreach (JObject c in r["checks"].OfType<JObject>())
            {
                // The check name is left-aligned in 34 columns so the statuses line up.
                sb.AppendLine($"{(string)c["id"]}. {(string)c["name"],-34} {((string)c["status"]).ToUpperInvariant()}");
                // At most 25 findings are printed and the remainder is counted. Warnings are cut
                // at 10 with no count shown.
                foreach (var f in ((JArray)c["findings"]).Take(25)) sb.AppendLine("     ✗ " + (string)f);
                int extra = ((JArray)c["findings"]).Count - 25;
                if (extra > 0) sb.AppendLine($"     … {extra} more (verify.json)");
                foreach (var w in ((JArray)c["warnings"]).Take(10)) sb.AppendLine("     ! " + (string)w);
            }
            return sb.ToString();
        }
    }
}
