/*
 * Holds the outcome of a lint pass over SCL source: the units found and the issues raised. Issues
 * enter only through Add, so every issue carries its unit, optional line, severity, rule and text
 * together. Errors and Warnings are counted from the issue list on every call, and Blocks turns
 * those counts into a pass or fail. Ordered fixes one sort order that both Render and ToJson use,
 * so the text and JSON reports list issues identically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JalroLin.Core.Generation.Templates
{
    public sealed class SclUnit
    {
        public string Kind;
        public int Line;
        public int EndLine;
        public bool Closed;
        internal bool Nested;
        internal bool Stray;
        internal string Header;
        internal string Text;
        internal int Start;
        internal int End;
        public string Name = "";
    }

    public sealed class SclLintIssue
    {
        public string Unit;        // null for a source-level issue
        public int? Line;
        public string Severity;    // "error"|"warning"|"info"
        public string Rule;
        public string Text;
        public override string ToString()
        {
            return string.Format("{0,-7} {1,-9} {2}: {3}: {4}",
                Severity, Line.HasValue ? "line " + Line : "", Unit ?? "(source)",
                Rule, Text);
        }
    }

    public sealed class SclLintResult
    {
        public readonly List<SclUnit> Units = new List<SclUnit>();
        public readonly List<SclLintIssue> Issues = new List<SclLintIssue>();

        /// <summary>
        /// Severity is matched as an exact string, so any value other than "error" or "warning",
        /// including a misspelling, counts toward neither total.
        /// </summary>
        public int Errors { get { return Issues.Count(i => i.Severity == "error"); } }
        public int Warnings { get { return Issues.Count(i => i.Severity == "warning"); } }
        /// <summary>
        /// Errors always block; warnings block only when acceptWarnings is false. With 0 errors and
        /// 2 warnings, Blocks(true) is false and Blocks(false) is true.
        /// </summary>
        public bool Blocks(bool acceptWarnings) { return Errors > 0 || (!acceptWarnings && Warnings > 0); }

        internal void Add(string unit, int? line, string severity, string rule, string text)
        {
            Issues.Add(new SclLintIssue { Unit = unit, Line = line, Severity = severity, Rule = rule, Text = text });
        }

        public IEnumerable<SclLintIssue> Ordered()
        {
            // Issues without a line map to int.MaxValue and sort after every numbered line. Within
            // a line, errors come before warnings and warnings before all other severities, then
            // rules sort ordinally; OrderBy is stable, so exact ties keep insertion order.
            return Issues.OrderBy(i => i.Line ?? int.MaxValue)
                         .ThenBy(i => i.Severity == "error" ? 0 : i.Severity == "warning" ? 1 : 2)
                         .ThenBy(i => i.Rule, StringComparer.Ordinal);
        }

        public string Render()
        {
            var sb = new StringBuilder();
            sb.Append(string.Format("{0} unit(s)", Units.Count));
            if (Units.Count > 0)
                sb.Append(": " + string.Join(", ", Units.Select(u =>
                    string.Format("{0} \"{1}\" (line {2})", u.Kind, u.Name, u.Line))));
            // The info count is the remainder. With 5 issues, 2 errors and 1 warning, the count
            // reads 2 info(s), whatever severity strings those two carry.
            sb.Append(string.Format("\n{0} error(s), {1} warning(s), {2} info(s)\n",
                Errors, Warnings, Issues.Count - Errors - Warnings));
            // Each issue line comes from SclLintIssue.ToString, indented by two spaces.
            foreach (var i in Ordered()) sb.Append("  ").Append(i).Append('\n');
            return sb.ToString();
        }

        public Newtonsoft.Json.Linq.JObject ToJson()
        {
            return new Newtonsoft.Json.Linq.JObject
            {
                ["units"] = new Newtonsoft.Json.Linq.JArray(Units.Select(u => new Newtonsoft.Json.Linq.JObject
                {
                    ["kind"] = u.Kind, ["name"] = u.Name, ["line"] = u.Line, ["closed"] = u.Closed
                })),
                ["errors"] = Errors,
                ["warnings"] = Warnings,
                ["issues"] = new Newtonsoft.Json.Linq.JArray(Ordered().Select(i => new Newtonsoft.Json.Linq.JObject
                {
                    ["unit"] = i.Unit, ["line"] = i.Line, ["severity"] = i.Severity,
                    ["rule"] = i.Rule, ["text"] = i.Text
                }))
            };
        }
    }
}
