/*
 * Turns exported PLC block XML into SCL text, either for a whole block (header, interface VAR
 * sections and every network) or for a single compile unit. Each network is dispatched by the
 * local name of its source element: structured text goes to the block renderer, FlgNet to the
 * LAD/FBD wire-graph reconstruction, and StatementList to the STL translator. The LAD/FBD path
 * parses parts and wires into a per-network FlgNetContext and emits statements in part order by
 * recursively walking wires back to their sources. It then audits the result against the graph and
 * prepends lossy-marker lines, which IsLossy and LossyIssuesIn read back. STL is translated line
 * by line, using text accumulators and an RLO term list that is consumed at assignments, jumps and
 * calls. The class is static; the only state is in locals and the per-network context, and file,
 * network, LAD/FBD and STL failures are caught and returned as SCL comment text.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace JalroLin.Services;

/// <summary>
/// Converts TIA Portal XML (block XML, including LAD/FBD/STL code) to readable SCL.
/// LAD/FBD are reconstructed from the dataflow graph (wires + parts), not rendered
/// as a single RLO chain, so arithmetic boxes no longer mangle every condition.
/// </summary>
public static class SclConverter
{
    // Convert a block XML file to SCL
    public static string ConvertFile(string xmlFilePath, string? authorOverride = null, string? versionOverride = null)
    {
        // Any exception from loading or converting, such as a missing file or malformed XML, is
        // caught below and returned as a comment line, so this method always hands back text
        // rather than throwing.
        try
        {
            var doc = XDocument.Load(xmlFilePath);
            var root = doc.Root;

            // Find the block element (FC, FB, OB, GlobalDB, etc.)
            var blockElem = root?.Elements().FirstOrDefault(e =>
                e.Name.LocalName != "DocumentInfo" && e.Name.LocalName != "Engineering");

            // blockElem is null both when the document has no root and when the root's only
            // children are DocumentInfo or Engineering elements.
            if (blockElem == null)
                return "// Error: No block element found in document.";

            // Only the file name, not its directory, is passed on; it appears in the '// Source:'
            // header line.
            return ConvertBlock(blockElem, Path.GetFileName(xmlFilePath), authorOverride, versionOverride);
        }
        catch (Exception ex)
        {
            return $"// Error converting file: {ex.Message}";
        }
    }

    // Convert a block element (FC/FB/OB/PlcStruct) that was already located
    public static string ConvertBlockElement(XElement block, string fileName = "", string? authorOverride = null, string? versionOverride = null)
        => ConvertBlock(block, fileName, authorOverride, versionOverride);

    // Convert a single SW.Blocks.CompileUnit element to SCL
    public static string ConvertNetwork(XElement compileUnit)
    {
        // Exceptions raised while rendering this one network are caught and returned as a single
        // comment line.
        try
        {
            var lang = compileUnit.Element("AttributeList")?
                .Element("ProgrammingLanguage")?.Value ?? "";
            // The network's source is the first child element of AttributeList/NetworkSource; a
            // missing AttributeList, NetworkSource or child all give the empty-network comment.
            var source = compileUnit.Element("AttributeList")?
                .Element("NetworkSource")?
                .Elements().FirstOrDefault();

            if (source == null) return "// (empty network)";

            // FlgNet goes through the audited path, so any gaps it recognises are prefixed as
            // lossy-marker lines; an unknown element name gives an unsupported-format comment
            // rather than an exception.
            return source.Name.LocalName switch
            {
                "StructuredText" => XmlBlockRenderer.RenderSCL(source),
                "FlgNet" => ConvertFlgNetAudited(source),
                "StatementList" => ConvertStlToScl(source),
                _ => $"// Unsupported network format: {source.Name.LocalName}"
            };
        }
        catch (Exception ex)
        {
            return $"// Error converting network: {ex.Message}";
        }
    }

    // -------------------------------------------------------------------------
    // Block conversion
    // -------------------------------------------------------------------------

    private static string ConvertBlock(XElement block, string fileName, string? authorOverride = null, string? versionOverride = null)
    {
        var sb = new StringBuilder();

        // Block type: "SW.Blocks.FC" -> "FC", "SW.Blocks.PlcStruct" -> "PlcStruct"
        var fullType = block.Name.LocalName;
        // Takes the text after the last dot, so 'SW.Blocks.GlobalDB' gives 'GlobalDB', and a name
        // without a dot is used whole.
        var blockType = fullType.Contains('.') ? fullType[(fullType.LastIndexOf('.') + 1)..] : fullType;

        var attrList = block.Element("AttributeList");
        // Name and number fall back to 'Unknown' and '0' when AttributeList or the element is
        // absent; the language falls back to an empty string, which leaves the 'Original language'
        // header line empty.
        var name = attrList?.Element("Name")?.Value?.Trim() ?? "Unknown";
        var number = attrList?.Element("Number")?.Value?.Trim() ?? "0";
        var blockLang = attrList?.Element("ProgrammingLanguage")?.Value?.Trim() ?? "";

        // PlcStruct blocks take a separate path: they have no code and are written as TYPE ...
        // STRUCT instead of the keyword/BEGIN layout below.
        if (blockType == "PlcStruct")
            return ConvertUdt(attrList, name, fileName, authorOverride, versionOverride);

        // Determine keyword and end keyword
        string keyword, endKeyword;
        string? returnType = null;
        // Only FC gets a return type. Any unrecognised block type takes the default arm, whose
        // keyword and end keyword are comment lines, so the output still reads as SCL text.
        switch (blockType)
        {
            case "FC": keyword = "FUNCTION"; endKeyword = "END_FUNCTION"; returnType = GetReturnType(attrList); break;
            case "FB": keyword = "FUNCTION_BLOCK"; endKeyword = "END_FUNCTION_BLOCK"; break;
            case "OB": keyword = "ORGANIZATION_BLOCK"; endKeyword = "END_ORGANIZATION_BLOCK"; break;
            case "GlobalDB":
            case "InstanceDB":
            case "ArrayDB":
                keyword = "DATA_BLOCK"; endKeyword = "END_DATA_BLOCK"; break;
            default:
                keyword = $"// Block type: {blockType}"; endKeyword = $"// End block: {blockType}"; break;
        }

        sb.AppendLine($"// Source: {fileName}");
        sb.AppendLine($"// Block: {blockType} {name} (#{number})");
        sb.AppendLine($"// Original language: {blockLang}");
        // The note depends only on the block-level language; each network below is still
        // dispatched by its own source element name.
        if (blockLang == "LAD" || blockLang == "FBD" || blockLang == "GRAPH")
            sb.AppendLine($"// NOTE: {blockLang} networks are RECONSTRUCTED from the wire graph -- verify arithmetic");
        sb.AppendLine();

        // Block declaration (FUNCTION/FUNCTION_BLOCK/ORGANIZATION_BLOCK/DATA_BLOCK keywords)
        if (blockType == "FC")
            sb.AppendLine($"{keyword} \"{name}\" : {returnType ?? "Void"}");
        else
            sb.AppendLine($"{keyword} \"{name}\"");

        // Header attributes -- without these the SCL text recompiles to the
        // attribute-free defaults
        EmitHeaderField(sb, "AUTHOR", authorOverride ?? attrList?.Element("HeaderAuthor")?.Value);
        // Only AUTHOR and VERSION accept overrides; FAMILY and NAME always come from the XML, and
        // EmitHeaderField drops any empty value.
        EmitHeaderField(sb, "FAMILY", attrList?.Element("HeaderFamily")?.Value);
        EmitHeaderField(sb, "NAME", attrList?.Element("HeaderName")?.Value);
        EmitHeaderField(sb, "VERSION", versionOverride ?? attrList?.Element("HeaderVersion")?.Value);

        // The title is collapsed to one line for the '// Title:' comment, while the block comment
        // below keeps its line breaks as one '//' line each.
        var title = OneLine(GetMlText(block, "Title"));
        if (!string.IsNullOrEmpty(title))
            sb.AppendLine($"// Title: {title}");

        AppendComment(sb, GetMlText(block, "Comment"), "");
        sb.AppendLine();

        // Interface members (var_input, var_output, var_in_out, var, var_temp, constant)
        if (attrList != null)
            EmitInterfaceSections(attrList, sb);

        // Code sections -- every network matters here, not just the first one
        var objList = block.Element("ObjectList");
        // Blocks with an ObjectList get BEGIN and one section per compile unit. GlobalDB and
        // ArrayDB blocks without one still get a BEGIN placeholder, and other block types without
        // code get neither.
        if (objList != null)
        {
            sb.AppendLine("BEGIN");
            sb.AppendLine();

            // netNum counts only children whose name ends in CompileUnit, so the numbers follow
            // compile-unit order and skip other ObjectList children.
            int netNum = 0;
            foreach (var cu in objList.Elements().Where(e => e.Name.LocalName.EndsWith("CompileUnit")))
            {
                netNum++;
                var cuTitle = OneLine(GetMlText(cu, "Title"));
                var cuComment = GetMlText(cu, "Comment");

                sb.AppendLine($"    // Network {netNum}" + (string.IsNullOrEmpty(cuTitle) ? "" : $": {cuTitle}"));
                AppendComment(sb, cuComment, "    ");

                // Networks may use a different language than the block (STL in an LAD block)
                var cuLang = cu.Element("AttributeList")?
                    .Element("ProgrammingLanguage")?.Value?.Trim() ?? blockLang;
                // Uses the same source selection and dispatch as ConvertNetwork, inlined here so
                // each network's text can be re-indented into the BEGIN section.
                var source = cu.Element("AttributeList")?
                    .Element("NetworkSource")?
                    .Elements().FirstOrDefault();

                if (source != null)
                {
                    string networkScl = source.Name.LocalName switch
                    {
                        "StructuredText" => XmlBlockRenderer.RenderSCL(source),
                        "FlgNet" => ConvertFlgNetAudited(source),
                        "StatementList" => ConvertStlToScl(source),
                        _ => $"// Unsupported format: {source.Name.LocalName}"
                    };

                    // Each rendered line is indented four spaces under BEGIN; blank or
                    // whitespace-only lines are written empty, so no indentation is left on them.
                    foreach (var line in networkScl.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            sb.AppendLine();
                        else
                            sb.AppendLine($"    {line}");
                    }
                }
                else
                {
                    sb.AppendLine("    // (empty network)");
                }

                // A blank line separates networks; the trailing whitespace after the last one is
                // removed by the TrimEnd on the return.
                sb.AppendLine();
            }
        }
        else if (blockType == "GlobalDB" || blockType == "ArrayDB")
        {
            sb.AppendLine("BEGIN");
            sb.AppendLine("    // (data block -- no executable code)");
        }

        sb.AppendLine(endKeyword);

        // TrimEnd removes the newline after the end keyword, so the block text has no final line
        // break; ConvertUdt does not trim its result.
        return sb.ToString().TrimEnd();
    }

    // -------------------------------------------------------------------------
    // UDT (PlcStruct) -> SCL TYPE (TYPE ... STRUCT ... END_STRUCT END_TYPE)
    // -------------------------------------------------------------------------

    private static string ConvertUdt(XElement? attrList, string name, string fileName, string? authorOverride, string? versionOverride)
    {
        // A UDT is written as TYPE with an inner STRUCT holding the members of every interface
        // Section, flattened in document order. Unlike blocks, it has no NAME header field, no VAR
        // sections and no BEGIN.
        var sb = new StringBuilder();
        sb.AppendLine($"// Source: {fileName}");
        sb.AppendLine($"// Block: PlcStruct {name}");
        sb.AppendLine();
        sb.AppendLine($"TYPE \"{name}\"");

        EmitHeaderField(sb, "AUTHOR", authorOverride ?? attrList?.Element("HeaderAuthor")?.Value);
        EmitHeaderField(sb, "FAMILY", attrList?.Element("HeaderFamily")?.Value);
        EmitHeaderField(sb, "VERSION", versionOverride ?? attrList?.Element("HeaderVersion")?.Value);

        // attrList.Parent is the PlcStruct element itself, so the title and comment are searched
        // across that whole element; with a null attrList both lookups give empty strings and
        // nothing is written.
        var title = OneLine(GetMlText(attrList?.Parent, "Title"));
        if (!string.IsNullOrEmpty(title)) sb.AppendLine($"// Title: {title}");
        AppendComment(sb, GetMlText(attrList?.Parent, "Comment"), "");

        sb.AppendLine("STRUCT");

        // Only the first Sections element under Interface is read; the members of all its Section
        // children are merged into one list.
        var members = attrList?.Element("Interface")?
            .Elements().FirstOrDefault(e => e.Name.LocalName == "Sections")?
            .Elements().Where(e => e.Name.LocalName == "Section")
            .SelectMany(sec => sec.Elements().Where(e => e.Name.LocalName == "Member"))
            .ToList();

        // An empty or missing member list still yields a matching 'STRUCT' / 'END_STRUCT;' pair.
        if (members != null && members.Count > 0)
            EmitMembers(members, sb, depth: 1);

        sb.AppendLine("END_STRUCT;");
        sb.AppendLine("END_TYPE");
        return sb.ToString();
    }

    // -------------------------------------------------------------------------
    // Interface -> VAR_INPUT / VAR_OUTPUT / VAR ... END_VAR blocks
    // -------------------------------------------------------------------------

    private static void EmitInterfaceSections(XElement attrList, StringBuilder sb)
    {
        // Without an Interface or Sections element nothing is written, so the block declaration is
        // followed directly by BEGIN.
        var iface = attrList.Element("Interface");
        if (iface == null) return;

        var sectionKeywords = new[]
        {
            ("Input", "VAR_INPUT"),
            ("Output", "VAR_OUTPUT"),
            ("InOut", "VAR_IN_OUT"),
            ("Static", "VAR"),
            ("Temp", "VAR_TEMP"),
            ("Constant", "VAR CONSTANT"),
            ("Return", null as string) // Return is rendered in the function signature
        };

        // The map is case-insensitive, so a section named 'input' or 'INPUT' still maps to
        // VAR_INPUT.
        var dict = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (k, v) in sectionKeywords) dict[k] = v;

        var sections = iface.Elements().FirstOrDefault(e => e.Name.LocalName == "Sections");
        if (sections == null) return;

        foreach (var sec in sections.Elements().Where(e => e.Name.LocalName == "Section"))
        {
            var secName = sec.Attribute("Name")?.Value;
            // Return is skipped here by exact name. The null keyword in the map is a second guard
            // for a section whose name differs only in case, such as 'return'.
            if (secName is null or "Return") continue;

            var members = sec.Elements().Where(e => e.Name.LocalName == "Member").ToList();
            // Sections with no Member children are left out entirely, so no empty VAR ... END_VAR
            // pairs appear.
            if (members.Count == 0) continue;

            // An unknown section name is still emitted as a plain VAR block with its name in a
            // trailing comment, so its members are kept: a section 'Foo' gives 'VAR // Foo'.
            var keyword = dict.TryGetValue(secName, out var kw) ? kw : $"VAR // {secName}";
            if (keyword == null) continue;

            sb.AppendLine(keyword);
            EmitMembers(members, sb, depth: 1);
            sb.AppendLine("END_VAR");
            sb.AppendLine();
        }
    }

    private static void EmitMembers(IEnumerable<XElement> members, StringBuilder sb, int depth)
    {
        // Each nesting level adds four spaces; depth 1 is used for top-level members.
        var indent = new string(' ', depth * 4);

        foreach (var member in members)
        {
            // The name is quoted when it is not a plain identifier; '?' is written when the Name
            // or Datatype attribute is missing.
            var name = QuoteIfNeeded(member.Attribute("Name")?.Value ?? "?");
            var datatype = member.Attribute("Datatype")?.Value ?? "?";
            // StartValue and the comment are each taken from the first match among all descendants
            // in document order; the comment is the first non-empty MultiLanguageText, collapsed
            // to one line.
            var startValue = member.Descendants().FirstOrDefault(e => e.Name.LocalName == "StartValue")?.Value?.Trim();
            var comment = member.Descendants().Where(e => e.Name.LocalName == "MultiLanguageText")
                .Select(e => e.Value?.Trim())
                .FirstOrDefault(s => !string.IsNullOrEmpty(s));
            comment = OneLine(comment);

            // Nested struct -- render as inline STRUCT ... END_STRUCT
            bool isStruct = datatype.Equals("Struct", StringComparison.OrdinalIgnoreCase)
                            || datatype.EndsWith(" of Struct", StringComparison.OrdinalIgnoreCase);

            // Children are read both from Sections/Section/Member and from direct Member children,
            // so either nesting form is rendered.
            var childMembers = member.Elements()
                .Where(e => e.Name.LocalName == "Sections")
                .SelectMany(s => s.Elements().Where(e => e.Name.LocalName == "Section"))
                .SelectMany(s => s.Elements().Where(e => e.Name.LocalName == "Member"))
                .Concat(member.Elements().Where(e => e.Name.LocalName == "Member"))
                .ToList();

            // A struct-typed member with children becomes 'name : Struct' (or 'name : Array[..] of
            // Struct') without a semicolon, followed by its members one level deeper and
            // END_STRUCT; at this indent. A struct with no children falls through and is printed
            // as a plain declaration.
            if (isStruct && childMembers.Count > 0)
            {
                var line = $"{indent}{name} : {datatype}";
                if (!string.IsNullOrEmpty(comment)) line += $"   // {comment}";
                sb.AppendLine(line);
                EmitMembers(childMembers, sb, depth + 1);
                sb.AppendLine($"{indent}END_STRUCT;");
                continue;
            }

            // Plain declarations read 'name : type := start;', with the start value only when
            // present and the comment after three spaces: member Count of type Int with start
            // value 5 gives 'Count : Int := 5;'.
            var decl = $"{indent}{name} : {datatype}";
            if (!string.IsNullOrEmpty(startValue)) decl += $" := {startValue}";
            decl += ";";
            if (!string.IsNullOrEmpty(comment)) decl += $"   // {comment}";
            sb.AppendLine(decl);
        }
    }

    // -------------------------------------------------------------------------
    // Header attributes
    // -------------------------------------------------------------------------

    private static void EmitHeaderField(StringBuilder sb, string keyword, string? value)
    {
        // Null, empty or whitespace-only values write no line at all, so an absent header element
        // leaves no empty attribute behind.
        if (string.IsNullOrWhiteSpace(value)) return;
        var v = value.Trim();
        // VERSION is bare (0.1); everything else is a quoted string
        if (keyword != "VERSION" && !IsBareIdentifier(v))
            v = "'" + v.Replace("'", "''") + "'";
        // Examples: AUTHOR 'Line_A' stays bare, 'Line A' is written in single quotes, an embedded
        // quote as in it's becomes 'it''s', and VERSION '0.1' is always written bare.
        sb.AppendLine($"{keyword} : {v}");
    }

    private static bool IsBareIdentifier(string v)
    {
        // First character must be a letter (any Unicode letter) or an underscore; the rest must be
        // letters, digits or underscores. 'Ab_1' passes, while '1ab' and 'a.b' fail, unlike
        // QuoteIfNeeded, which allows dots.
        if (v.Length == 0) return false;
        if (!char.IsLetter(v[0]) && v[0] != '_') return false;
        foreach (var c in v)
            if (!char.IsLetterOrDigit(c) && c != '_') return false;
        return true;
    }

    // -------------------------------------------------------------------------
    // FC/Function return type (the Return section of the interface)
    // -------------------------------------------------------------------------

    private static string? GetReturnType(XElement? attrList)
    {
        // A missing Interface, a missing Return section, a Return section without a Member, or a
        // member without Datatype all give 'Void'. Otherwise the first Return member's type is
        // used, e.g. 'Int' gives 'FUNCTION "name" : Int'.
        var iface = attrList?.Element("Interface");
        if (iface == null) return "Void";

        var secRet = iface.Descendants().FirstOrDefault(e =>
            e.Name.LocalName == "Section" && e.Attribute("Name")?.Value == "Return");
        if (secRet == null) return "Void";

        var member = secRet.Elements().FirstOrDefault(e => e.Name.LocalName == "Member");
        return member?.Attribute("Datatype")?.Value ?? "Void";
    }

    // -------------------------------------------------------------------------
    // SCL lossy-marker inventory
    // -------------------------------------------------------------------------
    // Every incompleteness the converter knows how to recognise is emitted as
    // a line starting with TORVENEX-LOSSY.

    public const string LossyMarker = "// TORVENEX-LOSSY:";

    /// <summary>
    /// A null string gives false: the null-conditional IndexOf yields null, and null &gt;= 0 is
    /// false.
    /// </summary>
    public static bool IsLossy(string scl) => scl?.IndexOf(LossyMarker, StringComparison.Ordinal) >= 0;

    /// <summary>
    /// Yields the trimmed text after the marker on each line whose trimmed start is exactly
    /// LossyMarker. A line with the marker later in the line, or the heading line without the
    /// colon, is not counted.
    /// </summary>
    public static IEnumerable<string> LossyIssuesIn(string scl)
    {
        if (string.IsNullOrEmpty(scl)) yield break;
        foreach (var line in scl.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
        {
            var t = line.Trim();
            if (t.StartsWith(LossyMarker, StringComparison.Ordinal))
                yield return t[LossyMarker.Length..].Trim();
        }
    }

    private static string ConvertFlgNetAudited(XElement flgNet)
    {
        // The unaudited SCL is returned unchanged when the audit finds nothing; otherwise a
        // heading and one marker line per issue are placed before it.
        var scl = ConvertFlgNetToScl(flgNet) ?? "";
        var issues = AuditFlgNet(flgNet, scl);
        if (issues.Count == 0) return scl;

        var sb = new StringBuilder();
        // The heading line starts with "// TORVENEX-LOSSY " and not with the ":" marker, so
        // LossyIssuesIn counts only the issue lines below it.
        sb.AppendLine("// TORVENEX-LOSSY ─ this rendering is INCOMPLETE. Do not judge or edit logic from it.");
        foreach (var issue in issues)
            sb.AppendLine(LossyMarker + " " + issue);
        sb.Append(scl);
        return sb.ToString();
    }

    // Compare the SCL text against the part+wire structure it was rendered from.
    // Matching is intentionally loose: the converter does not tie pin UIds 1:1,
    // so this checks presence of things that MUST appear (operand tags,
    // negations, control flow), not parenthesisation or pin naming.
    public static List<string> AuditFlgNet(XElement? flgNet, string scl)
    {
        // A null network returns no issues. A null scl is treated as empty text, so the
        // graph-based checks compare against nothing rendered.
        var issues = new List<string>();
        if (flgNet == null) return issues;
        scl ??= "";
        // Comment lines are removed before any search, so operands, NOTs or RETURNs that appear
        // only in a leading comment, such as the error fallback text, do not count as rendered.
        var code = string.Join("\n", scl.Split('\n').Where(l => !l.TrimStart().StartsWith("//")));

        var parts = flgNet.Descendants().Where(e => e.Name.LocalName == "Part").ToList();
        var calls = flgNet.Descendants().Where(e => e.Name.LocalName == "Call").ToList();

        // 1. Operand tags that the graph references but the SCL never mentions.
        var missing = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only Access elements whose Scope contains 'Variable' are checked, which excludes the
        // constant scopes. The presence test uses only the last component as a case-insensitive
        // substring: components Motor and Run pass if 'Run' appears anywhere in the code, and are
        // otherwise reported as 'Motor.Run'.
        foreach (var access in flgNet.Descendants().Where(e => e.Name.LocalName == "Access"))
        {
            var scope = access.Attribute("Scope")?.Value ?? "";
            if (scope.IndexOf("Variable", StringComparison.OrdinalIgnoreCase) < 0) continue;
            var comps = access.Descendants()
                .Where(e => e.Name.LocalName == "Component")
                .Select(e => e.Attribute("Name")?.Value)
                .Where(n => !string.IsNullOrEmpty(n)).ToList();
            if (comps.Count == 0) continue;
            var tag = comps[^1]!;
            if (code.IndexOf(tag, StringComparison.OrdinalIgnoreCase) < 0)
                missing.Add(string.Join(".", comps!));
        }
        // The sorted, case-insensitive set reports each path once. At most 12 names are listed,
        // with ', ...' appended when there are more.
        if (missing.Count > 0)
            issues.Add($"{missing.Count} operand(s) in the wire graph are missing from the SCL: " +
                       string.Join(", ", missing.Take(12)) + (missing.Count > 12 ? ", ..." : ""));

        // 2. Control flow: a branch part without a RETURN statement.
        if (parts.Any(p => ReturnParts.Contains(p.Attribute("Name")?.Value ?? ""))
            && code.IndexOf("RETURN", StringComparison.OrdinalIgnoreCase) < 0)
            issues.Add("network contains a RET/Return part but the SCL has no RETURN (control flow reads wrong)");

        // 3. Negation: any negated input pin needs a NOT in the SCL.
        var graphNegations = flgNet.Descendants().Count(e => e.Name.LocalName == "Negated");
        // NOT is matched as a whole word, so names such as 'NOTE' do not count. Three Negated
        // elements against two NOTs in the code yields an issue; more NOTs than negations never
        // does.
        var sclNots = Regex.Matches(code, @"\bNOT\b").Count;
        if (graphNegations > sclNots)
            issues.Add($"{graphNegations} negated pin(s) in the wire graph but only {sclNots} NOT in the SCL (a negation was dropped)");

        // 4. Negated coils must compile: negation belongs in the condition.
        if (Regex.IsMatch(code, @"^\s*NOT\s*\(?[^:\n]*\)?\s*:=", RegexOptions.Multiline))
            issues.Add("negated coil rendered as an unassignable 'NOT (x) :=' statement");

        // 5. Parts/Calls in the wire graph but nothing executable rendered
        //    (EN-rail boxes such as Inc/Add are emitted as nothing at all).
        if ((parts.Count > 0 || calls.Count > 0)
            && (code.IndexOf("(no executable statements)", StringComparison.OrdinalIgnoreCase) >= 0
                || code.Trim().Length == 0))
            issues.Add($"{parts.Count + calls.Count} part(s)/call(s) present but no executable statement was " +
                       "rendered (EN-rail boxes such as Inc/Add are not supported)");

        // 6. Coil present but no assignment rendered.
        var coilParts = parts.Count(p => CoilParts.Contains(p.Attribute("Name")?.Value ?? ""));
        // Any ':=' anywhere in the code satisfies this check, including one from a named call
        // argument. The count covers only Part elements whose Name is in CoilParts.
        if (coilParts > 0 && code.IndexOf(":=", StringComparison.Ordinal) < 0)
            issues.Add($"{coilParts} coil(s) present but no assignment was rendered");

        return issues;
    }


    // -------------------------------------------------------------------------
    // FlgNet (LAD/FBD) -> SCL conversion
    // Handles Contact, Coil, Part, Call elements, reconstructing expressions
    // by following wires from sinks back to sources. Negation, parenthesisation
    // and boolean operators are emitted from the dataflow graph.
    // -------------------------------------------------------------------------

    // --- data structures ---
    private class FlgNode
    {
        /// <summary>
        /// Uid is the UId attribute and the key in FlgNetContext.Nodes; wires refer to nodes only
        /// through it.
        /// </summary>
        public string? Uid;
        public string? Kind;               // "Contact", "Coil", "Part", "Call", "Access"
        public string? Name;
        public string? Label;              // operand variable name for Access/Contact/Coil
        /// <summary>
        /// IsNegated is set on Contact nodes that have any Negated child; IsSet and IsReset mark
        /// Coil nodes with a SetCoil or ResetCoil child.
        /// </summary>
        public bool IsNegated;
        public bool IsSet;
        public bool IsReset;
        /// <summary>
        /// Pin names marked Negated on a Part or Call, compared case-insensitively; wherever a
        /// listed pin is read, its expression is wrapped as NOT (...).
        /// </summary>
        public HashSet<string> NegatedPins = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled only for Call nodes, from CallInfo Parameter elements in declaration order; it
        /// drives both argument order and which outputs are written back.
        /// </summary>
        public List<FlgParam> Parameters = new();
        public string? InstanceName;       // DB/FB instance for Call elements
        /// <summary>
        /// False when the instance's Scope mentions 'Local', so InstRef writes '#name'; true
        /// otherwise, which gives the quoted global form.
        /// </summary>
        public bool InstanceIsGlobal;
        public string? BlockType;
    }
    private class FlgParam
    {
        public string? Name;
        /// <summary>
        /// Section is the Parameter's Section attribute, or an empty string when absent; the code
        /// compares it with Input, InOut, Output and Return.
        /// </summary>
        public string? Section;
        public string? Type;
    }

    private class WireSource
    {
        /// <summary>
        /// A NameCon source sets both UId and pin, and an IdentCon source (an operand) sets only
        /// the UId. A Powerrail or OpenCon source sets neither and raises the matching flag
        /// instead.
        /// </summary>
        public string? SourceUid;
        public string? SourcePin;
        public bool IsPowerrail;
        public bool IsOpen;
    }

    private class FlgNetContext
    {
        /// <summary>
        /// Holds every parsed node, Access operands included, keyed by UId; a later element with a
        /// repeated UId replaces the earlier entry.
        /// </summary>
        public Dictionary<string, FlgNode> Nodes = new();
        public List<string> PartOrder = new();               // UIDs for Part/Contact/Coil/Call
        public Dictionary<string, WireSource> InputWires = new();  // "{uid}::{pin}" -> producer
        public List<string> InputWireOrder = new();          // pin declaration order per part
        public Dictionary<string, List<string>> OutputWires = new(); // "{uid}::{pin}" -> [consumer uids]
        public Dictionary<string, string> DeclaredTypes = new(StringComparer.OrdinalIgnoreCase); // interface member -> datatype
    }

    private static string ConvertFlgNetToScl(XElement flgNet)
    {
        try
        {
            var partsElem = flgNet.Elements().FirstOrDefault(e => e.Name.LocalName == "Parts");
            var wiresElem = flgNet.Elements().FirstOrDefault(e => e.Name.LocalName == "Wires");
            // A FlgNet without Parts returns the empty-network text. A missing Wires element is
            // allowed and leaves every pin unwired.
            if (partsElem == null) return "// (empty network)";

            // Declared types are collected first so timer instances can be recognised during
            // emission. Parts and wires must both be parsed before emission, because every wire
            // lookup resolves its UId through Nodes; wire parsing itself records only UIds, so it
            // does not depend on the parts.
            var ctx = new FlgNetContext();
            CollectDeclaredTypes(flgNet, ctx);
            ParseFlgNetParts(partsElem, ctx);
            ParseFlgNetWires(wiresElem, ctx);

            return EmitFlgNetScl(ctx);
        }
        catch (Exception ex)
        {
            // Any exception in parsing or emission falls back to the block renderer's view of the
            // same network, under an error comment, so the network is not dropped.
            return $"// Error converting LAD/FBD to SCL: {ex.Message}\n// Falling back to rendered view:\n{XmlBlockRenderer.RenderFlgNet(flgNet)}";
        }
    }

    private static void ParseFlgNetParts(XElement partsElem, FlgNetContext ctx)
    {
        foreach (var child in partsElem.Elements())
        {
            // Elements without a UId cannot be wired and are skipped; element kinds not listed in
            // the switch are ignored.
            var uid = child.Attribute("UId")?.Value;
            if (uid == null) continue;

            var node = new FlgNode { Uid = uid };

            switch (child.Name.LocalName)
            {
                // Access nodes are operands only: they are stored in Nodes for wire lookup but not
                // in PartOrder, so they never produce a statement themselves.
                case "Access":
                    node.Kind = "Access";
                    node.Label = BuildAccessLabel(child);
                    node.Name = node.Label;
                    ctx.Nodes[uid] = node;
                    break;

                case "Part":
                    node.Kind = "Part";
                    node.Name = child.Attribute("Name")?.Value ?? "?";
                    // Negated children name the part's negated pins: a Negated element named 'in2'
                    // makes in2 read as NOT (...).
                    foreach (var neg in child.Elements().Where(e => e.Name.LocalName == "Negated"))
                    {
                        var pn = neg.Attribute("Name")?.Value;
                        if (pn != null) node.NegatedPins.Add(pn);
                    }
                    // A Part with an Instance child is named through InstRef, and EmitFlgNetScl
                    // writes its call once and reads its outputs from the instance.
                    var partInst = child.Elements().FirstOrDefault(e => e.Name.LocalName == "Instance");
                    if (partInst != null)
                    {
                        node.InstanceName = BuildInstancePath(partInst);
                        node.InstanceIsGlobal = IsGlobalScope(partInst);
                    }
                    ctx.Nodes[uid] = node;
                    ctx.PartOrder.Add(uid);
                    break;

                case "Call":
                    node.Kind = "Call";
                    foreach (var neg in child.Elements().Where(e => e.Name.LocalName == "Negated"))
                    {
                        var pn = neg.Attribute("Name")?.Value;
                        if (pn != null) node.NegatedPins.Add(pn);
                    }
                    // Name, block type, instance and parameters all come from CallInfo. A Call
                    // without CallInfo keeps the name '?', no instance and no parameters, and so
                    // renders as a call with no arguments.
                    var callInfo = child.Elements().FirstOrDefault(e => e.Name.LocalName == "CallInfo");
                    node.Name = callInfo?.Attribute("Name")?.Value ?? "?";
                    node.BlockType = callInfo?.Attribute("BlockType")?.Value ?? "";
                    var inst = callInfo?.Elements().FirstOrDefault(e => e.Name.LocalName == "Instance");
                    if (inst != null)
                    {
                        node.InstanceName = BuildInstancePath(inst);
                        node.InstanceIsGlobal = IsGlobalScope(inst);
                    }
                    if (callInfo != null)
                    {
                        foreach (var param in callInfo.Elements().Where(e => e.Name.LocalName == "Parameter"))
                        {
                            node.Parameters.Add(new FlgParam
                            {
                                Name = param.Attribute("Name")?.Value ?? "?",
                                Section = param.Attribute("Section")?.Value ?? "",
                                Type = param.Attribute("Type")?.Value ?? ""
                            });
                        }
                    }
                    ctx.Nodes[uid] = node;
                    ctx.PartOrder.Add(uid);
                    break;

                case "Contact":
                    node.Kind = "Contact";
                    // Any Negated child marks the whole contact as negated, and it is rendered as
                    // 'NOT label'.
                    node.IsNegated = child.Elements().Any(e => e.Name.LocalName == "Negated");
                    node.Label = BuildInlineOperandLabel(child);
                    node.Name = node.Label;
                    ctx.Nodes[uid] = node;
                    ctx.PartOrder.Add(uid);
                    break;

                case "Coil":
                    node.Kind = "Coil";
                    node.IsSet = child.Elements().Any(e => e.Name.LocalName == "SetCoil");
                    node.IsReset = child.Elements().Any(e => e.Name.LocalName == "ResetCoil");
                    node.Label = BuildInlineOperandLabel(child);
                    node.Name = node.Label;
                    ctx.Nodes[uid] = node;
                    ctx.PartOrder.Add(uid);
                    break;
            }
        }
    }

    private static void ParseFlgNetWires(XElement? wiresElem, FlgNetContext ctx)
    {
        if (wiresElem == null) return;

        foreach (var wire in wiresElem.Elements().Where(e => e.Name.LocalName == "Wire"))
        {
            // The first child is the wire's source and each later child a target; wires with fewer
            // than two children connect nothing and are skipped.
            var kids = wire.Elements().ToList();
            if (kids.Count < 2) continue;

            var source = kids[0];
            bool isPowerrail = source.Name.LocalName == "Powerrail";
            bool isOpen = source.Name.LocalName == "OpenCon";
            string? srcUid = null, srcPin = null;

            // IdentCon sources carry only a UId and NameCon sources a UId and a pin name;
            // Powerrail and OpenCon sources leave both null.
            if (source.Name.LocalName == "IdentCon")
            {
                srcUid = source.Attribute("UId")?.Value;
            }
            else if (source.Name.LocalName == "NameCon")
            {
                srcUid = source.Attribute("UId")?.Value;
                srcPin = source.Attribute("Name")?.Value;
            }

            foreach (var target in kids.Skip(1))
            {
                // NameCon targets are input pins, keyed 'uid::pin'. A second wire to the same pin
                // replaces the recorded driver but keeps the pin's first position in
                // InputWireOrder.
                if (target.Name.LocalName == "NameCon")
                {
                    var tgtUid = target.Attribute("UId")?.Value;
                    var tgtPin = target.Attribute("Name")?.Value ?? "";
                    if (tgtUid == null) continue;
                    var key = $"{tgtUid}::{tgtPin}";
                    if (!ctx.InputWires.ContainsKey(key))
                        ctx.InputWireOrder.Add(key);
                    ctx.InputWires[key] = new WireSource
                    {
                        SourceUid = srcUid,
                        SourcePin = srcPin,
                        IsPowerrail = isPowerrail,
                        IsOpen = isOpen
                    };
                }
                else if (target.Name.LocalName == "IdentCon")
                {
                    // Output -> some other element's input
                    var tgtUid = target.Attribute("UId")?.Value;
                    // IdentCon targets are operands fed by an output pin. Only wires from a named
                    // output pin are recorded, keyed 'srcUid::srcPin', and one output may list
                    // several consumers: a Q pin wired to two tags gives two entries.
                    if (tgtUid == null || srcUid == null || srcPin == null) continue;
                    var key = $"{srcUid}::{srcPin}";
                    if (!ctx.OutputWires.ContainsKey(key))
                        ctx.OutputWires[key] = new List<string>();
                    ctx.OutputWires[key].Add(tgtUid);
                }
            }
        }
    }

    // --- SCL reconstruction ---

    // Recursively build the boolean expression feeding a given output pin.
    private static string BuildExpression(string uid, string? pin, FlgNetContext ctx, HashSet<string> visited)
    {
        var nodeKey = uid + "::" + pin;
        if (visited.Contains(nodeKey)) return "/* circular ref */";
        visited.Add(nodeKey);

        // A UId with no parsed node renders as '?'.
        if (!ctx.Nodes.TryGetValue(uid, out var node)) return "?";

        if (node.Kind == "Access")
            return node.Label!;

        if (node.Kind == "Contact")
        {
            // Trace for powerrail -> contact #a -> negated contact #b -> coil: the coil's 'in'
            // reaches #b, #b's 'in' reaches #a, and #a's 'in' is the powerrail, giving TRUE, which
            // is dropped. So #a returns '#a' and #b returns '#a AND NOT #b'.
            var contactExpr = node.IsNegated ? $"NOT {node.Label}" : node.Label!;
            var inExpr = GetInputExpression(uid, "in", ctx, visited);
            // A null input (unwired or open) or a powerrail leaves just the contact. An OR chain
            // feeding the contact is parenthesised, so 'x OR y' in front of contact c gives '(x OR
            // y) AND c'.
            if (inExpr != null && inExpr != "TRUE")
                return $"{MaybeParenthesizeOr(inExpr)} AND {contactExpr}";
            return contactExpr;
        }

        if (node.Kind == "Coil")
        {
            // Coil reached as a source: means the condition that feeds it
            var coilInExpr = GetInputExpression(uid, "in", ctx, visited);
            // An unwired or open coil input gives TRUE.
            return coilInExpr ?? "TRUE";
        }

        if (node.Kind == "Part")
        {
            // EN/ENO handshakes are control flags, not data. Never reconstruct
            // a data condition from them (arithmetic boxes such as the FBD
            // binary_multi -- Add/Sub/Mul/Div/Mod -- have no 'en' pin at all).
            if (string.Equals(pin, "eno", StringComparison.OrdinalIgnoreCase))
            {
                // The 'eno' output passes through the box's en input, wrapped in NOT when en is
                // negated, or TRUE when en is unwired or open.
                var en = GetInputExpression(uid, "en", ctx, visited);
                if (en != null && node.NegatedPins.Contains("en")) en = $"NOT ({en})";
                return en ?? "TRUE";
            }

            var expr = BuildPartExpression(uid, node, pin, ctx, visited);
            // A negated requested output pin wraps the whole box result: a negated 'out' on an A
            // box gives 'NOT (x AND y)'.
            if (pin != null && node.NegatedPins.Contains(pin))
                expr = $"NOT ({expr})";
            return expr;
        }

        if (node.Kind == "Call")
            return BuildCallExpression(uid, node, ctx, visited);

        return $"/* {node.Kind}: {node.Name} */";
    }

    // Get the input expression driving a specific input pin of an element
    private static string? GetInputExpression(string uid, string pin, FlgNetContext ctx, HashSet<string> visited)
    {
        // Resolves one input pin to text: null when the pin has no wire or an open connection,
        // 'TRUE' for the powerrail, and otherwise the source's expression, built with a copy of
        // visited.
        var key = uid + "::" + pin;
        if (!ctx.InputWires.TryGetValue(key, out var wire)) return null;

        if (wire.IsPowerrail) return "TRUE";
        if (wire.IsOpen) return null;

        // A named source pin recurses into that pin of the source node. A source with only a UId
        // returns an Access node's label directly; any other node is built with no pin.
        if (wire.SourcePin != null && wire.SourceUid != null)
            return BuildExpression(wire.SourceUid, wire.SourcePin, ctx, new HashSet<string>(visited));

        if (wire.SourceUid != null)
        {
            if (ctx.Nodes.TryGetValue(wire.SourceUid, out var srcNode) && srcNode.Kind == "Access")
                return srcNode.Label;
            return BuildExpression(wire.SourceUid, null, ctx, new HashSet<string>(visited));
        }

        return null;
    }

    private static string BuildPartExpression(string uid, FlgNode node, string? requestedPin, FlgNetContext ctx, HashSet<string> visited)
    {
        // Binary logical: IN1 .. INn
        switch (node.Name!.ToUpperInvariant())
        {
            // Box names are matched case-insensitively through ToUpperInvariant. The A box joins
            // in1..inN with AND, parenthesising OR terms, and with no wired inputs gives TRUE.
            case "A":
            {
                var ins = GetPinSeries("in", 32, uid, node, ctx, visited);
                if (ins.Count == 0) return "TRUE";
                return string.Join(" AND ", ins.Select(MaybeParenthesizeOr));
            }
            case "O":
            {
                var ins = GetPinSeries("in", 32, uid, node, ctx, visited);
                if (ins.Count == 0) return "FALSE";
                // OR binds loosest here, so its inputs need no parentheses; an O box with no wired
                // inputs is FALSE.
                return string.Join(" OR ", ins);
            }
            case "NOT":
            {
                // NOT reads 'in' first and falls back to 'in1'; a box with neither wired renders
                // as 'NOT ?'.
                var notExpr = GetInputPin("in", uid, node, ctx, visited)
                              ?? GetInputPin("in1", uid, node, ctx, visited);
                return notExpr == null ? "NOT ?" : $"NOT ({notExpr})";
            }
            case "XOR":
            {
                var ins = GetPinSeries("in", 32, uid, node, ctx, visited);
                // Fewer than two wired inputs renders the XOR box as FALSE.
                if (ins.Count < 2) return "FALSE";
                return string.Join(" XOR ", ins);
            }

            // Comparisons have genuine IN1/IN2 semantics -- binary by nature
            case "EQ": return BinaryOp("=", uid, node, ctx, visited);
            // Each comparison and arithmetic box goes through BinaryOp on in1 and in2: a GT box
            // with in1 #speed and in2 100 gives '#speed > 100'.
            case "NE": return BinaryOp("<>", uid, node, ctx, visited);
            case "GT": return BinaryOp(">", uid, node, ctx, visited);
            case "GE": return BinaryOp(">=", uid, node, ctx, visited);
            case "LT": return BinaryOp("<", uid, node, ctx, visited);
            case "LE": return BinaryOp("<=", uid, node, ctx, visited);

            // Arithmetic: IN1/IN2
            case "ADD": return BinaryOp("+", uid, node, ctx, visited);
            case "SUB": return BinaryOp("-", uid, node, ctx, visited);
            case "MUL": return BinaryOp("*", uid, node, ctx, visited);
            case "DIV": return BinaryOp("/", uid, node, ctx, visited);
            case "MOD": return BinaryOp("MOD", uid, node, ctx, visited);

            // Single-operand value boxes
            case "NEG":
            {
                // NEG, ABS, MOVE and CONVERT read 'in' and then 'in1'. MOVE and CONVERT return the
                // input unchanged, so no target type is written for a conversion.
                var negExpr = GetInputPin("in", uid, node, ctx, visited)
                              ?? GetInputPin("in1", uid, node, ctx, visited);
                return negExpr == null ? "-?" : $"-({negExpr})";
            }
            case "ABS":
            {
                var absExpr = GetInputPin("in", uid, node, ctx, visited)
                              ?? GetInputPin("in1", uid, node, ctx, visited);
                return absExpr == null ? "ABS(?)" : $"ABS({absExpr})";
            }
            case "MOVE":
            {
                var moveExpr = GetInputPin("in", uid, node, ctx, visited)
                               ?? GetInputPin("in1", uid, node, ctx, visited);
                return moveExpr ?? "?";
            }
            case "CONVERT":
            {
                var convExpr = GetInputPin("in", uid, node, ctx, visited)
                               ?? GetInputPin("in1", uid, node, ctx, visited);
                return convExpr ?? "?";
            }
            case "SEL":
            {
                // SEL accepts the named pins G, IN0 and IN1, or positional in1..in3, and writes
                // named arguments with '?' for any unwired pin.
                var g = GetInputPin("G", uid, node, ctx, visited) ?? GetInputPin("in1", uid, node, ctx, visited);
                var i0 = GetInputPin("IN0", uid, node, ctx, visited) ?? GetInputPin("in2", uid, node, ctx, visited);
                var i1 = GetInputPin("IN1", uid, node, ctx, visited) ?? GetInputPin("in3", uid, node, ctx, visited);
                return $"SEL(G := {g ?? "?"}, IN0 := {i0 ?? "?"}, IN1 := {i1 ?? "?"})";
            }
            case "MUX":
            {
                var kExpr = GetInputPin("K", uid, node, ctx, visited) ?? GetInputPin("in1", uid, node, ctx, visited);
                var ins = GetPinSeries("in", 32, uid, node, ctx, visited);
                // MUX numbers the series inputs from IN0 in the order found: wired in1 and in2
                // become 'IN0 := ...' and 'IN1 := ...'.
                var args = string.Join(", ", ins.Select((inp, i) => $"IN{i} := {inp}"));
                return $"MUX(K := {kExpr ?? "?"}, {args})";
            }
            case "LIMIT":
            {
                // LIMIT takes MN, IN and MX by name or in1..in3 by position, and writes '?' for
                // any pin that is unwired.
                var mn = GetInputPin("MN", uid, node, ctx, visited) ?? GetInputPin("in1", uid, node, ctx, visited);
                var inp = GetInputPin("IN", uid, node, ctx, visited) ?? GetInputPin("in2", uid, node, ctx, visited);
                var mx = GetInputPin("MX", uid, node, ctx, visited) ?? GetInputPin("in3", uid, node, ctx, visited);
                return $"LIMIT(MN := {mn ?? "?"}, IN := {inp ?? "?"}, MX := {mx ?? "?"})";
            }
            case "MIN":
            {
                var ins = GetPinSeries("in", 32, uid, node, ctx, visited);
                // MIN and MAX list the series inputs positionally; with nothing wired they render
                // as 'MIN()' or 'MAX()'.
                return "MIN(" + string.Join(", ", ins) + ")";
            }
            case "MAX":
            {
                var ins = GetPinSeries("in", 32, uid, node, ctx, visited);
                return "MAX(" + string.Join(", ", ins) + ")";
            }

            // Edge detectors (P_TRIG/N_TRIG): name by instance when present
            case "PBOX":
            {
                // Edge boxes read CLK, then in, then in1. Without an instance they are named
                // '#_edge', and they always return the call form whatever pin is requested.
                var clk = GetInputPin("CLK", uid, node, ctx, visited)
                          ?? GetInputPin("in", uid, node, ctx, visited)
                          ?? GetInputPin("in1", uid, node, ctx, visited);
                var instRef = node.InstanceName != null ? InstRef(node) : "#_edge";
                return $"{instRef}(CLK := {clk ?? "?"})";
            }
            case "NBOX":
            {
                var clk = GetInputPin("CLK", uid, node, ctx, visited)
                          ?? GetInputPin("in", uid, node, ctx, visited)
                          ?? GetInputPin("in1", uid, node, ctx, visited);
                var instRef = node.InstanceName != null ? InstRef(node) : "#_edge";
                return $"{instRef}(CLK := {clk ?? "?"})";
            }

            // Timers: IN/PT -> Q/ET
            case "TON":
            case "TOF":
            case "TP":
            case "TONR":
            {
                // Unwired IN renders as '?' and unwired PT as 'T#0ms'. Without an instance the
                // name is '#_' plus the lower-cased box name, e.g. '#_ton'.
                var tin = GetInputPin("IN", uid, node, ctx, visited) ?? GetInputPin("in", uid, node, ctx, visited) ?? GetInputPin("in1", uid, node, ctx, visited) ?? "?";
                var pt = GetInputPin("PT", uid, node, ctx, visited) ?? GetInputPin("in2", uid, node, ctx, visited) ?? "T#0ms";
                var instRef = node.InstanceName != null ? InstRef(node) : "#_" + node.Name!.ToLower();

                // The requested OUTPUT pin decides whether this is a value (Q/ET)
                // or a call with parameters -- never on the input wiring.
                if (requestedPin == "Q" || requestedPin == "out") return $"{instRef}.Q";
                if (requestedPin == "ET") return $"{instRef}.ET";
                // IEC_Timer-typed instances are called through the instruction name
                if (IsGenericIecInstance(DeclaredTypeOf(node, ctx)))
                    return $"{instRef}.{node.Name}(IN := {tin}, PT := {pt})";
                // Example: a local instance T1 declared as IEC_TIMER, with IN from #start and PT
                // T#5s, gives '#T1.TON(IN := #start, PT := T#5s)'; declared as a type not starting
                // with IEC_, it gives '#T1(IN := #start, PT := T#5s)'.
                return $"{instRef}(IN := {tin}, PT := {pt})";
            }
            case "CTU":
            {
                // Counters follow the same pattern: Q or out (and CV for CTU) read the instance
                // member, and any other pin, including null, produces the call. Unwired R or LD
                // default to FALSE and PV to 0.
                var cu = GetInputPin("CU", uid, node, ctx, visited) ?? GetInputPin("in1", uid, node, ctx, visited) ?? "?";
                var r = GetInputPin("R", uid, node, ctx, visited) ?? GetInputPin("in2", uid, node, ctx, visited) ?? "FALSE";
                var pv = GetInputPin("PV", uid, node, ctx, visited) ?? GetInputPin("in3", uid, node, ctx, visited) ?? "0";
                var instRef = node.InstanceName != null ? InstRef(node) : "#_ctu";
                if (requestedPin == "Q" || requestedPin == "out") return $"{instRef}.Q";
                if (requestedPin == "CV") return $"{instRef}.CV";
                return $"{instRef}(CU := {cu}, R := {r}, PV := {pv})";
            }
            case "CTD":
            {
                var cd = GetInputPin("CD", uid, node, ctx, visited) ?? GetInputPin("in1", uid, node, ctx, visited) ?? "?";
                var ld = GetInputPin("LD", uid, node, ctx, visited) ?? GetInputPin("in2", uid, node, ctx, visited) ?? "FALSE";
                var pv = GetInputPin("PV", uid, node, ctx, visited) ?? GetInputPin("in3", uid, node, ctx, visited) ?? "0";
                var instRef = node.InstanceName != null ? InstRef(node) : "#_ctd";
                if (requestedPin == "Q" || requestedPin == "out") return $"{instRef}.Q";
                return $"{instRef}(CD := {cd}, LD := {ld}, PV := {pv})";
            }
            case "CTUD":
            {
                var cu = GetInputPin("CU", uid, node, ctx, visited) ?? GetInputPin("in1", uid, node, ctx, visited) ?? "?";
                var cd = GetInputPin("CD", uid, node, ctx, visited) ?? GetInputPin("in2", uid, node, ctx, visited) ?? "?";
                // CTUD's R, LD and PV have no positional fallback; QU and QD select member reads.
                var r = GetInputPin("R", uid, node, ctx, visited) ?? "FALSE";
                var ld = GetInputPin("LD", uid, node, ctx, visited) ?? "FALSE";
                var pv = GetInputPin("PV", uid, node, ctx, visited) ?? "0";
                var instRef = node.InstanceName != null ? InstRef(node) : "#_ctud";
                if (requestedPin == "QU") return $"{instRef}.QU";
                if (requestedPin == "QD") return $"{instRef}.QD";
                return $"{instRef}(CU := {cu}, CD := {cd}, R := {r}, LD := {ld}, PV := {pv})";
            }
            case "RS":
            {
                // RS and SR differ only in argument order (R then S, or S then R); Q1 or out reads
                // the instance's Q1.
                var r = GetInputPin("R", uid, node, ctx, visited) ?? GetInputPin("in1", uid, node, ctx, visited) ?? "?";
                var s = GetInputPin("S", uid, node, ctx, visited) ?? GetInputPin("in2", uid, node, ctx, visited) ?? "?";
                var instRef = node.InstanceName != null ? InstRef(node) : "#_rs";
                if (requestedPin == "Q1" || requestedPin == "out") return $"{instRef}.Q1";
                return $"{instRef}(R := {r}, S := {s})";
            }
            case "SR":
            {
                var s = GetInputPin("S", uid, node, ctx, visited) ?? GetInputPin("in1", uid, node, ctx, visited) ?? "?";
                var r = GetInputPin("R", uid, node, ctx, visited) ?? GetInputPin("in2", uid, node, ctx, visited) ?? "?";
                var instRef = node.InstanceName != null ? InstRef(node) : "#_sr";
                if (requestedPin == "Q1" || requestedPin == "out") return $"{instRef}.Q1";
                return $"{instRef}(S := {s}, R := {r})";
            }

            // Branch boxes (JMP/JMPN) are control flow, not data processing.
            // RET inside a boolean data cloud is likewise control flow. Handled
            // explicitly so none of them reach the generic call arm.
            case "JMP":
            case "JMPN":
                // Jump boxes render as a bare GOTO with the box name in a block comment.
                return $"GOTO /* {node.Name} */";
            case "LABEL":
                return "/* LABEL */";
            case "RET":
                return "RETURN";

            // Contact written as a part (rare but seen in FBD boolean clouds)
            case "CONTACT":
            {
                // The operand pin gives the contact's tag and the 'in' pin its condition; the two
                // are joined by AND unless the condition is missing or TRUE.
                var c = GetInputPin("operand", uid, node, ctx, visited) ?? "?";
                var cin = GetInputPin("in", uid, node, ctx, visited);
                if (cin == null || cin == "TRUE") return c;
                return $"{cin} AND {c}";
            }

            // Rising/falling edge as a data value (rare): name by instance
            case "R_TRIG":
            case "F_TRIG":
            {
                var clk = GetInputPin("CLK", uid, node, ctx, visited)
                          ?? GetInputPin("in", uid, node, ctx, visited)
                          ?? GetInputPin("in1", uid, node, ctx, visited) ?? "?";
                var instRef = node.InstanceName != null ? InstRef(node) : "#_" + node.Name!.ToLowerInvariant();
                if (requestedPin == "Q" || requestedPin == "out") return $"{instRef}.Q";
                return $"{instRef}(CLK := {clk})";
            }

            default:
            {
                // Generic function call with named pins
                var args = new List<string>();
                bool hasNamed = false;
                // Any other box name takes this arm: wired input pins in wire order, with 'en'
                // skipped, 'in'/'inN' passed positionally and every other pin passed by name.
                foreach (var pinName in GetWiredInputPins(uid, ctx))
                {
                    if (string.Equals(pinName, "en", StringComparison.OrdinalIgnoreCase)) continue;
                    var expr = GetInputPin(pinName, uid, node, ctx, visited);
                    if (expr == null) continue;
                    if (node.NegatedPins.Contains(pinName)) expr = $"NOT ({expr})";

                    if (IsPositionalPin(pinName))
                    {
                        args.Add(expr);
                    }
                    else
                    {
                        args.Add($"{pinName} := {expr}");
                        hasNamed = true;
                    }
                }
                // Example: a box Scale with in1 from #a and max from 10, wired in that order,
                // gives 'Scale(#a, max := 10)' for out, and 'Scale(#a, max := 10).lo' when the pin
                // 'lo' is requested. With no usable inputs it becomes 'Scale()'.
                var name = node.InstanceName != null ? InstRef(node) : node.Name!;
                if (args.Count == 0) return $"{name}()";
                if (hasNamed && requestedPin != null && requestedPin != "out"
                    && !string.Equals(requestedPin, "eno", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(requestedPin, "Ret_Val", StringComparison.OrdinalIgnoreCase))
                    return $"{name}({string.Join(", ", args)}).{requestedPin}";
                return name + "(" + string.Join(", ", args) + ")";
            }
        }
    }

    /// <summary>
    /// Yields this UId's pin names in the order their wires first appeared; the length check drops
    /// an empty pin name. For uid '5' the key '5::in1' gives 'in1'.
    /// </summary>
    private static IEnumerable<string> GetWiredInputPins(string uid, FlgNetContext ctx)
    {
        var prefix = uid + "::";
        foreach (var key in ctx.InputWireOrder)
        {
            if (key.Length > prefix.Length && key.StartsWith(prefix, StringComparison.Ordinal))
                yield return key[prefix.Length..];
        }
    }

    // True when the pin is a bare input ("in" or "inN") that is passed positionally.
    private static bool IsPositionalPin(string pin) =>
        string.IsNullOrEmpty(pin) || string.Equals(pin, "in", StringComparison.OrdinalIgnoreCase) ||
        (pin.Length > 2 && pin.StartsWith("in", StringComparison.OrdinalIgnoreCase) &&
         pin.Skip(2).All(char.IsDigit));

    private static string BinaryOp(string op, string uid, FlgNode node, FlgNetContext ctx, HashSet<string> visited)
    {
        // Unwired operands become '?'. Negated in1 or in2 are wrapped before the space test below,
        // so they always get an extra pair of parentheses.
        var l = GetInputExpression(uid, "in1", ctx, visited) ?? "?";
        var r = GetInputExpression(uid, "in2", ctx, visited) ?? "?";
        if (node.NegatedPins.Contains("in1")) l = $"NOT ({l})";
        if (node.NegatedPins.Contains("in2")) r = $"NOT ({r})";
        // Operands containing a space are wrapped in parentheses, so a nested operand such as
        // "a + b" inside MUL gives "(a + b) * c".
        if (l.Contains(' ')) l = $"({l})";
        if (r.Contains(' ')) r = $"({r})";
        return $"{l} {op} {r}";
    }

    private static string BuildCallExpression(string uid, FlgNode node, FlgNetContext ctx, HashSet<string> visited)
    {
        var sb = new StringBuilder();
        // A call with an instance is named by InstRef; a call without one uses the quoted block
        // name, e.g. '"Calc"(...)'.
        var name = node.InstanceName != null ? InstRef(node) : $"\"{node.Name}\"";
        var paramList = new List<string>();

        foreach (var p in node.Parameters)
        {
            // Only Input and InOut parameters with a wired, non-open input become 'name := expr';
            // unwired inputs are left out.
            if (p.Section == "Input" || p.Section == "InOut")
            {
                var expr = GetInputExpression(uid, p.Name!, ctx, visited);
                if (expr != null)
                {
                    if (node.NegatedPins.Contains(p.Name!))
                        expr = "NOT (" + expr + ")";
                    paramList.Add($"{p.Name} := {expr}");
                }
            }
        }

        // Collect output connections -- FC calls only: FB calls write to
        // instance members that read back into the LAD as Access outputs, so
        // naming the same Access on the left side double-assigns.
        if (node.InstanceName == null)
        {
            // Example: an FC Calc with input a from #x and output r wired to #y renders '"Calc"(a
            // := #x, r => #y)'. Outputs wired to anything other than an Access node are skipped.
            foreach (var p in node.Parameters)
            {
                if (p.Section != "Output") continue;
                var outKey = uid + "::" + p.Name;
                if (ctx.OutputWires.TryGetValue(outKey, out var consumers))
                {
                    foreach (var consumerUid in consumers)
                    {
                        if (ctx.Nodes.TryGetValue(consumerUid, out var consumerNode)
                            && consumerNode.Kind == "Access")
                        {
                            paramList.Add($"{p.Name} => {consumerNode.Label}");
                        }
                    }
                }
            }
        }

        sb.Append(name);
        sb.Append("(");
        sb.Append(string.Join(", ", paramList));
        sb.Append(")");

        return sb.ToString();
    }

    /// <summary>
    /// Used where an expression is ANDed with something else, since AND binds tighter than OR. The
    /// test is textual, so any ' OR ' inside, even one already in parentheses, adds another pair.
    /// </summary>
    private static string MaybeParenthesizeOr(string expr)
    {
        if (expr.Contains(" OR "))
            return "(" + expr + ")";
        return expr;
    }

    // RETURN / coils / SR / RS / GATHER / SCATTER are not operand DATA boxes;
    // they are emitted as statements before the operand-data evaluator runs.
    private static bool TryEmitSinkPart(string uid, FlgNode node, FlgNetContext ctx, StringBuilder sb)
    {
        // Reads a pin with a fresh visited set and wraps it in NOT when that pin is negated; null
        // means unwired or open.
        string? pinExpr(string pinName)
        {
            var expr = GetInputExpression(uid, pinName, ctx, new HashSet<string>());
            if (expr == null) return null;
            return node.NegatedPins.Contains(pinName) ? "NOT (" + expr + ")" : expr;
        }
        // Writes a one-statement IF; a null condition, from an unwired pin, writes nothing.
        void emitIf(string target, string? cond, string value)
        {
            if (cond == null) return;
            sb.AppendLine($"IF {cond} THEN");
            sb.AppendLine($"    {target} := {value};");
            sb.AppendLine("END_IF;");
        }
        // Returns the operand label only when the UId names an Access node.
        string? accessLabel(string d)
        {
            if (!ctx.Nodes.TryGetValue(d, out var dn) || dn.Kind != "Access") return null;
            return dn.Label;
        }

        // kind is the part name upper-cased, so names such as 'SCoil' match the arms below
        // regardless of case.
        var kind = (node.Name ?? "").ToUpperInvariant();
        if (JalroLin.Core.Analysis.FlgNetPins.IsOperandSink(kind) && kind != "COIL" && kind != "SCOIL"
            && kind != "RCOIL" && kind != "SR" && kind != "RS")
            return false; // ADD/AND/IN_RANGE/MIN/... belong to the data cloud

        switch (kind)
        {
            case "COIL":
            case "SCOIL":
            case "RCOIL":
            {
                // Without an operand wire no statement can be built, so false hands the part back
                // to the data-output path. An unwired 'in' is taken as TRUE, so an SCoil then
                // writes 'IF TRUE THEN'.
                var target = pinExpr("operand");
                if (target == null) return false;
                var cond = pinExpr("in") ?? "TRUE";
                if (kind == "COIL")
                    sb.AppendLine($"{target} := {cond};");
                else
                    emitIf(target, cond, kind == "SCOIL" ? "TRUE" : "FALSE");
                return true;
            }
            case "RETURN":
            {
                var cond = pinExpr("in");
                // An unwired 'in' also gives an unconditional RETURN.
                if (cond == null || cond == "TRUE") { sb.AppendLine("RETURN;"); return true; }
                sb.AppendLine($"IF {cond} THEN");
                sb.AppendLine("    RETURN;");
                sb.AppendLine("END_IF;");
                return true;
            }
            case "SR":
            case "RS":
            {
                var q = pinExpr("operand");
                if (q == null) return false;
                // The later IF wins within one pass, so the dominant action is written last: RS
                // writes the reset IF before the set IF, and SR the set IF before the reset IF. An
                // unwired set or reset pin writes no IF.
                var dominantIsSet = kind == "RS"; // RS: S1 dominant; SR: R1 dominant
                var setPin = pinExpr(dominantIsSet ? "s1" : "s");
                var resetPin = pinExpr(dominantIsSet ? "r" : "r1");
                if (dominantIsSet) { emitIf(q, resetPin, "FALSE"); emitIf(q, setPin, "TRUE"); }
                else { emitIf(q, setPin, "TRUE"); emitIf(q, resetPin, "FALSE"); }
                return true;
            }
            case "GATHER":
            case "SCATTER":
            case "SCATTER_BLK":
            case "GATHER_BLK":
            {
                // These parts need a source (IN or in) and an OUT/out pin wired to an Access node.
                // The first such Access becomes the '=>' target; otherwise false passes the part
                // on to the data-output handling.
                var srcExpr = pinExpr("IN") ?? pinExpr("in");
                if (srcExpr == null) return false;
                string? outDest = null;
                foreach (var outPin in new[] { "OUT", "out" })
                {
                    if (ctx.OutputWires.TryGetValue(uid + "::" + outPin, out var cons))
                    {
                        outDest = cons.Select(accessLabel).FirstOrDefault(d => d != null);
                        if (outDest != null) break;
                    }
                }
                if (outDest == null) return false;
                var call = $"{node.Name}( IN := {srcExpr}, OUT => {outDest} );";
                var en = pinExpr("en");
                // The call is guarded by en unless en is unwired, open or TRUE.
                if (en != null && en != "TRUE") { sb.AppendLine($"IF {en} THEN"); sb.AppendLine($"    {call}"); sb.AppendLine("END_IF;"); }
                else sb.AppendLine(call);
                return true;
            }
        }
        return false;
    }

    // Emit the whole network as flat assignments, walking every part and every
    // wire (boolean cloud, function calls, coils, data boxes). RLO chains and
    // accumulators are gone -- data boxes become function calls with named
    // pins, comparisons keep their IN1/IN2 operands.
    private static string EmitFlgNetScl(FlgNetContext ctx)
    {
        var sb = new StringBuilder();
        // emitted keeps a Call from being written twice when the same UId appears more than once
        // in PartOrder.
        var emitted = new HashSet<string>();

        // Statements follow part declaration order. Access nodes are not in PartOrder, and a Part
        // without an instance whose outputs feed only other parts writes nothing itself; it is
        // inlined where it is read.
        foreach (var uid in ctx.PartOrder)
        {
            if (!ctx.Nodes.TryGetValue(uid, out var node)) continue;
            var visited = new HashSet<string>();

            switch (node.Kind)
            {
                case "Contact":
                    // Contacts only feed back into other elements -- no statement
                    continue;
                case "Coil":
                {
                    // A Coil element's expression is its 'in' condition, e.g. '#a AND NOT #b'. Set
                    // and reset coils become IF blocks, and a plain coil becomes an assignment.
                    var c = BuildExpression(uid, null, ctx, visited);
                    if (node.IsSet)
                    {
                        sb.AppendLine($"IF {c} THEN");
                        sb.AppendLine($"    {node.Label} := TRUE;");
                        sb.AppendLine("END_IF;");
                        break;
                    }
                    if (node.IsReset)
                    {
                        sb.AppendLine($"IF {c} THEN");
                        sb.AppendLine($"    {node.Label} := FALSE;");
                        sb.AppendLine("END_IF;");
                        break;
                    }
                    sb.AppendLine($"{node.Label} := {c};");
                    break;
                }
                case "Call":
                {
                    if (emitted.Contains(uid)) break;
                    emitted.Add(uid);

                    var call = BuildCallExpression(uid, node, ctx, visited);
                    // An unwired en gives no guard, and a powerrail en gives 'TRUE', which also
                    // leaves the call unguarded.
                    var en = GetInputExpression(uid, "en", ctx, visited);
                    if (en != null && node.NegatedPins.Contains("en")) en = "NOT (" + en + ")";

                    // Write back only declared interface outputs (SCL forbids
                    // => on a VAR_TEMP target) and read the return value from
                    // the call, never from an (often unwired) ENO pin.
                    var statements = new List<string>();
                    string? retAssign = null;
                    // A Return output wired to a tag becomes 'tag := call;', and the last such tag
                    // wins. FB instance outputs wired to tags are read back after the call, e.g.
                    // '#ok := #Drv.Done;'. FC outputs are already in the call as '=>' arguments.
                    foreach (var p in node.Parameters)
                    {
                        if (p.Section != "Output" && p.Section != "Return") continue;
                        var outKey = uid + "::" + p.Name;
                        if (!ctx.OutputWires.TryGetValue(outKey, out var consumers))
                            continue;
                        foreach (var consumerUid in consumers)
                        {
                            if (!ctx.Nodes.TryGetValue(consumerUid, out var consumerNode)
                                || consumerNode.Kind != "Access") continue;
                            if (p.Section == "Return")
                            {
                                retAssign = consumerNode.Label;
                            }
                            else if (node.InstanceName != null)
                            {
                                // instance members (VAR_OUTPUT of an FB) are
                                // allowed as assignment targets
                                statements.Add($"{consumerNode.Label} := {InstRef(node)}.{p.Name};");
                            }
                        }
                    }

                    // Example: an FC whose return is wired to #r gives '#r := "Calc"(a := #x);'.
                    // With en from #go it is wrapped, together with the read-back statements, in
                    // 'IF #go THEN ... END_IF;'.
                    var line = retAssign != null ? $"{retAssign} := {call};" : $"{call};";
                    if (en != null && en != "TRUE")
                    {
                        sb.AppendLine($"IF {en} THEN");
                        sb.AppendLine($"    {line}");
                        foreach (var s in statements) sb.AppendLine($"    {s}");
                        sb.AppendLine("END_IF;");
                    }
                    else
                    {
                        sb.AppendLine(line);
                        foreach (var s in statements) sb.AppendLine(s);
                    }
                    break;
                }
                case "Part":
                {
                    // Coils, returns, SR/RS and GATHER/SCATTER parts that TryEmitSinkPart handles
                    // write their own statements and skip the data-output logic below.
                    if (TryEmitSinkPart(uid, node, ctx, sb))
                        break;

                    // EN-gated statement placement: a negated EN negates the condition.
                    var en = GetInputExpression(uid, "en", ctx, new HashSet<string>());
                    if (en != null && node.NegatedPins.Contains("en")) en = "NOT (" + en + ")";
                    var guarded = en != null && en != "TRUE";

                    var stmt = new StringBuilder();

                    // Function-block instance (timer, counter, edge detector...):
                    // emit the typed call once, then read each data output from
                    // the instance member instead of repeating the call.
                    string? call = null;
                    if (node.InstanceName != null)
                    {
                        // A null requested pin makes the box build its call form, e.g. '#T1(IN :=
                        // #start, PT := T#5s)', which is written once as a statement.
                        call = BuildExpression(uid, null, ctx, new HashSet<string>());
                        stmt.AppendLine($"{call};");
                    }

                    // Data outputs (e.g. ADD out, RS Q1, MOVE OUT1)
                    foreach (var kv in ctx.OutputWires)
                    {
                        // Every output wire keyed with this part's UId is visited, and only
                        // consumers that are Access operands get a statement: an ADD with out
                        // wired to #sum gives '#sum := #a + #b;'.
                        if (!kv.Key.StartsWith(uid + "::")) continue;
                        var srcPin = kv.Key[(uid.Length + 2)..];
                        if (srcPin == "eno") continue; // enable flag, not data
                        foreach (var consumerUid in kv.Value)
                        {
                            if (!ctx.Nodes.TryGetValue(consumerUid, out var consumerNode)) continue;
                            if (consumerNode.Kind != "Access") continue;
                            var val = BuildExpression(uid, srcPin, ctx, new HashSet<string>());
                            // For instance parts, an output value that repeats the call text is
                            // replaced by a member read, so the call runs only once: '#Inst(#a,
                            // max := 10).lo' becomes '#Inst.lo'. Timer Q and ET reads already come
                            // back in member form.
                            if (call != null && val.StartsWith(call, StringComparison.Ordinal))
                                val = InstRef(node) + "." + srcPin;
                            stmt.AppendLine($"{consumerNode.Label} := {val};");
                        }
                    }

                    // Parts with no instance and no Access consumer write nothing; AuditFlgNet
                    // reports a network whose code ends up empty.
                    if (stmt.Length > 0)
                    {
                        if (guarded)
                        {
                            sb.AppendLine($"IF {en} THEN");
                            // Guarded statements are split back into lines and indented inside the
                            // IF; empty lines are dropped.
                            foreach (var line in stmt.ToString().TrimEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                                sb.AppendLine("    " + line);
                            sb.AppendLine("END_IF;");
                        }
                        else
                        {
                            sb.Append(stmt);
                        }
                    }
                    break;
                }
            }
        }

        var result = sb.ToString().TrimEnd();
        // A network that produced no statements returns a single placeholder comment line instead
        // of empty text.
        return string.IsNullOrEmpty(result) ? "// (no executable statements)" : result;
    }

    // -------------------------------------------------------------------------
    // STL -> SCL conversion
    // Processes STL instructions with an RLO stack and emits SCL text
    // -------------------------------------------------------------------------

    private static string ConvertStlToScl(XElement stl)
    {
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("// Converted from STL -- verify logic");
            sb.AppendLine();

            // Collect all STL statement lines from StmText, Statement and StlStatement elements
            var allText = new StringBuilder();
            foreach (var child in stl.Descendants())
            {
                // Text from StmText and Statement elements is gathered in document order, one
                // trimmed line each; an StlStatement gives its tokens' Text and its operands'
                // access labels. Empty elements add nothing.
                if (child.Name.LocalName == "StmText" || child.Name.LocalName == "Statement" || child.Name.LocalName == "StlStatement")
                {
                    // For an StlStatement, a token 'A' followed by an Access for the local tag
                    // start gives the line 'A #start'.
                    var text = child.Name.LocalName != "StlStatement" ? child.Value?.Trim() : string.Join(" ", child.Elements()
                        .Select(e => e.Name.LocalName == "StlToken" ? e.Attribute("Text")?.Value : e.Name.LocalName == "Access" ? BuildAccessLabel(e) : null)
                        .Where(t => !string.IsNullOrEmpty(t)));
                    if (!string.IsNullOrEmpty(text))
                        allText.AppendLine(text);
                }
            }

            var stlCode = allText.ToString();
            // Splitting drops empty lines; each remaining line is one instruction, handled in
            // order against the state below.
            var lines = stlCode.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            // Accumulator stack: last value loaded
            string? accu = null;
            // Previous accumulator value (the value loaded before the last load)
            string? accu2 = null;
            // RLO stack (last combining instruction pending)
            var rloStack = new List<string>();
            string? rloOp = null; // AND / OR pending
            // Set by a bare O: the next A or AN starts a new OR term.
            bool newOrTerm = false;

            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (string.IsNullOrEmpty(line)) continue;

                // Only the first run of whitespace splits: 'L  #a' gives op 'L' and operand '#a'.
                // The op is upper-cased so case does not matter, while the operand keeps its text.
                var parts = line.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                var op = parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
                var operand = parts.Length > 1 ? parts[1].Trim() : "";

                switch (op)
                {
                    case "BLD": // Block header
                    case "NOP": // No operation
                        continue;

                    case "L": // Load
                        // accu and accu2 hold expression text, not values: 'L #a', 'L #b', '+I',
                        // 'T #c' leaves accu2 '#a' and accu '#b', then '(#a + #b)', and writes '#c
                        // := (#a + #b);'.
                        accu2 = accu;
                        accu = operand;
                        sb.AppendLine($"// L {operand}");
                        continue;

                    case "T": // Transfer
                        sb.AppendLine($"{operand} := {accu ?? "/* accu */"};");
                        continue;

                    case "A":  // AND
                        // Consecutive A and AN lines build one AND list. In an OR list, AND binds to
                        // the last OR term (AND before OR); after a bare O it starts a new OR term.
                        if (rloOp == null || rloOp == "AND")
                        {
                            // Trace: 'A #a', 'A #b', 'O', 'A #c', 'A #d', '= #q' leaves ['(#a AND
                            // #b)'] after the bare O, adds '#c', then appends ' AND #d', and
                            // writes '#q := (#a AND #b) OR #c AND #d;'.
                            rloStack.Add(operand);
                            rloOp = "AND";
                        }
                        else if (newOrTerm) { rloStack.Add(operand); newOrTerm = false; }
                        else rloStack[rloStack.Count - 1] += $" AND {operand}";
                        continue;

                    case "AN": // AND NOT
                        if (rloOp == null || rloOp == "AND")
                        {
                            rloStack.Add($"NOT {operand}");
                            rloOp = "AND";
                        }
                        else if (newOrTerm) { rloStack.Add($"NOT {operand}"); newOrTerm = false; }
                        else rloStack[rloStack.Count - 1] += $" AND NOT {operand}";
                        continue;

                    case "O": // OR (with operand) or OR( (empty operand = AND-OR bracket)
                        if (string.IsNullOrEmpty(operand))
                        {
                            // AND-OR bracket: wrap current rloStack in parentheses
                            if (rloStack.Count > 0)
                            {
                                // A bare O with an empty stack changes nothing.
                                var joined = string.Join(" AND ", rloStack);
                                rloStack.Clear();
                                rloStack.Add($"({joined})");
                                rloOp = "OR";
                                newOrTerm = true;
                            }
                        }
                        else
                        {
                            // O after an AND chain closes that chain into one term in parentheses:
                            // 'A #a', 'A #b', 'O #c' gives '(#a AND #b)' and '#c', which are
                            // joined later as '(#a AND #b) OR #c'.
                            if (rloOp == null || rloOp == "OR")
                                rloStack.Add(operand);
                            else
                            {
                                var andExpr = JoinRlo(rloStack, rloOp);
                                rloStack.Clear();
                                rloStack.Add($"({andExpr})");
                                rloStack.Add(operand);
                            }
                            rloOp = "OR";
                            newOrTerm = false;
                        }
                        continue;

                    case "ON": // OR NOT
                        if (rloOp == null || rloOp == "OR")
                            rloStack.Add($"NOT {operand}");
                        else
                        {
                            var andExpr = JoinRlo(rloStack, rloOp);
                            rloStack.Clear();
                            rloStack.Add($"({andExpr})");
                            rloStack.Add($"NOT {operand}");
                        }
                        rloOp = "OR";
                        newOrTerm = false;
                        continue;

                    case "=": // Assign
                        if (rloStack.Count > 0)
                        {
                            // The assignment consumes the RLO: the stack and pending operator are
                            // reset, so the next instruction starts a new expression. With no
                            // pending RLO the operand is assigned TRUE.
                            var expr = JoinRlo(rloStack, rloOp);
                            sb.AppendLine($"{operand} := {expr};");
                            rloStack.Clear();
                            rloOp = null;
                        }
                        else
                        {
                            sb.AppendLine($"{operand} := TRUE;   // (RLO)");
                        }
                        continue;

                    case "S": // Set
                        if (rloStack.Count > 0)
                        {
                            // S and R turn the pending RLO into an IF around the assignment;
                            // without one they assign unconditionally.
                            var expr = JoinRlo(rloStack, rloOp);
                            sb.AppendLine($"IF {expr} THEN");
                            sb.AppendLine($"    {operand} := TRUE;");
                            sb.AppendLine("END_IF;");
                            rloStack.Clear();
                            rloOp = null;
                        }
                        else
                        {
                            sb.AppendLine($"{operand} := TRUE;   // SET");
                        }
                        continue;

                    case "R": // Reset
                        if (rloStack.Count > 0)
                        {
                            var expr = JoinRlo(rloStack, rloOp);
                            sb.AppendLine($"IF {expr} THEN");
                            sb.AppendLine($"    {operand} := FALSE;");
                            sb.AppendLine("END_IF;");
                            rloStack.Clear();
                            rloOp = null;
                        }
                        else
                        {
                            sb.AppendLine($"{operand} := FALSE;   // RESET");
                        }
                        continue;

                    case "JC": // Jump if RLO=1
                        if (rloStack.Count > 0)
                        {
                            // JC jumps when the RLO is true, while JCN negates the whole RLO in
                            // parentheses; both clear the RLO afterwards.
                            var cond = JoinRlo(rloStack, rloOp);
                            sb.AppendLine($"IF {cond} THEN");
                            sb.AppendLine($"    GOTO {operand};");
                            sb.AppendLine("END_IF;");
                            rloStack.Clear();
                            rloOp = null;
                        }
                        else
                        {
                            sb.AppendLine($"GOTO {operand};   // JC");
                        }
                        continue;

                    case "JCN": // Jump if RLO=0
                        if (rloStack.Count > 0)
                        {
                            var cond = JoinRlo(rloStack, rloOp);
                            sb.AppendLine($"IF NOT ({cond}) THEN");
                            sb.AppendLine($"    GOTO {operand};");
                            sb.AppendLine("END_IF;");
                            rloStack.Clear();
                            rloOp = null;
                        }
                        else
                        {
                            sb.AppendLine($"GOTO {operand};   // JCN");
                        }
                        continue;

                    case "JU": // Jump unconditional
                        // Before JU and CALL, a pending RLO is written as a '// Pending RLO:'
                        // comment and discarded. The CALL operand is written as a call with no
                        // arguments.
                        FlushRlo(rloStack, rloOp, sb);
                        sb.AppendLine($"GOTO {operand};");
                        continue;

                    case "CALL": // Call FC/FB
                        FlushRlo(rloStack, rloOp, sb);
                        sb.AppendLine($"{operand}();   // CALL");
                        continue;

                    case "SET": // Force RLO = 1
                        // SET and CLR replace the RLO with a constant: 'SET' followed by '= #q'
                        // writes '#q := TRUE;'.
                        rloStack.Clear();
                        rloStack.Add("TRUE");
                        rloOp = null;
                        continue;

                    case "CLR": // Force RLO = 0
                        rloStack.Clear();
                        rloStack.Add("FALSE");
                        rloOp = null;
                        continue;

                    case "NOT": // Invert RLO
                        if (rloStack.Count > 0)
                        {
                            var last = JoinRlo(rloStack, rloOp);
                            // NOT wraps the whole pending chain, so the complete RLO is inverted.
                            rloStack.Clear();
                            rloStack.Add($"NOT ({last})");
                            rloOp = null;
                        }
                        continue;

                    // Arithmetic and comparison (I, D, R variants)
                    case "+I": case "+D": case "+R":
                        sb.AppendLine($"// {line}  -->  accumulator := accumulator + {operand}");
                        accu = string.IsNullOrEmpty(operand)
                            ? $"({accu2 ?? "accu2"} + {accu ?? "accu1"})"
                            : $"({accu ?? "accu1"} + {operand})";
                        continue;
                    case "-I": case "-D": case "-R":
                        sb.AppendLine($"// {line}  -->  accumulator := accumulator - {operand}");
                        continue;
                    case "*I": case "*D": case "*R":
                        sb.AppendLine($"// {line}  -->  accumulator := accumulator * {operand}");
                        continue;
                    case "/I": case "/D": case "/R":
                        sb.AppendLine($"// {line}  -->  accumulator := accumulator / {operand}");
                        continue;
                    case "==I": case "==D": case "==R":
                        rloStack.Clear();
                        rloStack.Add(string.IsNullOrEmpty(operand)
                            ? $"({accu2 ?? "accu2"} = {accu ?? "accu1"})"
                            : $"({accu ?? "accu1"} = {operand})");
                        rloOp = null;
                        continue;
                    case "<>I": case "<>D": case "<>R":
                        rloStack.Clear();
                        rloStack.Add($"({accu ?? "accu1"} <> {operand})");
                        rloOp = null;
                        continue;
                    case ">I": case ">D": case ">R":
                        rloStack.Clear();
                        rloStack.Add($"({accu ?? "accu1"} > {operand})");
                        rloOp = null;
                        continue;
                    case "<I": case "<D": case "<R":
                        rloStack.Clear();
                        rloStack.Add($"({accu ?? "accu1"} < {operand})");
                        rloOp = null;
                        continue;
                    case ">=I": case ">=D": case ">=R":
                        rloStack.Clear();
                        rloStack.Add($"({accu ?? "accu1"} >= {operand})");
                        rloOp = null;
                        continue;
                    case "<=I": case "<=D": case "<=R":
                        rloStack.Clear();
                        rloStack.Add($"({accu ?? "accu1"} <= {operand})");
                        rloOp = null;
                        continue;

                    // Any instruction not matched above is kept verbatim as a comment line.
                    default:
                        // Unknown / unsupported instruction, pass through as comment
                        sb.AppendLine($"// {line}");
                        break;
                }
            }

            // Flush remaining RLO
            FlushRlo(rloStack, rloOp, sb);

            // An STL list with no output returns a placeholder comment. Errors fall back to the
            // block renderer's output under an error comment.
            var result = sb.ToString().TrimEnd();
            return string.IsNullOrEmpty(result) ? "// (empty STL block)" : result;
        }
        catch (Exception ex)
        {
            return $"// Error converting STL to SCL: {ex.Message}\n// Falling back to raw STL:\n{XmlBlockRenderer.RenderSCL(stl)}";
        }
    }

    private static string JoinRlo(List<string> rloStack, string? op)
    {
        // An empty stack is TRUE and a single term is returned as is; several terms are joined by
        // the pending operator, or by AND when none is pending.
        if (rloStack.Count == 0) return "TRUE";
        if (rloStack.Count == 1) return rloStack[0];
        return string.Join(" " + (op ?? "AND") + " ", rloStack);
    }

    private static void FlushRlo(List<string> rloStack, string? currentOp, StringBuilder sb)
    {
        // The discarded RLO survives only as a '// Pending RLO:' comment line.
        if (rloStack.Count == 0) return;
        sb.AppendLine($"// Pending RLO: {JoinRlo(rloStack, currentOp)}");
        rloStack.Clear();
    }

    // -------------------------------------------------------------------------
    // Access element -> string (for FlgNet conversion)
    // -------------------------------------------------------------------------

    private static string BuildAccessLabel(XElement access)
    {
        // Local variables get the '#' prefix, and global variables are bare paths. Constants
        // prefer a Constant Name, then the ConstantValue text, so a LiteralConstant with value 5
        // gives '5'.
        var scope = access.Attribute("Scope")?.Value ?? "";
        switch (scope)
        {
            case "LocalVariable":
                return $"#{BuildSymbolPath(access)}";
            case "GlobalVariable":
                return BuildSymbolPath(access);
            case "LocalConstant":
            {
                var constant = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "Constant");
                if (constant?.Attribute("Name")?.Value is { } cName)
                    return cName;
                var val = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "ConstantValue")?.Value;
                if (!string.IsNullOrWhiteSpace(val))
                    return val.Trim();
                // A local constant with neither a name nor a value falls back to its symbol path.
                return BuildSymbolPath(access);
            }
            case "LiteralConstant":
            case "TypedConstant":
            {
                var val = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "ConstantValue")?.Value;
                return val?.Trim() ?? "?";
            }
            case "GlobalConstant":
            {
                var constant = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "Constant");
                if (constant?.Attribute("Name")?.Value is { } cName)
                    return cName;
                var val = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "ConstantValue")?.Value;
                return val?.Trim() ?? BuildSymbolPath(access);
            }
            default:
            {
                // Other scopes use the symbol path, which is '?' when there is none.
                var path = BuildSymbolPath(access);
                if (path != "?")
                    return path;
                return "?";
            }
        }
    }

    private static string BuildSymbolPath(XElement access)
    {
        // Without a Symbol, every Component descendant's name is joined with dots, so Motor and
        // Run give 'Motor.Run'; with no components at all the result is '?'.
        var symbol = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "Symbol");
        if (symbol == null)
        {
            var allComponents = access.Descendants()
                .Where(e => e.Name.LocalName == "Component")
                .Select(c => c.Attribute("Name")?.Value ?? "?");
            var path = string.Join(".", allComponents);
            if (!string.IsNullOrEmpty(path)) return path;
            return "?";
        }

        // Walk direct children so slice Tokens (%X0 ...) can be attached to the
        // preceding Component.
        var parts = new List<string>();
        foreach (var child in symbol.Nodes())
        {
            if (child is not XElement el) continue;
            if (el.Name.LocalName == "Component")
            {
                parts.Add(BuildComponentName(el));
            }
            else if (el.Name.LocalName == "Token")
            {
                // Example: Component Status followed by Token '%X0' gives 'Status.%X0'. Tokens
                // that do not start with '%', or that come before any component, are ignored.
                var tok = el.Attribute("Text")?.Value;
                // .%X0 style: append to the previous component with a dot
                if (tok != null && tok.StartsWith("%") && parts.Count > 0)
                    parts[^1] = parts[^1] + "." + tok;
            }
        }

        if (parts.Count == 0) return "?";
        return string.Join(".", parts);
    }

    // Quote a TIA identifier when SCL needs it verbatim rather than keyword-
    // normalised: any name that is not a bare alphanumeric identifier.
    // Already-quoted names pass through.
    private static string QuoteIfNeeded(string name)
    {
        // Empty names and '?' are returned as is, and a name already starting with a double quote
        // is not wrapped again.
        if (string.IsNullOrEmpty(name) || name == "?") return name;
        if (name[0] == '"') return name;
        // Dots are allowed, so a dotted path stays bare: 'Motor_1' and 'Line.Speed' are unchanged,
        // while '1stMotor' or 'Tag-A' get double quotes.
        bool plain = char.IsLetter(name[0]) || name[0] == '_';
        if (plain) foreach (var c in name)
            if (!char.IsLetterOrDigit(c) && c != '_' && c != '.') { plain = false; break; }
        return plain ? name : "\"" + name + "\"";
    }

    private static string BuildComponentName(XElement comp)
    {
        var name = QuoteIfNeeded(comp.Attribute("Name")?.Value ?? "?");
        var slice = comp.Attribute("SliceAccessModifier")?.Value;
        // SliceAccessModifier 'x0' becomes '.%X0', with its first letter upper-cased, and is
        // appended after any index; an empty attribute adds nothing.
        var sliceSuffix = !string.IsNullOrEmpty(slice) ? $".%{char.ToUpperInvariant(slice[0])}{slice[1..]}" : "";

        var childNodes = comp.Elements().ToList();
        if (childNodes.Count == 0) return name + sliceSuffix;

        // Check whether Tokens are used as interleaved index separators: Comp, Token("["), ..., Token("]")
        bool hasTokenIndex = childNodes.Any(c => c.Name.LocalName == "Token" && (c.Attribute("Text")?.Value == "[" || c.Attribute("Text")?.Value == "]"));
        // Example with bracket tokens: Component Arr with Token '[', an Access for local i and
        // Token ']' gives 'Arr[#i]'. Every token's text is copied, so multi-index forms keep their
        // own separators.
        if (hasTokenIndex)
        {
            var sb = new StringBuilder(name);
            foreach (var child in childNodes)
            {
                switch (child.Name.LocalName)
                {
                    case "Token":
                        sb.Append(child.Attribute("Text")?.Value ?? "");
                        break;
                    case "Access":
                        sb.Append(BuildAccessLabel(child));
                        break;
                }
            }
            return sb.ToString() + sliceSuffix;
        }

        // Without bracket tokens, the index Accesses and any token texts are joined with commas
        // inside brackets: two literal Accesses 1 and 2 give 'Arr[1,2]'.
        var parts = new List<string>();
        foreach (var child in childNodes)
        {
            if (child.Name.LocalName == "Access")
                parts.Add(BuildAccessLabel(child));
            else if (child.Name.LocalName == "Token")
                parts.Add(child.Attribute("Text")?.Value ?? "");
        }

        if (parts.Count > 0)
            return name + "[" + string.Join(",", parts) + "]" + sliceSuffix;

        return name + sliceSuffix;
    }

    private static string BuildInlineOperandLabel(XElement part)
    {
        // For Contact and Coil elements, the first Symbol's direct Components form the path, with
        // a '#' prefix when the first Access has Scope LocalVariable; Symbol Motor.Run under a
        // local Access gives '#Motor.Run'.
        var symbol = part.Descendants().FirstOrDefault(e => e.Name.LocalName == "Symbol");
        if (symbol != null)
        {
            var access = part.Descendants().FirstOrDefault(e => e.Name.LocalName == "Access");
            var scope = access?.Attribute("Scope")?.Value;
            var components = symbol.Elements().Where(e => e.Name.LocalName == "Component")
                .Select(c => BuildComponentName(c)).ToList();
            if (components.Any())
            {
                var sym = string.Join(".", components);
                if (scope == "LocalVariable") return $"#{sym}";
                return sym;
            }
        }
        // Fallbacks are every Component descendant's raw name joined with dots, with no quoting or
        // index, then the first Name element's text, then '?'.
        var comps = part.Descendants().Where(e => e.Name.LocalName == "Component")
            .Select(c => c.Attribute("Name")?.Value ?? "?").ToList();
        if (comps.Any()) return string.Join(".", comps);

        return part.Descendants().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value ?? "?";
    }

    // -------------------------------------------------------------------------
    // Interface helpers: map tag name -> declared datatype, so IEC-typed
    // instances can be recognised when emitting calls.
    // -------------------------------------------------------------------------

    private static void CollectDeclaredTypes(XElement flgNet, FlgNetContext ctx)
    {
        // The FlgNet lives inside a compile unit inside the block element
        var block = flgNet.Ancestors().FirstOrDefault(e => e.Name.LocalName.StartsWith("SW.Blocks.", StringComparison.Ordinal)
                                                           && !e.Name.LocalName.EndsWith("CompileUnit", StringComparison.Ordinal));
        // The block is the nearest ancestor named 'SW.Blocks.*' that is not a compile unit. A
        // FlgNet outside such a block leaves DeclaredTypes empty, so no instance is seen as
        // IEC-typed.
        var iface = block?.Element("AttributeList")?.Element("Interface");
        if (iface == null) return;

        // Every member, nested ones included, is recorded; the first declaration of a name wins,
        // with names compared case-insensitively.
        foreach (var member in iface.Descendants().Where(e => e.Name.LocalName == "Member"))
        {
            var name = member.Attribute("Name")?.Value;
            var type = member.Attribute("Datatype")?.Value;
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(type) && !ctx.DeclaredTypes.ContainsKey(name))
                ctx.DeclaredTypes[name] = type;
        }
    }

    // Datatype of the interface member a part/call references, including
    // element index qualifications (TOF_1[1] -> TOF_1).
    private static string? DeclaredTypeOf(FlgNode node, FlgNetContext ctx)
    {
        if (node.InstanceName == null) return null;
        // The interface matches the OUTERMOST instance only -- take the first
        // dot segment, not the whole linear path.
        var full = node.InstanceName;
        // An instance whose root name is not among the interface members returns null, which
        // IsGenericIecInstance treats as not IEC.
        var root = full.Split('.')[0];
        var bracket = root.IndexOf('[');
        if (bracket >= 0) root = root[..bracket]; // TOF_1[1] -> TOF_1
        return ctx.DeclaredTypes.TryGetValue(root, out var t) ? t : null;
    }

    /// <summary>
    /// Part names, compared case-insensitively, that AuditFlgNet counts as return parts and as
    /// coils.
    /// </summary>
    private static readonly HashSet<string> ReturnParts = new(StringComparer.OrdinalIgnoreCase) { "Return", "ReturnValue", "Ret" };
    private static readonly HashSet<string> CoilParts = new(StringComparer.OrdinalIgnoreCase) { "Coil", "SCoil", "RCoil", "NCoil" };

    private static bool IsGenericIecInstance(string? declaredType)
    {
        if (string.IsNullOrEmpty(declaredType)) return false;
        // Surrounding double quotes are removed before the prefix test, so '"IEC_TIMER"' and
        // 'IEC_Timer' both count; a null or empty type is false.
        var t = declaredType.Trim('"').ToUpperInvariant();
        return t.StartsWith("IEC_", StringComparison.Ordinal);
    }

    // The Scope attribute of an Instance element is the local-vs-global signal:
    // Scope="Local..." names the tag as a #local static; anything else (or
    // absent) keeps the quoted global-DB form.
    private static bool IsGlobalScope(XElement? instance)
    {
        // Example: Scope 'LocalVariable' gives false, while 'GlobalVariable' or a missing Scope
        // gives true.
        var scope = instance?.Attribute("Scope")?.Value ?? "";
        return scope.IndexOf("Local", StringComparison.OrdinalIgnoreCase) < 0;
    }

    // Qualify the instance path: local instance -> #name, global -> "name".
    private static string InstRef(FlgNode node)
    {
        // A global instance gets quotes around its first path component, for example "DB1".t,
        // unless that component is already quoted. A local one gets the "#" prefix, for example #t.
        if (!node.InstanceIsGlobal) return "#" + node.InstanceName;
        var n = node.InstanceName ?? "";
        if (n.StartsWith("\"")) return n;
        // The first '.' or '[' ends the quoted part, so 'DB1[2].x' gives '"DB1"[2].x'; a path with
        // neither is quoted whole.
        var end = n.IndexOfAny(new[] { '.', '[' });
        return end < 0 ? "\"" + n + "\"" : "\"" + n[..end] + "\"" + n[end..];
    }

    // Build instance path from an <Instance> element
    private static string? BuildInstancePath(XElement instance)
    {
        // The instance can be expressed directly as Component elements
        var components = instance.Elements()
            .Where(e => e.Name.LocalName == "Component")
            .ToList();
        // A null result means no instance: a Call is then emitted as an FC call, and a Part uses
        // its box-specific default name or its own name.
        if (components.Count == 0)
        {
            // Otherwise: Components under a Symbol element
            components = instance.Elements()
                .Where(e => e.Name.LocalName == "Symbol")
                .SelectMany(s => s.Elements().Where(e => e.Name.LocalName == "Component"))
                .ToList();
        }
        if (components.Count == 0) return null;

        // Each component goes through BuildComponentName, so indices, slices and quoting are kept;
        // components DB1 and T1 give 'DB1.T1' before InstRef adds quotes or '#'.
        return string.Join(".", components.Select(BuildComponentName));
    }

    // -------------------------------------------------------------------------
    // Utility
    // -------------------------------------------------------------------------

    private static string? OneLine(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // Empty lines are dropped and each line is trimmed, so the two lines 'Start ' and ' pump'
        // give 'Start pump'.
        return string.Join(" ", text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
    }

    private static void AppendComment(StringBuilder sb, string? text, string indent)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Each non-empty line becomes its own '//' line at the given indent, so a multi-line
        // comment cannot leak into the SCL code.
        foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            sb.AppendLine($"{indent}// {line.Trim()}");
    }

    private static string GetMlText(XElement? parent, string compositionName)
    {
        // Searches all descendants in document order for MultilingualText elements with the given
        // CompositionName and returns the first non-empty trimmed Text; when nothing is found the
        // result is an empty string, never null.
        return parent?.Descendants()
            .Where(e => e.Name.LocalName == "MultilingualText"
                     && e.Attribute("CompositionName")?.Value == compositionName)
            .SelectMany(t => t.Descendants().Where(e => e.Name.LocalName == "Text"))
            .Select(e => e.Value?.Trim())
            .FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "";
    }

    // FlgNet pin helpers used by BuildPartExpression.
    private static bool IsPinNegated(string pinName, FlgNode node) => node.NegatedPins.Contains(pinName);

    private static string? GetInputPin(string pinName, string uid, FlgNode node, FlgNetContext ctx, HashSet<string> visited)
    {
        // Same as GetInputExpression, plus the node's negation for this pin; BuildPartExpression
        // reads every named pin through it.
        var expr = GetInputExpression(uid, pinName, ctx, visited);
        if (expr == null) return null;
        return IsPinNegated(pinName, node) ? $"NOT ({expr})" : expr;
    }

    private static List<string> GetPinSeries(string prefix, int maxCount, string uid, FlgNode node, FlgNetContext ctx, HashSet<string> visited)
    {
        var exprs = new List<string>();
        // Example: with in1 and in3 wired but not in2 or in4, in2 is skipped because i is still at
        // most 2, in3 is added, and the gap at in4 stops the loop, giving two inputs.
        for (int i = 1; i <= maxCount; i++)
        {
            var expr = GetInputPin($"{prefix}{i}", uid, node, ctx, visited);
            // The first two pins may be missing; stop at the first gap after them
            if (expr == null && i > 2) break;
            if (expr != null) exprs.Add(expr);
        }
        // Some boxes expose a bare "in" pin, not "in1"
        if (exprs.Count == 0)
        {
            // The bare prefix pin, e.g. 'in', is tried only when no numbered pin in the series is
            // wired.
            var bare = GetInputPin(prefix.TrimEnd(), uid, node, ctx, visited);
            if (bare != null) exprs.Add(bare);
        }
        return exprs;
    }
}
