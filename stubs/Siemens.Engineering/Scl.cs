// STAND-IN (see Engineering.cs): turning an SCL external source into blocks. Each unit
// (FUNCTION_BLOCK, FUNCTION, ORGANIZATION_BLOCK, DATA_BLOCK, TYPE) becomes one SimaticML document:
// its declarations the interface, its body one SCL network whose quoted names are global accesses,
// #names and declared bare names local accesses, and name(...) calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Siemens.Engineering.SW.Blocks;

namespace Siemens.Engineering.SW
{
    internal static class SclSource
    {
        static readonly Regex Header = new Regex(
            @"^[ \t]*(?<kind>FUNCTION_BLOCK|FUNCTION|DATA_BLOCK|TYPE|ORGANIZATION_BLOCK)[ \t]+(?<name>""[^""\n]+""|[A-Za-z_]\w*)(?<rest>[^\n]*)$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);

        static readonly Regex Member = new Regex(
            @"^(?<name>""[^""]+""|[A-Za-z_]\w*)\s*(\{[^}]*\})?\s*:\s*(?<type>[^;]+?)\s*(:=\s*(?<init>[^;]+?))?\s*;?$");

        static readonly string[] SectionOrder = { "Input", "Output", "InOut", "Static", "Temp", "Constant", "Return", "None" };

        sealed class Unit
        {
            public string Kind, Name, Rest, Body, InstanceOf;
            public int Line, Begin;
            public string[] Lines;
            public List<XElement> Sections;
            public readonly Dictionary<string, string> Locals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string BlockKind => Kind == "FUNCTION_BLOCK" ? "FB" : Kind == "FUNCTION" ? "FC" : Kind == "ORGANIZATION_BLOCK" ? "OB" : Kind == "DATA_BLOCK" ? "DB" : null;
        }

        /// <summary>Generates every unit of <paramref name="text"/> into <paramref name="plc"/>; a unit that cannot be read generates nothing at all.</summary>
        internal static void Generate(string text, PlcSoftware plc)
        {
            var units = Split(StripComments(text));
            if (units.Count == 0)
                throw new InvalidOperationException("The source holds no FUNCTION_BLOCK, FUNCTION, ORGANIZATION_BLOCK, DATA_BLOCK or TYPE.");
            foreach (var u in units) Prepare(u);
            var built = units.Select(u => new { Unit = u, Element = Build(u, plc, units) }).ToList();
            // Types first, so that the blocks of the same source find them.
            foreach (var b in built.OrderBy(b => b.Unit.Kind == "TYPE" ? 0 : 1))
            {
                StoredFolder folder = b.Unit.Kind == "TYPE" ? (StoredFolder)plc.TypeGroup : plc.BlockGroup;
                var existing = folder.AllObjects.FirstOrDefault(o => string.Equals(o.Name, b.Unit.Name, StringComparison.OrdinalIgnoreCase));
                var number = SimaticML.Child(SimaticML.Child(b.Element, "AttributeList"), "Number");
                if (number != null)
                    number.Value = ((existing as PlcBlock)?.Number ?? FreeNumber(plc, b.Unit.BlockKind)).ToString();
                var content = SimaticML.Document(b.Element);
                if (existing != null) existing.Replace(content);
                else folder.Add(content, DateTime.UtcNow, null);
            }
        }

        static int FreeNumber(PlcSoftware plc, string kind)
        {
            var used = new HashSet<int>(plc.BlockGroup.AllObjects.Cast<PlcBlock>().Where(b => b.Kind == kind).Select(b => b.Number));
            var n = 1;
            while (used.Contains(n)) n++;
            return n;
        }

        /// <summary>The text with its comments blanked out (line breaks kept, so line numbers stay right).</summary>
        static string StripComments(string text)
        {
            // Comments are blanked out here, so none of them reach the generated blocks. TIA
            // Portal keeps the comments of an SCL source in the block it generates.
            var s = new StringBuilder(text.Replace("\r\n", "\n"));
            for (var i = 0; i < s.Length; i++)
            {
                char c = s[i], next = i + 1 < s.Length ? s[i + 1] : '\0';
                if (c == '\'' || c == '"')
                {
                    var end = i + 1;
                    while (end < s.Length && s[end] != c && s[end] != '\n') end++;
                    i = end;
                }
                else if (c == '/' && next == '/')
                    while (i < s.Length && s[i] != '\n') s[i++] = ' ';
                else if ((c == '(' && next == '*') || (c == '/' && next == '*'))
                {
                    var close = c == '(' ? ")" : "/";
                    var start = i;
                    while (i < s.Length && !(s[i] == '*' && i + 1 < s.Length && s[i + 1] == close[0] && i > start + 1)) { if (s[i] != '\n') s[i] = ' '; i++; }
                    if (i < s.Length) { s[i] = ' '; if (i + 1 < s.Length) s[i + 1] = ' '; i++; }
                }
            }
            return s.ToString();
        }

        static int LineAt(string text, int index) => text.Take(index).Count(ch => ch == '\n') + 1;

        static List<Unit> Split(string code)
        {
            var units = new List<Unit>();
            var at = 0;
            for (var h = Header.Match(code); h.Success; h = Header.Match(code, at))
            {
                var kind = h.Groups["kind"].Value.ToUpperInvariant();
                var unit = new Unit { Kind = kind, Name = h.Groups["name"].Value.Trim('"'), Rest = h.Groups["rest"].Value.Trim(), Line = LineAt(code, h.Index) };
                var end = new Regex(@"^[ \t]*END_" + kind + @"\b", RegexOptions.IgnoreCase | RegexOptions.Multiline).Match(code, h.Index + h.Length);
                if (!end.Success)
                    throw new InvalidOperationException("Line " + unit.Line + ": " + kind + " \"" + unit.Name + "\" has no END_" + kind + ".");
                var inner = Header.Match(code.Substring(0, end.Index), h.Index + h.Length);
                if (inner.Success)
                    throw new InvalidOperationException("Line " + LineAt(code, inner.Index) + ": a unit starts inside " + kind + " \"" + unit.Name + "\".");
                unit.Body = code.Substring(h.Index + h.Length, end.Index - h.Index - h.Length);
                units.Add(unit);
                at = end.Index + end.Length;
            }
            return units;
        }

        /// <summary>Reads a unit's declarations, so that every unit's interface is known before any body is.</summary>
        static void Prepare(Unit u)
        {
            u.Lines = u.Body.Split('\n');
            u.Begin = Array.FindIndex(u.Lines, l => Regex.IsMatch(l, @"^\s*BEGIN\s*$", RegexOptions.IgnoreCase));
            if (u.BlockKind != null && u.BlockKind != "DB" && u.Begin < 0)
                throw new InvalidOperationException("Line " + u.Line + ": " + u.Kind + " \"" + u.Name + "\" has no BEGIN.");
            u.Sections = Interface(u, u.Begin < 0 ? u.Lines : u.Lines.Take(u.Begin).ToArray(), u.Locals).ToList();
        }

        static XElement Build(Unit u, PlcSoftware plc, List<Unit> units)
        {
            var code = u.BlockKind != null && u.BlockKind != "DB";
            var sections = u.Sections;
            var attributes = new XElement("AttributeList", new XElement("Interface", new XElement("Sections", sections)));
            if (u.InstanceOf != null) attributes.Add(new XElement("InstanceOfName", u.InstanceOf));
            attributes.Add(new XElement("Name", u.Name));
            if (u.BlockKind != null) attributes.Add(new XElement("Number", 0));
            if (u.BlockKind == "OB") attributes.Add(new XElement("SecondaryType", "ProgramCycle"));
            if (u.BlockKind != null) attributes.Add(new XElement("ProgrammingLanguage", code ? "SCL" : "DB"));

            var root = new XElement(u.Kind == "TYPE" ? "SW.Types.PlcStruct"
                : u.BlockKind == "DB" ? (u.InstanceOf != null ? "SW.Blocks.InstanceDB" : "SW.Blocks.GlobalDB")
                : "SW.Blocks." + u.BlockKind, new XAttribute("ID", 0), attributes);
            if (code)
            {
                var body = string.Join("\n", u.Lines.Skip(u.Begin + 1).Select(l => l.TrimEnd())).Trim('\n');
                root.Add(new XElement("ObjectList",
                    new XElement("SW.Blocks.CompileUnit", new XAttribute("ID", 1), new XAttribute("CompositionName", "CompileUnits"),
                        new XElement("AttributeList",
                            new XElement("NetworkSource", Tokens(body, u.Locals, plc, units)),
                            new XElement("ProgrammingLanguage", "SCL")))));
            }
            return root;
        }

        /// <summary>The interface sections of a unit, from its VAR blocks (or, for a TYPE, its STRUCT).</summary>
        static IEnumerable<XElement> Interface(Unit u, string[] lines, Dictionary<string, string> locals)
        {
            var sections = new Dictionary<string, XElement>();
            XElement Section(string name) => sections.TryGetValue(name, out var s) ? s : sections[name] = new XElement("Section", new XAttribute("Name", name));
            var open = new Stack<XElement>();
            if (u.Kind == "TYPE" && Regex.IsMatch(u.Rest, @"\bSTRUCT\b", RegexOptions.IgnoreCase)) open.Push(Section("None"));
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                // Header properties (TITLE, VERSION, AUTHOR, FAMILY, NAME) and block attributes in
                // braces are skipped in this stub, so they set nothing on the block. TIA Portal
                // takes them from the source into the block's properties.
                if (line.Length == 0 || line.StartsWith("{", StringComparison.Ordinal)
                    || Regex.IsMatch(line, @"^(VERSION|TITLE|AUTHOR|FAMILY|NAME)\s*:", RegexOptions.IgnoreCase)) continue;
                var word = Regex.Match(line, @"^[A-Za-z_]+").Value.ToUpperInvariant();
                if (word.StartsWith("END_VAR", StringComparison.Ordinal) || word == "END_STRUCT") { if (open.Count > 0) open.Pop(); continue; }
                string section = word == "VAR_INPUT" ? "Input" : word == "VAR_OUTPUT" ? "Output" : word == "VAR_IN_OUT" ? "InOut"
                    : word == "VAR_TEMP" ? "Temp" : word == "VAR_STAT" ? "Static"
                    : word == "VAR" ? (Regex.IsMatch(line, @"^VAR\s+CONSTANT\b", RegexOptions.IgnoreCase) ? "Constant" : u.Kind == "FUNCTION" ? "Temp" : "Static")
                    : word == "STRUCT" && open.Count == 0 ? (u.Kind == "TYPE" ? "None" : "Static") : null;
                if (section != null) { open.Push(Section(section)); continue; }
                if (open.Count == 0)
                {
                    var instance = Regex.Match(line, @"^""([^""]+)""\s*;?$");
                    if (u.Kind == "DATA_BLOCK" && instance.Success) u.InstanceOf = instance.Groups[1].Value;
                    continue;
                }
                var m = Member.Match(line);
                if (!m.Success) throw new InvalidOperationException("\"" + u.Name + "\": cannot read the declaration '" + line + "'.");
                var name = m.Groups["name"].Value.Trim('"');
                var type = m.Groups["type"].Value.Trim();
                // The data type is written as it stands in the source, with no check that such a
                // type exists. TIA Portal reports an error when a source declares a data type that
                // is not defined.
                var member = new XElement("Member", new XAttribute("Name", name), new XAttribute("Datatype", type));
                if (m.Groups["init"].Success) member.Add(new XElement("StartValue", m.Groups["init"].Value.Trim()));
                open.Peek().Add(member);
                if (open.Peek().Name == "Section") locals[name] = type;
                if (string.Equals(type, "Struct", StringComparison.OrdinalIgnoreCase)) open.Push(member);
            }
            if (u.Kind == "FUNCTION")
            {
                var ret = Regex.Match(u.Rest, @"^:\s*(?<t>[^\s{]+)");
                Section("Return").Add(new XElement("Member", new XAttribute("Name", "Ret_Val"), new XAttribute("Datatype", ret.Success ? ret.Groups["t"].Value.Trim() : "Void")));
            }
            return SectionOrder.Where(sections.ContainsKey).Select(n => sections[n]);
        }

        /// <summary>An SCL body as StructuredText tokens.</summary>
        static XElement Tokens(string body, Dictionary<string, string> locals, PlcSoftware plc, List<Unit> units)
        {
            var st = new XElement("StructuredText");
            var uid = 21;
            var i = 0;
            bool Word(char ch) => char.IsLetterOrDigit(ch) || ch == '_';
            int Run(Func<char, bool> take) { var start = i; while (i < body.Length && take(body[i])) i++; return i - start; }
            string Name()
            {
                if (i < body.Length && body[i] == '"') { var end = body.IndexOf('"', i + 1); if (end < 0) end = body.Length - 1; var n = body.Substring(i + 1, end - i - 1); i = end + 1; return n; }
                var start = i; Run(Word); return body.Substring(start, i - start);
            }
            XElement Symbol(IEnumerable<string> parts) => new XElement("Symbol", parts.Select(p => new XElement("Component", new XAttribute("Name", p))));
            XElement Access(string scope, params object[] content) => new XElement("Access", new XAttribute("Scope", scope), new XAttribute("UId", uid++), content);

            // The body becomes tokens without any syntax check, so malformed SCL still yields a
            // block here. TIA Portal compiles the source when generating blocks and reports its
            // syntax errors.
            while (i < body.Length)
            {
                var c = body[i];
                if (c == '\r') { i++; continue; }
                if (c == '\n') { var n = Run(ch => ch == '\n'); st.Add(new XElement("NewLine", n > 1 ? new XAttribute("Num", n) : null)); continue; }
                if (c == ' ' || c == '\t') { var n = Run(ch => ch == ' ' || ch == '\t'); st.Add(new XElement("Blank", n > 1 ? new XAttribute("Num", n) : null)); continue; }
                var local = c == '#' || (char.IsLetter(c) || c == '_') && IsLocal(body, i, locals);
                if (c == '"' || local)
                {
                    if (c == '#') i++;
                    var parts = new List<string> { Name() };
                    while (i + 1 < body.Length && body[i] == '.' && (body[i + 1] == '"' || char.IsLetter(body[i + 1]) || body[i + 1] == '_')) { i++; parts.Add(Name()); }
                    var after = i;
                    while (after < body.Length && (body[after] == ' ' || body[after] == '\t')) after++;
                    if (after < body.Length && body[after] == '(' && parts.Count == 1)
                        st.Add(Access("Call", Call(parts[0], local, locals, plc, units)));
                    else
                        st.Add(Access(local ? "LocalVariable" : "GlobalVariable", Symbol(parts)));
                    continue;
                }
                if (char.IsDigit(c) || c == '\'' || (char.IsLetter(c) && TypedLiteral(body, i)))
                {
                    var start = i;
                    if (c == '\'') { i = body.IndexOf('\'', i + 1); i = i < 0 ? body.Length : i + 1; }
                    else Run(ch => Word(ch) || ch == '#' || ch == '.' && i + 1 < body.Length && char.IsDigit(body[i + 1]));
                    st.Add(Access("LiteralConstant", new XElement("Constant", new XElement("ConstantValue", body.Substring(start, i - start)))));
                    continue;
                }
                if (char.IsLetter(c) || c == '_')
                {
                    var start = i; Run(Word);
                    st.Add(new XElement("Token", new XAttribute("Text", body.Substring(start, i - start))));
                    continue;
                }
                var two = i + 1 < body.Length ? body.Substring(i, 2) : "";
                var op = new[] { ":=", "=>", "<=", ">=", "<>", "**" }.Contains(two) ? two : c.ToString();
                i += op.Length;
                st.Add(new XElement("Token", new XAttribute("Text", op)));
            }
            return st;
        }

        /// <summary>A bare name is a local when the unit declares it (SCL lets locals go without '#').</summary>
        static bool IsLocal(string body, int i, Dictionary<string, string> locals)
        {
            if (i > 0 && (char.IsLetterOrDigit(body[i - 1]) || body[i - 1] == '_' || body[i - 1] == '.' || body[i - 1] == '#')) return false;
            var end = i;
            while (end < body.Length && (char.IsLetterOrDigit(body[end]) || body[end] == '_')) end++;
            return locals.ContainsKey(body.Substring(i, end - i)) && (end >= body.Length || body[end] != '#');
        }

        /// <summary>T#2s, INT#5, 16#FF: a word followed by '#'.</summary>
        static bool TypedLiteral(string body, int i)
        {
            if (i > 0 && (char.IsLetterOrDigit(body[i - 1]) || body[i - 1] == '_')) return false;
            while (i < body.Length && (char.IsLetterOrDigit(body[i]) || body[i] == '_')) i++;
            return i < body.Length && body[i] == '#';
        }

        /// <summary>The CallInfo of a call: an FC by name, an FB through its instance DB or its multi-instance.</summary>
        static XElement Call(string name, bool local, Dictionary<string, string> locals, PlcSoftware plc, List<Unit> units)
        {
            if (local)
            {
                var type = locals.TryGetValue(name, out var t) ? t.Trim('"') : name;
                return new XElement("CallInfo", new XAttribute("Name", type), new XAttribute("BlockType", "FB"),
                    new XElement("Instance", new XAttribute("Scope", "LocalVariable"), new XElement("Component", new XAttribute("Name", name))));
            }
            var block = plc.BlockGroup.AllObjects.Cast<PlcBlock>().FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
            var unit = units.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
            var instanceOf = unit != null ? unit.InstanceOf : block != null && block.Kind == "DB" ? SimaticML.Attribute(block.Root, "InstanceOfName") : null;
            if (instanceOf != null)
                return new XElement("CallInfo", new XAttribute("Name", instanceOf), new XAttribute("BlockType", "FB"),
                    new XElement("Instance", new XAttribute("Scope", "GlobalVariable"), new XElement("Component", new XAttribute("Name", name))));
            return new XElement("CallInfo", new XAttribute("Name", name), new XAttribute("BlockType", unit?.BlockKind ?? block?.Kind ?? "FC"));
        }
    }
}
