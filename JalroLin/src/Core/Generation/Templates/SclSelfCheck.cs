/*
 * Checks generated SCL source text and reports findings, either as plain strings or as a lint
 * result. The public methods first normalise line endings with Lf and then work on Strip's output,
 * where comments and string contents are gone but line breaks outside string literals remain, so
 * regex offsets can be turned into line numbers with LineAt. Check validates a single function
 * block against the naming rules and, when given, a template's members. Lint splits the text into
 * units with Units and runs LintUnit on each. Declarations, CaseLabels and InVarSection are shared
 * helpers, and the class keeps no mutable state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace JalroLin.Core.Generation.Templates
{
    /// <summary>
    /// Consistency checker for generated SCL: (1) the SCL text against the
    /// platform rules, (2) SCL ↔ template.json.
    /// </summary>
    public static class SclSelfCheck
    {
        /// <summary>
        /// A name passes only when it starts with one of these prefixes and the next character is
        /// upper case: FB_Pump passes, while FB_pump and FB_ alone fail. Check and the style check
        /// in LintUnit both use this list, and their messages join it with '/'.
        /// </summary>
        public static readonly string[] FbPrefixes = new[] { "FB_" };

        /// <summary>
        /// Parts that start with an upper-case letter, followed by letters and digits, joined by
        /// single underscores: CmdStart and Cmd_Start match, while cmdStart, Cmd__Start and Cmd_
        /// don't.
        /// </summary>
        static readonly Regex MemberName = new Regex(@"^[A-Z][A-Za-z0-9]*(_[A-Za-z0-9]+)*$");

        // `"Name" : Type` or `Name : Type` (optionally `{ OriginalTagName := 'X'}`)
        static readonly Regex DeclRx = new Regex(
            @"^\s*""?([A-Za-z_][A-Za-z0-9_]*)""?\s*(?:\{[^}]*\})?\s*:\s*([^;:=]+?)\s*(?::=.*)?;?\s*$");

        /// <summary>One declared variable/type member.</summary>
        public sealed class Declaration
        {
            /// <summary>
            /// Name as declared, without its quotes.
            /// </summary>
            public string Name;
            /// <summary>
            /// Type text between the colon and any ':=' initialiser, trimmed: 'Speed : Real :=
            /// 0.0;' gives Real.
            /// </summary>
            public string Type;
            /// <summary>
            /// Upper-cased section keyword as matched by Declarations, such as VAR_INPUT or VAR
            /// CONSTANT; LintUnit compares against exactly these spellings.
            /// </summary>
            public string Section;
        }

        // Line endings normalized to LF.
        internal static string Lf(string s)
        {
            // CRLF is replaced before lone CR so that one CRLF becomes one LF, not two:
            // "a\r\nb\rc" becomes "a\nb\nc". Null passes through unchanged.
            return s == null ? null : s.Replace("\r\n", "\n").Replace('\r', '\n');
        }

        // Removes comments and string contents, keeping line structure.
        public static string Strip(string scl)
        {
            scl = Lf(scl);
            var sb = new StringBuilder(scl.Length);
            for (int i = 0; i < scl.Length; i++)
            {
                char c = scl[i];
                // n is '\0' at the last character, so two-character openers can't match past the
                // end.
                char n = i + 1 < scl.Length ? scl[i + 1] : '\0';
                // A line comment is dropped up to its newline. The inner loop stops on the newline
                // and the outer increment skips it, so exactly one LF is emitted in its place.
                if (c == '/' && n == '/')
                {
                    while (i < scl.Length && scl[i] != '\n') i++;
                    sb.Append('\n');
                }
                else if (c == '(' && n == '*')
                {
                    // Skip the opener, copy only the newlines of the comment body, then step onto
                    // the ')' so that the outer increment moves past the closer.
                    i += 2;
                    while (i + 1 < scl.Length && !(scl[i] == '*' && scl[i + 1] == ')'))
                    {
                        if (scl[i] == '\n') sb.Append('\n');
                        i++;
                    }
                    i++;
                }
                else if (c == '/' && n == '*')
                {
                    i += 2;
                    while (i + 1 < scl.Length && !(scl[i] == '*' && scl[i + 1] == '/'))
                    {
                        if (scl[i] == '\n') sb.Append('\n');
                        i++;
                    }
                    i++;
                }
                else if (c == '\'')
                {
                    // A string literal collapses to the empty literal '', so later regexes can't
                    // see keywords, ';' or '#' inside it. The loop stops on the closing quote,
                    // which the outer increment then skips.
                    i++;
                    while (i < scl.Length && scl[i] != '\'') i++;
                    sb.Append("''");
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Variable declarations per section.</summary>
        public static List<Declaration> Declarations(string scl)
        {
            scl = Lf(scl);
            var list = new List<Declaration>();
            // section is null outside any VAR block. nested counts the open Struct-typed members
            // whose fields must not be listed.
            string section = null;
            int nested = 0;
            foreach (var raw in Strip(scl).Split('\n'))
            {
                string line = raw.Trim();
                // Keywords are matched on the upper-cased copy, while names are taken from the
                // original line.
                string up = line.ToUpperInvariant();
                if (section == null)
                {
                    // A section header only counts while no section is open, and lines outside
                    // sections are ignored. The alternation tries VAR CONSTANT and the VAR_ forms
                    // before bare VAR.
                    var m = Regex.Match(up, @"^(VAR_INPUT|VAR_OUTPUT|VAR_IN_OUT|VAR_TEMP|VAR CONSTANT|VAR)\b");
                    if (m.Success) { section = m.Groups[1].Value; nested = 0; continue; }
                    continue;
                }
                if (up.StartsWith("END_VAR")) { section = null; continue; }
                // Closes a nested struct. Members are collected again once nested is back to 0.
                if (up.StartsWith("END_STRUCT")) { nested--; continue; }
                var d = DeclRx.Match(line);
                if (d.Success)
                {
                    var type = d.Groups[2].Value.Trim();
                    // Only top-level members are collected. For 'Data : Struct' the entry Data is
                    // added, then its fields are skipped until the matching END_STRUCT.
                    if (nested == 0)
                        list.Add(new Declaration { Name = d.Groups[1].Value, Type = type, Section = section });
                    // Any type ending in Struct, in any letter case, opens a nesting level.
                    if (type.EndsWith("Struct", System.StringComparison.OrdinalIgnoreCase))
                        nested++;
                }
            }
            return list;
        }

        /// <summary>
        /// Checks a generated FB source against the naming and structure rules
        /// and, when a template is given, against its signals, parameters,
        /// commands, statuses, interlock and alarms.
        /// </summary>
        public static System.Collections.Generic.List<string> Check(string scl, EquipmentTemplate t = null)
        {
            scl = Lf(scl);
            var p = new System.Collections.Generic.List<string>();
            // Findings are plain messages, and an empty list means nothing was found. A blank
            // input stops with a single finding.
            if (string.IsNullOrWhiteSpace(scl)) { p.Add("empty SCL"); return p; }
            // The header, END and VERSION checks run on the stripped text, so commented-out lines
            // don't count.
            string b = Strip(scl);

            // The name must be quoted. An unquoted 'FUNCTION_BLOCK Name' is reported as a missing
            // header.
            var fb = Regex.Match(b, "FUNCTION_BLOCK\\s+\"([^\"]+)\"");
            if (!fb.Success) p.Add("no FUNCTION_BLOCK \"name\" header");
            else
            {
                string name = fb.Groups[1].Value;
                if (!FbPrefixes.Any(x => name.StartsWith(x, System.StringComparison.Ordinal) && name.Length > x.Length && char.IsUpper(name[x.Length])))
                    p.Add("FB name '" + name + "' must be " + string.Join("/", FbPrefixes) + " + PascalCase, e.g. FB_Pump");
                // Compared ordinally, so a name that differs from the template's fb only in case
                // is still reported.
                if (t != null && !string.Equals(name, t.Fb, System.StringComparison.Ordinal))
                    p.Add("FB name '" + name + "' differs from template fb '" + t.Fb + "'");
            }
            // END_FUNCTION_BLOCK must stand alone on its line.
            if (!Regex.IsMatch(b, @"^\s*END_FUNCTION_BLOCK\s*$", RegexOptions.Multiline)) p.Add("no END_FUNCTION_BLOCK");
            // The first VERSION line must be digits.digits, such as 0.1; a value like 0.1.0 is
            // reported.
            var ver = Regex.Match(b, @"^\s*VERSION\s*:\s*(\S+)\s*$", RegexOptions.Multiline);
            if (!ver.Success) p.Add("no VERSION line");
            else if (!Regex.IsMatch(ver.Groups[1].Value, @"^\d+\.\d+$"))
                p.Add("VERSION '" + ver.Groups[1].Value + "' must be two-part (x.y): knowledge/simatic-ml/version-must-be-two-part.md");

            // Declarations strips the text itself, so the unstripped source is passed here.
            var decls = Declarations(scl);
            // Names are compared case-insensitively, so 'Speed' and 'speed' are reported as one
            // name declared twice.
            var names = new System.Collections.Generic.HashSet<string>(decls.Select(d => d.Name), System.StringComparer.OrdinalIgnoreCase);
            foreach (var g in decls.GroupBy(d => d.Name, System.StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                p.Add(string.Format("'{0}' declared {1} times", g.Key, g.Count()));
            foreach (var d in decls)
                if (!MemberName.IsMatch(d.Name)) p.Add(d.Section + " member '" + d.Name + "' must be PascalCase without a prefix, e.g. CmdStart");

            // Symbols used in the body (after the top-level BEGIN)
            var bodyStart = Regex.Match(b, @"^\s*BEGIN\s*$", RegexOptions.Multiline);
            // Without a BEGIN line, the whole text is scanned as the body.
            string body = bodyStart.Success ? b.Substring(bodyStart.Index) : b;
            // The lookbehind keeps the '#' of based and typed literals such as 16#FF or DINT#14
            // from being read as a symbol use. Each undeclared name is reported once.
            foreach (var m in Regex.Matches(body, @"(?<![A-Za-z0-9_#])#([A-Za-z_][A-Za-z0-9_]*)").Cast<Match>().Select(m => m.Groups[1].Value).Distinct(System.StringComparer.OrdinalIgnoreCase))
                if (!names.Contains(m)) p.Add("#" + m + " is used but not declared");

            // Tokens of letters and underscores only, upper-cased. END_IF and ELSIF are therefore
            // whole tokens and never count as IF.
            var words = Regex.Matches(body, @"\b[A-Za-z_]+\b").Cast<Match>().Select(m => m.Value.ToUpperInvariant()).ToList();
            void Need(string param, string section, string what)
            {
                // An empty template field means nothing is required.
                if (string.IsNullOrEmpty(param)) return;
                var d = decls.FirstOrDefault(x => x.Name.Equals(param, System.StringComparison.OrdinalIgnoreCase));
                if (d == null) { p.Add(what + " '" + param + "' from template.json is not declared in fb.scl"); return; }
                // A null section accepts the member in any section.
                if (section != null && !d.Section.Equals(section, System.StringComparison.OrdinalIgnoreCase))
                    p.Add(what + " '" + param + "' must be in " + section + ", found in " + d.Section);
            }

            // Openers and closers are only counted, not matched by nesting: 2 IF and 1 END_IF give
            // 'unbalanced IF: 2 opened, 1 closed'.
            foreach (var kv in new[] { ("IF", "END_IF"), ("CASE", "END_CASE"), ("FOR", "END_FOR"), ("WHILE", "END_WHILE"), ("REPEAT", "END_REPEAT"), ("REGION", "END_REGION") })
            {
                string open = kv.Item1, close = kv.Item2;
                int o = words.Count(w => w == open), c = words.Count(w => w == close);
                // REPEAT is closed by UNTIL, so END_REPEAT is not what gets counted.
                if (open == "REPEAT") c = words.Count(w => w == "UNTIL");
                if (o != c) p.Add(string.Format("unbalanced {0}: {1} opened, {2} closed", open, o, c));
            }

            if (t != null)
            {
                // Direction 'I' requires VAR_INPUT, and any other direction requires VAR_OUTPUT.
                foreach (var s in t.Signals) Need(s.Param, s.Dir == 'I' ? "VAR_INPUT" : "VAR_OUTPUT", "signal " + s.Role);
                foreach (var parameter in t.Parameters) Need(parameter.Name, "VAR_INPUT", "parameter");
                foreach (var k in t.Commands) Need(k.Param, "VAR_INPUT", "command " + k.Name);
                foreach (var k in t.Statuses) Need(k.Param, "VAR_OUTPUT", "status " + k.Name);
                Need(t.Interlock, "VAR_INPUT", "interlock");
                foreach (var a in t.Alarms)
                    Need(a.Trigger, null, "alarm " + a.Id + " trigger"); // VAR_TEMP is enough
            }
            return p;
        }

        /// <summary>
        /// Parses an SCL source into its delimited units (comments and string
        /// contents stripped). The closer of a block that has no header is not
        /// taken for one — it is reported as a stray END_ instead of swallowing
        /// the block that follows it.
        /// </summary>
        public static System.Collections.Generic.List<SclUnit> Units(string scl)
        {
            scl = Lf(scl);
            var list = new System.Collections.Generic.List<SclUnit>();
            if (string.IsNullOrEmpty(scl)) return list;
            string b = Strip(scl);
            // Header and END matches are merged into one list ordered by position.
            // UnitHeader.ToString() returns only the pattern, so the options are given again.
            var events = Regex.Matches(b, UnitHeader.ToString(), RegexOptions.IgnoreCase | RegexOptions.Multiline).Cast<Match>()
                .Select(m => new { Pos = m.Index, Open = true, M = m })
                .Concat(Regex.Matches(b, UnitEnd.ToString(), RegexOptions.IgnoreCase | RegexOptions.Multiline).Cast<Match>()
                .Select(m => new { Pos = m.Index, Open = false, M = m }))
                .OrderBy(e => e.Pos).ToList();
            // cur is the unit currently open; only one level is tracked.
            SclUnit cur = null;
            foreach (var e in events)
            {
                string kind = e.M.Groups["kind"].Value.ToUpperInvariant();
                if (e.Open)
                {
                    // A header inside an open unit marks that unit Nested and is not listed
                    // itself.
                    if (cur != null) { cur.Nested = true; continue; }
                    // Start and Line refer to the stripped text b, not to the input.
                    cur = new SclUnit { Kind = kind, Name = e.M.Groups["name"].Value.Trim('"'), Header = e.M.Value, Line = LineAt(b, e.Pos), Start = e.Pos };
                    list.Add(cur);
                }
                else if (cur != null && cur.Kind == kind)
                {
                    // End is one past the closer keyword, so Text spans from the header through
                    // the closer.
                    cur.End = e.Pos + e.M.Length;
                    cur.EndLine = LineAt(b, e.Pos);
                    cur.Closed = true;
                    cur.Text = b.Substring(cur.Start, cur.End - cur.Start);
                    cur = null;
                }
                else
                    // A closer with no header, or with another kind inside: it
                    // must not eat the block that follows it as its body.
                    list.Add(new SclUnit { Kind = "END_" + kind, Line = LineAt(b, e.Pos), Start = e.Pos, Stray = true });
            }
            // An unclosed unit keeps End at 0 and Closed false, and its Text runs to the end of
            // the source. UnitAt treats End 0 as open-ended.
            if (cur != null) cur.Text = b.Substring(cur.Start);
            return list;
        }

        /// <summary>
        /// FUNCTION_BLOCK is listed before FUNCTION, and the blank required after the kind stops
        /// FUNCTION from matching inside FUNCTION_BLOCK. The name is either quoted text or a plain
        /// identifier.
        /// </summary>
        static readonly Regex UnitHeader = new Regex(
            @"^[ \t]*(?<kind>FUNCTION_BLOCK|FUNCTION|DATA_BLOCK|TYPE|ORGANIZATION_BLOCK)[ \t]+(?<name>""[^""\n]+""|[A-Za-z_][A-Za-z0-9_]*)(?<rest>[^\n]*)",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        /// <summary>
        /// Matches only at the start of a line. The \b after the kind rejects longer words that
        /// begin with a kind name.
        /// </summary>
        static readonly Regex UnitEnd = new Regex(
            @"^[ \t]*END_(?<kind>FUNCTION_BLOCK|FUNCTION|DATA_BLOCK|TYPE|ORGANIZATION_BLOCK)\b",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);

        /// <summary>Every block unit this lexer recognises.</summary>
        public static readonly string[] UnitKinds = { "FUNCTION_BLOCK", "FUNCTION", "DATA_BLOCK", "TYPE", "ORGANIZATION_BLOCK" };

        // A CASE label is an integer literal, an enumeration value, a bare
        // symbol or a quoted constant. Decimal and based integers,
        // T#2s / DINT#14 / 16#FF style typed literals, '#Name' / 'Name'
        // enumeration members, 'Tag_1' symbols and "quoted" constants are all
        // accepted, each token checked on its own.
        static readonly Regex LabelAtom = new Regex(
            @"^(?:[+-]?\d[\d_]*|\d+#[0-9A-Fa-f_]+|[A-Za-z_]+#[+-]?[0-9A-Fa-f_#.]+|#?[A-Za-z_][A-Za-z0-9_]*|""[^""]+"")$");

        /// <summary>
        /// Checks one SCL source end to end: its units, their declarations and
        /// their bodies. Every finding is returned in the result.
        /// </summary>
        public static SclLintResult Lint(string scl, bool styleCheck = false)
        {
            scl = Lf(scl);
            var r = new SclLintResult();
            if (string.IsNullOrWhiteSpace(scl)) { r.Add(null, null, "error", "empty", "the SCL text is empty"); return r; }
            // code is the same stripped text that Units works on, so unit offsets and the
            // empty-statement offsets refer to one string.
            string code = Strip(scl);
            var all = Units(scl);
            // Stray closers become findings, not units: an END_TYPE with no header gives 'END_TYPE
            // without a matching TYPE header'.
            r.Units.AddRange(all.Where(u => !u.Stray));
            foreach (var u in all.Where(u => u.Stray))
                r.Add(null, u.Line, "error", "stray-end", u.Kind + " without a matching " + u.Kind.Substring(4) + " header");
            if (r.Units.Count == 0)
                r.Add(null, null, "error", "no-unit", "no FUNCTION_BLOCK, FUNCTION, DATA_BLOCK, TYPE or ORGANIZATION_BLOCK header — this is not an SCL source TIA can generate blocks from");
            // Duplicate names are compared case-insensitively and reported at the line of the
            // second definition.
            foreach (var g in r.Units.Where(u => u.Name.Length > 0).GroupBy(u => u.Name, System.StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                r.Add(g.Key, g.ElementAt(1).Line, "error", "duplicate-unit", string.Format("'{0}' is defined {1} times in this source", g.Key, g.Count()));
            foreach (var u in r.Units) LintUnit(r, u, code, styleCheck);
            // Matches THEN, ELSE, DO or OF followed by ';' across blanks and line breaks. The
            // finding is attributed to the unit that contains the offset, or to none.
            foreach (Match m in Regex.Matches(code, @"\b(THEN|ELSE|DO|OF)[ \t\r\n]*;", RegexOptions.IgnoreCase))
                r.Add(UnitAt(r.Units, m.Index)?.Name, LineAt(code, m.Index), "error", "empty-statement",
                    "empty statement after " + m.Groups[1].Value.ToUpperInvariant() + " (';' right after it): the block editor accepts it, the SCL source compiler does not (knowledge/simatic-ml/editor-accepts-what-source-rejects.md)");
            return r;
        }

        /// <summary>
        /// Adds one unit's findings to r. Structural and declaration checks apply to every kind,
        /// while the BEGIN, symbol, balance and CASE checks apply only to units with a body.
        /// </summary>
        static void LintUnit(SclLintResult r, SclUnit u, string code, bool styleCheck)
        {
            // Line numbers are reported relative to the whole source.
            int LineOf(int offsetInUnit)
            {
                return LineAt(code, u.Start + offsetInUnit);
            }

            // Findings are labelled with the unit name, or with its kind when the name is empty. A
            // unit without Text is checked as empty.
            string where = u.Name.Length > 0 ? u.Name : u.Kind, text = u.Text ?? "";
            if (u.Nested)
                r.Add(where, u.Line, "error", "nested-unit", "another unit starts inside " + u.Kind + " '" + where + "' before END_" + u.Kind);
            if (!u.Closed)
                r.Add(where, u.Line, "error", "unclosed-unit", u.Kind + " '" + where + "' has no END_" + u.Kind);
            // Unlike Check, a missing VERSION is not reported here; only a present one that isn't
            // in x.y form is.
            var ver = Regex.Match(text, @"^[ \t]*VERSION[ \t]*:[ \t]*(\S+)[ \t]*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (ver.Success && !Regex.IsMatch(ver.Groups[1].Value, @"^\d+\.\d+$"))
                r.Add(where, LineOf(ver.Index), "error", "version-two-part", "VERSION '" + ver.Groups[1].Value + "' must be two-part (x.y): a three-part VERSION generates the block EMPTY (knowledge/simatic-ml/version-must-be-two-part.md)");
            // The header line needs ':' and a type after the name, e.g. FUNCTION "Scale" : Real.
            if (u.Kind == "FUNCTION" && !Regex.IsMatch(u.Header ?? "", @"^[ \t]*FUNCTION\b[ \t]*(""[^""]+""|[A-Za-z_]\w*)[ \t]*:[ \t]*\S", RegexOptions.IgnoreCase))
                r.Add(where, u.Line, "warning", "fc-return-type", "FUNCTION '" + where + "' declares no return type (FUNCTION \"" + where + "\" : Void)");
            if (u.Kind == "TYPE")
            {
                // The lazy match stops at the first END_STRUCT. The struct has members when some
                // line in it has a name, a colon and a type.
                var m = Regex.Match(text, @"\bSTRUCT\b(?<body>.*?)\bEND_STRUCT\b", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (m.Success && !Regex.IsMatch(m.Groups["body"].Value, @"(?m)^\s*""?[A-Za-z_][^:\n]*:\s*\S"))
                    r.Add(where, LineOf(m.Index), "error", "empty-struct", "TYPE '" + where + "' has no members: TIA reports 'A structure without components is not allowed'");
            }
            if (u.Kind == "ORGANIZATION_BLOCK")
                r.Add(where, u.Line, "info", "ob-event-class", "an SCL source cannot set an OB's event class: a new OB is generated as a program-cycle OB; Startup and interrupt OBs must be created in TIA Portal first (knowledge/standards/scl-language-limits.md)");

            // text is already stripped, and stripping it again leaves it unchanged.
            var decls = Declarations(text);
            foreach (var g in decls.GroupBy(d => d.Name, System.StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                r.Add(where, null, "error", "duplicate-member", string.Format("'{0}' is declared {1} times in {2}", g.Key, g.Count(), where));
            // Multi-word member names used without quotes: TIA's hasQuotes rule
            foreach (Match m in Regex.Matches(text, @"^[ \t]*(?<name>[A-Za-z_][A-Za-z0-9_]*(?:[ \t]+[A-Za-z_][A-Za-z0-9_]*)+)[ \t]*(\{[^}\n]*\})?[ \t]*:(?!=)", RegexOptions.Multiline))
            {
                // For example, 'Motor Speed : Real;' inside VAR_INPUT is reported as an unquoted
                // name.
                var head = Regex.Split(m.Groups["name"].Value.Trim(), @"[ \t]+");
                // Lines whose first word is a header or control keyword, such as VERSION or ELSE,
                // are not treated as declarations.
                if (new[] { "VAR", "VERSION", "TITLE", "AUTHOR", "FAMILY", "NAME", "BEGIN", "ELSE", "OF" }.Contains(head[0].ToUpperInvariant())) continue;
                // Declarations that use AT, and lines outside any VAR section or struct, are
                // skipped.
                if (head.Any(w => string.Equals(w, "AT", System.StringComparison.OrdinalIgnoreCase)) || !InVarSection(text, m.Index)) continue;
                string nm = string.Join(" ", head);
                r.Add(where, LineOf(m.Index), "error", "unquoted-name", "'" + nm + "' is not an identifier: quote it (\"" + nm + "\") in the declaration and every use (knowledge/simatic-ml/hasquotes-and-quoted-identifiers.md)");
            }
            if (styleCheck)
            {
                // These style rules run only when styleCheck is set, and they produce warnings
                // here.
                if (u.Kind == "FUNCTION_BLOCK" && !FbPrefixes.Any(x => u.Name.StartsWith(x, System.StringComparison.Ordinal) && u.Name.Length > x.Length && char.IsUpper(u.Name[x.Length])))
                    r.Add(where, u.Line, "warning", "style-fb-prefix", "FB name '" + u.Name + "' must be " + string.Join("/", FbPrefixes) + " + PascalCase, e.g. FB_Pump");
                if (u.Kind == "FUNCTION_BLOCK" || u.Kind == "FUNCTION")
                    foreach (var d in decls)
                        if (!MemberName.IsMatch(d.Name))
                            r.Add(where, null, "warning", "style-member-name", d.Section + " member '" + d.Name + "' must be PascalCase without a prefix, e.g. CmdStart");
            }

            // Body checks apply to the units that have one
            if (u.Kind != "FUNCTION_BLOCK" && u.Kind != "FUNCTION" && u.Kind != "ORGANIZATION_BLOCK") return;
            // Only a line holding BEGIN alone counts. DATA_BLOCK and TYPE units have already
            // returned above.
            var begin = Regex.Match(text, @"^[ \t]*BEGIN[ \t]*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (!begin.Success)
            {
                r.Add(where, u.Line, "error", "no-begin", u.Kind + " '" + where + "' has no BEGIN line");
                return;
            }
            int at = begin.Index;
            // body and the match offsets below are relative to the unit text, so at is added
            // before calling LineOf.
            string body = text.Substring(at);
            // The unit's own name also counts as declared.
            var names = new System.Collections.Generic.HashSet<string>(decls.Select(d => d.Name), System.StringComparer.OrdinalIgnoreCase) { u.Name };
            // Names declared in VAR CONSTANT; only these pass as CASE labels.
            var constants = new System.Collections.Generic.HashSet<string>(decls.Where(d => d.Section == "VAR CONSTANT").Select(d => d.Name), System.StringComparer.OrdinalIgnoreCase);

            // Symbol resolution — a dangling '#Name' is reported at its first use
            foreach (var g in Regex.Matches(body, @"(?<![A-Za-z0-9_#])#([A-Za-z_][A-Za-z0-9_]*)").Cast<Match>()
                         .GroupBy(m => m.Groups[1].Value, System.StringComparer.OrdinalIgnoreCase))
                if (!names.Contains(g.Key))
                    r.Add(where, LineOf(at + g.First().Index), "warning", "undeclared-symbol", "#" + g.Key + " is used but not declared in " + where);

            // Block boundaries per unit
            var words = Regex.Matches(body, @"\b[A-Za-z_]+\b").Cast<Match>().Select(m => m.Value.ToUpperInvariant()).ToList();
            // Here REPEAT is paired with UNTIL directly. The line is null because only totals are
            // known.
            foreach (var kv in new[] { ("IF", "END_IF"), ("CASE", "END_CASE"), ("FOR", "END_FOR"), ("WHILE", "END_WHILE"), ("REPEAT", "UNTIL"), ("REGION", "END_REGION") })
            {
                int o = words.Count(w => w == kv.Item1), c = words.Count(w => w == kv.Item2);
                if (o != c) r.Add(where, null, "error", "unbalanced", string.Format("unbalanced {0} in {1}: {2} opened, {3} closed", kv.Item1, where, o, c));
            }

            // CASE labels — integers and this unit's VAR CONSTANT
            foreach (var lab in CaseLabels(body))
            {
                // A quoted label is always an error.
                if (lab.Item1.StartsWith("\"", System.StringComparison.Ordinal))
                { r.Add(where, LineOf(at + lab.Item2), "error", "case-label-global", "CASE label " + lab.Item1 + " is a global (PLC tag-table) constant, which the SCL compiler rejects: declare it in " + where + "'s VAR CONSTANT section or use IF/ELSIF (knowledge/standards/scl-language-limits.md)"); continue; }
                // '#Mode' and 'Mode' both resolve to Mode. A # label that names a declared
                // non-constant is an error, and any other label missing from VAR CONSTANT is a
                // warning.
                string nm = lab.Item1.TrimStart('#');
                if (!constants.Contains(nm))
                {
                    if (lab.Item1.StartsWith("#", System.StringComparison.Ordinal) && names.Contains(nm))
                        r.Add(where, LineOf(at + lab.Item2), "error", "case-label-variable", "CASE label " + lab.Item1 + " is a variable, not a constant");
                    else
                        r.Add(where, LineOf(at + lab.Item2), "warning", "case-label-constant", "CASE label " + lab.Item1 + " is not a constant of " + where + "'s own VAR CONSTANT section: a PLC tag-table (global) constant is rejected as a CASE label (knowledge/standards/scl-language-limits.md)");
                }
            }
        }

        // --- CASE label discovery -----------------------------------------

        /// <summary>
        /// CASE label entries of a body, with their offsets. Numeric and typed
        /// literals are left out; symbols and quoted constants are returned.
        /// </summary>
        internal static System.Collections.Generic.List<System.ValueTuple<string, int>> CaseLabels(string body)
        {
            // Keyed by offset, so a label seen twice at one position is kept once and results come
            // out in source order.
            var stops = new System.Collections.Generic.SortedDictionary<int, string>();
            foreach (Match c in Regex.Matches(body, @"\bCASE\b", RegexOptions.IgnoreCase))
            {
                // The first OF after CASE starts the label area.
                var of = Regex.Match(body.Substring(c.Index), @"\bOF\b", RegexOptions.IgnoreCase);
                if (!of.Success) continue;
                // depth starts at 1 for this CASE. A nested CASE raises it and END_CASE lowers it,
                // so end lands on this CASE's own END_CASE, or on the body end if there is none.
                int s = c.Index + of.Index + of.Length, depth = 1, end = body.Length;
                foreach (Match e in Regex.Matches(body.Substring(s), @"\b(CASE|END_CASE)\b", RegexOptions.IgnoreCase))
                {
                    depth += string.Equals(e.Value, "CASE", System.StringComparison.OrdinalIgnoreCase) ? 1 : -1;
                    if (depth == 0) { end = s + e.Index; break; }
                }
                for (int p = s; p < end;)
                {
                    // The area is walked one ';'-terminated piece at a time, and each piece is cut
                    // off at end.
                    int semi = body.IndexOf(';', p), stop = semi < 0 || semi > end ? end : semi;
                    int colon = body.IndexOf(':', p);
                    // ':=' is an assignment or an initialisation, never a label separator
                    if (colon >= 0 && colon < stop && (colon + 1 >= body.Length || body[colon + 1] != '='))
                    {
                        // head is everything from the piece start to the colon. For '1, 3..5: x :=
                        // 0;' it is '1, 3..5' with any leading whitespace.
                        string head = body.Substring(p, colon - p);
                        // Only a CASE label list makes a statement a label
                        // clause. Anything that is not one — a function call,
                        // an arithmetic expression — is a statement, and its
                        // identifiers must not be reported as constants.
                        var atoms = new System.Collections.Generic.List<string>();
                        // Label lists and ranges, word atoms, symbols or quoted
                        // constants: 'Tag_1', '#Tag_2', '1,2,3', '1..5'.
                        if (head.Split(',').Select(x => x.Trim()).All(i =>
                        {
                            // A range has at most two ends, and each end must match LabelAtom.
                            // Otherwise the piece is not a label clause and nothing in it is
                            // recorded.
                            var parts = i.Split(new[] { ".." }, System.StringSplitOptions.None).Select(x => x.Trim()).ToList();
                            if (parts.Count > 2 || !parts.All(x => LabelAtom.IsMatch(x))) return false;
                            atoms.AddRange(parts);
                            return true;
                        }))
                        {
                            // Each atom is searched for after the previous one to get its offset,
                            // with p as the fallback.
                            int q = p;
                            foreach (string atom in atoms)
                            {
                                int at = body.IndexOf(atom, q, System.StringComparison.Ordinal);
                                if (at < 0) at = p;
                                q = at + atom.Length;
                                // Numeric, based and typed literals such as 5, -1, 16#FF or
                                // DINT#14 are left out; symbols and quoted names are recorded.
                                if (!Regex.IsMatch(atom, @"^[+-]?\d") && !Regex.IsMatch(atom, @"^[A-Za-z_]+#"))
                                    stops[at] = atom;
                            }
                        }
                    }
                    // Continue after the ';', or past end, which ends the loop.
                    p = stop + 1;
                }
            }
            return stops.Select(kv => new System.ValueTuple<string, int>(kv.Value, kv.Key)).ToList();
        }

        // --- helpers ------------------------------------------------------

        /// <summary>Is `offset` inside a VAR section opened before it?</summary>
        static bool InVarSection(string text, int offset)
        {
            // Only the last VAR-style opener before the offset matters; the bare VAR alternative
            // also matches VAR CONSTANT.
            var before = text.Substring(0, offset);
            var open = Regex.Matches(before, @"^[ \t]*(VAR_INPUT|VAR_OUTPUT|VAR_IN_OUT|VAR_TEMP|VAR)\b", RegexOptions.IgnoreCase | RegexOptions.Multiline).Cast<Match>().LastOrDefault();
            // With no VAR opener, an earlier STRUCT counts as a declaration area.
            if (open == null) return Regex.IsMatch(before, @"\bSTRUCT\b", RegexOptions.IgnoreCase); // a TYPE body is a STRUCT without VAR
            var close = Regex.Matches(before, @"\bEND_VAR\b", RegexOptions.IgnoreCase).Cast<Match>().LastOrDefault();
            // The offset is inside when no END_VAR comes after the last opener.
            return close == null || close.Index < open.Index;
        }

        /// <summary>
        /// Returns the first unit whose span holds the offset, or null. End 0 marks an unclosed
        /// unit that runs to the end of the source.
        /// </summary>
        static SclUnit UnitAt(System.Collections.Generic.List<SclUnit> units, int offset)
        {
            return units.FirstOrDefault(u => offset >= u.Start && (u.End == 0 || offset < u.End));
        }

        /// <summary>
        /// Returns a 1-based line by counting newlines before the offset, capped at the text
        /// length: offset 0 gives 1, and the offset just after the first '\n' gives 2.
        /// </summary>
        static int LineAt(string text, int offset)
        {
            int line = 1;
            for (int i = 0; i < offset && i < text.Length; i++) if (text[i] == '\n') line++;
            return line;
        }
    }
}
