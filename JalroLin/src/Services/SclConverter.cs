/*
 * Converts a block export XML document into SCL source text. ConvertFile loads the document and
 * hands the block element to ConvertBlock. ConvertBlock writes header comments, the signature, VAR
 * sections from the Interface and one section per CompileUnit network, choosing a translator by
 * the name of the network body element. For FlgNet networks, ParseFlgNetParts and ParseFlgNetWires
 * fill a FlgNetContext, EmitFlgNetScl builds statements from it, and AuditFlgNet then checks the
 * text and can add marker lines. STL networks are rebuilt as text and replayed through a small
 * accumulator and RLO model, and all working state is local to each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace JalroLin.Services
{
    /// <summary>
    /// Converts a TIA Portal SimaticML block export to SCL text. Structured text
    /// networks are rendered as they are, LAD/FBD (FlgNet) networks are
    /// reconstructed from the wire graph and STL networks are translated
    /// statement by statement. A FlgNet rendering the audit finds incomplete is
    /// prefixed with <see cref="LossyMarker"/> lines listing what is missing.
    /// </summary>
    public static class SclConverter
    {
        /// <summary>
        /// Prefix of the issue lines written into a rendering that is known to be
        /// incomplete. A file containing this marker is not source.
        /// </summary>
        public const string LossyMarker = "// TORVENEX-LOSSY:";

        /// <summary>
        /// Any exception from loading or converting is caught and returned as a one-line "// Error"
        /// comment, so the caller always receives text and must inspect it to tell a failure from a
        /// rendering.
        /// </summary>
        public static string ConvertFile(string xmlFilePath, string? authorOverride = null, string? versionOverride = null)
        {
            try
            {
                var doc = XDocument.Load(xmlFilePath);
                var root = doc.Root;

                // The block is the first child of the root whose local name is neither
                // DocumentInfo nor Engineering; names are compared by local name, so the XML
                // namespace of the export does not matter.
                var block = root?.Elements().FirstOrDefault(e => e.Name.LocalName != "DocumentInfo" && e.Name.LocalName != "Engineering");
                if (block == null) return "// Error: No block element found in document.";

                // Only the file name, not its directory, reaches the "// Source:" header line.
                return ConvertBlock(block, Path.GetFileName(xmlFilePath), authorOverride, versionOverride);
            }
            catch (Exception ex)
            {
                return $"// Error converting file: {ex.Message}";
            }
        }

        // Converts an already-parsed block element to SCL text (used by plc verify).
        public static string ConvertBlockElement(XElement block, string fileName = "", string? authorOverride = null, string? versionOverride = null)
            => ConvertBlock(block, fileName, authorOverride, versionOverride);

        // Converts a single CompileUnit element to SCL text (used by plc verify).
        public static string ConvertNetwork(XElement compileUnit)
        {
            try
            {
                // The network body is the first child element of AttributeList/NetworkSource, and
                // any further children are ignored; when any step of that path is missing, the
                // empty-network text is returned.
                XElement? body = compileUnit.Element("AttributeList")?.Element("NetworkSource")?.Elements().FirstOrDefault();
                if (body == null) return "// (empty network)";
                // This dispatch mirrors the one in ConvertBlock's network loop, though the text
                // written for an unsupported format differs slightly between the two.
                switch (body.Name.LocalName)
                {
                    case "StructuredText": return XmlBlockRenderer.RenderSCL(body);
                    case "FlgNet": return ConvertFlgNetAudited(body);
                    case "StatementList": return ConvertStlToScl(body);
                    default: return "// Unsupported network format: " + body.Name.LocalName;
                }
            }
            catch (Exception ex) { return "// Error converting network: " + ex.Message; }
        }

        /// <summary>
        /// Builds the whole text in one StringBuilder in a fixed order: header comments, signature,
        /// header fields, title and comment, VAR sections, BEGIN with the networks, and the end
        /// keyword. PlcStruct blocks leave early through ConvertUdt, and trailing whitespace is
        /// trimmed from the result.
        /// </summary>
        private static string ConvertBlock(XElement block, string fileName, string? authorOverride = null, string? versionOverride = null)
        {
            var sb = new StringBuilder();
            string xmlTypeName = block.Name.LocalName;
            // The block type is the part of the element's local name after its last dot, so an
            // element named "SW.Blocks.FB" gives "FB", while a name without a dot is used whole.
            string blockType = xmlTypeName.Contains('.') ? xmlTypeName.Substring(xmlTypeName.LastIndexOf('.') + 1) : xmlTypeName;

            var attrList = block.Element("AttributeList");
            // When elements are absent, the name defaults to "Unknown", the number to "0" and the
            // language to an empty string, so the "// Original language:" line is still written,
            // with nothing after the colon.
            string blockName = attrList?.Element("Name")?.Value?.Trim() ?? "Unknown";
            string? blockNumber = attrList?.Element("Number")?.Value?.Trim() ?? "0";
            string langRaw = attrList?.Element("ProgrammingLanguage")?.Value?.Trim() ?? "";

            // UDT
            if (blockType == "PlcStruct")
                return ConvertUdt(attrList, blockName, fileName, authorOverride, versionOverride);

            string keyword;
            string endKeyword;
            string? returnType = null;

            // An unrecognised block type gets comment lines in place of the opening and closing
            // keywords, so its output has "// Block type:" and "// End block:" lines but no real
            // block delimiters.
            switch (blockType)
            {
                // Only FC carries a return type; GetReturnType gives "Void" when the Interface has
                // no Return section member, so the FC signature always shows a type.
                case "FC": keyword = "FUNCTION"; endKeyword = "END_FUNCTION"; returnType = GetReturnType(attrList); break;
                case "FB": keyword = "FUNCTION_BLOCK"; endKeyword = "END_FUNCTION_BLOCK"; break;
                case "OB": keyword = "ORGANIZATION_BLOCK"; endKeyword = "END_ORGANIZATION_BLOCK"; break;
                case "GlobalDB":
                case "InstanceDB":
                case "ArrayDB":
                    keyword = "DATA_BLOCK"; endKeyword = "END_DATA_BLOCK"; break;
                default:
                    keyword = "// Block type: " + blockType; endKeyword = "// End block: " + blockType; break;
            }

            // ─── Header ───
            sb.AppendLine("// Source: " + fileName);
            sb.AppendLine("// Block: " + blockType + " " + blockName + " (#" + blockNumber + ")");
            sb.AppendLine("// Original language: " + langRaw);
            // The reconstruction note is written only for LAD, FBD and GRAPH, and the language is
            // compared exactly, so case matters.
            if (langRaw == "LAD" || langRaw == "FBD" || langRaw == "GRAPH")
                sb.AppendLine("// NOTE: " + langRaw + " networks are RECONSTRUCTED from the wire graph -- verify arithmetic");
            sb.AppendLine();

            // ─── Signature ───
            if (blockType == "FC")
                sb.AppendLine(keyword + " \"" + blockName + "\" : " + (returnType ?? "Void"));
            else
                sb.AppendLine(keyword + " \"" + blockName + "\"");

            // Header attributes.
            EmitHeaderField(sb, "AUTHOR", authorOverride ?? attrList?.Element("HeaderAuthor")?.Value);
            EmitHeaderField(sb, "FAMILY", attrList?.Element("HeaderFamily")?.Value);
            EmitHeaderField(sb, "NAME", attrList?.Element("HeaderName")?.Value);
            // A non-null override replaces the exported author or version. EmitHeaderField drops
            // blank values, so an override that is an empty string suppresses the line instead of
            // printing an empty field.
            EmitHeaderField(sb, "VERSION", versionOverride ?? attrList?.Element("HeaderVersion")?.Value);

            // Block title, flattened to one line.
            string title = OneLine(GetMlText(block, "Title"));
            // The title line appears only when the flattened title is non-empty; GetMlText returns
            // "" when there is no Title text.
            if (!string.IsNullOrEmpty(title))
                sb.AppendLine("// Title: " + title);

            // Multiline block comment
            string blockComment = GetMlText(block, "Comment");
            // The block comment keeps its line structure: each non-empty line becomes its own "//"
            // line at column zero.
            AppendComment(sb, blockComment, "");

            sb.AppendLine();

            // ─── VAR sections (from Interface) ───
            if (attrList != null)
                EmitInterfaceSections(attrList, sb);

            // ─── BEGIN + networks ───
            var objectList = block.Element("ObjectList");
            // BEGIN and the networks are written only when the block has an ObjectList. Only
            // children whose names end with CompileUnit are counted, so MultilingualText entries
            // in the same list do not shift the network numbers.
            if (objectList != null)
            {
                sb.AppendLine("BEGIN");
                sb.AppendLine();

                int netNum = 0;
                foreach (var netEl in objectList.Elements().Where(e => e.Name.LocalName.EndsWith("CompileUnit")))
                {
                    netNum++;
                    string netTitle = OneLine(GetMlText(netEl, "Title"));
                    string netComment = GetMlText(netEl, "Comment");

                    // Networks are numbered from 1 in document order, and the title is flattened
                    // so the header stays on one line.
                    sb.AppendLine($"    // Network {netNum}" + (string.IsNullOrEmpty(netTitle) ? "" : ": " + netTitle));
                    AppendComment(sb, netComment, "    ");

                    // The body lookup uses the same path as ConvertNetwork; a CompileUnit without
                    // a NetworkSource child is written as an empty network instead of being
                    // skipped, so the numbering stays continuous.
                    var body = netEl.Element("AttributeList")?.Element("NetworkSource")?.Elements().FirstOrDefault();

                    if (body != null)
                    {
                        string netCode;
                        switch (body.Name.LocalName)
                        {
                            case "StructuredText": netCode = XmlBlockRenderer.RenderSCL(body); break;
                            case "FlgNet": netCode = ConvertFlgNetAudited(body); break;
                            case "StatementList": netCode = ConvertStlToScl(body); break;
                            default: netCode = "// Unsupported format: " + body.Name.LocalName; break;
                        }
                        // Each line of network code is indented by four spaces so it sits inside
                        // BEGIN. Whitespace-only lines become empty lines, not indented blanks.
                        // Splitting on both CRLF and LF handles text from any of the translators.
                        foreach (var line in netCode.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                            if (string.IsNullOrWhiteSpace(line)) sb.AppendLine();
                            else sb.AppendLine("    " + line);
                    }
                    else
                    {
                        sb.AppendLine("    // (empty network)");
                    }

                    sb.AppendLine();
                }
            }
            else if (blockType == "GlobalDB" || blockType == "ArrayDB")
            {
                // A global or array DB without an ObjectList still gets BEGIN and a placeholder
                // comment; an instance DB without one gets neither, and goes straight to
                // END_DATA_BLOCK.
                sb.AppendLine("BEGIN");
                sb.AppendLine("    // (data block -- no executable code)");
            }

            // ─── End ───
            sb.AppendLine(endKeyword);

            // Trimming removes the trailing newline and the empty lines left after the last
            // network, so the text ends with the end keyword.
            return sb.ToString().TrimEnd();
        }

        // ═══════════════════════════════════════════════════════
        //  UDT
        // ═══════════════════════════════════════════════════════
        private static string ConvertUdt(XElement? attrList, string name, string fileName, string? authorOverride, string? versionOverride)
        {
            var sb = new StringBuilder();
            // Writes a TYPE wrapper around one STRUCT. Unlike ConvertBlock, no NAME header field
            // is written and the text is returned untrimmed, so it ends with a newline after
            // END_TYPE.
            sb.AppendLine("// Source: " + fileName);
            sb.AppendLine("// Block: PlcStruct " + name);
            sb.AppendLine();
            sb.AppendLine("TYPE \"" + name + "\"");
            EmitHeaderField(sb, "AUTHOR", authorOverride ?? attrList?.Element("HeaderAuthor")?.Value);
            EmitHeaderField(sb, "FAMILY", attrList?.Element("HeaderFamily")?.Value);
            EmitHeaderField(sb, "VERSION", versionOverride ?? attrList?.Element("HeaderVersion")?.Value);

            // Block title, flattened to one line.
            string title = OneLine(GetMlText(attrList?.Parent, "Title"));
            if (!string.IsNullOrEmpty(title))
                sb.AppendLine("// Title: " + title);
            AppendComment(sb, GetMlText(attrList?.Parent, "Comment"), "");

            sb.AppendLine("STRUCT");

            // Walk Interface > Sections > Section > Member (recursive for nested structs)
            var members = attrList?.Element("Interface")?.Elements()
                .FirstOrDefault(e => e.Name.LocalName == "Sections")
                ?.Elements().Where(e => e.Name.LocalName == "Section")
                .SelectMany(sec => sec.Elements().Where(e => e.Name.LocalName == "Member"))
                .ToList();

            // Members of every Section are flattened into one list, so a type with several
            // sections emits all of them inside the single STRUCT, and nested structs recurse
            // through EmitMembers from depth 1.
            if (members != null && members.Count > 0)
                EmitMembers(members, sb, 1);

            sb.AppendLine("END_STRUCT;");
            sb.AppendLine("END_TYPE");
            return sb.ToString();
        }

        // ═══════════════════════════════════════════════════════
        //  Interface → VAR sections
        // ═══════════════════════════════════════════════════════
        private static void EmitInterfaceSections(XElement attrList, StringBuilder sb)
        {
            // Without an Interface or a Sections child, no VAR sections are written and the block
            // goes straight from its header to BEGIN.
            var iface = attrList.Element("Interface");
            if (iface == null) return;

            // Lookup ignores case, so "input" and "Input" both map to VAR_INPUT; Return maps to
            // null because its type already appears in the FC signature.
            var sectionMap = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
            {
                { "Input", "VAR_INPUT" }, { "Output", "VAR_OUTPUT" },
                { "InOut", "VAR_IN_OUT" }, { "Static", "VAR" },
                { "Temp", "VAR_TEMP" }, { "Constant", "VAR CONSTANT" },
                { "Return", null }
            };

            var sections = iface.Elements().FirstOrDefault(e => e.Name.LocalName == "Sections");
            if (sections == null) return;

            // Sections without a Name attribute are skipped, which also makes the null-forgiving
            // read of the attribute below valid.
            foreach (var section in sections.Elements().Where(e => e.Name.LocalName == "Section" && e.Attribute("Name") != null))
            {
                string secName = section.Attribute("Name")!.Value;
                // The Return section is skipped before lookup; GetReturnType reads it for the
                // FUNCTION signature instead.
                if (secName == "Return") continue;

                var members = section.Elements().Where(e => e.Name.LocalName == "Member").ToList();
                // Sections with no members produce no empty VAR ... END_VAR pair.
                if (members.Count == 0) continue;

                // An unmapped section name falls back to a plain VAR block with the name as a
                // trailing comment, so a section "Foo" opens with "VAR // Foo".
                string keyword = sectionMap.TryGetValue(secName, out var kw) ? kw! : "VAR // " + secName;
                // A null mapping skips the section. Return is the only null entry, and it has
                // already been skipped above.
                if (keyword == null) continue;

                sb.AppendLine(keyword);
                EmitMembers(members, sb, 1);
                sb.AppendLine("END_VAR");
                sb.AppendLine();
            }
        }

        /// <summary>
        /// Writes one declaration per member, four spaces per depth level, recursing into struct
        /// members one level deeper; quoting comes from QuoteIfNeeded.
        /// </summary>
        private static void EmitMembers(IEnumerable<XElement> members, StringBuilder sb, int depth)
        {
            string indent = new string(' ', depth * 4);
            foreach (var member in members)
            {
                string name = QuoteIfNeeded(member.Attribute("Name")?.Value ?? "?");
                string dtype = member.Attribute("Datatype")?.Value ?? "?";
                // The start value and the comment are searched among all descendants, not only
                // direct children, so a member that has none of its own can pick up the first one
                // found inside a nested member.
                string? startVal = member.Descendants().FirstOrDefault(e => e.Name.LocalName == "StartValue")?.Value?.Trim();
                string? comment = member.Descendants().Where(e => e.Name.LocalName == "MultiLanguageText")
                    .Select(e => e.Value?.Trim()).FirstOrDefault(s => !string.IsNullOrEmpty(s));
                // The first non-empty MultiLanguageText is flattened to one line so it can follow
                // the declaration as a trailing "//" comment.
                comment = OneLine(comment);

                // A member counts as a struct when its type is exactly "Struct" or ends with " of
                // Struct", such as "Array[0..3] of Struct", both ignoring case.
                bool isStruct = dtype.Equals("Struct", StringComparison.OrdinalIgnoreCase) || dtype.EndsWith(" of Struct", StringComparison.OrdinalIgnoreCase);
                // Children come first from nested Sections/Section/Member and then from direct
                // Member children, in that order.
                var children = member.Elements().Where(e => e.Name.LocalName == "Sections")
                    .SelectMany(s => s.Elements().Where(e => e.Name.LocalName == "Section"))
                    .SelectMany(s => s.Elements().Where(e => e.Name.LocalName == "Member"))
                    .Concat(member.Elements().Where(e => e.Name.LocalName == "Member"))
                    .ToList();

                // Only a struct type that has children opens a nested block. Its header line has
                // no semicolon or start value, and the block closes with "END_STRUCT;" at the same
                // indent; a struct with no children falls through to a one-line declaration.
                if (isStruct && children.Count > 0)
                {
                    string line = indent + name + " : " + dtype;
                    if (!string.IsNullOrEmpty(comment)) line += "   // " + comment;
                    sb.AppendLine(line);
                    EmitMembers(children, sb, depth + 1);
                    sb.AppendLine(indent + "END_STRUCT;");
                }
                else
                {
                    string line = indent + name + " : " + dtype;
                    // At depth 1, a member "Count" of type Int with StartValue 5 and comment
                    // "cycles" gives "    Count : Int := 5;   // cycles".
                    if (!string.IsNullOrEmpty(startVal)) line += " := " + startVal;
                    line += ";";
                    if (!string.IsNullOrEmpty(comment)) line += "   // " + comment;
                    sb.AppendLine(line);
                }
            }
        }

        private static void EmitHeaderField(StringBuilder sb, string keyword, string? value)
        {
            // Blank values write nothing, so absent header elements leave no "KEY :" line.
            if (string.IsNullOrWhiteSpace(value)) return;
            string v = value.Trim();
            // VERSION is written bare; other values are single-quoted unless they are bare
            // identifiers, with inner quotes doubled, so "it's here" becomes 'it''s here' while
            // "Motors" stays unquoted.
            if (keyword != "VERSION" && !IsBareIdentifier(v))
                v = "'" + v.Replace("'", "''") + "'";
            sb.AppendLine(keyword + " : " + v);
        }

        private static bool IsBareIdentifier(string v)
        {
            // The first character must be a letter or underscore, and the rest letters, digits or
            // underscores; char.IsLetter also accepts non-ASCII letters, so such names stay
            // unquoted.
            if (v.Length == 0) return false;
            if (!(char.IsLetter(v[0]) || v[0] == '_')) return false;
            foreach (char c in v)
                if (!(char.IsLetterOrDigit(c) || c == '_')) return false;
            return true;
        }

        private static string? GetReturnType(XElement? attrList)
        {
            var iface = attrList?.Element("Interface");
            if (iface == null) return "Void";

            // The Return section is searched among all Interface descendants. The first Member's
            // Datatype is the type, and "Void" is returned whenever any step is missing.
            var returnSection = iface.Descendants().FirstOrDefault(e => e.Name.LocalName == "Section" && e.Attribute("Name")?.Value == "Return");
            if (returnSection == null) return "Void";

            var member = returnSection.Elements().FirstOrDefault(e => e.Name.LocalName == "Member");
            return member?.Attribute("Datatype")?.Value ?? "Void";
        }

        // True when the text contains an incomplete-rendering marker line.
        public static bool IsLossy(string? scl)
        {
            // This is an ordinal substring search, so the marker counts anywhere in the text. The
            // heading line from ConvertFlgNetAudited lacks the colon that ends LossyMarker, so
            // only the issue lines make this true.
            return scl != null && scl.IndexOf(LossyMarker, StringComparison.Ordinal) >= 0;
        }

        // The issues listed on the marker lines of a rendering.
        public static IEnumerable<string> LossyIssuesIn(string? scl)
        {
            // Null or empty text yields no issues, and the method, being an iterator, does nothing
            // until it is enumerated.
            if (string.IsNullOrEmpty(scl)) yield break;
            foreach (var rawLine in scl!.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                // Lines are trimmed first, so marker lines that ConvertBlock indented by four
                // spaces inside BEGIN are still found.
                string line = rawLine.Trim();
                // The heading line does not start with the full marker, so only issue lines are
                // returned. A line "    // <marker> 2 coil(s) present but ..." yields "2 coil(s)
                // present but ...".
                if (line.StartsWith(LossyMarker, StringComparison.Ordinal))
                    yield return line.Substring(LossyMarker.Length).Trim();
            }
        }

        // ═══════════════════════════════════════════════════════
        //  LAD / FBD → SCL  (FlgNet wire-graph reconstruction)
        // ═══════════════════════════════════════════════════════

        private class FlgNode
        {
            /// <summary>
            /// The UId keys the node in FlgNetContext.Nodes and forms the left half of the
            /// "uid::pin" wire keys.
            /// </summary>
            public string Uid = "";
            public string Kind = ""; // Access | Part | Call | Contact | Coil
            public string Name = ""; // element type (e.g. "And", "Move", function name)
            public string? Label; // for Access nodes: the operand expression
            public bool IsNegated; // for Contact: NC contact
            public bool IsSet; // for Coil: SCoil
            public bool IsReset; // for Coil: RCoil
            /// <summary>
            /// The case-insensitive comparer lets "EN" and "en" refer to the same negated pin.
            /// </summary>
            public HashSet<string> NegatedPins = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // pins with Negated child
            public string? InstanceName; // for Call & Part: instance name if stateful
            /// <summary>
            /// Decides how InstRef writes the instance: quoted data block head for global, "#"
            /// prefix for local.
            /// </summary>
            public bool InstanceIsGlobal; // for Call & Part: instance symbol is a global path
            public List<FlgParam> Parameters = new List<FlgParam>(); // for Call: input/inout/output params
            public string? BlockType; // for Call: FC, FB, etc.
        }

        /// <summary>
        /// Section values are compared exactly against "Input", "InOut", "Output" and "Return" by
        /// BuildCallExpression and EmitFlgNetScl.
        /// </summary>
        private class FlgParam
        {
            public string Name = "";
            public string Section = ""; // Input, InOut, Output
            public string Type = "";
        }

        /// <summary>
        /// The source feeding one destination pin. SourcePin is set only for a NameCon source (a
        /// box pin) and stays null for an IdentCon source (an operand); Powerrail and OpenCon
        /// sources leave both null and set a flag instead.
        /// </summary>
        private class WireSource
        {
            public string? SourceUid;
            public string? SourcePin;
            public bool IsPowerrail;
            public bool IsOpen; // OpenCon: consumes the branch, contributes TRUE
        }

        private class FlgNetContext
        {
            /// <summary>
            /// Every parsed element with a UId, keyed by UId; Access nodes are stored here only as
            /// leaves of expressions.
            /// </summary>
            public Dictionary<string, FlgNode> Nodes = new Dictionary<string, FlgNode>();
            /// <summary>
            /// UIds of parts other than Access, in document order, which fixes the order of the
            /// emitted statements.
            /// </summary>
            public List<string> PartOrder = new List<string>();
            /// <summary>
            /// Keyed "destUid::destPin". When two wires feed the same pin, the later one replaces
            /// the earlier, and the key keeps its first position in InputWireOrder.
            /// </summary>
            public Dictionary<string, WireSource> InputWires = new Dictionary<string, WireSource>();
            /// <summary>
            /// The first-seen order of input pin keys, used by GetWiredInputPins so generic box
            /// arguments come out in wiring order.
            /// </summary>
            public List<string> InputWireOrder = new List<string>();
            /// <summary>
            /// Keyed "srcUid::srcPin" and listing destination UIds; only wires from a named box pin
            /// to an IdentCon destination land here, so it lists the operands written by box
            /// outputs.
            /// </summary>
            public Dictionary<string, List<string>> OutputWires = new Dictionary<string, List<string>>();
            // member name → declared type, from the enclosing block's Interface
            public Dictionary<string, string> DeclaredTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The order matters: declared types must be known before emission because timer rendering
        /// reads them, and both parts and wires must be parsed before EmitFlgNetScl. A missing
        /// Wires element still emits statements, with every input treated as unwired.
        /// </summary>
        private static string ConvertFlgNetToScl(XElement flgNet)
        {
            try
            {
                var partsElem = flgNet.Elements().FirstOrDefault(e => e.Name.LocalName == "Parts");
                var wiresElem = flgNet.Elements().FirstOrDefault(e => e.Name.LocalName == "Wires");
                if (partsElem == null) return "// (empty network)";

                var ctx = new FlgNetContext();
                CollectDeclaredTypes(flgNet, ctx);
                ParseFlgNetParts(partsElem, ctx);
                ParseFlgNetWires(wiresElem, ctx);
                return EmitFlgNetScl(ctx);
            }
            catch (Exception ex)
            {
                // On any exception, the result starts with two error comment lines followed by the
                // renderer's output; that text still goes through AuditFlgNet in
                // ConvertFlgNetAudited.
                return "// Error converting LAD/FBD to SCL: " + ex.Message + "\n" +
                       "// Falling back to rendered view:\n" +
                       XmlBlockRenderer.RenderFlgNet(flgNet);
            }
        }

        private static void ParseFlgNetParts(XElement partsElem, FlgNetContext ctx)
        {
            foreach (var part in partsElem.Elements())
            {
                // Elements without a UId are skipped, since nothing could wire to them or look
                // them up.
                string? uid = part.Attribute("UId")?.Value;
                if (uid == null) continue;

                var node = new FlgNode { Uid = uid };

                switch (part.Name.LocalName)
                {
                    // Access nodes are not added to PartOrder, so an operand never becomes a
                    // statement of its own and appears only where a wire leads to it.
                    case "Access":
                        node.Kind = "Access";
                        node.Label = BuildAccessLabel(part);
                        node.Name = node.Label;
                        ctx.Nodes[uid] = node;
                        break;

                    case "Part":
                        node.Kind = "Part";
                        // Part names such as "A", "O", "Move" or "TON" select the case in
                        // BuildPartExpression and in TryEmitSinkPart.
                        node.Name = part.Attribute("Name")?.Value ?? "?";
                        // Collect negated pins
                        foreach (var child in part.Elements().Where(e => e.Name.LocalName == "Negated"))
                        {
                            var pin = child.Attribute("Name")?.Value;
                            if (pin != null) node.NegatedPins.Add(pin);
                        }
                        var instElem = part.Elements().FirstOrDefault(e => e.Name.LocalName == "Instance");
                        // An Instance child makes the part stateful: later rendering calls it
                        // through InstRef instead of a placeholder such as "#_ton".
                        if (instElem != null)
                        {
                            node.InstanceName = BuildInstancePath(instElem);
                            node.InstanceIsGlobal = IsGlobalScope(instElem);
                        }
                        ctx.Nodes[uid] = node;
                        ctx.PartOrder.Add(uid);
                        break;

                    case "Call":
                        node.Kind = "Call";
                        foreach (var child in part.Elements().Where(e => e.Name.LocalName == "Negated"))
                        {
                            var pin = child.Attribute("Name")?.Value;
                            if (pin != null) node.NegatedPins.Add(pin);
                        }
                        // For a call, name, block type, instance and parameter list all come from
                        // CallInfo; without CallInfo the name is "?" and the parameter list stays
                        // empty, so no arguments can be rendered.
                        var callInfo = part.Elements().FirstOrDefault(e => e.Name.LocalName == "CallInfo");
                        node.Name = callInfo?.Attribute("Name")?.Value ?? "?";
                        node.BlockType = callInfo?.Attribute("BlockType")?.Value ?? "";
                        var callInst = callInfo?.Elements().FirstOrDefault(e => e.Name.LocalName == "Instance");
                        if (callInst != null)
                        {
                            node.InstanceName = BuildInstancePath(callInst);
                            node.InstanceIsGlobal = IsGlobalScope(callInst);
                        }
                        // Parameters from CallInfo
                        if (callInfo != null)
                        {
                            foreach (var p in callInfo.Elements().Where(e => e.Name.LocalName == "Parameter"))
                            {
                                node.Parameters.Add(new FlgParam
                                {
                                    Name = p.Attribute("Name")?.Value ?? "?",
                                    Section = p.Attribute("Section")?.Value ?? "",
                                    Type = p.Attribute("Type")?.Value ?? ""
                                });
                            }
                        }
                        ctx.Nodes[uid] = node;
                        ctx.PartOrder.Add(uid);
                        break;

                    case "Contact":
                        node.Kind = "Contact";
                        // Any Negated child marks a normally-closed contact, which BuildExpression
                        // renders as "NOT " before the operand.
                        node.IsNegated = part.Elements().Any(e => e.Name.LocalName == "Negated");
                        // Extract operand from child Access or direct IdentCon
                        node.Label = BuildInlineOperandLabel(part);
                        node.Name = node.Label;
                        ctx.Nodes[uid] = node;
                        ctx.PartOrder.Add(uid);
                        break;

                    case "Coil":
                        node.Kind = "Coil";
                        // Set and reset are detected by SetCoil and ResetCoil children; with
                        // neither, the coil is a plain assignment.
                        node.IsSet = part.Elements().Any(e => e.Name.LocalName == "SetCoil");
                        node.IsReset = part.Elements().Any(e => e.Name.LocalName == "ResetCoil");
                        node.Label = BuildInlineOperandLabel(part);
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
                // The first child of a Wire is its source and every later child a destination; a
                // wire with fewer than two children carries no connection and is skipped.
                var endpoints = wire.Elements().ToList();
                if (endpoints.Count < 2) continue;

                var source = endpoints[0];
                bool isPowerrail = source.Name.LocalName == "Powerrail";
                bool isOpen = source.Name.LocalName == "OpenCon";
                string? sourceUid = null, sourcePin = null;

                // An IdentCon source is an operand (UId only), and a NameCon source is a named pin
                // of a box; any other source leaves the UId null.
                if (source.Name.LocalName == "IdentCon")
                    sourceUid = source.Attribute("UId")?.Value;
                else if (source.Name.LocalName == "NameCon")
                {
                    sourceUid = source.Attribute("UId")?.Value;
                    sourcePin = source.Attribute("Name")?.Value;
                }

                foreach (var dest in endpoints.Skip(1))
                {
                    // NameCon destinations are box input pins and go into InputWires; this lets
                    // GetInputExpression follow a pin back to whatever drives it.
                    if (dest.Name.LocalName == "NameCon")
                    {
                        string? destUid = dest.Attribute("UId")?.Value;
                        string? destPin = dest.Attribute("Name")?.Value ?? "";
                        if (destUid != null)
                        {
                            // For a wire into pin "in1" of part 21, the key is "21::in1".
                            string key = destUid + "::" + destPin;
                            if (!ctx.InputWires.ContainsKey(key)) ctx.InputWireOrder.Add(key);
                            ctx.InputWires[key] = new WireSource
                            {
                                SourceUid = sourceUid,
                                SourcePin = sourcePin,
                                IsPowerrail = isPowerrail,
                                IsOpen = isOpen,
                            };
                        }
                    }
                    else if (dest.Name.LocalName == "IdentCon")
                    {
                        // An IdentCon destination is recorded only when the source is a named pin,
                        // so a box output feeding an operand is kept while an operand-to-operand
                        // wire is dropped.
                        string? destUid = dest.Attribute("UId")?.Value;
                        if (destUid != null && sourceUid != null && sourcePin != null)
                        {
                            string key = sourceUid + "::" + sourcePin;
                            if (!ctx.OutputWires.ContainsKey(key)) ctx.OutputWires[key] = new List<string>();
                            ctx.OutputWires[key].Add(destUid);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ReturnParts and CoilParts are used only by AuditFlgNet and match part names ignoring
        /// case.
        /// </summary>
        private static readonly HashSet<string> ReturnParts =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Return", "ReturnValue", "Ret" };
        private static readonly HashSet<string> CoilParts =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Coil", "SCoil", "RCoil", "NCoil" };

        /// <summary>
        /// Checks a FlgNet rendering against its wire graph: variable operands
        /// missing from the code, a dropped RETURN, dropped negations, negated
        /// coils rendered as unassignable statements, parts or calls with no
        /// executable statement, and coils with no assignment. Comment lines of
        /// the SCL are ignored. An empty list means no issue was found.
        /// </summary>
        public static System.Collections.Generic.List<string> AuditFlgNet(XElement flgNet, string scl)
        {
            // Each check adds one human-readable issue line; ConvertFlgNetAudited turns the list
            // into marker lines, and LossyIssuesIn reads them back.
            var issues = new List<string>();
            if (flgNet == null) return issues;
            scl = scl ?? "";
            string code = string.Join("\n", scl.Split('\n').Where(l => !l.TrimStart().StartsWith("//")));

            // Parts and calls are counted over all descendants, including any nested inside other
            // elements.
            var parts = flgNet.Descendants().Where(e => e.Name.LocalName == "Part").ToList();
            var calls = flgNet.Descendants().Where(e => e.Name.LocalName == "Call").ToList();

            // Variable operands whose last component never appears in the code.
            var missingOperands = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only accesses whose Scope contains "Variable" are checked, so literal and constant
            // operands are never reported missing.
            foreach (var acc in flgNet.Descendants().Where(e => e.Name.LocalName == "Access"))
            {
                string scope = acc.Attribute("Scope")?.Value ?? "";
                if (scope.IndexOf("Variable", StringComparison.OrdinalIgnoreCase) < 0) continue; // literal / typed constant
                var comps = acc.Descendants().Where(e => e.Name.LocalName == "Component")
                               .Select(e => e.Attribute("Name")?.Value).Where(n => !string.IsNullOrEmpty(n))
                               .ToList();
                if (comps.Count == 0) continue;
                string last = comps[comps.Count - 1];
                // The check is a case-insensitive substring match on the last component, so an
                // operand ending in "Start" counts as present if "StartButton" appears anywhere in
                // the code.
                if (code.IndexOf(last, StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // A missing operand is reported by its full dotted path; the sorted set removes
                // duplicates ignoring case and keeps the list alphabetical.
                missingOperands.Add(string.Join(".", comps));
            }
            // At most 12 operands are listed. With 15 missing, the issue names the first 12
            // alphabetically and ends with ", ...", while the count still says 15.
            if (missingOperands.Count > 0)
                issues.Add($"{missingOperands.Count} operand(s) in the wire graph are missing from the SCL: "
                    + string.Join(", ", missingOperands.Take(12)) + (missingOperands.Count > 12 ? ", ..." : ""));

            if (parts.Any(p => ReturnParts.Contains(p.Attribute("Name")?.Value ?? "")) &&
                code.IndexOf("RETURN", StringComparison.OrdinalIgnoreCase) < 0)
                issues.Add("network contains a RET/Return part but the SCL has no RETURN (control flow reads wrong)");

            // Only a shortfall is reported: 3 Negated elements against 2 whole-word NOT matches
            // adds an issue, but extra NOTs in the code are never an issue.
            int graphNegations = flgNet.Descendants().Count(e => e.Name.LocalName == "Negated");
            int sclNegations = System.Text.RegularExpressions.Regex.Matches(code, @"\bNOT\b").Count;
            if (graphNegations > sclNegations)
                issues.Add($"{graphNegations} negated pin(s) in the wire graph but only {sclNegations} NOT in the SCL (a negation was dropped)");

            // Flags any line that begins with NOT and has ":=" before any colon or line end, the
            // shape of a negated target on the left of an assignment.
            if (System.Text.RegularExpressions.Regex.IsMatch(code, @"^\s*NOT\s*\(?[^:\n]*\)?\s*:=", System.Text.RegularExpressions.RegexOptions.Multiline))
                issues.Add("negated coil rendered as an unassignable 'NOT (x) :=' statement");

            // The placeholder from EmitFlgNetScl is a comment line and was already stripped from
            // code, so in that case the empty-code test is the one that fires.
            if ((parts.Count > 0 || calls.Count > 0) && (code.IndexOf("(no executable statements)", StringComparison.OrdinalIgnoreCase) >= 0 || code.Trim().Length == 0))
                issues.Add($"{parts.Count + calls.Count} part(s)/call(s) present but no executable statement was rendered "
                    + "(EN-rail boxes such as Inc/Add are not supported)");

            int coils = parts.Count(p => CoilParts.Contains(p.Attribute("Name")?.Value ?? ""));
            // Any ":=" anywhere in the code satisfies this check, so a single assignment clears it
            // for all coils.
            if (coils > 0 && code.IndexOf(":=", StringComparison.Ordinal) < 0)
                issues.Add($"{coils} coil(s) present but no assignment was rendered");

            return issues;
        }

        // The output for this network. A rendering the audit finds incomplete is
        // prefixed with the marker and its issues.
        private static string ConvertFlgNetAudited(XElement flgNet)
        {
            // The audit runs against the exact text returned below the marker lines, so its checks
            // describe what the caller will see.
            string code = ConvertFlgNetToScl(flgNet) ?? "";
            var issues = AuditFlgNet(flgNet, code);
            if (issues.Count == 0) return code;

            var sb = new System.Text.StringBuilder();
            // The heading line is followed by one marker line per issue and then the rendering
            // itself, unchanged.
            sb.AppendLine("// TORVENEX-LOSSY ─ this rendering is INCOMPLETE. Do not judge or edit logic from it.");
            foreach (var i in issues) sb.AppendLine(LossyMarker + " " + i);
            sb.Append(code);
            return sb.ToString();
        }

        /// <summary>
        /// Recursively builds the expression for the value at a node's pin by following input wires
        /// back toward the power rail. The visited key is removed in the finally, so only the
        /// current path is tracked, and a node reached through two branches is expanded twice.
        /// </summary>
        private static string BuildExpression(string uid, string? pin, FlgNetContext ctx, HashSet<string> visited)
        {
            string key = uid + "::" + pin;
            // The visited set is keyed on uid::pin. Revisiting a pin already on the current
            // expression path yields a marker instead of recursing forever on a wire loop. Reading a
            // different pin of the same node is not treated as a cycle.
            if (visited.Contains(key)) return "/* circular ref */";
            visited.Add(key);
            try
            {

            // A wire may point at a UId that never became a node, for example an element kind the
            // parser skips; such references render as "?".
            if (!ctx.Nodes.TryGetValue(uid, out var node)) return "?";

            switch (node.Kind)
            {
                case "Access":
                    return node.Label!;

                // A contact fed by the power rail gives just its operand, such as "a". Fed by
                // contact a, contact b gives "a AND b", and fed by "x OR y" it gives "(x OR y) AND
                // b".
                case "Contact":
                    {
                        // Inline contact expression, ANDed with what drives its input
                        string lhs = node.IsNegated ? "NOT " + node.Label! : node.Label!;
                        string? inExpr = GetInputExpression(uid, "in", ctx, visited);
                        if (inExpr != null && inExpr != "TRUE")
                            return MaybeParenthesizeOr(inExpr) + " AND " + lhs;
                        return lhs;
                    }

                case "Coil":
                    {
                        // A coil's value is whatever drives its input; an unwired coil input
                        // counts as TRUE.
                        return GetInputExpression(uid, "in", ctx, visited) ?? "TRUE";
                    }

                case "Part":
                    {
                        // ENO is rendered as the EN condition, negated when EN is negated, and
                        // TRUE when EN is unwired.
                        if (string.Equals(pin, "eno", StringComparison.OrdinalIgnoreCase))
                        {
                            // ENO follows EN.
                            string? en = GetInputExpression(uid, "en", ctx, visited);
                            if (en != null && node.NegatedPins.Contains("en")) en = "NOT (" + en + ")";
                            return en ?? "TRUE";
                        }
                        string expr = BuildPartExpression(uid, node, pin, ctx, visited);
                        // A negation on the requested output pin wraps the whole part expression,
                        // such as "NOT (a AND b)".
                        if (pin != null && node.NegatedPins.Contains(pin))
                            expr = "NOT (" + expr + ")";
                        return expr;
                    }

                case "Call":
                    return BuildCallExpression(uid, node, ctx, visited);

                default:
                    // Unknown kinds render as an inline comment, so the surrounding expression
                    // still parses as text while showing what was lost.
                    return "/* " + node.Kind + ": " + node.Name + " */";
            }
            }
            finally { visited.Remove(key); }
        }

        /// <summary>
        /// Returns null when the pin is unwired, which lets every caller choose its own default,
        /// such as "?", "TRUE" or "0".
        /// </summary>
        private static string? GetInputExpression(string uid, string pin, FlgNetContext ctx, HashSet<string> visited)
        {
            string key = uid + "::" + pin;
            if (!ctx.InputWires.TryGetValue(key, out var src)) return null;

            if (src.IsPowerrail) return "TRUE";

            // OpenCon: the branch is consumed with no condition; report it as unwired.
            if (src.IsOpen) return null;

            // A named source pin means the value comes out of another box, so the recursion
            // continues with that pin.
            if (src.SourcePin != null && src.SourceUid != null)
                return BuildExpression(src.SourceUid, src.SourcePin, ctx, visited);
            if (src.SourceUid != null)
            {
                // An IdentCon source that is an Access yields its label directly; any other node
                // is rendered with no pin.
                if (ctx.Nodes.TryGetValue(src.SourceUid, out var n) && n.Kind == "Access")
                    return n.Label;
                return BuildExpression(src.SourceUid, null, ctx, visited);
            }

            return null;
        }

        /// <summary>
        /// Maps one part type, compared in upper case, to an SCL expression for the requested
        /// output pin. Named pins are tried before positional "inN" fallbacks, and unwired pins
        /// take per-type defaults.
        /// </summary>
        private static string BuildPartExpression(string uid, FlgNode node, string? requestedPin, FlgNetContext ctx, HashSet<string> visited)
        {
            bool IsNegatedPin(string pin) => node.NegatedPins.Contains(pin);

            // Expression wired into a pin, negated when the pin is negated.
            string? GetPinExpr(string pin)
            {
                var pinExpr = GetInputExpression(uid, pin, ctx, visited);
                if (pinExpr == null) return null;
                // Pin negation is applied here, so every branch below sees the negated form
                // without checking itself.
                return IsNegatedPin(pin) ? "NOT (" + pinExpr + ")" : pinExpr;
            }

            // Numbered pins prefix1..prefixN; falls back to the bare prefix pin.
            List<string> CollectPinList(string prefix, int maxCount = 32)
            {
                var collected = new List<string>();
                for (int idx = 1; idx <= maxCount; idx++)
                {
                    var pinExpr = GetPinExpr(prefix + idx);
                    if (pinExpr == null && idx > 2) break;
                    if (pinExpr != null) collected.Add(pinExpr);
                }
                // Only when no numbered pin is wired is the bare pin tried, so a box wired on "in"
                // alone still gets its operand.
                if (collected.Count == 0)
                {
                    var single = GetPinExpr(prefix.TrimEnd());
                    if (single != null) collected.Add(single);
                }
                return collected;
            }

            string name = node.Name;
            switch (name.ToUpperInvariant())
            {
                // Operands of an AND box are joined with AND, and any operand containing OR or XOR
                // is parenthesised so precedence holds; with nothing wired the result is TRUE.
                case "A":
                    {
                        var operands = CollectPinList("in", 32);
                        if (operands.Count == 0) return "TRUE";
                        return string.Join(" AND ", operands.Select(o => MaybeParenthesizeOr(o)));
                    }

                // OR operands are joined without parentheses; an OR box with nothing wired yields
                // FALSE.
                case "O":
                    {
                        var operands = CollectPinList("in", 32);
                        if (operands.Count == 0) return "FALSE";
                        return string.Join(" OR ", operands);
                    }

                case "NOT":
                    {
                        var operand = GetPinExpr("in") ?? GetPinExpr("in1");
                        if (operand == null) return "NOT ?";
                        return "NOT (" + operand + ")";
                    }

                // With fewer than two wired operands, XOR yields FALSE, even when one input is
                // wired.
                case "XOR":
                    {
                        var operands = CollectPinList("in", 32);
                        if (operands.Count < 2) return "FALSE";
                        return string.Join(" XOR ", operands);
                    }

                // Comparison operators
                case "EQ": return BinaryOp("=", uid, node, ctx, visited);
                case "NE": return BinaryOp("<>", uid, node, ctx, visited);
                case "GT": return BinaryOp(">", uid, node, ctx, visited);
                case "GE": return BinaryOp(">=", uid, node, ctx, visited);
                case "LT": return BinaryOp("<", uid, node, ctx, visited);
                case "LE": return BinaryOp("<=", uid, node, ctx, visited);

                // Math
                case "ADD": return BinaryOp("+", uid, node, ctx, visited);
                case "SUB": return BinaryOp("-", uid, node, ctx, visited);
                case "MUL": return BinaryOp("*", uid, node, ctx, visited);
                case "DIV": return BinaryOp("/", uid, node, ctx, visited);
                case "MOD": return BinaryOp("MOD", uid, node, ctx, visited);
                case "NEG":
                    {
                        var operand = GetPinExpr("in") ?? GetPinExpr("in1");
                        if (operand == null) return "-?";
                        return "-(" + operand + ")";
                    }
                case "ABS":
                    {
                        var operand = GetPinExpr("in") ?? GetPinExpr("in1");
                        if (operand == null) return "ABS(?)";
                        return "ABS(" + operand + ")";
                    }

                // Move / Convert
                case "MOVE":
                    {
                        return GetPinExpr("in") ?? GetPinExpr("in1") ?? "?";
                    }
                case "CONVERT":
                    {
                        return GetPinExpr("in") ?? GetPinExpr("in1") ?? "?";
                    }

                // Selection
                case "SEL":
                    {
                        // Named pins come first; otherwise in1, in2 and in3 stand for G, IN0 and
                        // IN1 in that order.
                        string g = GetPinExpr("G") ?? GetPinExpr("in1") ?? "?";
                        string in0 = GetPinExpr("IN0") ?? GetPinExpr("in2") ?? "?";
                        string in1 = GetPinExpr("IN1") ?? GetPinExpr("in3") ?? "?";
                        return "SEL(G := " + g + ", IN0 := " + in0 + ", IN1 := " + in1 + ")";
                    }
                case "MUX":
                    {
                        string k = GetPinExpr("K") ?? GetPinExpr("in1") ?? "?";
                        // The inputs are collected from the numbered "in" pins and renamed IN0,
                        // IN1 and so on by their position in the collected list.
                        var inputs = CollectPinList("in", 32);
                        var args = string.Join(", ", inputs.Select((inp, i) => $"IN{i} := {inp}"));
                        return "MUX(K := " + k + ", " + args + ")";
                    }
                case "LIMIT":
                    {
                        string mn = GetPinExpr("MN") ?? GetPinExpr("in1") ?? "?";
                        string inVal = GetPinExpr("IN") ?? GetPinExpr("in2") ?? "?";
                        string mx = GetPinExpr("MX") ?? GetPinExpr("in3") ?? "?";
                        return "LIMIT(MN := " + mn + ", IN := " + inVal + ", MX := " + mx + ")";
                    }
                case "MIN":
                    {
                        var operands = CollectPinList("in", 32);
                        // With no wired operands, the result is an empty call "MIN()" or "MAX()".
                        return "MIN(" + string.Join(", ", operands) + ")";
                    }
                case "MAX":
                    {
                        var operands = CollectPinList("in", 32);
                        return "MAX(" + string.Join(", ", operands) + ")";
                    }

                // Edge Detection
                case "PBOX":
                {
                    var clk = GetPinExpr("CLK") ?? GetPinExpr("in") ?? GetPinExpr("in1");
                    // An edge box without an instance uses the shared placeholder "#_edge"; with
                    // one, the instance is called with CLK.
                    return (node.InstanceName != null ? InstRef(node) : "#_edge") + "(CLK := " + (clk ?? "?") + ")";
                }
                case "NBOX":
                {
                    var clk = GetPinExpr("CLK") ?? GetPinExpr("in") ?? GetPinExpr("in1");
                    return (node.InstanceName != null ? InstRef(node) : "#_edge") + "(CLK := " + (clk ?? "?") + ")";
                }

                // Timers (TON/TOF/TP/TONR)
                case "TON":
                case "TOF":
                case "TP":
                case "TONR":
                {
                    // Missing pins default to "?" for IN and "T#0ms" for PT, so the call text
                    // stays complete.
                    var input = GetPinExpr("IN") ?? GetPinExpr("in") ?? GetPinExpr("in1") ?? "?";
                    var pt = GetPinExpr("PT") ?? GetPinExpr("in2") ?? "T#0ms";
                    // Without an instance, the placeholder is "#_" plus the lower-case part name,
                    // such as "#_ton".
                    string tRef = node.InstanceName != null ? InstRef(node) : ("#_" + name.ToLower());
                    
                    // For Q or ET output pins, append member access
                    if (requestedPin == "Q" || requestedPin == "out") return tRef + ".Q";
                    if (requestedPin == "ET") return tRef + ".ET";

                    // A generic IEC timer instance is called through its member.
                    var declType = DeclaredTypeOf(node, ctx);
                    // For a local instance "T1" declared IEC_TIMER on a TON part, the call is
                    // "#T1.TON(IN := ..., PT := ...)"; any other declared type is called directly,
                    // as in "#T1(IN := ..., PT := ...)".
                    if (IsGenericIecInstance(declType))
                        return tRef + "." + name + "(IN := " + input + ", PT := " + pt + ")";
                    return tRef + "(IN := " + input + ", PT := " + pt + ")";
                }

                // Counters (CTU/CTD/CTUD)
                case "CTU":
                {
                    var cu = GetPinExpr("CU") ?? GetPinExpr("in1") ?? "?";
                    var r = GetPinExpr("R") ?? GetPinExpr("in2") ?? "FALSE";
                    var pv = GetPinExpr("PV") ?? GetPinExpr("in3") ?? "0";
                    string cRef = node.InstanceName != null ? InstRef(node) : "#_ctu";

                    // Q and CV reads become member access on the counter instance; any other pin
                    // renders the full call with defaults R FALSE and PV 0.
                    if (requestedPin == "Q" || requestedPin == "out") return cRef + ".Q";
                    if (requestedPin == "CV") return cRef + ".CV";
                    return cRef + "(CU := " + cu + ", R := " + r + ", PV := " + pv + ")";
                }
                case "CTD":
                {
                    var cd = GetPinExpr("CD") ?? GetPinExpr("in1") ?? "?";
                    var ld = GetPinExpr("LD") ?? GetPinExpr("in2") ?? "FALSE";
                    var pv = GetPinExpr("PV") ?? GetPinExpr("in3") ?? "0";
                    string cRef = node.InstanceName != null ? InstRef(node) : "#_ctd";
                    
                    if (requestedPin == "Q" || requestedPin == "out") return cRef + ".Q";
                    return cRef + "(CD := " + cd + ", LD := " + ld + ", PV := " + pv + ")";
                }
                case "CTUD":
                {
                    var cu = GetPinExpr("CU") ?? GetPinExpr("in1") ?? "?";
                    var cd = GetPinExpr("CD") ?? GetPinExpr("in2") ?? "?";
                    // For CTUD only CU and CD have positional fallbacks; R, LD and PV default to
                    // FALSE, FALSE and 0 when their named pins are unwired.
                    var r = GetPinExpr("R") ?? "FALSE";
                    var ld = GetPinExpr("LD") ?? "FALSE";
                    var pv = GetPinExpr("PV") ?? "0";
                    string cRef = node.InstanceName != null ? InstRef(node) : "#_ctud";

                    if (requestedPin == "QU") return cRef + ".QU";
                    if (requestedPin == "QD") return cRef + ".QD";
                    return cRef + "(CU := " + cu + ", CD := " + cd + ", R := " + r + ", LD := " + ld + ", PV := " + pv + ")";
                }

                // Set/Reset FFs
                case "RS":
                {
                    var r = GetPinExpr("R") ?? GetPinExpr("in1") ?? "?";
                    var s = GetPinExpr("S") ?? GetPinExpr("in2") ?? "?";
                    string ffRef = node.InstanceName != null ? InstRef(node) : "#_rs";

                    // The Q1 output, or "out", reads as member access; any other request renders
                    // the call with the reset and set inputs in the box's own order.
                    if (requestedPin == "Q1" || requestedPin == "out") return ffRef + ".Q1";
                    return ffRef + "(R := " + r + ", S := " + s + ")";
                }
                case "SR":
                {
                    var s = GetPinExpr("S") ?? GetPinExpr("in1") ?? "?";
                    var r = GetPinExpr("R") ?? GetPinExpr("in2") ?? "?";
                    string ffRef = node.InstanceName != null ? InstRef(node) : "#_sr";

                    if (requestedPin == "Q1" || requestedPin == "out") return ffRef + ".Q1";
                    return ffRef + "(S := " + s + ", R := " + r + ")";
                }

                // Control flow
                case "JMP":
                case "JMPN":
                    // Jumps render with the part name in a comment and no label target, and LABEL
                    // renders as a bare comment.
                    return "GOTO /* " + name + " */";
                case "LABEL":
                    return "/* LABEL */";
                case "RET":
                    return "RETURN";

                case "CONTACT":
                    {
                        // Ladder contact as a part
                        var operand = GetPinExpr("operand") ?? "?";
                        var in_ = GetPinExpr("in");
                        if (in_ == null || in_ == "TRUE") return operand;
                        return MaybeParenthesizeOr(in_) + " AND " + operand;
                    }
                case "R_TRIG":
                case "F_TRIG":
                    {
                        // R_TRIG and F_TRIG use CLK, then in, then in1, with "?" if none is wired;
                        // without an instance the placeholder is "#_r_trig" or "#_f_trig".
                        var clk = GetPinExpr("CLK") ?? GetPinExpr("in") ?? GetPinExpr("in1") ?? "?";
                        string fbRef = node.InstanceName != null ? InstRef(node) : ("#_" + name.ToLowerInvariant());
                        if (requestedPin == "Q" || requestedPin == "out") return fbRef + ".Q";
                        return fbRef + "(CLK := " + clk + ")";
                    }

                default:
                {
                    // Unknown part (Generic UDFB) - emit as function call
                    var args = new List<string>();
                    bool hasNamedPins = false;
                    // Pins are visited in first-wired order; EN is left out because EmitFlgNetScl
                    // handles it as an IF around the statement.
                    foreach (var pinName in GetWiredInputPins(uid, ctx))
                    {
                        if (string.Equals(pinName, "en", StringComparison.OrdinalIgnoreCase)) continue;
                        var expr = GetPinExpr(pinName);
                        if (expr != null)
                        {
                            // Positional args (in1, in2...) don't need a name.
                            // Anything else (Q, FB, OUT...) needs its name.
                            if (IsPositionalPin(pinName))
                            {
                                args.Add(expr);
                            }
                            else
                            {
                                args.Add(pinName + " := " + expr);
                                hasNamedPins = true;
                            }
                        }
                    }
                    
                    string describedFuncName = node.InstanceName != null ? InstRef(node) : name;
                    // With no wired arguments, the box is written as an empty call, for example
                    // "Box()".
                    if (args.Count == 0) return describedFuncName + "()";
                    
                    // A box with named pins: append the requested output pin to
                    // extract its value.
                    if (hasNamedPins && requestedPin != null && requestedPin != "out" && !string.Equals(requestedPin, "eno", StringComparison.OrdinalIgnoreCase) && !string.Equals(requestedPin, "Ret_Val", StringComparison.OrdinalIgnoreCase))
                        return describedFuncName + "(" + string.Join(", ", args) + ")." + requestedPin;
                        
                    return describedFuncName + "(" + string.Join(", ", args) + ")";
                }
            }
        }

        /// <summary>
        /// The "::" in the prefix keeps part 12 from matching the keys of part 123, and the length
        /// check drops a key with an empty pin name.
        /// </summary>
        private static IEnumerable<string> GetWiredInputPins(string uid, FlgNetContext ctx)
        {
            string prefix = uid + "::";
            foreach (var key in ctx.InputWireOrder)
            {
                if (key.Length > prefix.Length && key.StartsWith(prefix, StringComparison.Ordinal))
                    yield return key.Substring(prefix.Length);
            }
        }

        /// <summary>
        /// Empty, "in" and "in" followed only by digits count as positional, ignoring case: "in3"
        /// and "IN0" are positional, while "inA" and "Start" are named.
        /// </summary>
        private static bool IsPositionalPin(string pin)
        {
            if (string.IsNullOrEmpty(pin)) return true;
            // Positional: "in" and generic variadic pins like in1, in2 on ADD/AND/OR
            if (string.Equals(pin, "in", StringComparison.OrdinalIgnoreCase)) return true;
            if (pin.Length > 2 && pin.StartsWith("in", StringComparison.OrdinalIgnoreCase))
            {
                // If it's in0, in1, in2... it's positional
                for (int i = 2; i < pin.Length; i++) if (!char.IsDigit(pin[i])) return false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Negation is applied before the parenthesising check, and any space triggers parentheses,
        /// so a negated "x" on in1 becomes "(NOT (x))"; missing inputs show as "?".
        /// </summary>
        private static string BinaryOp(string op, string uid, FlgNode node, FlgNetContext ctx, HashSet<string> visited)
        {
            var lhs = GetInputExpression(uid, "in1", ctx, visited) ?? "?";
            var rhs = GetInputExpression(uid, "in2", ctx, visited) ?? "?";
            if (node.NegatedPins.Contains("in1")) lhs = "NOT (" + lhs + ")";
            if (node.NegatedPins.Contains("in2")) rhs = "NOT (" + rhs + ")";
            // Operands containing a space are wrapped in parentheses, so "a + b" inside MUL gives
            // "(a + b) * c".
            if (lhs.Contains(' ')) lhs = "(" + lhs + ")";
            if (rhs.Contains(' ')) rhs = "(" + rhs + ")";
            return lhs + " " + op + " " + rhs;
        }

        private static string BuildCallExpression(string uid, FlgNode node, FlgNetContext ctx, HashSet<string> visited)
        {
            var sb = new StringBuilder();
            // An instance call goes through InstRef; an instance-less call quotes the block name,
            // as in "\"Scale\"".
            string name = node.InstanceName != null ? InstRef(node) : "\"" + node.Name + "\"";
            var args = new List<string>();

            foreach (var p in node.Parameters)
            {
                // Only wired Input and InOut parameters become "name := value" arguments, in
                // CallInfo parameter order; unwired parameters are left out.
                if (p.Section == "Input" || p.Section == "InOut")
                {
                    var expr = GetInputExpression(uid, p.Name, ctx, visited);
                    if (expr != null)
                    {
                        if (node.NegatedPins.Contains(p.Name))
                            expr = "NOT (" + expr + ")";
                        args.Add(p.Name + " := " + expr);
                    }
                }
            }

            // Instance-less calls take their outputs as "=>" arguments.
            if (node.InstanceName == null)
            {
                // Only calls without an instance list outputs as "=>" arguments, and only those
                // wired to operands; outputs of instance calls become separate assignments in
                // EmitFlgNetScl.
                foreach (var p in node.Parameters)
                {
                    if (p.Section == "Output")
                    {
                        string srcKey = uid + "::" + p.Name;
                        if (ctx.OutputWires.TryGetValue(srcKey, out var dests))
                        {
                            foreach (var destUid in dests)
                            {
                                if (ctx.Nodes.TryGetValue(destUid, out var destNode) && destNode.Kind == "Access")
                                {
                                    args.Add(p.Name + " => " + destNode.Label!);
                                }
                            }
                        }
                    }
                }
            }

            sb.Append(name);
            sb.Append("(");
            sb.Append(string.Join(", ", args));
            sb.Append(")");
            return sb.ToString();
        }

        /// <summary>
        /// Declared member types of the enclosing block's interface, keyed by
        /// member name. First wins.
        /// </summary>
        private static void CollectDeclaredTypes(XElement flgNet, FlgNetContext ctx)
        {
            // The enclosing block is the nearest ancestor whose name starts with "SW.Blocks." and
            // does not end with CompileUnit; if the FlgNet has no such ancestor, DeclaredTypes
            // stays empty and timers are called directly.
            var block = flgNet.Ancestors().FirstOrDefault(e => e.Name.LocalName.StartsWith("SW.Blocks.", StringComparison.Ordinal)
                                                            && !e.Name.LocalName.EndsWith("CompileUnit", StringComparison.Ordinal));
            var iface = block?.Element("AttributeList")?.Element("Interface");
            if (iface == null) return;
            // Members are gathered from every section and nested struct; when a name repeats, the
            // first one seen in document order keeps its type.
            foreach (var m in iface.Descendants().Where(e => e.Name.LocalName == "Member"))
            {
                string? nm = m.Attribute("Name")?.Value;
                string? tp = m.Attribute("Datatype")?.Value;
                if (!string.IsNullOrEmpty(nm) && !string.IsNullOrEmpty(tp) && !ctx.DeclaredTypes.ContainsKey(nm))
                    ctx.DeclaredTypes[nm] = tp;
            }
        }

        // Declared type of the box's instance, looked up by the first path
        // component without any array index.
        private static string? DeclaredTypeOf(FlgNode node, FlgNetContext ctx)
        {
            if (node.InstanceName == null) return null;
            // For the instance "Timers[2].T" the first component is "Timers[2]", and the bracket
            // cut leaves "Timers" as the lookup key.
            string root = node.InstanceName.Split('.')[0];
            int bracket = root.IndexOf('[');
            if (bracket >= 0) root = root.Substring(0, bracket);
            return ctx.DeclaredTypes.TryGetValue(root, out var declared) ? declared : null;
        }

        /// <summary>
        /// True when this box's instance type is a generic IEC timer/counter
        /// type (IEC_TIMER, IEC_COUNTER...).
        /// </summary>
        private static bool IsGenericIecInstance(string? declaredType)
        {
            if (string.IsNullOrEmpty(declaredType)) return false;
            // Surrounding quotes are trimmed and case is ignored, so "\"IEC_TIMER\"" and
            // "iec_counter" both match, while "TON_TIME" does not.
            return declaredType!.Trim('"').ToUpperInvariant().StartsWith("IEC_", StringComparison.Ordinal);
        }

        private static bool IsGlobalScope(XElement? instance)
        {
            // Any scope that is not a local one is global.
            return (instance?.Attribute("Scope")?.Value ?? "").IndexOf("Local", StringComparison.OrdinalIgnoreCase) < 0;
        }

        private static string InstRef(FlgNode node)
        {
            // A global instance quotes only its data block, the first component of a dotted
            // path; the members follow unquoted.
            if (!node.InstanceIsGlobal) return "#" + node.InstanceName;
            string path = node.InstanceName ?? "";
            int dot = path.IndexOf('.');
            string head = dot < 0 ? path : path.Substring(0, dot);
            if (!head.StartsWith("\"")) head = "\"" + head + "\"";
            return head + (dot < 0 ? "" : path.Substring(dot));
        }

        private static string? BuildInstancePath(XElement instance)
        {
            // Components directly under Instance are used first, then components under Symbol
            // children; null means no path, and the part is then rendered as instance-less.
            var parts = instance.Elements().Where(e => e.Name.LocalName == "Component").ToList();
            if (parts.Count == 0)
            {
                parts = instance.Elements()
                    .Where(e => e.Name.LocalName == "Symbol")
                    .SelectMany(s => s.Elements().Where(e => e.Name.LocalName == "Component"))
                    .ToList();
            }
            return parts.Count > 0
                ? string.Join(".", parts.Select(BuildComponentName))
                : null;
        }

        private static string MaybeParenthesizeOr(string expr)
        {
            // If the expression contains OR or XOR at the top level, parenthesize it
            if (expr.Contains(" OR ") || expr.Contains(" XOR "))
                return "(" + expr + ")";
            return expr;
        }

        /// <summary>
        /// Emits parts that write to an operand: coils, SR/RS flip-flops, RETURN
        /// and GATHER/SCATTER. Set and reset coils become conditional
        /// assignments; SR and RS keep the order that gives their dominant input
        /// the last word.
        /// </summary>
        private static bool TryEmitSinkPart(string uid, FlgNode node, FlgNetContext ctx, StringBuilder sb)
        {
            // Each pin is read with a fresh visited set, and pin negation is applied; the result
            // is null when the pin is unwired.
            string? cond(string pin) => GetInputExpression(uid, pin, ctx, new HashSet<string>()) is string e
                ? (node.NegatedPins.Contains(pin) ? "NOT (" + e + ")" : e) : null;
            void emitIf(string target, string? condition, string value)
            {
                // A null condition writes nothing at all, so an SR whose reset pin is unwired
                // emits only its set branch.
                if (condition == null) return;
                sb.AppendLine("IF " + condition + " THEN");
                sb.AppendLine("    " + target + " := " + value + ";");
                sb.AppendLine("END_IF;");
            }

            // The name is compared in upper case, so "SCoil" and "SCOIL" select the same case.
            string type = (node.Name ?? "").ToUpperInvariant();
            // Types that IsOperandSink reports, other than the coil and flip-flop types, are left
            // to the generic path by returning false.
            if (Core.Analysis.FlgNetPins.IsOperandSink(type) && type != "COIL" && type != "SCOIL" && type != "RCOIL"
                && type != "SR" && type != "RS")
                return false;
            switch (type)
            {
                case "COIL":
                case "SCOIL":
                case "RCOIL":
                    // The operand pin must be wired; otherwise false is returned and the part
                    // falls through to the generic path in EmitFlgNetScl.
                    string? opExpr = cond("operand");
                    if (opExpr == null) return false;
                    string cd = cond("in") ?? "TRUE";
                    // A Coil on #Out fed by a writes "#Out := a;"; an SCoil or RCoil writes "IF a
                    // THEN #Out := TRUE/FALSE; END_IF;", which becomes "IF TRUE THEN" when the
                    // input is unwired.
                    if (type == "COIL") sb.AppendLine(opExpr + " := " + cd + ";");
                    else emitIf(opExpr, cd, type == "SCOIL" ? "TRUE" : "FALSE");
                    return true;

                case "RETURN":
                    // RETURN leaves the block when its input is TRUE.
                    string? retCond = cond("in");
                    // An unwired input or a TRUE input writes an unconditional "RETURN;"; any
                    // other input guards it with an IF.
                    if (retCond == null || retCond == "TRUE") sb.AppendLine("RETURN;");
                    else
                    {
                        sb.AppendLine("IF " + retCond + " THEN");
                        sb.AppendLine("    RETURN;");
                        sb.AppendLine("END_IF;");
                    }
                    return true;

                // RS takes its inputs from pins s1 and r, and SR from s and r1. The assignment
                // written last wins when both inputs are TRUE, so RS writes reset then set, and SR
                // writes set then reset.
                case "SR": case "RS":
                    string? triggered = cond("operand");
                    if (triggered == null) return false;
                    bool rsForm = type == "RS";
                    string? cs = cond(rsForm ? "s1" : "s");
                    string? cr = cond(rsForm ? "r" : "r1");
                    if (rsForm) { emitIf(triggered, cr, "FALSE"); emitIf(triggered, cs, "TRUE"); }
                    else { emitIf(triggered, cs, "TRUE"); emitIf(triggered, cr, "FALSE"); }
                    return true;

                case "GATHER": case "SCATTER": case "SCATTER_BLK": case "GATHER_BLK":
                    // IN is the source; the output is the one wired
                    string? gin = cond("IN") ?? cond("in");
                    if (gin == null) return false;
                    string? gLval = null;
                    foreach (var outPin in new[] { "OUT", "out" })
                        if (ctx.OutputWires.TryGetValue(uid + "::" + outPin, out var dest))
                        { gLval = dest.Select(d => ctx.Nodes.TryGetValue(d, out var n) && n.Kind == "Access" ? n.Label : null)
                                      .FirstOrDefault(l => l != null);
                          if (gLval != null) break; }
                    if (gLval == null) return false;
                    string call = node.Name + "( IN := " + gin + ", OUT => " + gLval + " );";
                    string? en = cond("en");   // EN gates execution
                    // An EN that is wired and not TRUE guards the call with an IF.
                    if (en != null && en != "TRUE")
                    { sb.AppendLine("IF " + en + " THEN"); sb.AppendLine("    " + call); sb.AppendLine("END_IF;"); }
                    else sb.AppendLine(call);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Walks PartOrder once and writes statements in document order. Contacts are skipped
        /// because they appear inline, coils assign their rung result, calls may be wrapped in EN,
        /// and other parts go through TryEmitSinkPart or generic output assignments.
        /// </summary>
        private static string EmitFlgNetScl(FlgNetContext ctx)
        {
            var scl = new StringBuilder();
            // The set is used only for calls, so a UId listed twice in PartOrder produces one call
            // statement.
            var emitted = new HashSet<string>();

            foreach (var uid in ctx.PartOrder)
            {
                if (!ctx.Nodes.TryGetValue(uid, out var node)) continue;

                if (node.Kind == "Contact")
                {
                    // A contact's value reaches the code only through the coil or box it feeds; a
                    // contact that feeds nothing leaves no trace in the code.
                    continue; // Inline contact, never emitted as a standalone statement
                }

                // This branch handles Coil elements, whose Kind is Coil; parts named Coil are
                // handled by TryEmitSinkPart instead.
                if (node.Kind == "Coil")
                {
                    // Coil: assignment of the rung's result
                    var valExpr = BuildExpression(uid, null, ctx, new HashSet<string>());
                    // A set or reset coil only writes when its rung is TRUE, so it becomes an IF;
                    // a plain coil assigns the rung value directly, as in "#Out := a AND b;".
                    if (node.IsSet)
                    {
                        scl.AppendLine("IF " + valExpr + " THEN");
                        scl.AppendLine("    " + node.Label + " := TRUE;");
                        scl.AppendLine("END_IF;");
                    }
                    else if (node.IsReset)
                    {
                        scl.AppendLine("IF " + valExpr + " THEN");
                        scl.AppendLine("    " + node.Label + " := FALSE;");
                        scl.AppendLine("END_IF;");
                    }
                    else
                    {
                        scl.AppendLine(node.Label + " := " + valExpr + ";");
                    }
                    continue;
                }

                if (node.Kind == "Call")
                {
                    if (emitted.Contains(uid)) continue;
                    emitted.Add(uid);

                    var callExpr = BuildCallExpression(uid, node, ctx, new HashSet<string>());
                    // EN is read separately from the arguments; a TRUE or unwired EN leaves the
                    // call unconditional.
                    string? enExpr = GetInputExpression(uid, "en", ctx, new HashSet<string>());
                    if (enExpr != null && node.NegatedPins.Contains("en")) enExpr = "NOT (" + enExpr + ")";
                    bool needsCallIf = enExpr != null && enExpr != "TRUE";

                    // Output connections of an instance call are emitted as separate
                    // assignment statements; a wired return value takes the call.
                    var outputAssignments = new List<string>();
                    // If the Return value is wired to several operands, the last one listed wins.
                    string? targetFcAssign = null;
                    
                    foreach (var p in node.Parameters)
                    {
                        if (p.Section == "Output" || p.Section == "Return")
                        {
                            string srcKey = uid + "::" + p.Name;
                            if (ctx.OutputWires.TryGetValue(srcKey, out var dests))
                            {
                                foreach (var destUid in dests)
                                {
                                    if (ctx.Nodes.TryGetValue(destUid, out var destNode) && destNode.Kind == "Access")
                                    {
                                        // A wired Return takes the call's result by assignment;
                                        // Output pins of an instance call become "target :=
                                        // instance.pin;" lines after the call, and outputs of
                                        // instance-less calls were already passed as "=>"
                                        // arguments.
                                        if (p.Section == "Return")
                                            targetFcAssign = destNode.Label!;
                                        else if (node.InstanceName != null)
                                            outputAssignments.Add(destNode.Label! + " := " + InstRef(node) + "." + p.Name + ";");
                                    }
                                }
                            }
                        }
                    }

                    string statement = targetFcAssign != null
                        ? targetFcAssign + " := " + callExpr + ";"
                        : callExpr + ";";

                    // With a conditional EN, both the call and its output assignments go inside
                    // the same IF, so the outputs are copied only when the call ran.
                    if (needsCallIf)
                    {
                        scl.AppendLine("IF " + enExpr + " THEN");
                        scl.AppendLine("    " + statement);
                        foreach (var assign in outputAssignments)
                        {
                            scl.AppendLine("    " + assign);
                        }
                        scl.AppendLine("END_IF;");
                    }
                    else
                    {
                        scl.AppendLine(statement);
                        foreach (var assign in outputAssignments)
                        {
                            scl.AppendLine(assign);
                        }
                    }
                    continue;
                }

                if (node.Kind == "Part")
                {
                    // Sink parts write their own statements and skip the generic handling below.
                    if (TryEmitSinkPart(uid, node, ctx, scl))
                        continue;

                    string? enExpr = GetInputExpression(uid, "en", ctx, new HashSet<string>());
                    if (enExpr != null && node.NegatedPins.Contains("en")) enExpr = "NOT (" + enExpr + ")";
                    bool needsIf = enExpr != null && enExpr != "TRUE";

                    var sb = new StringBuilder();
                    string? instanceDef = null;

                    // A stateful part is called once as a statement of its own, before any of its
                    // outputs are read.
                    if (node.InstanceName != null)
                    {
                        instanceDef = BuildExpression(uid, null, ctx, new HashSet<string>());
                        sb.AppendLine(instanceDef + ";");
                    }

                    // The whole OutputWires map is scanned for keys of this part; eno is skipped
                    // because it carries no data value.
                    foreach (var kvp in ctx.OutputWires)
                    {
                        if (kvp.Key.StartsWith(uid + "::"))
                        {
                            string outPin = kvp.Key.Substring(uid.Length + 2);
                            if (outPin == "eno") continue;

                            foreach (var destUid in kvp.Value)
                            {
                                if (ctx.Nodes.TryGetValue(destUid, out var destNode) && destNode.Kind == "Access")
                                {
                                    string outExpr = BuildExpression(uid, outPin, ctx, new HashSet<string>());
                                    // When the output expression starts with the call already
                                    // emitted, it is replaced by member access so the box is not
                                    // called a second time: with the call "#Box(A := x)" and pin
                                    // Done, the assignment reads "#Box.Done".
                                    if (instanceDef != null && outExpr.StartsWith(instanceDef, StringComparison.Ordinal))
                                    {
                                        outExpr = InstRef(node) + "." + outPin;
                                    }
                                    sb.AppendLine(destNode.Label + " := " + outExpr + ";");
                                }
                            }
                        }
                    }

                    // A part with neither an instance nor outputs wired to operands writes
                    // nothing, so its result is used only inside other expressions.
                    if (sb.Length > 0)
                    {
                        if (needsIf)
                        {
                            scl.AppendLine("IF " + enExpr + " THEN");
                            // The buffered lines are re-indented by four spaces inside the IF;
                            // empty lines are dropped by the split.
                            foreach (var line in sb.ToString().TrimEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                scl.AppendLine("    " + line);
                            }
                            scl.AppendLine("END_IF;");
                        }
                        else
                        {
                            scl.Append(sb.ToString());
                        }
                    }
                }
            }

            // An empty result becomes a comment placeholder, which AuditFlgNet sees as empty code
            // when the network has parts or calls.
            string result = scl.ToString().TrimEnd();
            if (!string.IsNullOrEmpty(result)) return result;
            return "// (no executable statements)";
        }

        // ═══════════════════════════════════════════════════════
        //  STL → SCL
        // ═══════════════════════════════════════════════════════

        private static string ConvertStlToScl(XElement stl)
        {
            try
            {
                var sb = new StringBuilder();
                // The warning line comes first, so every STL rendering starts with it.
                sb.AppendLine("// Converted from STL -- verify logic");
                sb.AppendLine();

                // Collect all StmText or Statement elements and reconstruct STL source; an
                // StlStatement gives its tokens' Text and its operands' access labels.
                var stlLines = new StringBuilder();
                // StmText and Statement give their text directly, while StlStatement is rebuilt
                // from its token texts and operand labels joined by spaces, so each statement
                // becomes one line such as "A #Start".
                foreach (var child in stl.Descendants())
                {
                    if (child.Name.LocalName == "StmText" || child.Name.LocalName == "Statement" || child.Name.LocalName == "StlStatement")
                    {
                        var text = child.Name.LocalName != "StlStatement" ? child.Value?.Trim() : string.Join(" ", child.Elements()
                            .Select(e => e.Name.LocalName == "StlToken" ? e.Attribute("Text")?.Value : e.Name.LocalName == "Access" ? BuildAccessLabel(e) : null)
                            .Where(t => !string.IsNullOrEmpty(t)));
                        if (!string.IsNullOrEmpty(text))
                            stlLines.AppendLine(text);
                    }
                }

                // Empty lines are dropped when splitting, so blank statements do not reach the
                // translator.
                var lines = stlLines.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                // accu and accu2 hold the text of ACCU 1 and ACCU 2; rloStack holds the pending
                // logic terms, stackOp says whether they join by AND or OR, and newOrTerm says the
                // next A starts a new OR term.
                string? accu = null;
                string? accu2 = null;
                var rloStack = new List<string>();
                string? stackOp = null;
                bool newOrTerm = false;

                foreach (var rawLine in lines)
                {
                    var line = rawLine.Trim();
                    if (string.IsNullOrEmpty(line)) continue;

                    // A line splits at its first space or tab into an upper-cased opcode and an
                    // operand left as written, so "a #Start" gives opcode "A".
                    var parts = line.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    string op = parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
                    string operand = parts.Length > 1 ? parts[1].Trim() : "";

                    switch (op)
                    {
                        case "BLD": continue; // Network delimiter
                        case "NOP": continue; // No operation
                        // L shifts ACCU 1 into ACCU 2: after "L 5" and "L #x", accu2 is "5" and
                        // accu is "#x", and "+I" then makes accu "(5 + #x)".
                        case "L": accu2 = accu; accu = operand; sb.AppendLine("// L " + operand); break;
                        // T stores ACCU 1: the last value loaded by L or the result of the
                        // arithmetic after it.
                        case "T": sb.AppendLine(operand + " := " + (accu ?? "/* accu */") + ";"); break;

                        case "A":
                            // In an OR chain, AND binds to the last OR term (AND before OR); after a
                            // bare O it starts a new OR term.
                            if (stackOp == null || stackOp == "AND" || rloStack.Count == 0) { rloStack.Add(operand); stackOp = "AND"; }
                            else if (newOrTerm) { rloStack.Add(operand); newOrTerm = false; }
                            else rloStack[rloStack.Count - 1] += " AND " + operand;
                            break;
                        case "AN":
                            if (stackOp == null || stackOp == "AND" || rloStack.Count == 0) { rloStack.Add("NOT " + operand); stackOp = "AND"; }
                            else if (newOrTerm) { rloStack.Add("NOT " + operand); newOrTerm = false; }
                            else rloStack[rloStack.Count - 1] += " AND NOT " + operand;
                            break;
                        case "O":
                            // A bare O groups the pending terms into one parenthesised term and
                            // sets newOrTerm: "A a", "A b", "O", "A c", "A d" gives "(a AND b) OR
                            // c AND d".
                            if (string.IsNullOrEmpty(operand))
                            {
                                if (rloStack.Count > 0)
                                {
                                    var grouped = JoinRlo(rloStack, stackOp);
                                    rloStack.Clear();
                                    rloStack.Add("(" + grouped + ")");
                                    stackOp = "OR";
                                    newOrTerm = true;
                                }
                            }
                            else if (stackOp == null || stackOp == "OR")
                            {
                                rloStack.Add(operand); stackOp = "OR"; newOrTerm = false;
                            }
                            else
                            {
                                // An O with an operand after AND terms first merges them into one
                                // term: "A a", "A b", "O c" gives "a AND b OR c".
                                GroupRlo(rloStack, stackOp);
                                rloStack.Add(operand); stackOp = "OR"; newOrTerm = false;
                            }
                            break;
                        case "ON":
                            if (stackOp == null || stackOp == "OR") { rloStack.Add("NOT " + operand); stackOp = "OR"; newOrTerm = false; }
                            else { GroupRlo(rloStack, stackOp); rloStack.Add("NOT " + operand); stackOp = "OR"; newOrTerm = false; }
                            break;

                        // The assignment consumes the RLO and resets stackOp; with no pending
                        // terms, the operand is set to TRUE and marked "(RLO)".
                        case "=":
                            if (rloStack.Count > 0)
                            {
                                var expr = JoinRlo(rloStack, stackOp);
                                sb.AppendLine(operand + " := " + expr + ";");
                                rloStack.Clear();
                                stackOp = null;
                            }
                            else
                            {
                                sb.AppendLine(operand + " := TRUE;   // (RLO)");
                            }
                            break;
                        // S and R write only when the RLO is TRUE, so they become IF blocks; with
                        // no pending terms the write is unconditional and tagged with a comment.
                        case "S":
                            if (rloStack.Count > 0)
                            {
                                var expr = JoinRlo(rloStack, stackOp);
                                sb.AppendLine("IF " + expr + " THEN");
                                sb.AppendLine("    " + operand + " := TRUE;");
                                sb.AppendLine("END_IF;");
                                rloStack.Clear();
                                stackOp = null;
                            }
                            else
                            {
                                sb.AppendLine(operand + " := TRUE;   // SET");
                            }
                            break;
                        case "R":
                            if (rloStack.Count > 0)
                            {
                                var expr = JoinRlo(rloStack, stackOp);
                                sb.AppendLine("IF " + expr + " THEN");
                                sb.AppendLine("    " + operand + " := FALSE;");
                                sb.AppendLine("END_IF;");
                                rloStack.Clear();
                                stackOp = null;
                            }
                            else
                            {
                                sb.AppendLine(operand + " := FALSE;   // RESET");
                            }
                            break;

                        // JC jumps when the RLO is TRUE and JCN when it is FALSE, so JCN wraps the
                        // joined terms in NOT (...); both consume the RLO.
                        case "JC":
                            if (rloStack.Count > 0)
                            {
                                var expr = JoinRlo(rloStack, stackOp);
                                sb.AppendLine("IF " + expr + " THEN");
                                sb.AppendLine("    GOTO " + operand + ";");
                                sb.AppendLine("END_IF;");
                                rloStack.Clear();
                                stackOp = null;
                            }
                            else
                            {
                                sb.AppendLine("GOTO " + operand + ";   // JC");
                            }
                            break;

                        case "JCN":
                            if (rloStack.Count > 0)
                            {
                                var expr = JoinRlo(rloStack, stackOp);
                                sb.AppendLine("IF NOT (" + expr + ") THEN");
                                sb.AppendLine("    GOTO " + operand + ";");
                                sb.AppendLine("END_IF;");
                                rloStack.Clear();
                                stackOp = null;
                            }
                            else
                            {
                                sb.AppendLine("GOTO " + operand + ";   // JCN");
                            }
                            break;

                        // Before an unconditional jump or a call, any pending terms are written as
                        // a "// Pending RLO" comment so the logic is not lost silently.
                        case "JU":
                            FlushRlo(rloStack, stackOp, sb);
                            sb.AppendLine("GOTO " + operand + ";");
                            break;
                        case "CALL":
                            FlushRlo(rloStack, stackOp, sb);
                            // The CALL operand is written as written, followed by "()", and no
                            // parameters are translated.
                            sb.AppendLine(operand + "();   // CALL");
                            break;

                        // Direct RLO constants
                        case "SET": rloStack.Clear(); rloStack.Add("TRUE"); stackOp = null; break;
                        case "CLR": rloStack.Clear(); rloStack.Add("FALSE"); stackOp = null; break;

                        case "NOT":
                            // NOT inverts the joined RLO.
                            if (rloStack.Count > 0) { string negated = "NOT (" + JoinRlo(rloStack, stackOp) + ")"; rloStack.Clear(); rloStack.Add(negated); stackOp = null; }
                            break;

                        // Math with accumulator comments
                        case "+I": case "+D": case "+R":
                            // Arithmetic writes a comment showing the instruction and updates
                            // accu, but writes no statement; a later T writes the value, for
                            // example "#y := (5 + #x);".
                            sb.AppendLine("// " + line + "  -->  accumulator := accumulator + " + operand); accu = AccuOp(accu2, accu, "+", operand); break;
                        case "-I": case "-D": case "-R":
                            sb.AppendLine("// " + line + "  -->  accumulator := accumulator - " + operand); accu = AccuOp(accu2, accu, "-", operand); break;
                        case "*I": case "*D": case "*R":
                            sb.AppendLine("// " + line + "  -->  accumulator := accumulator * " + operand); accu = AccuOp(accu2, accu, "*", operand); break;
                        case "/I": case "/D": case "/R":
                            sb.AppendLine("// " + line + "  -->  accumulator := accumulator / " + operand); accu = AccuOp(accu2, accu, "/", operand); break;

                        // Comparison instructions
                        case "==I": case "==D": case "==R":
                            // A comparison replaces the whole RLO with its result. Without an operand
                            // it compares ACCU 2 with ACCU 1; accu2 and accu1 stand in for values
                            // never loaded.
                            rloStack.Clear(); rloStack.Add(AccuOp(accu2, accu, "=", operand)); stackOp = null; break;
                        case "<>I": case "<>D": case "<>R":
                            rloStack.Clear(); rloStack.Add(AccuOp(accu2, accu, "<>", operand)); stackOp = null; break;
                        case ">I": case ">D": case ">R":
                            rloStack.Clear(); rloStack.Add(AccuOp(accu2, accu, ">", operand)); stackOp = null; break;
                        case "<I": case "<D": case "<R":
                            rloStack.Clear(); rloStack.Add(AccuOp(accu2, accu, "<", operand)); stackOp = null; break;
                        case ">=I": case ">=D": case ">=R":
                            rloStack.Clear(); rloStack.Add(AccuOp(accu2, accu, ">=", operand)); stackOp = null; break;
                        case "<=I": case "<=D": case "<=R":
                            rloStack.Clear(); rloStack.Add(AccuOp(accu2, accu, "<=", operand)); stackOp = null; break;

                        // Any unrecognised instruction is kept as a comment so the STL can still
                        // be read in the output.
                        default:
                            sb.AppendLine("// " + line); break;
                    }
                }

                // Terms still pending when the network ends are written as a comment instead of
                // being dropped.
                FlushRlo(rloStack, stackOp, sb);

                var result = sb.ToString().TrimEnd();
                return string.IsNullOrEmpty(result) ? "// (empty STL block)" : result;
            }
            catch (Exception ex)
            {
                // On an exception, the result falls back to the renderer output for the STL
                // element, after two comment lines.
                return "// Error converting STL to SCL: " + ex.Message + "\n" +
                       "// Falling back to raw STL:\n" +
                       XmlBlockRenderer.RenderSCL(stl);
            }
        }

        /// <summary>
        /// An empty stack joins to "TRUE" and a single term is returned as is; otherwise the terms
        /// are joined by the current operator, or AND when it is null.
        /// </summary>
        private static string JoinRlo(List<string> rloStack, string? op)
        {
            if (rloStack.Count == 0) return "TRUE";
            if (rloStack.Count == 1) return rloStack[0];
            return string.Join(" " + (op ?? "AND") + " ", rloStack);
        }

        // Result of an accumulator instruction: with no operand it combines ACCU 2 and ACCU 1.
        private static string AccuOp(string? accu2, string? accu, string op, string operand)
        {
            // After "L #a", the instruction "+I 3" gives "(#a + 3)"; without an operand, the
            // result is "(accu2 + accu1)" built from the last two loads.
            if (string.IsNullOrEmpty(operand)) return "(" + (accu2 ?? "accu2") + " " + op + " " + (accu ?? "accu1") + ")";
            return "(" + (accu ?? "accu1") + " " + op + " " + operand + ")";
        }

        // Joins the pending AND terms into one term so OR terms can follow.
        private static void GroupRlo(List<string> rloStack, string? op)
        {
            // With fewer than two terms there is nothing to group, and the stack is left
            // unchanged.
            if (rloStack.Count < 2) return;
            string joined = JoinRlo(rloStack, op);
            rloStack.Clear();
            rloStack.Add(joined);
        }

        /// <summary>
        /// Records and clears the pending RLO as a comment; with an empty stack it writes nothing.
        /// </summary>
        private static void FlushRlo(List<string> rloStack, string? currentOp, StringBuilder sb)
        {
            if (rloStack.Count > 0)
            {
                sb.AppendLine("// Pending RLO: " + JoinRlo(rloStack, currentOp));
                rloStack.Clear();
            }
        }

        // ═══════════════════════════════════════════════════════
        //  Shared helpers
        // ═══════════════════════════════════════════════════════

        private static string BuildAccessLabel(XElement access)
        {
            // The label depends on Scope: a local variable Motor.Speed gives "#Motor.Speed", a
            // global one gives its path as is, and constants give their name or their value.
            string scope = access.Attribute("Scope")?.Value ?? "";
            switch (scope)
            {
                case "LocalVariable":
                    return "#" + BuildSymbolPath(access);
                case "GlobalVariable":
                    return BuildSymbolPath(access);
                // A local constant tries the constant's name first, then its trimmed value, then
                // the symbol path.
                case "LocalConstant":
                    {
                        var name = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "Constant")?.Attribute("Name")?.Value;
                        if (name != null) return name;
                        var val = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "ConstantValue")?.Value;
                        if (!string.IsNullOrWhiteSpace(val)) return val!.Trim();
                        return BuildSymbolPath(access);
                    }
                case "LiteralConstant":
                // Literal and typed constants give their trimmed ConstantValue, or "?" when there
                // is none.
                case "TypedConstant":
                    {
                        var val = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "ConstantValue")?.Value;
                        return val?.Trim() ?? "?";
                    }
                case "GlobalConstant":
                    {
                        var name = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "Constant")?.Attribute("Name")?.Value;
                        if (name != null) return name;
                        var val = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "ConstantValue")?.Value;
                        return val?.Trim() ?? BuildSymbolPath(access);
                    }
                // Unknown scopes fall back to the symbol path, which is itself "?" when nothing
                // can be built.
                default:
                    var symbolPath = BuildSymbolPath(access);
                    if (symbolPath != "?") return symbolPath;
                    return "?";
            }
        }

        private static string BuildSymbolPath(XElement access)
        {
            // Without a Symbol, every Component descendant is joined by its raw name, with no
            // quoting or index handling.
            var symbol = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "Symbol");
            if (symbol == null)
            {
                // FlgNet may nest component directly inside Part
                var fallbackPath = string.Join(".",
                    access.Descendants().Where(e => e.Name.LocalName == "Component")
                          .Select(c => c.Attribute("Name")?.Value ?? "?"));
                return !string.IsNullOrEmpty(fallbackPath) ? fallbackPath : "?";
            }

            var parts = new List<string>();
            // Only direct children of the first Symbol are read; components go through
            // BuildComponentName, and tokens other than "%" addresses are ignored.
            foreach (var node in symbol.Nodes())
            {
                if (node is XElement el)
                {
                    if (el.Name.LocalName == "Component")
                    {
                        parts.Add(BuildComponentName(el));
                    }
                    else if (el.Name.LocalName == "Token")
                    {
                        var txt = el.Attribute("Text")?.Value;
                        // Only join a direct address token (e.g. "%I0.0", "%DB1.DBX0.3")
                        // when there is a preceding component.
                        if (txt != null && txt.StartsWith("%") && parts.Count > 0)
                        {
                            parts[parts.Count - 1] = parts[parts.Count - 1] + "." + txt;
                        }
                    }
                }
            }
            return parts.Count > 0 ? string.Join(".", parts) : "?";
        }

        /// <summary>
        /// SimaticML identifiers may contain spaces and other characters that
        /// need quoting; every producer of a path component funnels the name
        /// through here.
        /// </summary>
        private static string QuoteIfNeeded(string name)
        {
            // Names already starting with a quote are kept. Dots are allowed in bare names, so
            // "Axis.Pos" stays bare, while "Motor 1" and "1stAxis" are quoted because of the space
            // and the leading digit.
            if (string.IsNullOrEmpty(name) || name == "?") return name;
            if (name[0] == '"') return name;
            bool bare = char.IsLetter(name[0]) || name[0] == '_';
            foreach (char c in name) if (!char.IsLetterOrDigit(c) && c != '_' && c != '.') { bare = false; break; }
            return bare ? name : "\"" + name + "\"";
        }

        private static string BuildComponentName(XElement comp)
        {
            // A slice modifier such as "x3" adds ".%X3", upper-casing only its first character.
            string name = QuoteIfNeeded(comp.Attribute("Name")?.Value ?? "?");
            // SliceAccessModifier -> .%XN
            string? sliceMod = comp.Attribute("SliceAccessModifier")?.Value;
            string suffix = !string.IsNullOrEmpty(sliceMod)
                ? ".%" + char.ToUpperInvariant(sliceMod![0]) + sliceMod.Substring(1)
                : "";

            var childNodes = comp.Elements().ToList();
            if (childNodes.Count == 0) return name + suffix;

            // When bracket tokens are present, the children are written out in order, with Access
            // children as labels, so "Arr" with tokens "[", access "#i" and "]" gives "Arr[#i]".
            if (childNodes.Any(c => c.Name.LocalName == "Token" && (c.Attribute("Text")?.Value == "[" || c.Attribute("Text")?.Value == "]")))
            {
                var sbAcc = new StringBuilder(name);
                foreach (var child in childNodes)
                {
                    switch (child.Name.LocalName)
                    {
                        case "Token": sbAcc.Append(child.Attribute("Text")?.Value ?? ""); break;
                        case "Access": sbAcc.Append(BuildAccessLabel(child)); break;
                    }
                }
                return sbAcc.ToString() + suffix;
            }

            // Without bracket tokens, index children are joined by commas inside added brackets,
            // so two accesses "#i" and "#j" on "Arr" give "Arr[#i,#j]".
            var decorators = new List<string>();
            foreach (var child in childNodes)
            {
                if (child.Name.LocalName == "Access") decorators.Add(BuildAccessLabel(child));
                else if (child.Name.LocalName == "Token") decorators.Add(child.Attribute("Text")?.Value ?? "");
            }
            return decorators.Count > 0 ? (name + "[" + string.Join(",", decorators) + "]" + suffix) : (name + suffix);
        }

        private static string BuildInlineOperandLabel(XElement part)
        {
            // The path from the first Symbol is prefixed with "#" only when the first Access
            // inside the element has LocalVariable scope.
            var symbol = part.Descendants().FirstOrDefault(e => e.Name.LocalName == "Symbol");
            if (symbol != null)
            {
                var accessScope = part.Descendants().FirstOrDefault(e => e.Name.LocalName == "Access")?.Attribute("Scope")?.Value;
                var comps = symbol.Elements().Where(e => e.Name.LocalName == "Component").Select(c => BuildComponentName(c)).ToList();
                if (comps.Any())
                {
                    string path = string.Join(".", comps);
                    if (accessScope == "LocalVariable") return "#" + path;
                    return path;
                }
            }

            // Without a usable Symbol, raw component names are joined without quoting, and failing
            // that a Name element's text or "?" is used.
            var components = part.Descendants()
                .Where(e => e.Name.LocalName == "Component")
                .Select(c => c.Attribute("Name")?.Value ?? "?")
                .ToList();
            if (components.Any())
                return string.Join(".", components);

            return part.Descendants().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value ?? "?";
        }

        private static void AppendComment(StringBuilder sb, string? text, string indent)
        {
            // Blank lines are dropped, and splitting on both CR and LF keeps CRLF text from
            // producing empty comment lines.
            if (string.IsNullOrEmpty(text)) return;
            foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                sb.AppendLine(indent + "// " + line.Trim());
        }

        // Flattens multi-line text to a single line of trimmed parts.
        private static string OneLine(string text)
        {
            // "Line one\r\n  two" becomes "Line one two"; null or empty text is returned
            // unchanged.
            if (string.IsNullOrEmpty(text)) return text;
            return string.Join(" ", text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                        .Select(s => s.Trim()));
        }

        /// <summary>
        /// Only direct ObjectList children whose CompositionName equals the given name, such as
        /// "Title" or "Comment", are read, and "" is returned when none has text.
        /// </summary>
        private static string GetMlText(XElement parent, string compositionName)
        {
            // This returns the first non-empty Text in any language of the element's own texts (its
            // ObjectList), never those of a network or other element inside it.
            return parent.Elements("ObjectList").Elements()
                .Where(e => e.Name.LocalName == "MultilingualText" && e.Attribute("CompositionName")?.Value == compositionName)
                .SelectMany(t => t.Descendants().Where(e => e.Name.LocalName == "Text"))
                .Select(e => e.Value?.Trim())
                .FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "";
        }
    }
}
