/*
 * Renders an analysis report as SARIF, JUnit XML, Markdown or JSON text. Write picks the renderer
 * by format name. SARIF and JSON are built as JObject trees and then written indented, with line
 * endings normalised to "\n" and a trailing newline. JUnit and Markdown are built directly as
 * strings. SARIF and JSON both use ArtifactUri to turn a finding's export root and file into a
 * URI. The failOn threshold, applied through each finding's Counts, decides which findings fail in
 * JUnit, Markdown and JSON; the SARIF output does not use it.
 */
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;
using JalroLin.Core;

namespace JalroLin.Agent.Analyze;

/// The output formats for an analysis report (SARIF 2.1.0, JUnit XML, JSON and Markdown).
internal static class ReportWriters
{
    public const string SarifSchema = "https://json.schemastore.org/sarif-2.1.0.json";
    public const string InformationUri = "https://jalrolin.example";

    /// <summary>
    /// Any format not listed here, including "json", gets ".json". Write, by contrast, throws on an
    /// unknown format.
    /// </summary>
    public static string Extension(string format) => format switch { "sarif" => ".sarif", "junit" => ".junit.xml", "md" => ".md", _ => ".json" };

    /// Renders the report in the requested format.
    public static string Write(string format, AnalysisReport r, string failOn, string? sourceRoot) => format switch
    {
        "sarif" => Sarif(r, sourceRoot).ToString(Newtonsoft.Json.Formatting.Indented).Replace("\r\n", "\n") + "\n",
        "junit" => JUnit(r, failOn),
        "md" => Markdown(r, failOn, sourceRoot),
        "json" => Json(r, failOn, sourceRoot).ToString(Newtonsoft.Json.Formatting.Indented).Replace("\r\n", "\n") + "\n",
        _ => throw new ArgumentException($"unknown format '{format}' (json, sarif, junit, md)")
    };

    /// The SARIF 2.1.0 log, with one run for the report's command.
    public static JObject Sarif(AnalysisReport r, string? sourceRoot)
    {
        // Descriptors are added in r.Rules order, and that order matters: a result's ruleIndex is
        // a position in this array, found with FindIndex below.
        var rules = new JArray();
        foreach (var rule in r.Rules)
        {
            var descriptor = new JObject
            {
                ["id"] = rule.Id,
                ["name"] = string.Concat(rule.Id.Split('-').Select(p => p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p[1..])),
                ["shortDescription"] = new JObject { ["text"] = rule.Title }
            };
            if (rule.Help != null) descriptor["help"] = new JObject { ["text"] = rule.Help };
            var props = new JObject { ["tags"] = new JArray("tia-portal", "jalrolin-" + r.Command) };
            if (rule.Kb != null) props["kb"] = rule.Kb;
            descriptor["properties"] = props;
            rules.Add(descriptor);
        }
        var results = new JArray();
        foreach (var f in r.Findings)
        {
            var result = new JObject { ["ruleId"] = f.RuleId };
            // FindIndex returns the first rule with this id. When the rule is not in the
            // catalogue, ruleIndex is left out and only ruleId links the result to its rule.
            var index = r.Rules.FindIndex(x => x.Id == f.RuleId);
            if (index >= 0) result["ruleIndex"] = index;
            result["level"] = f.Level;
            // A finding without a message uses its rule id as the text.
            result["message"] = new JObject { ["text"] = f.Message ?? f.RuleId };
            // One location: the finding's file inside its export, plus the object (and network) it is about.
            var location = new JObject();
            var uri = ArtifactUri(f, sourceRoot, out var underRoot);
            if (uri != null)
            {
                var physical = new JObject { ["uri"] = uri };
                // The %SRCROOT% base is set only when the URI is relative to the source root;
                // otherwise the URI is an absolute file URI and needs no base.
                if (underRoot) physical["uriBaseId"] = "%SRCROOT%";
                location["physicalLocation"] = new JObject { ["artifactLocation"] = physical };
            }
            var logical = new JArray();
            if (f.LogicalName != null)
            {
                var node = new JObject { ["name"] = f.LogicalName };
                if (f.LogicalId != null) node["fullyQualifiedName"] = f.LogicalId;
                if (f.LogicalKind != null) node["kind"] = f.LogicalKind;
                logical.Add(node);
            }
            // The network becomes a second logical location under the object. For example,
            // LogicalId "Main" and Network 3 give the name "Main/network 3".
            if (f.Network.HasValue)
                logical.Add(new JObject
                {
                    ["name"] = "network " + f.Network.Value,
                    ["fullyQualifiedName"] = (f.LogicalId ?? f.LogicalName ?? f.Subject) + "/network " + f.Network.Value,
                    ["kind"] = "element"
                });
            // The subject is used as a logical location only when there is neither a logical name
            // nor a network.
            if (logical.Count == 0 && f.Subject != null)
                logical.Add(new JObject { ["name"] = f.Subject });
            if (logical.Count > 0) location["logicalLocations"] = logical;
            // The locations array is left out when the finding has neither a physical nor a
            // logical location.
            if (location.Count > 0) result["locations"] = new JArray(location);
            result["partialFingerprints"] = new JObject { ["jalrolin/v1"] = f.Fingerprint };
            if (f.BaselineState != null) result["baselineState"] = f.BaselineState;
            var properties = new JObject();
            if (f.Subject != null) properties["subject"] = f.Subject;
            if (f.Key != null) properties["key"] = f.Key;
            // These properties are copied after subject and key, so a property with one of those
            // names overwrites them. Each value is deep-cloned, so the result holds its own copy.
            foreach (var p in f.Properties.Properties()) properties[p.Name] = p.Value.DeepClone();
            if (properties.Count > 0) result["properties"] = properties;
            results.Add(result);
        }
        var driver = new JObject
        {
            ["name"] = "JalroLin",
            ["fullName"] = "JalroLin " + r.Command + " (torvenex-agent analyze)",
            ["version"] = ProductInfo.Version,
            ["informationUri"] = InformationUri,
            ["rules"] = rules
        };
        var run = new JObject
        {
            ["tool"] = new JObject { ["driver"] = driver },
            ["automationDetails"] = new JObject { ["id"] = "jalrolin/" + r.Command + "/" },
            ["columnKind"] = "unicodeCodePoints",
            ["results"] = results
        };
        if (r.Verdict != null) run["properties"] = new JObject { ["verdict"] = r.Verdict };
        return new JObject { ["$schema"] = SarifSchema, ["version"] = "2.1.0", ["runs"] = new JArray(run) };
    }

    /// <summary>
    /// Returns null when the finding has no export root; underRoot is cleared first, so it stays
    /// false on every path except the relative one.
    /// </summary>
    internal static string? ArtifactUri(AnalysisFinding f, string? sourceRoot, out bool underRoot)
    {
        underRoot = false;
        if (f.ExportRoot == null) return null;
        // A null File points at the export root itself. Forward slashes in File become the
        // platform separator before the path is combined and made absolute.
        var abs = Path.GetFullPath(f.File == null ? f.ExportRoot : Path.Combine(f.ExportRoot, f.File.Replace('/', Path.DirectorySeparatorChar)));
        if (!string.IsNullOrEmpty(sourceRoot))
        {
            var rel = Path.GetRelativePath(Path.GetFullPath(sourceRoot), abs);
            // A rooted result (for example, another drive) or a path starting with ".." lies
            // outside the root. For example, with root /src, /src/exp/a.xml gives "exp/a.xml",
            // while /other/x gives "../other/x" and falls through to an absolute URI.
            if (!Path.IsPathRooted(rel) && rel != ".." && !rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                underRoot = true;
                // Each segment is escaped on its own and then joined with "/", so separators
                // survive while a space in a segment becomes %20.
                return string.Join("/", rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Select(Uri.EscapeDataString));
            }
        }
        // Outside the source root, or with no root given, the path is written as an absolute file
        // URI.
        return new Uri(abs).AbsoluteUri;
    }

    /// JUnit XML: one testcase per rule in the command's catalogue, a failure element under every
    /// rule with a finding at or above the threshold.
    public static string JUnit(AnalysisReport r, string failOn)
    {
        // This counts rules, not findings. A rule with three failing findings adds one failure,
        // which matches the one testcase written per rule.
        var firing = r.Rules.Count(rule => r.Findings.Any(f => f.RuleId == rule.Id && f.Counts(failOn)));
        var classname = "jalrolin." + r.Command;
        var ms = new MemoryStream();
        // UTF8Encoding(false) writes no byte-order mark, so decoding the stream below does not
        // start the string with U+FEFF.
        var settings = new XmlWriterSettings { Indent = true, IndentChars = "  ", NewLineChars = "\n", Encoding = new UTF8Encoding(false) };
        // The writer must be disposed, and so flushed, before ms.ToArray reads the bytes; that is
        // why the return sits after this block.
        using (var xml = XmlWriter.Create(ms, settings))
        {
            xml.WriteStartDocument();
            xml.WriteStartElement("testsuites");
            xml.WriteAttributeString("name", r.Title);
            xml.WriteAttributeString("tests", r.Rules.Count.ToString());
            xml.WriteAttributeString("failures", firing.ToString());
            xml.WriteAttributeString("errors", "0");
            xml.WriteAttributeString("time", "0");
            xml.WriteStartElement("testsuite");
            xml.WriteAttributeString("name", classname);
            xml.WriteAttributeString("tests", r.Rules.Count.ToString());
            xml.WriteAttributeString("failures", firing.ToString());
            xml.WriteAttributeString("errors", "0");
            xml.WriteAttributeString("skipped", "0");
            xml.WriteAttributeString("time", "0");
            xml.WriteStartElement("properties");
            Property(xml, "fail-on", failOn);
            if (r.Verdict != null) Property(xml, "verdict", r.Verdict);
            Property(xml, "jalrolin-version", ProductInfo.Version);
            xml.WriteEndElement();
            foreach (var rule in r.Rules)
            {
                var rows = r.Findings.Where(f => f.RuleId == rule.Id).ToList();
                var failing = rows.Where(f => f.Counts(failOn)).ToList();
                xml.WriteStartElement("testcase");
                xml.WriteAttributeString("classname", classname);
                xml.WriteAttributeString("name", XmlText(rule.Id + ": " + rule.Title));
                xml.WriteAttributeString("time", "0");
                if (failing.Count > 0)
                {
                    // The failure type is the highest-ranked level among the failing findings.
                    // With equal ranks, the first such finding in report order wins, because the
                    // sort is stable.
                    var type = failing.OrderByDescending(f => Levels.Rank(f.Level)).First().Level;
                    xml.WriteStartElement("failure");
                    xml.WriteAttributeString("type", type);
                    xml.WriteAttributeString("message", $"{failing.Count} finding(s) at or above {failOn}");
                    xml.WriteString(XmlText(string.Join("\n", failing.Select(Line))));
                    xml.WriteEndElement();
                }
                // Findings below the threshold are listed in system-out, so they stay visible
                // without failing the testcase.
                var sub = rows.Except(failing).ToList();
                if (sub.Count > 0)
                {
                    xml.WriteStartElement("system-out");
                    xml.WriteString(XmlText(string.Join("\n", sub.Select(Line))));
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
            xml.WriteEndElement();
            xml.WriteEndDocument();
        }
        return Encoding.UTF8.GetString(ms.ToArray()) + "\n";
    }

    /// XML 1.0 forbids most C0 controls; they are dropped from text written to the report.
    internal static string? XmlText(string? s)
        => s is null ? null : new string(s.Where(c => XmlConvert.IsXmlChar(c) || char.IsSurrogate(c)).ToArray());

    /// <summary>
    /// A null value is written as an empty attribute.
    /// </summary>
    private static void Property(XmlWriter w, string name, string value)
    {
        w.WriteStartElement("property");
        w.WriteAttributeString("name", name);
        w.WriteAttributeString("value", value ?? "");
        w.WriteEndElement();
    }

    /// <summary>
    /// Builds one text line per finding. For example, level "warning", message "x", LogicalId
    /// "Main", Network 2 and File "a.xml" give "[WARNING] x (Main, network 2) — a.xml". The network
    /// is shown only when LogicalId is set.
    /// </summary>
    private static string Line(AnalysisFinding f)
        => "[" + f.Level.ToUpperInvariant() + "] " + f.Message + (f.LogicalId != null ? " (" + f.LogicalId + (f.Network is int n ? ", network " + n : "") + ")" : "")
           + (f.File != null ? " — " + f.File : "") + (f.BaselineState == "unchanged" ? " [in baseline]" : "");

    /// Markdown for a PR comment / step summary: a count per level, then at most maxRows findings;
    /// the JSON and SARIF carry the rest.
    public static string Markdown(AnalysisReport r, string failOn, string? sourceRoot, int maxRows = 100)
    {
        // The headline counts findings that meet the threshold, taken from the report's own
        // CountFailing.
        var failing = r.CountFailing(failOn);
        var verdict = failing > 0 ? $"FAILED — {failing} finding(s) at or above {failOn}" : "passed";
        var sb = new StringBuilder();
        // With fail-on "none", the heading says so, so that a pass is not read as meaning there
        // were no findings.
        sb.Append("### ").Append(r.Title).Append(": ").Append(verdict).Append(failOn == "none" ? " (fail-on: none)" : "").Append('\n').Append('\n');
        if (r.Verdict != null)
        {
            sb.Append("Verdict: **").Append(r.Verdict.ToUpperInvariant()).Append("**")
              .Append(r.Verdict == "inconclusive" ? " — at least one check could not run; this is not a pass." : "").Append("\n\n");
        }
        sb.Append("| Level | Findings |\n|---|---|\n");
        // Levels are listed in the reverse of Levels.Ordered, with a row for every level even when
        // its count is zero.
        foreach (var level in Levels.Ordered.Reverse())
            sb.Append("| ").Append(level).Append(" | ").Append(r.Findings.Count(f => f.Level == level)).Append(" |\n");
        if (r.Findings.Any(f => f.BaselineState == "unchanged"))
            sb.Append('\n').Append(r.Findings.Count(f => f.BaselineState == "unchanged")).Append(" finding(s) already in the baseline do not fail the build.\n");
        // With no findings, the counts table is still written, but the findings table is not.
        if (r.Findings.Count == 0) return sb.Append("\nNo findings.\n").ToString();
        sb.Append("\n| Level | Rule | Location | Message |\n|---|---|---|---|\n");
        // Highest rank first, then rule id by ordinal order, so the cut at maxRows drops the
        // lowest-ranked findings.
        var rows = r.Findings.OrderByDescending(f => Levels.Rank(f.Level)).ThenBy(f => f.RuleId, StringComparer.Ordinal).ToList();
        foreach (var f in rows.Take(maxRows))
        {
            var loc = f.LogicalId ?? f.LogicalName ?? f.Subject ?? "";
            // The location chains id, name or subject, then " nw 3" for network 3, then the file
            // in parentheses.
            if (f.Network.HasValue) loc += " nw " + f.Network;
            if (f.File != null) loc += " (" + f.File + ")";
            sb.Append("| ").Append(f.Level).Append(f.BaselineState == "unchanged" ? " (baseline)" : "").Append(" | ")
              .Append(Cell(f.RuleId)).Append(" | ").Append(Cell(loc)).Append(" | ").Append(Cell(f.Message)).Append(" |\n");
        }
        // For example, with 130 findings and maxRows 100, the note reads "… 30 more".
        if (rows.Count > maxRows) sb.Append("\n… ").Append(rows.Count - maxRows).Append(" more (see the SARIF/JSON output).\n");
        return sb.ToString();
    }

    /// <summary>
    /// Removes carriage returns, turns newlines into spaces and escapes pipes, so a value cannot
    /// break or split a table cell.
    /// </summary>
    private static string Cell(string? s) => (s ?? "").Replace("\r", "").Replace("\n", " ").Replace("|", "\\|");

    /// The native JSON document: counts, rules and findings, plus the command's own native payload.
    public static JObject Json(AnalysisReport r, string failOn, string? sourceRoot)
    {
        var findings = new JArray();
        foreach (var f in r.Findings)
        {
            // Message, subject and key are always present, as JSON null when unset. The other
            // fields below are added only when they have a value.
            var o = new JObject
            {
                ["rule"] = f.RuleId, ["level"] = f.Level, ["message"] = f.Message,
                ["subject"] = f.Subject, ["key"] = f.Key, ["fingerprint"] = f.Fingerprint
            };
            if (f.LogicalId != null) o["id"] = f.LogicalId;
            if (f.Network.HasValue) o["network"] = f.Network.Value;
            // Only the URI is kept here; whether it is relative to the source root is not
            // recorded, unlike SARIF's uriBaseId.
            if (ArtifactUri(f, sourceRoot, out _) is { } file) o["file"] = file;
            if (f.BaselineState != null) o["baseline_state"] = f.BaselineState;
            if (f.Properties.Count > 0) o["properties"] = f.Properties.DeepClone();
            // Each finding carries its own pass or fail under the threshold, matching the
            // top-level "failing" count.
            o["fails"] = f.Counts(failOn);
            findings.Add(o);
        }
        var doc = new JObject
        {
            ["schema"] = "jalrolin.analyze/1",
            ["command"] = r.Command,
            ["title"] = r.Title,
            ["jalrolin_version"] = ProductInfo.Version,
            ["fail_on"] = failOn,
            ["failing"] = r.CountFailing(failOn),
            ["counts"] = new JObject(Levels.Ordered.Reverse().Select(l => new JProperty(l, r.Findings.Count(f => f.Level == l)))),
            ["rules"] = new JArray(r.Rules.Select(x => new JObject { ["id"] = x.Id, ["title"] = x.Title, ["kb"] = x.Kb })),
            ["findings"] = findings
        };
        if (r.Verdict != null) doc["verdict"] = r.Verdict;
        // The command's native payload is deep-cloned into the document rather than shared with
        // the report.
        if (r.Native != null) doc["native"] = r.Native.DeepClone();
        return doc;
    }
}
