using System.Text;
using Newtonsoft.Json.Linq;
using JalroLin.Core;

namespace JalroLin.Core.Generation.Templates;

/// <summary>
/// A "unit" of generated ST: a DB / FB / FC / OB, with its header name, its 1-based start/end lines and
/// whether it actually closed with END_DB/END_FB/... (<see cref="SclValidator"/>'s brace-only balance check
/// cannot tell an unterminated <c>DATA_BLOCK n</c> from one that happens to have balanced braces).
/// </summary>
public sealed class SclUnit
{
    public string Kind;                       // DataBlock | FunctionBlock | Function | OrganizationBlock
    public string Name = "";
    public int Line;                          // 1-based, inclusive
    /// <summary>
    /// EndLine is only meaningful alongside Closed; an unclosed unit may report its header line as
    /// its end.
    /// </summary>
    public int EndLine;                       // 1-based, inclusive (== Line when nothing follows but no close keyword was found)
    public bool Closed;                       // the matching END_DB / END_FB / … was found
    internal bool Nested;                     // opened while another unit (of any kind) was still open — "DATA_BLOCK _b FB 10" inside an FUNCTION
    internal bool Stray;                      // an END_DATA_BLOCK / END_FUNCTION_BLOCK / … with no matching open unit
    internal string Header;                   // the raw matched keyword text ("DATA_BLOCK _b FB 10", "end_data_block", …)
    internal string Text;                     // full unit text from header through END (quick-fix material)
    /// <summary>
    /// Offsets are character indexes into the whole source, not into Text, and End is set when the
    /// unit closes.
    /// </summary>
    internal int Start, End;                  // absolute char offsets of the header match and of the end at close time
}

public sealed class SclLintIssue
{
    public string Unit;                       // unit name ("" for input-level issues)
    public int? Line;                         // 1-based absolute line in the source, or null
    public string Severity;                   // error | warning | info
    public string Rule;
    public string Text;

    public override string ToString() =>
        $"{Severity,-7} {(Line is { } l ? "line " + l : ""),-9} {Unit ?? "(source)"}: {Rule}: {Text}";
}

/// <summary>
/// The result of linting the SCL a generator produced. Self-contained (no SCL-compiler dependency) so it
/// can run anywhere the generator component is loaded — the CLI, the agent tool, the fake target, a test.
/// </summary>
public sealed class SclLintResult
{
    public readonly List<SclUnit> Units = new();
    public readonly List<SclLintIssue> Issues = new();

    public int Errors => Issues.Count(i => i.Severity == "error");
    public int Warnings => Issues.Count(i => i.Severity == "warning");
    /// <summary>
    /// Errors always block; warnings block only when the caller does not accept them.
    /// </summary>
    public bool Blocks(bool acceptWarnings) => Errors > 0 || (!acceptWarnings && Warnings > 0);

    internal void Add(string unit, int? line, string severity, string rule, string text) =>
        Issues.Add(new SclLintIssue { Unit = unit, Line = line, Severity = severity, Rule = rule, Text = text });

    /// <summary>Issues in source order (lines first, then any unit-less input problems at the end).</summary>
    public IEnumerable<SclLintIssue> Ordered() =>
        Issues.OrderBy(i => i.Line ?? int.MaxValue).ThenBy(i => i.Severity == "error" ? 0 : i.Severity == "warning" ? 1 : 2).ThenBy(i => i.Rule, StringComparer.Ordinal);

    public string Render()
    {
        var sb = new StringBuilder();
        sb.Append($"{Units.Count} unit(s)");
        if (Units.Count > 0) sb.Append(": " + string.Join(", ", Units.Select(u => $"{u.Kind} \"{u.Name}\" (line {u.Line})")));
        // Anything that is neither error nor warning is counted as info, so an unexpected severity
        // string still lands there.
        sb.Append($"\n{Errors} error(s), {Warnings} warning(s), {Issues.Count - Errors - Warnings} info(s)\n");
        foreach (var i in Ordered()) sb.Append("  ").Append(i).Append('\n');
        return sb.ToString();
    }

    public JObject ToJson() => new()
    {
        ["units"] = new JArray(Units.Select(u => new JObject { ["kind"] = u.Kind, ["name"] = u.Name, ["line"] = u.Line, ["closed"] = u.Closed })),
        ["errors"] = Errors, ["warnings"] = Warnings,
        ["issues"] = new JArray(Ordered().Select(i => new JObject { ["unit"] = i.Unit, ["line"] = i.Line, ["severity"] = i.Severity, ["rule"] = i.Rule, ["text"] = i.Text })),
    };
}
