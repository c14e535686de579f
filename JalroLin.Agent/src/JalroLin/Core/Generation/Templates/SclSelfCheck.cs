/*
 * Static checks over SCL source text that need no TIA session. Every entry point first normalizes
 * newlines with Lf and then works on the Strip copy, where comment and string contents are
 * blanked, so regexes see only code. Check validates one FUNCTION_BLOCK, optionally against an
 * EquipmentTemplate, and returns plain message strings. Lint splits the text into units with
 * Units, reports stray END_ markers, and runs LintUnit on each unit, which uses Declarations,
 * CaseLabels and InVarSection. Strip keeps every newline, so offsets found in the blanked copy
 * turn into 1-based line numbers of the original through LineAt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalroLin.Core.Generation.Templates;

/// <summary>
///     Pure static checks that need no TIA session. Cheap structural guards: balanced
///     IF/CASE/FOR/WHILE/REPEAT/REGION blocks, every #name declared, every template member
///     declared in the right section. Block/name convention is <c>FB_</c> + PascalCase; members
///     are PascalCase without a prefix. TIA's own compile is the deep check.
/// </summary>
public static class SclSelfCheck
{
    // Newlines normalized to LF: the Strip tail-comment and IF...THEN/END_IF checks are LF-only.
    internal static string Lf(string? s)
    {
        // Null stays null. CRLF is replaced before lone CR, so a Windows line break becomes one LF
        // and not two: "a\r\nb\rc" becomes "a\nb\nc".
        return s?.Replace("\r\n", "\n").Replace('\r', '\n');
    }

    /// <summary>Blank comment and string-literal content, keeping newlines.</summary>
    public static string Strip(string scl)
    {
        // After this every line break is a single '\n', which the newline-keeping rules below
        // depend on.
        scl = Lf(scl);
        var o = new System.Text.StringBuilder(scl.Length);
        for (var i = 0; i < scl.Length; i++)
        {
            var c = scl[i];
            // One-character lookahead, with '\0' past the end, so two-character openers never read
            // beyond the text.
            var n = i + 1 < scl.Length ? scl[i + 1] : '\0';
            // A line comment is skipped up to its '\n'. The '\n' written here replaces it, and the
            // loop's i++ then steps over the original. At end of text with no trailing newline, a
            // '\n' is still written.
            if (c == '/' && n == '/')
            {
                while (i < scl.Length && scl[i] != '\n') i++;
                o.Append('\n');
                continue;
            }

            // A (* *) comment keeps only its newlines. The loop stops on the '*' of the closer,
            // i++ moves to ')', and the for-loop's i++ passes it. An unterminated comment swallows
            // the rest of the text.
            if (c == '(' && n == '*')
            {
                i += 2;
                while (i + 1 < scl.Length && !(scl[i] == '*' && scl[i + 1] == ')'))
                {
                    if (scl[i] == '\n') o.Append('\n');
                    i++;
                }

                i++;
                continue;
            }

            if (c == '/' && n == '*')
            {
                i += 2;
                while (i + 1 < scl.Length && !(scl[i] == '*' && scl[i + 1] == '/'))
                {
                    if (scl[i] == '\n') o.Append('\n');
                    i++;
                }

                i++;
                continue;
            }

            // A string literal becomes an empty literal '', so a quote still marks the spot but no
            // keyword or #name inside it can match: 'IF #x' becomes ''. Newlines inside a literal
            // are not kept. Double-quoted identifiers pass through unchanged.
            if (c == '\'')
            {
                i++;
                while (i < scl.Length && scl[i] != '\'') i++;
                o.Append("''");
                continue;
            }

            o.Append(c);
        }

        return o.ToString();
    }

    // ---------------------------------------------------------------
    // Declaration extraction: a line scan over the VAR sections.
    // ---------------------------------------------------------------
    public sealed class Declaration
    {
        /// <summary>
        /// Name keeps its source casing without quotes, e.g. CmdStart.
        /// </summary>
        public string Name;
        /// <summary>
        /// Section is the header keyword taken from the upper-cased line, so it is always upper
        /// case, e.g. "VAR CONSTANT". Any other VAR line, such as "VAR RETAIN", counts as "VAR".
        /// </summary>
        public string Section; // VAR, VAR_INPUT, ..., VAR CONSTANT
        /// <summary>
        /// The text between ':' and any ':=' initializer or ';', trimmed.
        /// </summary>
        public string Type;
    }

    /// <summary>
    /// Matches one declaration per line: an optional quoted name, an optional {attribute} block,
    /// ':' and a type, then an optional ':= value' and ';'. "Speed : Real := 1.0;" gives Name Speed
    /// and Type Real.
    /// </summary>
    private static readonly Regex DeclRx =
        new(@"^\s*""?([A-Za-z_][A-Za-z0-9_]*)""?\s*(?:\{[^}]*\})?\s*:\s*([^;:=]+?)\s*(?::=.*)?;?\s*$");

    public static List<Declaration> Declarations(string scl)
    {
        scl = Lf(scl);
        var list = new List<Declaration>();
        // Null means the scan is outside any VAR block. Only a header line opens one, and the
        // header line itself is never parsed as a declaration.
        string section = null;
        var depth = 0; // > 0 while inside a nested STRUCT
        foreach (var raw in Strip(scl).Split('\n'))
        {
            var line = raw.Trim();
            var up = line.ToUpperInvariant();
            if (section == null)
            {
                // The longer keywords come before bare VAR in the alternation, and \b keeps VAR
                // from matching the start of VAR_INPUT.
                var m = Regex.Match(up, @"^(VAR_INPUT|VAR_OUTPUT|VAR_IN_OUT|VAR_TEMP|VAR CONSTANT|VAR)\b");
                if (m.Success)
                {
                    section = m.Groups[1].Value;
                    depth = 0;
                }

                continue;
            }

            // Closes the section; the next declaration needs a new VAR header.
            if (up.StartsWith("END_VAR"))
            {
                section = null;
                continue;
            }

            // Leaves one nesting level of a STRUCT member, also when written as "END_STRUCT;".
            if (up.StartsWith("END_STRUCT"))
            {
                depth--;
                continue;
            }

            // Blank lines and lines of any other shape are skipped silently.
            var md = DeclRx.Match(line);
            if (!md.Success) continue;
            var ty = md.Groups[2].Value.Trim();
            // Only top-level members are recorded. The fields of a nested STRUCT are not.
            if (depth == 0)
                list.Add(new Declaration { Name = md.Groups[1].Value, Type = ty, Section = section });
            // The Struct member itself was recorded just above; its fields follow. For "Pos :
            // Struct / X : Int; / END_STRUCT;" only Pos is returned.
            if (ty.EndsWith("Struct", StringComparison.OrdinalIgnoreCase)) depth++;
        }

        return list;
    }

    /// <summary>Returns self-check problems; an empty list means the self-check passed.</summary>
    public static List<string> Check(string scl, EquipmentTemplate t = null)
    {
        scl = Lf(scl);
        var p = new List<string>();
        // Whitespace-only input yields the single problem "empty SCL" and no other checks run.
        if (string.IsNullOrWhiteSpace(scl))
        {
            p.Add("empty SCL");
            return p;
        }

        var body = Strip(scl);

        // Only the first quoted FUNCTION_BLOCK name counts, matched case-sensitively in the
        // blanked text.
        var m = Regex.Match(body, @"FUNCTION_BLOCK\s+""([^""]+)""");
        if (!m.Success)
        {
            p.Add("no FUNCTION_BLOCK \"name\" header");
        }
        else
        {
            var name = m.Groups[1].Value;
            // The prefix must be followed by at least one more character, which must be upper
            // case: FB_Pump passes, FB_pump and FB_ fail.
            var okName = FbPrefixes.Any(x =>
                name.StartsWith(x, StringComparison.Ordinal) && name.Length > x.Length &&
                char.IsUpper(name[x.Length]));
            if (!okName) p.Add($"FB name '{name}' must be {string.Join("/", FbPrefixes)} + PascalCase, e.g. FB_Pump");
            // Ordinal comparison, so a name differing only in case from the template is still
            // reported.
            if (t != null && !string.Equals(name, t.Fb, StringComparison.Ordinal))
                p.Add($"FB name '{name}' differs from template fb '{t.Fb}'");
        }

        // END_FUNCTION_BLOCK must stand alone on its line, with only whitespace around it.
        if (!Regex.IsMatch(body, @"^\s*END_FUNCTION_BLOCK\s*$", RegexOptions.Multiline))
            p.Add("no END_FUNCTION_BLOCK");

        // Only the first VERSION line is checked. "0.1" passes, while "0.1.0" or "V1" fails.
        var v = Regex.Match(body, @"^\s*VERSION\s*:\s*(\S+)\s*$", RegexOptions.Multiline);
        if (!v.Success)
            p.Add("no VERSION line");
        else if (!Regex.IsMatch(v.Groups[1].Value, @"^\d+\.\d+$"))
            p.Add("VERSION '" + v.Groups[1].Value + "' must be two-part (x.y): knowledge/simatic-ml/version-must-be-two-part.md");

        // Declarations strips the text again itself, so the raw source is passed in.
        var decls = Declarations(scl);
        // Names compare case-insensitively, so "Run" and "RUN" count as the same member and as a
        // duplicate.
        var names = new HashSet<string>(decls.Select(d => d.Name), StringComparer.OrdinalIgnoreCase);
        foreach (var g in decls.GroupBy(d => d.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            p.Add($"'{g.Key}' declared {g.Count()} times");

        foreach (var d in decls)
            if (!MemberName.IsMatch(d.Name))
                p.Add(d.Section + " member '" + d.Name + "' must be PascalCase without a prefix, e.g. CmdStart");

        // #name references are looked for only from BEGIN on. With no BEGIN line, the whole body
        // is searched, declarations included.
        var begin = Regex.Match(body, @"^\s*BEGIN\s*$", RegexOptions.Multiline);
        var code = begin.Success ? body.Substring(begin.Index) : body;
        // The lookbehind ignores a '#' that follows an identifier character or another '#', so
        // typed literals such as 16#FF or T#5s are not taken as references.
        foreach (var name in Regex.Matches(code, @"(?<![A-Za-z0-9_#])#([A-Za-z_][A-Za-z0-9_]*)").Cast<Match>()
                     .Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase))
            if (!names.Contains(name))
                p.Add("#" + name + " is used but not declared");

        // Whole words of letters and underscores only, upper-cased: END_IF is one word, ELSIF
        // never counts as IF, and "Motor1" is not matched at all.
        var words = Regex.Matches(code, @"\b[A-Za-z_]+\b").Cast<Match>().Select(m => m.Value.ToUpperInvariant())
            .ToList();
        // Balance per block type, single keyword forms only (IF, not ELSIF).
        string[][] pairs =
        {
            new[] { "IF", "END_IF" }, new[] { "CASE", "END_CASE" }, new[] { "FOR", "END_FOR" },
            new[] { "WHILE", "END_WHILE" }, new[] { "REPEAT", "END_REPEAT" }, new[] { "REGION", "END_REGION" }
        };
        foreach (var pr in pairs)
        {
            // Only totals are compared, not nesting order, so "END_IF ... IF" still balances.
            int o = words.Count(w => w == pr[0]), c = words.Count(w => w == pr[1]);
            // REPEAT is counted against UNTIL; the END_REPEAT entry only supplies the opener.
            if (pr[0] == "REPEAT") c = words.Count(w => w == "UNTIL");
            if (o != c) p.Add($"unbalanced {pr[0]}: {o} opened, {c} closed");
        }

        // The template rules run only when a template is passed.
        if (t != null)
        {
            // Every template member must be declared in its section.
            foreach (var s in t.Signals)
                Need(s.Param, s.Dir == 'I' ? "VAR_INPUT" : "VAR_OUTPUT", "signal " + s.Role);
            foreach (var x in t.Parameters) Need(x.Name, "VAR_INPUT", "parameter");
            foreach (var x in t.Commands) Need(x.Param, "VAR_INPUT", "command " + x.Name);
            foreach (var x in t.Statuses) Need(x.Param, "VAR_OUTPUT", "status " + x.Name);
            // A single interlock name; an empty one is skipped by Need.
            Need(t.Interlock, "VAR_INPUT", "interlock");
            // An alarm trigger may be declared in any section.
            foreach (var x in t.Alarms) Need(x.Trigger, null, "alarm " + x.Id + " trigger");
        }

        // The return ends Check; Need below is a local function that shares decls and p with it.
        return p;

        // A null or empty param means the template does not use that slot, and nothing is checked.
        // Lookup is case-insensitive and uses the first matching declaration. A null section
        // accepts any section.
        void Need(string param, string section, string what)
        {
            if (string.IsNullOrEmpty(param)) return;
            var d = decls.FirstOrDefault(x => x.Name.Equals(param, StringComparison.OrdinalIgnoreCase));
            if (d == null)
            {
                p.Add(what + " '" + param + "' from template.json is not declared in fb.scl");
                return;
            }

            // d.Section is already upper case, so this compares header keywords such as VAR_INPUT.
            if (section != null && !d.Section.Equals(section, StringComparison.OrdinalIgnoreCase))
                p.Add($"{what} '{param}' must be in {section}, found in {d.Section}");
        }
    }

    // ---------------------------------------------------------------
    // Source unit parsing / SCL lint (source units are
    // FUNCTION_BLOCK / FUNCTION / DATA_BLOCK / TYPE / ORGANIZATION_BLOCK).
    // ---------------------------------------------------------------
    public static readonly string[] FbPrefixes = { "FB_" };

    /// <summary>
    /// An upper-case first letter, then letters and digits, with single underscores only between
    /// non-empty runs. CmdStart and Motor_1 pass; cmdStart, A__B and Run_ fail.
    /// </summary>
    private static readonly Regex MemberName = new(@"^[A-Z][A-Za-z0-9]*(_[A-Za-z0-9]+)*$");

    public static readonly string[] UnitKinds =
        { "FUNCTION_BLOCK", "FUNCTION", "DATA_BLOCK", "TYPE", "ORGANIZATION_BLOCK" };

    /// <summary>
    /// A header at line start: the kind keyword, a quoted or bare name, and the rest of the line,
    /// such as ": Void", which the FUNCTION return-type check reads. IgnoreCase lets lower-case
    /// keywords match too.
    /// </summary>
    private static readonly Regex UnitHeader = new(@"^[ \t]*(?<kind>FUNCTION_BLOCK|FUNCTION|DATA_BLOCK|TYPE|ORGANIZATION_BLOCK)[ \t]+(?<name>""[^""\n]+""|[A-Za-z_][A-Za-z0-9_]*)(?<rest>[^\n]*)",
        RegexOptions.Multiline | RegexOptions.IgnoreCase);

    /// <summary>
    /// An END_ keyword at line start. Any ';' after it is not part of the match, so a unit's text
    /// ends right after the keyword.
    /// </summary>
    private static readonly Regex UnitEnd = new(@"^[ \t]*END_(?<kind>FUNCTION_BLOCK|FUNCTION|DATA_BLOCK|TYPE|ORGANIZATION_BLOCK)\b",
        RegexOptions.Multiline | RegexOptions.IgnoreCase);

    /// <summary>
    /// One CASE label atom: a signed decimal, a radix literal like 16#FF, a typed literal like
    /// INT#-5, an identifier with or without '#', or a quoted name.
    /// </summary>
    private static readonly Regex LabelAtom =
        new(@"^(?:[+-]?\d[\d_]*|\d+#[0-9A-Fa-f_]+|[A-Za-z_]+#[+-]?[0-9A-Fa-f_#.]+|#?[A-Za-z_][A-Za-z0-9_]*|""[^""]+"")$");

    public static List<SclUnit> Units(string scl)
    {
        scl = Lf(scl);
        var units = new List<SclUnit>();
        // Null or empty input gives no units. Whitespace-only text is still scanned and finds
        // none.
        if (string.IsNullOrEmpty(scl)) return units;
        var body = Strip(scl);
        // Offsets live in the blanked copy, which keeps the input's
        // newlines, so line numbers agree with the original text.
        var markers = UnitHeader.Matches(body).Cast<Match>().Select(m => (Index: m.Index, Start: true, Match: m))
            .Concat(UnitEnd.Matches(body).Cast<Match>().Select(m => (Index: m.Index, Start: false, Match: m)))
            .OrderBy(e => e.Item1).ToList();
        // Only one unit is open at a time. For FUNCTION_BLOCK A, then FUNCTION B, END_FUNCTION,
        // END_FUNCTION_BLOCK: B only marks A as Nested, END_FUNCTION becomes a stray unit, and
        // END_FUNCTION_BLOCK closes A.
        SclUnit open = null;
        foreach (var (idx, isStart, m) in markers)
        {
            // Upper-cased so a lower-case "end_function_block" still pairs with its header.
            var kind = m.Groups["kind"].Value.ToUpperInvariant();
            if (isStart)
            {
                // A header inside an open unit is not recorded as a unit of its own.
                if (open != null)
                {
                    open.Nested = true;
                    continue;
                }

                // Quotes are trimmed from the name, and the line is computed from the blanked
                // body, which has the same line breaks as the input.
                open = new SclUnit
                {
                    Kind = kind,
                    Name = m.Groups["name"].Value.Trim('"'),
                    Header = m.Value,
                    Line = LineAt(body, idx),
                    Start = idx
                };
                units.Add(open);
                continue;
            }

            // An END_ closes the open unit only when its kind matches; any other END_ is stray.
            if (open != null && open.Kind == kind)
            {
                // End is the exclusive offset just past the END_ keyword. Text comes from the
                // blanked copy, so comments and strings are already empty.
                open.End = idx + m.Length;
                open.EndLine = LineAt(body, idx);
                open.Closed = true;
                open.Text = body.Substring(open.Start, open.End - open.Start);
                open = null;
            }
            else
            {
                // Kept in the list with kind "END_" + kind and Stray set, so Lint can report it
                // with its line.
                units.Add(new SclUnit
                    { Kind = "END_" + kind, Line = LineAt(body, idx), Start = idx, Stray = true });
            }
        }

        // A unit still open at end of text runs to the end and stays not Closed.
        if (open != null) open.Text = body.Substring(open.Start);
        return units;
    }

    /// <summary>
    ///     Lints SCL source text (FUNCTION_BLOCK / FUNCTION / DATA_BLOCK / TYPE /
    ///     ORGANIZATION_BLOCK units) for defects the SCL source compiler rejects.
    ///     Naming and layout rules (FB_ prefix, member casing) are house style
    ///     for the guided generation path and are only checked with
    ///     <paramref name="styleCheck" />. Pure static check, no TIA session.
    /// </summary>
    public static SclLintResult Lint(string scl, bool styleCheck = false)
    {
        scl = Lf(scl);
        SclLintResult r = new();
        if (string.IsNullOrWhiteSpace(scl))
        {
            // No other checks run on empty input.
            r.Add(null, null, "error", "empty", "the SCL text is empty");
            return r;
        }

        var body = Strip(scl);
        // body is used below for the empty-statement scan and for line numbers; Units makes its
        // own blanked copy, which gives the same offsets.
        var all = Units(scl);
        // Stray END_ markers are reported but are not linted as units.
        r.Units.AddRange(all.Where(u => !u.Stray));
        foreach (var u in all.Where(u => u.Stray))
            r.Add(null, u.Line, "error", "stray-end", u.Kind + " without a matching " + u.Kind.Substring(4) + " header");

        if (r.Units.Count == 0)
            r.Add(null, null, "error", "no-unit",
                "no FUNCTION_BLOCK, FUNCTION, DATA_BLOCK, TYPE or ORGANIZATION_BLOCK header — this is not an SCL source TIA can generate blocks from");

        // Unnamed units are skipped. Names compare case-insensitively, and the line of the second
        // definition is reported.
        foreach (var g in r.Units.Where(u => u.Name.Length > 0).GroupBy(u => u.Name, StringComparer.OrdinalIgnoreCase)
                     .Where(g => g.Count() > 1))
            r.Add(g.Key, g.ElementAt(1).Line, "error", "duplicate-unit",
                $"'{g.Key}' is defined {g.Count()} times in this source");

        // Each unit gets the full blanked body so its offsets map to lines of the whole source.
        foreach (var u in r.Units) LintUnit(r, u, body, styleCheck);

        // '...THEN; ...' / '...DO; ...' is the empty statement: TIA's block
        // editor accepts it, the SCL source compiler does not.
        foreach (Match m in Regex.Matches(body, @"\b(THEN|ELSE|DO|OF)[ \t\r\n]*;", RegexOptions.IgnoreCase))
            r.Add(UnitAt(r.Units, m.Index)?.Name, LineAt(body, m.Index), "error", "empty-statement",
                "empty statement after " + m.Groups[1].Value.ToUpperInvariant() +
                " (';' right after it): the block editor accepts it, the SCL source compiler does not (knowledge/simatic-ml/editor-accepts-what-source-rejects.md)");

        return r;
    }

    // One parsed source unit; LineOf maps an offset inside u.Text to a line of
    // the full source.
    private sealed class UnitContext
    {
        /// <summary>
        /// The whole blanked source, not the unit's text; unit offsets are shifted by u.Start
        /// before counting lines.
        /// </summary>
        public string code;
        public SclUnit u;

        /// <summary>
        /// With u.Start = 120, an offset of 15 in the unit's text is looked up at offset 135 of the
        /// full source.
        /// </summary>
        internal int LineOf(int offsetInUnit)
        {
            return LineAt(code, u.Start + offsetInUnit);
        }

        /// <summary>
        /// The same prefix rule as in Check: FB_Pump passes, FB_pump fails.
        /// </summary>
        internal bool HasPrefix(string x)
        {
            return u.Name.StartsWith(x, StringComparison.Ordinal) && u.Name.Length > x.Length &&
                   char.IsUpper(u.Name[x.Length]);
        }
    }

    private static void LintUnit(SclLintResult r, SclUnit u, string code, bool styleCheck)
    {
        UnitContext c = new();
        c.code = code;
        c.u = u;
        // A unit with an empty name is shown by its kind in every message.
        var disp = c.u.Name.Length > 0 ? c.u.Name : c.u.Kind;

        if (c.u.Nested)
            r.Add(disp, c.u.Line, "error", "nested-unit",
                $"another unit starts inside {c.u.Kind} '{disp}' before END_{c.u.Kind}");
        if (!c.u.Closed) r.Add(disp, c.u.Line, "error", "unclosed-unit", $"{c.u.Kind} '{disp}' has no END_{c.u.Kind}");

        // A missing VERSION is not reported here, only a malformed one; [ \t] keeps the match on
        // one line.
        var own = c.u.Text ?? "";
        var v = Regex.Match(own, @"^[ \t]*VERSION[ \t]*:[ \t]*(\S+)[ \t]*$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (v.Success && !Regex.IsMatch(v.Groups[1].Value, @"^\d+\.\d+$"))
            r.Add(disp, c.LineOf(v.Index), "error", "version-two-part",
                "VERSION '" + v.Groups[1].Value +
                "' must be two-part (x.y): a three-part VERSION generates the block EMPTY (knowledge/simatic-ml/version-must-be-two-part.md)");

        // A FUNCTION block must declare its return type: FUNCTION "X" : Void is
        // the minimum.
        if (c.u.Kind == "FUNCTION" &&
            !Regex.IsMatch(c.u.Header ?? "", @"^[ \t]*FUNCTION\b[ \t]*(""[^""]+""|[A-Za-z_]\w*)[ \t]*:[ \t]*\S",
                RegexOptions.IgnoreCase))
            r.Add(disp, c.u.Line, "warning", "fc-return-type",
                $"FUNCTION '{disp}' declares no return type (FUNCTION \"{disp}\" : Void)");

        // TIA sets the event class when the OB is created (new OBs are
        // program-cycle): the SCL source cannot express it.
        if (c.u.Kind == "ORGANIZATION_BLOCK")
            r.Add(disp, c.u.Line, "info", "ob-event-class",
                "an SCL source cannot set an OB's event class: a new OB is generated as a program-cycle OB; Startup and interrupt OBs must be created in TIA Portal first (knowledge/standards/scl-language-limits.md)");

        // A structured type with no members is meaningless.
        if (c.u.Kind == "TYPE")
        {
            // Lazy and Singleline: the match spans lines and ends at the first END_STRUCT, so with
            // nested structs only the text up to the inner END_STRUCT is examined.
            var st = Regex.Match(own, @"\bSTRUCT\b(?<body>.*?)\bEND_STRUCT\b",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // A member is any line with an optionally quoted name, ':' and something after it.
            // "STRUCT END_STRUCT" with only blank lines between is reported.
            if (st.Success &&
                !Regex.IsMatch(st.Groups["body"].Value, @"(?m)^\s*""?[A-Za-z_][^:\n]*:\s*\S"))
                r.Add(disp, c.LineOf(st.Index), "error", "empty-struct", "TYPE '" + disp +
                                                                      "' has no members: TIA reports 'A structure without components is not allowed'");
        }

        // Declarations of this unit only, read from its blanked text.
        var decls = Declarations(own);
        foreach (var g in decls.GroupBy(d => d.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            r.Add(disp, null, "error", "duplicate-member",
                $"'{g.Key}' is declared {g.Count()} times in {disp}");

        // A member name with a space must be a quoted identifier: unquoted, TIA
        // splits it into two tokens and reports the END_VAR error.
        foreach (Match m in Regex.Matches(own,
                     @"^[ \t]*(?<name>[A-Za-z_][A-Za-z0-9_]*(?:[ \t]+[A-Za-z_][A-Za-z0-9_]*)+)[ \t]*(\{[^}\n]*\})?[ \t]*:(?!=)",
                     RegexOptions.Multiline))
        {
            // The matched line has two or more words before a ':' that is not ':=', e.g. "Motor
            // Speed : Real;".
            var parts = Regex.Split(m.Groups["name"].Value.Trim(), @"[ \t]+");
            // Lines led by these keywords are not member declarations.
            if (Array.IndexOf(new[] { "VAR", "VERSION", "TITLE", "AUTHOR", "FAMILY", "NAME", "BEGIN", "ELSE", "OF" },
                    parts[0].ToUpperInvariant()) >= 0) continue;
            // An AT overlay ("X AT Y : Type") is not a spaced name.
            if (parts.Any(w => string.Equals(w, "AT", StringComparison.OrdinalIgnoreCase))) continue;
            // Only declarations count: the match must lie inside a VAR section, or after a STRUCT
            // when no VAR header precedes it, as in a TYPE.
            if (!InVarSection(own, m.Index)) continue;
            var joined = string.Join(" ", parts);
            r.Add(disp, c.LineOf(m.Index), "error", "unquoted-name",
                $"'{joined}' is not an identifier: quote it (\"{joined}\") in the declaration and every use " +
                "(knowledge/simatic-ml/hasquotes-and-quoted-identifiers.md)");
        }

        // Naming/layout rules only when explicitly requested (-StyleCheck).
        if (styleCheck)
        {
            // Unnamed or badly cased FB names get a warning here, never an error.
            if (c.u.Kind == "FUNCTION_BLOCK" && !FbPrefixes.Any(c.HasPrefix))
                r.Add(disp, c.u.Line, "warning", "style-fb-prefix",
                    $"FB name '{c.u.Name}' must be {string.Join("/", FbPrefixes)} + PascalCase, e.g. FB_Pump");
            // Member casing/prefix rules apply to FB and FC declarations; PLC
            // data types are exempt.
            if (c.u.Kind == "FUNCTION_BLOCK" || c.u.Kind == "FUNCTION")
                foreach (var d in decls)
                    if (!MemberName.IsMatch(d.Name))
                        r.Add(disp, null, "warning", "style-member-name",
                            d.Section + " member '" + d.Name +
                            "' must be PascalCase without a prefix, e.g. CmdStart");
        }

        // DATA_BLOCK and TYPE units have no code part to check, so linting stops here for them.
        if (c.u.Kind != "FUNCTION_BLOCK" && c.u.Kind != "FUNCTION" && c.u.Kind != "ORGANIZATION_BLOCK") return;
        // BEGIN must stand alone on its line; "BEGIN // x" still passes because the comment is
        // already blanked.
        var begin = Regex.Match(own, @"^[ \t]*BEGIN[ \t]*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (!begin.Success)
        {
            r.Add(disp, c.u.Line, "error", "no-begin", c.u.Kind + " '" + disp + "' has no BEGIN line");
            return;
        }

        // Offsets in body are relative to bi; every LineOf call adds bi back.
        var bi = begin.Index;
        var body = own.Substring(bi);

        // ---------------- #name references ------------------------------
        var declared = new HashSet<string>(decls.Select(d => d.Name), StringComparer.OrdinalIgnoreCase) { c.u.Name };
        // Exact match on "VAR CONSTANT" works because Declarations upper-cases section names.
        var consts = new HashSet<string>(decls.Where(d => d.Section == "VAR CONSTANT").Select(d => d.Name),
            StringComparer.OrdinalIgnoreCase);
        // The block's own name counts as declared.
        foreach (var g in Regex.Matches(body, @"(?<![A-Za-z0-9_#])#([A-Za-z_][A-Za-z0-9_]*)").Cast<Match>()
                     .GroupBy(m => m.Groups[1].Value, StringComparer.OrdinalIgnoreCase))
            if (!declared.Contains(g.Key))
                r.Add(disp, c.LineOf(bi + g.First().Index), "warning", "undeclared-symbol",
                    "#" + g.Key + " is used but not declared in " + disp);

        // ---------------- block balance ---------------------------------
        // REPEAT is closed by UNTIL.
        var words = Regex.Matches(body, @"\b[A-Za-z_]+\b").Cast<Match>().Select(m => m.Value.ToUpperInvariant())
            .ToList();
        // Unlike Check, REPEAT pairs directly with UNTIL.
        string[][] pairs =
        {
            new[] { "IF", "END_IF" }, new[] { "CASE", "END_CASE" }, new[] { "FOR", "END_FOR" },
            new[] { "WHILE", "END_WHILE" }, new[] { "REPEAT", "UNTIL" }, new[] { "REGION", "END_REGION" }
        };
        foreach (var pr in pairs)
        {
            // Totals per unit only, so no line is attached to an imbalance.
            var oc = words.Count(w => w == pr[0]);
            var cc = words.Count(w => w == pr[1]);
            if (oc != cc) r.Add(disp, null, "error", "unbalanced", $"unbalanced {pr[0]} in {disp}: {oc} opened, {cc} closed");
        }

        // ---------------- CASE label constants --------------------------
        // The SCL source compiler only accepts literals and VAR CONSTANT
        // names; a PLC tag-table (global) constant is rejected.
        foreach (var (label, offset) in CaseLabels(body))
        {
            // CaseLabels offsets are relative to body, hence the shift by bi.
            var line = c.LineOf(bi + offset);
            // A quoted label names a global tag-table constant.
            if (label.StartsWith("\"", StringComparison.Ordinal))
                r.Add(disp, line, "error", "case-label-global",
                    "CASE label " + label + " is a global (PLC tag-table) constant, which the SCL compiler rejects: declare it in " +
                    disp + "'s VAR CONSTANT section or use IF/ELSIF (knowledge/standards/scl-language-limits.md)");
            else
            {
                // Local constants are accepted with or without '#'.
                var bare = label.TrimStart('#');
                if (consts.Contains(bare)) continue;
                // "#Mode" declared in VAR is a variable and an error. A bare "Idle" that is not in
                // VAR CONSTANT, or an undeclared #name, is a warning.
                if (label.StartsWith("#", StringComparison.Ordinal) && declared.Contains(bare))
                    r.Add(disp, line, "error", "case-label-variable", "CASE label " + label + " is a variable, not a constant");
                else
                    r.Add(disp, line, "warning", "case-label-constant",
                        "CASE label " + label + " is not a constant of " + disp +
                        "'s own VAR CONSTANT section: a PLC tag-table (global) constant is rejected " +
                        "as a CASE label (knowledge/standards/scl-language-limits.md)");
            }
        }
    }

    /// <summary>
    /// Returns the non-numeric atoms of CASE labels with their offsets in body, in offset order and
    /// at most one per offset.
    /// </summary>
    internal static List<(string Label, int Offset)> CaseLabels(string body)
    {
        // Keyed by offset: the outer scan runs until its own END_CASE, so it can reach arms of a
        // nested CASE that that CASE's own scan also finds, and the key keeps one entry.
        SortedDictionary<int, string> found = new();
        foreach (Match cm in Regex.Matches(body, @"\bCASE\b", RegexOptions.IgnoreCase))
        {
            // OF may sit on the next line ("CASE X\n OF"): a fixed-width
            // window anchored at 'CASE' never sees it.
            var of = Regex.Match(body.Substring(cm.Index), @"\bOF\b", RegexOptions.IgnoreCase);
            if (!of.Success) continue;
            // Labels start right after OF.
            var start = cm.Index + of.Index + of.Length;
            // The statement ends at its own END_CASE: a nested CASE's labels
            // must not be checked against the outer block's constants.
            var depth = 1;
            var end = body.Length;
            // Nested CASE/END_CASE pairs raise and lower depth; the scan stops where depth returns
            // to zero, or at end of text.
            foreach (Match t in Regex.Matches(body.Substring(start), @"\b(CASE|END_CASE)\b", RegexOptions.IgnoreCase))
            {
                depth += string.Equals(t.Value, "CASE", StringComparison.OrdinalIgnoreCase) ? 1 : -1;
                if (depth == 0)
                {
                    end = start + t.Index;
                    break;
                }
            }
            // The statement list is walked in ';'-separated segments. A segment whose first ':' is
            // not ':=' starts with an arm label.
            var pos = start;
            while (pos < end)
            {
                var semi = body.IndexOf(';', pos);
                // No ';' before the end: the last segment runs to the end of the CASE.
                if (semi < 0 || semi > end) semi = end;
                var colon = body.IndexOf(':', pos);
                if (colon >= 0 && colon < semi)
                {
                    // ':=' is an assignment, so "ELSE x := 1" or "b := 2" is not a label.
                    if (colon + 1 >= body.Length || body[colon + 1] != '=') // ':' alone, not ':='
                    {
                        // For " Idle, 3..5: x := 1", raw is " Idle, 3..5", which splits into the
                        // items "Idle" and "3..5".
                        var raw = body.Substring(pos, colon - pos);
                        List<string> atoms = new();
                        // Each comma item must be one atom or a two-ended range "a..b". One bad
                        // item rejects the whole segment.
                        var shapeOk = raw.Split(',').Select(x => x.Trim()).All(i =>
                        {
                            var parts = i.Split(new[] { ".." }, StringSplitOptions.None).Select(x => x.Trim())
                                .ToList();
                            if (parts.Count > 2 || !parts.All(x => LabelAtom.IsMatch(x))) return false;
                            atoms.AddRange(parts);
                            return true;
                        });
                        // Only a pure label list is checked: a CASE arm
                        // expression ("A <> B : ...") is not a label and must
                        // not be judged as one.
                        if (shapeOk)
                        {
                            // Each atom's offset is found by searching forward from the previous
                            // one. If it is not found, the segment start is used.
                            var from = pos;
                            foreach (var name in atoms)
                            {
                                var i = body.IndexOf(name, from, StringComparison.Ordinal);
                                if (i < 0) i = pos;
                                from = i + name.Length;
                                // Numeric literals such as -3 or 16#FF, and typed literals such as
                                // INT#5, are skipped; identifiers, #names and quoted names are
                                // kept.
                                if (!Regex.IsMatch(name, @"^[+-]?\d") && !Regex.IsMatch(name, @"^[A-Za-z_]+#"))
                                    found[i] = name;
                            }
                        }
                    }
                }

                // The step past ';' ends the loop once semi was clamped to end.
                pos = semi + 1;
            }
        }

        // Each pair is (label text, offset in body).
        return found.Select(kv => (kv.Value, kv.Key)).ToList();
    }

    // True when the offset lies inside a VAR* section of the unit text.
    private static bool InVarSection(string text, int offset)
    {
        // The last VAR* header before the offset; VAR\b also matches "VAR CONSTANT".
        var lastStart = Regex.Matches(text.Substring(0, offset),
                @"^[ \t]*(VAR_INPUT|VAR_OUTPUT|VAR_IN_OUT|VAR_TEMP|VAR)\b", RegexOptions.IgnoreCase | RegexOptions.Multiline)
            .Cast<Match>().LastOrDefault();
        // With no VAR header before the offset, it counts as inside only if a STRUCT precedes it,
        // which covers TYPE members.
        if (lastStart == null) return Regex.IsMatch(text.Substring(0, offset), @"\bSTRUCT\b", RegexOptions.IgnoreCase);
        var lastEnd = Regex.Matches(text.Substring(0, offset), @"\bEND_VAR\b", RegexOptions.IgnoreCase).Cast<Match>()
            .LastOrDefault();
        // Inside when no END_VAR follows the last header.
        return lastEnd == null || lastEnd.Index < lastStart.Index;
    }

    private static SclUnit UnitAt(List<SclUnit> units, int offset)
    {
        // The first unit whose span holds the offset. End 0 is taken as a unit with no END marker,
        // reaching to the end of text.
        return units.FirstOrDefault(u => offset >= u.Start && (u.End == 0 || offset < u.End));
    }

    private static int LineAt(string text, int offset)
    {
        // 1-based: one more than the number of '\n' before the offset. Offsets past the end stop
        // at the text length.
        var line = 1;
        for (var i = 0; i < offset && i < text.Length; i++)
            if (text[i] == '\n')
                line++;
        return line;
    }
}
