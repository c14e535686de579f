using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;
using JalroLin.Core.Audit;
using JalroLin.Core.Serialization;
using JalroLin.Core.Verification;

namespace JalroLin.Agent.Analyze;

/// <summary>
/// <c>torvenex-agent analyze …</c> — deterministic CI analysis over TORVENEX indexes
/// (see AA-AnalyzeCli.md). Runs with no TIA Portal and no licence, on
/// JalroLin.Core only. Exit codes: 0 success, 1 findings at/above --fail-on,
/// 2 usage/input error. Scratch caches that the command had to create
/// (export folders scanned on demand) are removed before exit.
/// </summary>
internal static class AnalyzeCommand
{
    public const int Ok = 0;
    public const int Findings = 1;
    public const int Usage = 2;

    public static readonly string[] Formats = ["json", "sarif", "junit", "md"];

    public const string Help = """
        torvenex-agent analyze audit|diff|verify — CI front-end (no TIA Portal, no licence)

          analyze audit  --torvenex <cache|exports> [--baseline <cache|exports>] [--profile base|style]
          analyze diff   --baseline <cache|exports> --torvenex <cache|exports> [--filter <id text>]
          analyze verify --baseline <cache|exports> --torvenex <cache|exports> [--targets A,B*]
                         [--interface-delta A] [--allow-attribute-changes A,B.member]
          common: [--format json|sarif|junit|md[,…]] [--out <file, or folder for several formats>]
                  [--fail-on error|warning|note|none] [--source-root <dir>]

        <cache|exports>  a .torvenex cache (index.jsonl), or a folder of SIMATIC ML exports (scanned
                         into a temporary cache first).
        audit --baseline only findings that are new against the baseline fail the build.
        --fail-on        lowest level that fails the build (default error). audit: error/warning/
                         note = the finding's severity; diff: every change is a note; verify: a failed
                         or INCONCLUSIVE check is an error, a check warning is a warning.
        --source-root    SARIF/JSON file paths are made relative to it (default: current folder).
        --format         default md. Several formats need --out <folder>: jalrolin-<analysis>.<ext>.

        EXIT CODES  0 ok · 1 findings at or above --fail-on · 2 usage or input error
        """;

    /// <summary>Dispatches argv[1]; returns the process exit code (0/1/2).</summary>
    public static int Run(Torvenex.VerbArgs a, TextWriter stdout, TextWriter stderr)
    {
        // Every temporary cache created by Load is recorded here, so the finally block can delete
        // it on every exit path, including usage errors thrown after a scan.
        var scratch = new List<string>();
        try
        {
            var verb = a.Positional.FirstOrDefault();
            if (verb == null || verb == "help")
            {
                stderr.WriteLine(Help);
                return Usage;
            }

            // Options are all validated before any input is loaded, so a bad --fail-on or --format
            // fails fast with exit 2 and no folder gets scanned.
            var failOn = Levels.ParseFailOn(a.GetString("fail-on", null));
            // Blank entries are dropped and duplicates merged, so "json,,JSON" counts as one
            // format and cannot trigger the several-formats rule.
            var formats = (a.GetString("format", null) ?? "md").Split(',')
                .Select(f => f.Trim().ToLowerInvariant()).Where(f => f.Length > 0).Distinct().ToList();
            foreach (var f in formats)
                if (Array.IndexOf(Formats, f) < 0)
                    throw new ArgumentException($"unknown --format '{f}' (json, sarif, junit, md)");
            // This is reached only when --format holds nothing but commas or spaces, because the
            // default "md" applies only when the option is absent.
            if (formats.Count == 0) throw new ArgumentException("--format is empty");
            var outArg = a.GetString("out", null);
            // With several formats and no --out, the reports would be concatenated on stdout with
            // no way to split them again.
            if (formats.Count > 1 && outArg == null)
                throw new ArgumentException("several --format values need --out <folder>");
            var sourceRoot = a.GetString("source-root", null) ?? Directory.GetCurrentDirectory();

            AnalysisReport report;
            switch (verb)
            {
                case "audit":
                    var snapshot = Load(Required(a, "torvenex"), scratch, stderr);
                    // The pattern binds the option only when it is present, so audit without
                    // --baseline passes null and every finding keeps a null baseline state.
                    var baseline = a.GetString("baseline", null) is { } b ? Load(b, scratch, stderr) : null;
                    report = Analyzers.Audit(snapshot, a.GetString("profile", null) ?? "base", baseline);
                    break;
                case "diff":
                    report = Analyzers.Diff(
                        Load(Required(a, "baseline"), scratch, stderr),
                        Load(Required(a, "torvenex"), scratch, stderr),
                        a.GetString("filter", null));
                    break;
                case "verify":
                    var decl = new VerifyDeclaration
                    {
                        Targets = List(a, "targets"),
                        InterfaceDelta = List(a, "interface-delta"),
                        AttributeChanges = List(a, "allow-attribute-changes"),
                    };
                    report = Analyzers.Verify(
                        Load(Required(a, "baseline"), scratch, stderr),
                        Load(Required(a, "torvenex"), scratch, stderr), decl);
                    break;
                default:
                    throw new ArgumentException($"unknown analysis '{verb}' (audit, diff, verify)");
            }

            foreach (var format in formats)
            {
                var text = ReportWriters.Write(format, report, failOn, sourceRoot);
                if (outArg == null)
                {
                    stdout.Write(text);
                }
                else
                {
                    // An --out naming an existing folder always gets the generated
                    // jalrolin-<analysis>.<ext> name, even for one format; otherwise --out is taken
                    // as the file path.
                    var path = formats.Count == 1 && !Directory.Exists(outArg)
                        ? outArg
                        : Path.Combine(outArg, $"jalrolin-{verb}{ReportWriters.Extension(format)}");
                    var dir = Path.GetDirectoryName(Path.GetFullPath(path));
                    // GetDirectoryName returns empty or null for a root path, so the directory is
                    // created only when there is one to create.
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // UTF-8 without BOM for every format: SARIF and JSON viewers (and the
                    // --source-root paths in them) are happier without one.
                    File.WriteAllText(path, text, new System.Text.UTF8Encoding(false));
                    stderr.WriteLine($"wrote {path}");
                }
            }

            // The exit code counts only findings at or above --fail-on that are not "unchanged"
            // against a baseline, so --fail-on none always gives 0 here.
            var failing = report.CountFailing(failOn);
            stderr.WriteLine($"{report.Title}: {report.Findings.Count} finding(s), {failing} at or above {failOn}"
                             + (report.Verdict != null ? $"; verdict {report.Verdict}" : "") + ".");
            return failing > 0 ? Findings : Ok;
        }
        catch (Exception ex)
        {
            // ArgumentException marks a usage or input problem and is printed bare; any other
            // exception gets a "could not analyze" prefix, but both map to exit code 2.
            stderr.WriteLine($"torvenex-agent analyze: " +
                (ex is ArgumentException ? "" : "could not analyze: ") + ex.GetBaseException().Message);
            return Usage;
        }
        finally
        {
            foreach (var dir in scratch)
            {
                // Cleanup errors are swallowed so that a locked temporary file cannot replace the
                // real exit code or hide the original error.
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }

    private static string Required(Torvenex.VerbArgs a, string key)
        => a.GetString(key, null) is { Length: > 0 } v && v != "true"
            ? v : throw new ArgumentException($"missing --{key} <cache|exports>");

    private static List<string> List(Torvenex.VerbArgs a, string key)
        => (a.GetString(key, null) ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

    /// <summary>
    /// Resolves a command's input into an open index: a .torvenex cache directory (index.jsonl),
    /// a folder of SIMATIC ML exports (scanned into a temporary cache, recorded in
    /// <paramref name="scratch"/> for cleanup), or a project .torvenex containing .torvenex/.
    /// </summary>
    internal static TorvenexIndex Load(string path, List<string> scratch, TextWriter log)
    {
        var full = Path.GetFullPath(path);
        // The order of checks matters: an existing cache wins over scanning, so a cache folder
        // that also contains XML is never rescanned.
        if (File.Exists(Path.Combine(full, "index.jsonl"))) return TorvenexIndex.Open(full);
        if (Directory.Exists(full) && HasExports(full))
        {
            // A fresh GUID folder per input keeps the baseline and candidate scans of one run
            // apart; it is registered before scanning so a failed scan is still removed.
            var scratchDir = Path.Combine(Path.GetTempPath(), "jalrolin-analyze-" + Guid.NewGuid().ToString("N"));
            scratch.Add(scratchDir);
            var report = ProjectScanner.Scan(full, scratchDir, null);
            log.WriteLine($"scanned {full}: {report.CountsByType.Values.Sum()} PLC artifact(s), " +
                          $"{report.HmiArtifactCount} HMI artifact(s), {report.Failures.Count} failure(s)");
            return TorvenexIndex.Open(scratchDir);
        }
        var nested = Path.Combine(full, ".torvenex", "index.jsonl");
        if (File.Exists(nested)) return TorvenexIndex.Open(Path.Combine(full, ".torvenex"));
        // This is thrown as ArgumentException, so an unusable path is reported as an input error
        // with exit code 2.
        throw new ArgumentException($"{path}: neither a .torvenex cache (index.jsonl) nor a folder of SIMATIC ML exports (*.xml)");
    }

    private static bool HasExports(string dir)
        => Directory.EnumerateFiles(dir, "*.xml", SearchOption.AllDirectories)
            .Any(f => f.IndexOf($"{Path.DirectorySeparatorChar}.torvenex{Path.DirectorySeparatorChar}", StringComparison.Ordinal) < 0);
}

/// <summary>Severity ladder shared by every analysis command and report format.</summary>
internal static class Levels
{
    public const string Note = "note";
    public const string Warning = "warning";
    public const string Error = "error";
    public const string None = "none";

    /// <summary>
    /// The array order is the rank: note 0, warning 1, error 2. Any unknown level ranks -1.
    /// </summary>
    public static readonly string[] Ordered = [Note, Warning, Error];
    public static int Rank(string level) => Array.IndexOf(Ordered, level);

    public static string ParseFailOn(string? s)
    {
        var v = (s ?? Error).Trim().ToLowerInvariant();
        if (v == "info") v = Note;                 // SARIF vocabulary, accepted as an alias
        // "none" is accepted although it has no rank, and it turns AtOrAbove off completely.
        if (v != None && Rank(v) < 0)
            throw new ArgumentException($"--fail-on must be error, warning, note or none (got '{s}')");
        return v;
    }

    /// <summary>
    /// A finding level outside the ladder ranks -1, so it never fails the build.
    /// </summary>
    public static bool AtOrAbove(string level, string failOn) => failOn != None && Rank(level) >= Rank(failOn);
}

/// <summary>A rule as it appears in SARIF (<c>tool.driver.rules</c>) and the reports.</summary>
internal sealed class AnalysisRule
{
    public string Id = null!;
    public string Title = null!;
    public string? Help;
    public string? Kb;     // AA-AuditRules.md anchor, e.g. "style-codegen-auto-partial"
}

/// <summary>
/// One analysis result, normalized across analyzers: rule + SARIF level + message,
/// the stable <see cref="Fingerprint"/> (baseline identity: message ids / names, never
/// file paths or indexes), a repo-relative file:line location plus a logical one
/// (program / family / type / tag), and optional code-flow context.
/// </summary>
internal sealed class AnalysisFinding
{
    public string RuleId = null!;
    public string Level = null!;
    public string Message = null!;
    public string? Subject;
    public string? Key;
    public string? Fingerprint;
    // Location (any subset) — see Locator for how they are derived.
    public string? File;            // relative to ExportRoot when it is under it
    public string? ExportRoot;      // absolute
    public string? LogicalName;     // "PlantTags/GlobalDB"
    public string? LogicalId;
    public string? LogicalKind;     // function | type | variable | resource | module
    public int? Network;            // 1-based
    // Baseline state for audit (null = no baseline applied).
    public string? BaselineState;   // new | unchanged

    /// <summary>Whether this finding counts toward the exit code for a --fail-on level.</summary>
    public bool Counts(string failOn) => BaselineState != "unchanged" && Levels.AtOrAbove(Level, failOn);

    /// <summary>Analyzer-native extras (confidence, evidence, step counts, details…).</summary>
    public JObject Properties = [];
}

/// <summary>
/// A complete analysis run, ready to serialize: the analytic doc's
/// audit.v1 / diff.v1 / verify.v1 shape <b>nested</b> as <see cref="Native"/>
/// (so automation written against the analytic doc keeps working), plus the
/// normalized findings and rules the SARIF/JUnit/Markdown writers share.
/// </summary>
internal sealed class AnalysisReport
{
    /// <summary>"audit" | "diff" | "verify".</summary>
    public string Command = null!;
    /// <summary>Suite/document title: "JalroLin audit (base)", "JalroLin diff", "JalroLin verify gate".</summary>
    public string Title = null!;
    public JToken Native = null!;
    public string? Verdict;          // verify: admitted | blocked
    public List<AnalysisRule> Rules = [];
    public List<AnalysisFinding> Findings = [];

    public int CountFailing(string failOn) => Findings.Count(f => f.Counts(failOn));
}
