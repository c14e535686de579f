/*
 * Each of the three analyses calls its core engine (audit, diff or verify gate), keeps the raw
 * JSON as the native part of an AnalysisReport, and turns every result into a normalized finding
 * with a level, message, fingerprint and a location found by a Locator over the matching index.
 * Audit re-runs itself on an optional baseline and marks each finding new or unchanged by
 * fingerprint, so only new ones count toward the exit code. Diff reports every change as a note,
 * and verify turns each check into a rule and its texts into errors or warnings. Fingerprints are
 * built from audit data, change ids or a hash of the verify text, so they do not depend on list
 * positions.
 */
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;
using JalroLin.Core.Audit;
using JalroLin.Core.Verification;

namespace JalroLin.Agent.Analyze;

/// <summary>
/// Runs the three deterministic analyses over TorvenexIndex and normalizes them into
/// AnalysisReport: the analytic doc's JSON shape nested as
/// <see cref="AnalysisReport.Native"/> + normalized findings/rules for SARIF,
/// JUnit and Markdown. No TIA Portal, no licence — JalroLin.Core only.
/// </summary>
internal static class Analyzers
{
    public static AnalysisReport Audit(TorvenexIndex ix, string profile, TorvenexIndex? baseline = null)
    {
        // "style" and "style-scl-v1" in any case select the style profile; any other value,
        // including an unknown name, falls back to base.
        var style = string.Equals(profile, "style-scl-v1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(profile, "style", StringComparison.OrdinalIgnoreCase);
        profile = style ? "style-scl-v1" : "base";
        var native = ProjectAudit.Run(ix, profile);
        // The baseline is audited with the same profile so fingerprints are comparable; with no
        // baseline the set stays null, BaselineState stays null and every finding can count.
        var baseKeys = baseline == null
            ? null
            : new HashSet<string>(ProjectAudit.Run(baseline, profile).Select(f => (string)f["fingerprint"]!),
                StringComparer.Ordinal);

        var locator = new Locator(ix);
        var report = new AnalysisReport
        {
            Command = "audit",
            Title = $"JalroLin audit ({profile})",
            Native = new JArray(native),
        };
        // With the style profile every rule is listed, whatever its profile; otherwise only
        // base-profile rules are.
        foreach (var r in ProjectAudit.Rules.Where(r => r.Profile == "base" || style))
        {
            report.Rules.Add(new AnalysisRule
            {
                Id = r.Id, Title = r.Title, Kb = r.Kb,
                Help = r.Kb != null ? $"See {r.Kb} in the JalroLin knowledge base." : null,
            });
        }

        foreach (var f in native)
        {
            var severity = (string)f["severity"]!;
            var finding = new AnalysisFinding
            {
                RuleId = (string)f["rule"]!,
                Level = severity == "error" ? Levels.Error : severity == "warning" ? Levels.Warning : Levels.Note,
                Message = (string)f["message"]!,
                Subject = (string?)f["subject"],
                Key = (string?)f["key"],
                Fingerprint = (string?)f["fingerprint"],
                BaselineState = baseKeys == null ? null : baseKeys.Contains((string)f["fingerprint"]!) ? "unchanged" : "new",
            };
            foreach (var k in new[] { "evidence", "confidence", "kb" })
                if (f[k] != null) finding.Properties[k] = f[k]!;

            // A key such as "nw12:…" gives Network 12; a key without that prefix, or no key,
            // leaves Network null.
            var netMatch = Regex.Match(finding.Key ?? "", @"^nw(\d+):");
            if (netMatch.Success) finding.Network = int.Parse(netMatch.Groups[1].Value);
            // For this rule Subject holds the device and Key the tag, so the finding is placed on
            // the device's HMI tag table instead of by name.
            if (finding.RuleId == "hmi-tag-no-plc-match")
                locator.LocateHmiTag(finding, finding.Subject, finding.Key);
            else
                locator.Locate(finding, finding.Subject);
            // The index's source root is kept even when no file was located, so every finding
            // shares one export root.
            finding.ExportRoot ??= locator.Root;
            report.Findings.Add(finding);
        }
        return report;
    }

    public static AnalysisReport Diff(TorvenexIndex left, TorvenexIndex right, string? filter = null)
    {
        var changes = ProjectDiff.Compare(left, right, filter);
        // The native shape keeps each change's kind, id, type, name and details as produced by the
        // compare.
        var native = new JArray(changes.Select(c => new JObject
        {
            ["kind"] = c.Kind, ["id"] = c.Id, ["type"] = c.Type, ["name"] = c.Name,
            ["details"] = new JArray(c.Details),
        }));
        var report = new AnalysisReport
        {
            Command = "diff",
            Title = "JalroLin diff",
            Native = native,
        };
        report.Rules.Add(new AnalysisRule { Id = "diff-added", Title = "Artifact added" });
        report.Rules.Add(new AnalysisRule { Id = "diff-removed", Title = "Artifact removed" });
        report.Rules.Add(new AnalysisRule { Id = "diff-changed", Title = "Artifact changed (interface, networks, calls, attributes)" });

        var locator = new Locator(right);
        var leftLocator = new Locator(left);
        foreach (var c in changes)
        {
            // Rule ids diff-added, diff-removed and diff-changed match the three rules registered
            // above; the fingerprint uses only kind and id, so it stays the same when the detail
            // text changes.
            var f = new AnalysisFinding
            {
                RuleId = $"diff-{c.Kind}",
                Level = Levels.Note,
                Subject = c.Name,
                Key = c.Id,
                Fingerprint = $"diff:{c.Kind}:{c.Id}",
                Message = c.Kind == "changed"
                    ? $"{c.Type} {c.Name} changed: {c.Details.Count} difference(s); first: {FirstLine(c.Details.FirstOrDefault())}"
                    : $"{c.Type} {c.Name} {c.Kind}.",
            };
            if (c.Details.Count > 0) f.Properties["details"] = new JArray(c.Details);
            // Added/changed artifacts normally live in the candidate export; a removed
            // one only exists in the baseline's export layout.
            var withLocator = c.Kind == "removed" ? leftLocator : locator;
            withLocator.LocateId(f, c.Id);
            f.ExportRoot ??= withLocator.Root;
            report.Findings.Add(f);
        }
        return report;
    }

    public static AnalysisReport Verify(TorvenexIndex? baseline, TorvenexIndex? candidate, VerifyDeclaration decl)
    {
        var native = VerifyGate.Run(baseline, candidate, decl);
        var report = new AnalysisReport
        {
            Command = "verify",
            Title = "JalroLin verify gate",
            Native = native,
            Verdict = (string?)native["verdict"],
        };
        // Either index may be null; the matching locator is then null and that side is skipped
        // when locating.
        var candLocator = candidate == null ? null : new Locator(candidate);
        var baseLocator = baseline == null ? null : new Locator(baseline);
        // Findings keep their own level: fail-closed INCONCLUSIVE and proven failures are
        // errors, check warnings are warnings.
        foreach (var check in native["checks"]!.OfType<JObject>())
        {
            var rule = new AnalysisRule
            {
                Id = CheckRuleId(check),
                Title = $"Verify check {(string?)check["id"]}: {(string?)check["name"]}",
            };
            report.Rules.Add(rule);
            // Every finding of a check is an error; one starting "cannot check:" is also labelled
            // INCONCLUSIVE, so a check that could not run fails closed.
            foreach (var text in check["findings"]!.Select(x => (string)x!))
                report.Findings.Add(VerifyFinding(rule.Id, Levels.Error,
                    text.StartsWith("cannot check:", StringComparison.Ordinal)
                        ? "INCONCLUSIVE — " + text : text, candLocator, baseLocator));
            foreach (var text in check["warnings"]!.Select(x => (string)x!))
                report.Findings.Add(VerifyFinding(rule.Id, Levels.Warning, text, candLocator, baseLocator));
        }
        return report;
    }

    /// <summary>SARIF-style rule id for a verify check: "verify-" + slug(name).</summary>
    internal static string CheckRuleId(JObject check)
        => "verify-" + Regex.Replace(((string)check["name"]! ?? (string)check["id"]!).ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');

    private static AnalysisFinding VerifyFinding(string rule, string level, string text, Locator? candidate, Locator? baseline)
    {
        // The hash of the whole text is the fingerprint, so identical texts under one rule share a
        // fingerprint and any wording change makes a new one.
        var f = new AnalysisFinding
        {
            RuleId = rule,
            Level = level,
            Message = text,
            // content-addressed: message ids (mod-…/net-…), never a positional index
            Fingerprint = rule + ":" + StableHash(text),
        };
        // The candidate export is searched first; the baseline is tried only when the candidate
        // has no mentioned id, for example for removed artifacts.
        if (!(candidate?.LocateMentionedId(f, text) ?? false)) baseline?.LocateMentionedId(f, text);
        f.ExportRoot ??= candidate?.Root ?? baseline?.Root;
        return f;
    }

    private static string FirstLine(string? s)
    {
        var line = (s ?? "").Split('\n')[0];
        // Only the first line is kept; a 130-character line becomes its first 117 characters plus
        // an ellipsis.
        return line.Length <= 120 ? line : line[..117] + "…";
    }

    /// <summary>FNV-1a over the UTF-8 bytes — deterministic across runs (string.GetHashCode is randomized).</summary>
    internal static string StableHash(string s)
    {
        // 64-bit FNV-1a offset basis; 443 multiplies by the 64-bit FNV prime, wrapping on overflow
        // since the context is unchecked by default.
        ulong h = 14695981039346656037UL;
        foreach (var b in Encoding.UTF8.GetBytes(s ?? ""))
        {
            h ^= b;
            h *= 1099511628211UL;
        }
        // Always 16 lowercase hex digits, zero-padded, so fingerprints have a fixed length.
        return h.ToString("x16");
    }
}
