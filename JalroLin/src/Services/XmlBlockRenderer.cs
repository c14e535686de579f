namespace JalroLin.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using JalroLin.Models;

// ---------------------------------------------------------------------------
// XmlBlockRenderer
//
// Renders a Siemens SimaticML .xml export file into a human-readable summary.
// Two output modes are available:
//
//   RenderFile(path)
//     Returns a structured BlockView with metadata, interface sections, and
//     network content — suitable for a UI panel or further processing.
//
//   RenderCompileUnit(xElement)
//     Renders a single <SW.Blocks.CompileUnit> element directly from an
//     in-memory XElement — no file required.
//
// Supported CompileUnit languages: SCL (StructuredText), LAD/FBD (FlgNet),
//                                  STL (StatementList)
// ---------------------------------------------------------------------------

public static class XmlBlockRenderer
{
    public static BlockView RenderFile(string filePath)
    {
        var view = new BlockView { FilePath = filePath };
        try
        {
            var doc   = XDocument.Load(filePath);
            var root  = doc.Root;
            // The block is the first child of the root that is neither DocumentInfo nor
            // Engineering, so the block element must be the first such child.
            var block = root?.Elements()
                            .FirstOrDefault(e => e.Name.LocalName != "DocumentInfo" && e.Name.LocalName != "Engineering");
            if (block == null) { view.BlockType = "Unknown"; view.ParseError = "No block element found in document."; return view; }

            var rawType = block.Name.LocalName;
            // Keeps only the text after the last dot of the element name, so "SW.Blocks.FB"
            // becomes "FB"; a name without a dot is kept whole.
            view.BlockType = rawType.Contains('.') ? rawType.Substring(rawType.LastIndexOf('.') + 1) : rawType;
            var attrList = block.Element("AttributeList");
            if (attrList != null) { ParseHeader(attrList, view); ParseInterface(attrList, view); }
            var objList = block.Element("ObjectList");
            if (objList != null) ParseNetworks(objList, view);
        }
        catch (Exception ex) { view.ParseError = ex.Message; }
        return view;
    }

    public static string RenderCompileUnit(XElement compileUnit)
    {
        var lang   = compileUnit.Element("AttributeList")?.Element("ProgrammingLanguage")?.Value ?? "";
        var source = compileUnit.Element("AttributeList")?.Element("NetworkSource")?.Elements().FirstOrDefault();
        if (source == null) return "(empty)";
        return RenderSource(source, lang);
    }

    static readonly System.Collections.Generic.HashSet<string> VolatileFieldNames = VolatileFields.Names;

    static void ParseHeader(XElement attrList, BlockView view)
    {
        // Only plain leaf attributes (Language, Version, Author, ...) become header fields.
        // Interface is handled separately and volatile fields are skipped.
        foreach (var child in attrList.Elements())
        {
            var name = child.Name.LocalName;
            // Interface is skipped here because ParseInterface reads it, and names in
            // VolatileFields.Names are never shown as header fields.
            if (name == "Interface" || VolatileFieldNames.Contains(name)) continue;

            // Name, Number and ProgrammingLanguage fill the typed properties and, when they have
            // no child elements, are also listed as ordinary header fields.
            if (name == "Name")              view.Name              = child.Value?.Trim();
            if (name == "Number")            view.Number            = child.Value?.Trim();
            if (name == "ProgrammingLanguage") view.Language         = child.Value?.Trim();

            // Attributes with child elements, such as multilingual titles, are left out because
            // their Value would join all nested text.
            if (!child.HasElements)
            {
                view.HeaderFields.Add(new BlockField { Name = name, Value = child.Value?.Trim() ?? "" });
            }
        }
    }

    static void ParseInterface(XElement attrList, BlockView view)
    {
        var iface = attrList.Element("Interface");
        if (iface == null) return;

        // Each top-level section (Input / Output / InOut / Static / Temp / Constant / Return).
        // Member children are at the next level down and are handled by FlattenMembers.
        foreach (var section in SimaticMlDocument.TopLevelSections(iface))
        {
            // The Name attribute is read without a null check, so a section without one throws and
            // the whole file reports a parse error.
            var sec = new InterfaceSection { Name = section.Attribute("Name").Value };
            // Direct Member children are the top level (depth 0)
            FlattenMembers(section.Elements().Where(e => e.Name.LocalName == "Member"),
                           sec.Variables, depth: 0);
            // Sections with no members are dropped, so an empty Temp or Constant section does not
            // appear at all.
            if (sec.Variables.Count > 0) view.Sections.Add(sec);
        }
    }

    /// <summary>
    /// Produces a flat, depth-first list in document order. Each nested member follows its parent
    /// with Depth one higher, so a UI can indent it by Depth.
    /// </summary>
    static void FlattenMembers(IEnumerable<XElement> members, List<InterfaceVariable> target, int depth)
    {
        foreach (var m in members)
        {
            var v = new InterfaceVariable
            {
                Name      = m.Attribute("Name")?.Value ?? "",
                Datatype  = m.Attribute("Datatype")?.Value ?? "",
                Depth     = depth,
                Comment   = m.Descendants()
                             .Where(e => e.Name.LocalName == "MultiLanguageText"
                                         && e.Ancestors().First(a => a.Name.LocalName == "Member") == m)
                             .Select(e => e.Value?.Trim())
                             .FirstOrDefault(s => !string.IsNullOrEmpty(s)),
                StartValue = m.Descendants()
                              .FirstOrDefault(e => e.Name.LocalName == "StartValue"
                                                   && e.Ancestors().First(a => a.Name.LocalName == "Member") == m)?.Value?.Trim(),
            };
            target.Add(v);

            // Recurse into nested structs — appear as inner <Member> children
            var rawNested = m.Elements().Where(e => e.Name.LocalName == "Sections").ToList();
            // When a member has a Sections wrapper, only the Member elements inside its Section
            // children are visited. Otherwise its direct Member children are used.
            if (rawNested.Any())
            {
                foreach (var innerSection in rawNested.SelectMany(s => s.Elements().Where(e => e.Name.LocalName == "Section")))
                    FlattenMembers(innerSection.Elements().Where(e => e.Name.LocalName == "Member"), target, depth + 1);
            }
            else
            {
                FlattenMembers(m.Elements().Where(e => e.Name.LocalName == "Member"), target, depth + 1);
            }
        }
    }

    static void ParseNetworks(XElement objList, BlockView view)
    {
        int index = 0;
        // Only elements whose name ends in CompileUnit count. Index starts at 1 and counts only
        // these elements, so other objects in the list do not shift the numbering.
        foreach (var cu in objList.Elements().Where(e => e.Name.LocalName.EndsWith("CompileUnit")))
        {
            index++;
            var net = new NetworkView
            {
                Index    = index,
                Title    = GetMlText(cu, "Title"),
                Comment  = GetMlText(cu, "Comment"),
                Language = cu.Element("AttributeList")?.Element("ProgrammingLanguage")?.Value?.Trim()
                           ?? view.Language ?? "",
            };
            // Only the first child of NetworkSource is rendered. It chooses the renderer by
            // element name, not by the language text.
            var source = cu.Element("AttributeList")?.Element("NetworkSource")?.Elements().FirstOrDefault();
            net.Content  = source != null ? RenderSource(source, net.Language) : "(empty)";
            view.Networks.Add(net);
        }
    }

    /// <summary>
    /// Searches all descendants and returns the first non-empty Text of the matching
    /// MultilingualText, or "" when none exists, so callers never get null.
    /// </summary>
    static string GetMlText(XElement parent, string compositionName)
        => parent.Descendants()
                 .Where(e => e.Name.LocalName == "MultilingualText" && e.Attribute("CompositionName")?.Value == compositionName)
                 .SelectMany(t => t.Descendants().Where(e => e.Name.LocalName == "Text"))
                 .Select(e => e.Value?.Trim())
                 .FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "";

    static string RenderSource(XElement source, string lang)
    {
        // The lang argument is not used in the choice. The element name alone picks the renderer,
        // and unknown formats produce a marker line instead of throwing.
        switch (source.Name.LocalName)
        {
            case "StructuredText": return RenderSCL(source);
            case "FlgNet":         return RenderFlgNet(source);
            case "StatementList":  return RenderSTL(source);
            default:               return $"[{source.Name.LocalName}]  (unsupported network format)";
        }
    }

    public static string RenderSCL(XElement st)
    {
        var sb = new StringBuilder();
        RenderSCLElement(st, sb);
        // Normalise newlines: the SimaticML already includes Blank elements for indentation.
        // Each <NewLine Num="n"> emits n literal \n characters — no extra NewLine pass needed.
        // Collapse runs of 3+ consecutive empty lines to 2.
        var raw = NormalizeNewlines(sb.ToString());
        // Trailing blank lines and spaces left by the final NewLine and Blank elements are
        // removed.
        return raw.TrimEnd();
    }

    /// <summary>
    /// Writes tokens in document order and recurses into every other element, so wrapper elements
    /// add nothing of their own and only their leaves are written.
    /// </summary>
    static void RenderSCLElement(XElement parent, StringBuilder sb)
    {
        foreach (var node in parent.Nodes().OfType<XElement>())
        {
            switch (node.Name.LocalName)
            {
                case "Token":
                    sb.Append(node.Attribute("Text")?.Value ?? "");
                    break;
                case "Blank":
                    // A missing or non-numeric Num counts as 1, so <Blank/> writes one space.
                    sb.Append(new string(' ', ParseInt(node.Attribute("Num")?.Value, 1)));
                    break;
                case "NewLine":
                    // The same default applies, so <NewLine/> writes one line break, and Num="3"
                    // writes three.
                    for (int i = 0; i < ParseInt(node.Attribute("Num")?.Value, 1); i++) sb.Append('\n');
                    break;
                case "LineComment":
                    // Multi-line comments become one "// " line per source line. Trailing \r is
                    // removed so CRLF text does not leave stray carriage returns.
                    var commentLines = (node.Descendants().FirstOrDefault(d => d.Name.LocalName == "Text")?.Value ?? "")
                                       .TrimEnd().Split('\n');
                    for (int j = 0; j < commentLines.Length; j++)
                        sb.Append("// ").Append(commentLines[j].TrimEnd('\r')).Append('\n');
                    break;
                case "Comment":
                    var cText = node.Descendants().FirstOrDefault(d => d.Name.LocalName == "Text")?.Value ?? "";
                    // Block comments are trimmed and put on one (* ... *) span, with any inner
                    // line breaks kept as they are.
                    sb.Append($"(* {cText.Trim()} *)");
                    break;
                case "Access":
                    sb.Append(BuildAccessLabel(node));
                    break;
                case "CallInfo":
                {
                    // Scope="Local" is the only meaningful signal for local variables.
                    // Use the resolved hierarchical name from Instance/Symbol/Component chain.
                    var instCall = node.Elements().FirstOrDefault(x => x.Name.LocalName == "Instance");
                    if (instCall != null)
                    {
                        // Direct Component children come first, then those under Symbol children,
                        // and empty names are dropped. Instance/Component "Db" and Component "Sub"
                        // give "Db.Sub".
                        var comps = instCall.Elements().Where(x => x.Name.LocalName == "Component")
                                      .Concat(instCall.Elements().Where(x => x.Name.LocalName == "Symbol")
                                                      .SelectMany(s => s.Elements().Where(x => x.Name.LocalName == "Component")))
                                      .Select(c => c.Attribute("Name")?.Value)
                                      .Where(n => !string.IsNullOrEmpty(n));
                        var compName = string.Join(".", comps);
                        // An Instance whose components give no name writes nothing here, but its
                        // children are still rendered below.
                        if (compName.Length > 0)
                        {
                            var scope = instCall.Attribute("Scope")?.Value ?? "";
                            // Any scope text containing "Local", in any case, gives #name. Every
                            // other scope gives a quoted global name.
                            sb.Append(scope.IndexOf("Local", StringComparison.OrdinalIgnoreCase) >= 0
                                ? "#" + compName
                                : "\"" + compName + "\"");
                        }
                    }
                    else { sb.Append(node.Attribute("Name")?.Value ?? ""); }
                    // Child elements, including parameters and tokens, follow the call name, so
                    // the argument list comes right after it.
                    RenderSCLElement(node, sb);
                    break;
                }
                case "Instruction":
                    sb.Append(node.Attribute("Name")?.Value ?? "");
                    RenderSCLElement(node, sb);
                    break;
                case "Parameter":
                    sb.Append(node.Attribute("Name")?.Value ?? "");
                    RenderSCLElement(node, sb);
                    break;
                default:
                    RenderSCLElement(node, sb);
                    break;
            }
        }
    }

    // ── SCL symbol label helpers ─────────────────────────────────────────────

    /// <summary>
    /// Builds the SCL representation of an Access element.
    /// LocalVariable → #Name, GlobalVariable → "Name",
    /// constants → their value/name, fallback → raw symbol path.
    /// </summary>
    static string BuildAccessLabel(XElement access)
    {
        var scope = access.Attribute("Scope")?.Value ?? "";
        switch (scope)
        {
            case "LocalVariable":
                // Local variables get the SCL '#' prefix. Global paths come from BuildSymbolPath,
                // where QuoteIfNeeded adds quotes only per component.
                return "#" + BuildSymbolPath(access);
            case "GlobalVariable":
                return BuildSymbolPath(access);
            case "LocalConstant":
                // Prefer the Constant name; fall back to ConstantValue value
                var locConstName = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "Constant")?.Attribute("Name")?.Value;
                // A named local constant is shown by name, and its literal value is used only when
                // there is no Constant name.
                if (locConstName != null) return locConstName;
                var locConstVal = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "ConstantValue")?.Value;
                if (!string.IsNullOrWhiteSpace(locConstVal)) return locConstVal.Trim();
                return BuildSymbolPath(access);
            case "LiteralConstant":
                // Literal and typed constants show their ConstantValue text, or "?" when it is
                // missing.
                return access.Descendants().FirstOrDefault(e => e.Name.LocalName == "ConstantValue")?.Value?.Trim() ?? "?";
            case "TypedConstant":
                return access.Descendants().FirstOrDefault(e => e.Name.LocalName == "ConstantValue")?.Value?.Trim() ?? "?";
            case "GlobalConstant":
                var gConstName = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "Constant")?.Attribute("Name")?.Value;
                if (gConstName != null) return gConstName;
                var gConstVal = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "ConstantValue")?.Value;
                // When the Constant name and the ConstantValue are both absent, the symbol path is
                // used, which can itself be "?".
                return gConstVal?.Trim() ?? BuildSymbolPath(access);
            case "Label":
                return access.Descendants().FirstOrDefault(e => e.Name.LocalName == "Constant")?.Attribute("Name")?.Value ?? "LABEL";
            case "Call":
                // Function call used as operand — render normally
                var sb = new System.Text.StringBuilder();
                // A call used as an operand is rendered with the same recursive SCL walk, so
                // nested calls keep their tokens and arguments.
                RenderSCLElement(access, sb);
                return sb.ToString();
            default:
                var path = BuildSymbolPath(access);
                return path != "?" ? path : "?";
        }
    }

    /// <summary>
    /// Builds a dot-separated symbol path from a Symbol element's Component children.
    /// Tokens starting with '%' are appended to the preceding part.
    /// </summary>
    static string BuildSymbolPath(XElement access)
    {
        // Only the first Symbol in document order is used, even if the access contains nested
        // accesses with their own Symbols.
        var symbol = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "Symbol");
        if (symbol == null)
        {
            // Some FC blocks omit the Symbol wrapper (direct Component/Token children)
            var compsDirect = access.Descendants().Where(e => e.Name.LocalName == "Component").ToList();
            // "?" is the shared marker for an unresolved operand. RenderSTL skips it, and
            // QuoteIfNeeded never quotes it.
            if (!compsDirect.Any()) return "?";
            return string.Join(".", compsDirect.Select(c => BuildComponentName(c)));
        }

        // Walk through all children — Component and Token elements
        var parts = new List<string>();
        foreach (var node in symbol.Nodes().OfType<XElement>())
        {
            switch (node.Name.LocalName)
            {
                case "Component":
                    parts.Add(BuildComponentName(node));
                    break;
                case "Token":
                    // Access tokens like %X0 are appended to the preceding part.
                    string tokenText = node.Attribute("Text")?.Value;
                    // A '%' token joins the previous component, so components "Status" and token
                    // "%X3" give "Status.%X3". Such a token is dropped when it comes before any
                    // component.
                    if (tokenText != null && tokenText.StartsWith("%") && parts.Count > 0)
                    {
                        parts[parts.Count - 1] += "." + tokenText;
                    }
                    break;
            }
        }
        return parts.Count > 0 ? string.Join(".", parts) : "?";
    }

    /// <summary>
    /// Wraps a string in SCL string literal quotes if it would not be a valid
    /// bare identifier. Identifiers must start with a letter or underscore and
    /// consist only of letters, digits, underscores, and dots. Any name that
    /// contains other characters (spaces, parentheses, asterisks, hyphens, etc.)
    /// is wrapped in double quotes to produce valid SCL.
    /// Already-quoted names and unknown placeholders are passed through unchanged.
    /// </summary>
    static string QuoteIfNeeded(string name)
    {
        // Null, empty and "?" are returned unchanged. Names already starting with a double quote
        // are not quoted again.
        if (string.IsNullOrEmpty(name) || name == "?") return name;
        if (name[0] == '"') return name; // already quoted
        // "_Speed" and "Motor.Run" stay bare, while "Motor 1" or "2ndAxis" become "\"Motor 1\""
        // and "\"2ndAxis\"". char.IsLetter also accepts non-ASCII letters.
        bool bare = char.IsLetter(name[0]) || name[0] == '_';
        if (bare)
            foreach (char c in name)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '.') { bare = false; break; }
            }
        return bare ? name : "\"" + name + "\"";
    }

    /// <summary>
    /// Builds a single Component name string, including any decorator
    /// (array index or slice access modifier).
    /// </summary>
    static string BuildComponentName(XElement comp)
    {
        // The name is quoted before any index or slice is added, so quotes never enclose the
        // brackets or the %X part.
        var name = QuoteIfNeeded(comp.Attribute("Name")?.Value ?? "?");

        // SliceAccessModifier (e.g. x0 → .%X0) is stored as an attribute on the Component.
        var sliceModifier = comp.Attribute("SliceAccessModifier")?.Value;
        // The first letter is upper-cased and the rest kept, so SliceAccessModifier "x0" gives
        // ".%X0" and "b1" gives ".%B1".
        string sliceSuffix = !string.IsNullOrEmpty(sliceModifier)
            ? ".%" + char.ToUpperInvariant(sliceModifier[0]) + sliceModifier.Substring(1)
            : "";

        var children = comp.Elements().ToList();
        if (children.Count == 0) return name + sliceSuffix;

        // Array index: Component → Token("[") + value + Token("]")
        bool isArrayIndex = children.Any(c =>
            c.Name.LocalName == "Token" && (
                c.Attribute("Text")?.Value == "[" ||
                c.Attribute("Text")?.Value == "]"));

        if (isArrayIndex)
        {
            var sb = new System.Text.StringBuilder(name);
            foreach (var child in children)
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

        // Other child decorators are listed in brackets
        var decorators = new List<string>();
        // Without bracket tokens, each Access or Token child becomes one comma-separated item
        // inside added brackets. Other child kinds are ignored.
        foreach (var child in children)
        {
            if (child.Name.LocalName == "Access")
                decorators.Add(BuildAccessLabel(child));
            else if (child.Name.LocalName == "Token")
                decorators.Add(child.Attribute("Text")?.Value ?? "");
        }
        if (decorators.Count > 0)
            return name + "[" + string.Join(",", decorators) + "]" + sliceSuffix;

        return name + sliceSuffix;
    }

    public static string RenderFlgNet(XElement flgNet)
    {
        var parts    = flgNet.Elements().FirstOrDefault(e => e.Name.LocalName == "Parts");
        var wires    = flgNet.Elements().FirstOrDefault(e => e.Name.LocalName == "Wires");
        if (parts == null) return "(empty network)";

        // uid → operand label  (powerrail, contact operand, coil operand)
        var accessMap  = new Dictionary<string, string>();
        // uid → part label line
        var partLabels = new Dictionary<string, string>();
        // ordered part list for output ordering
        var partOrder  = new List<(string uid, string line)>();
        // Negated input pins per part uid — tracks [NOT] annotations
        var negatedPins = new Dictionary<string, System.Collections.Generic.HashSet<string>>();

        foreach (var el in parts.Elements())
        {
            // Parts without a UId are skipped entirely, so wires that point at them resolve to
            // "?".
            var uid = el.Attribute("UId")?.Value;
            if (uid == null) continue;

            switch (el.Name.LocalName)
            {
                case "Access":
                    // Access parts are never printed as lines. They appear only as operand labels
                    // on the wires of the parts they connect to.
                    accessMap[uid] = BuildAccessLabel(el);
                    break;

                case "Call":
                    var call = el.Elements().FirstOrDefault(e => e.Name.LocalName == "CallInfo");
                    var fcName   = call?.Attribute("Name")?.Value ?? "?";
                    var fcKind   = call?.Attribute("BlockType")?.Value ?? "";
                    // build qualified instance name from Component children inside Instance
                    var fcInst   = call?.Elements().FirstOrDefault(e => e.Name.LocalName == "Instance");
                    string fcInstName = null;
                    if (fcInst != null)
                    {
                        // All Component descendants are joined, so a nested instance path such as
                        // "Db" → "Axis" gives "Db.Axis". The Instance Name attribute is used only
                        // when no components exist.
                        var comps = fcInst.Descendants().Where(e => e.Name.LocalName == "Component")
                                          .Select(c => c.Attribute("Name")?.Value ?? "?");
                        fcInstName = string.Join(".", comps);
                        if (string.IsNullOrEmpty(fcInstName)) fcInstName = fcInst.Attribute("Name")?.Value;
                    }
                    var fcParams = new List<string>();
                    foreach (var p in call?.Elements().Where(e => e.Name.LocalName == "Parameter") ?? Enumerable.Empty<XElement>())
                    {
                        // Name attribute = pin name; Section attribute = Input/Output/InOut
                        var pName  = p.Attribute("Name")?.Value;
                        var pSec   = p.Attribute("Section")?.Value;  // "Input" / "Output" / "InOut"
                        var pType  = p.Attribute("Type")?.Value;
                        // Parameters without a Name are left out. A missing Section or Type shows
                        // as "?".
                        if (pName == null) continue;
                        fcParams.Add((pSec ?? "?") + ": " + pName + " : " + (pType ?? "?"));
                    }
                    var fcLine = fcInstName != null
                        ? "CALL " + fcName + " (" + fcKind + ")  [" + fcInstName + "]"
                        : "CALL " + fcName + " (" + fcKind + ")";
                    partLabels[uid] = fcLine;
                    partOrder.Add((uid, fcLine));
                    if (fcParams.Count > 0)
                        partLabels[uid + "::params"] = string.Join(", ", fcParams);
                    break;

                case "Part":
                    var partName = el.Attribute("Name")?.Value ?? "?";
                    var pDisEN = el.Attribute("DisabledENO")?.Value;

                    // Map TIA Portal's capitalised internal part names to the
                    // canonical SCL/IL uppercase operator names used in training text.
                    string pKind, mappedName;
                    // The lookup ignores case, and names not in the map are shown as they are, so
                    // new part types still render.
                    pKind = PartNameMap.TryGetValue(partName, out mappedName) ? mappedName : partName;

                    // pins the user intentionally wired up (TemplateValue elements)
                    var pTemplateValues = new List<string>();
                    foreach (var tv in el.Elements().Where(e => e.Name.LocalName == "TemplateValue"))
                    {
                        var tvName = tv.Attribute("Name")?.Value;
                        var tvVal  = tv.Value?.Trim();
                        // Card template values are skipped. Any other non-empty template value,
                        // such as a type or input count, is listed in angle brackets after the
                        // part name.
                        if (tvName == "Card") continue;             // card-count markers are noise
                        if (!string.IsNullOrEmpty(tvVal)) pTemplateValues.Add(tvVal);
                    }

                    // qualified instance name for timer/counter DB blocks
                    var plInst = el.Elements().FirstOrDefault(e => e.Name.LocalName == "Instance");
                    string plInstName = null;
                    if (plInst != null)
                    {
                        var comps = plInst.Descendants().Where(e => e.Name.LocalName == "Component")
                                          .Select(c => c.Attribute("Name")?.Value ?? "?");
                        plInstName = string.Join(".", comps);
                    }

                    // negated input pins — track as endpoint-level annotation
                    // TIA Portal marks negated pins with LocalName="Negated" at the Part level
                    // with a Name attribute identifying which pin is negated
                    var negSet = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var neg in el.Elements().Where(e => e.Name.LocalName == "Negated"))
                    {
                        var pinName = neg.Attribute("Name")?.Value;
                        if (pinName != null) negSet.Add(pinName);
                    }
                    // Only parts with at least one Negated pin get an entry. Pin names are matched
                    // without regard to case when the [NOT] tag is added.
                    if (negSet.Count > 0) negatedPins[uid] = negSet;

                    var plSb = new StringBuilder(pKind);
                    if (pTemplateValues.Count > 0) plSb.Append("<" + string.Join(", ", pTemplateValues) + ">");
                    if (plInstName != null) plSb.Append("  [" + plInstName + "]");
                    if (pDisEN == "true") plSb.Append("  [ENO off]");
                    var plLine = plSb.ToString();
                    partLabels[uid] = plLine;
                    partOrder.Add((uid, plLine));
                    break;

                case "Block": // jump / label pseudo-node
                    var jtarget = el.Elements().FirstOrDefault(e => e.Name.LocalName == "CallInfo")
                                    ?.Attribute("Name")?.Value;
                    // A Block without a CallInfo name falls back to its lowercase "type" attribute
                    // and then to "BLOCK".
                    if (jtarget == null) jtarget = el.Attribute("type")?.Value ?? "BLOCK";
                    partLabels[uid] = jtarget;
                    partOrder.Add((uid, jtarget));
                    break;

                case "Contact": // FBD-style contact
                {
                    var lbl = BuildInlineOperandLabel(el);
                    var neg = el.Elements().Any(e => e.Name.LocalName == "Negated");
                    var line = neg ? "--[/]--  " + lbl : "--[ ]--  " + lbl;
                    partLabels[uid] = line;
                    partOrder.Add((uid, line));
                    break;
                }

                case "Coil": // FBD-style coil
                {
                    var lbl = BuildInlineOperandLabel(el);
                    var set = el.Elements().Any(e => e.Name.LocalName == "SetCoil");
                    var rst = el.Elements().Any(e => e.Name.LocalName == "ResetCoil");
                    // Set takes precedence when both SetCoil and ResetCoil are present.
                    var coilStr = set ? "(S)" : rst ? "(R)" : "( )";
                    var line = "--" + coilStr + "--  " + lbl;
                    partLabels[uid] = line;
                    partOrder.Add((uid, line));
                    break;
                }
            }
        }

        // build connection map: targetUid::targetName → sourceLabel
        var connections = new Dictionary<string, string>();
        // Cross-part connections: sourceRefUid::sourceName → list of operand labels
        var crossConns  = new Dictionary<string, List<string>>();

        if (wires != null)
        {
            foreach (var wire in wires.Elements().Where(e => e.Name.LocalName == "Wire"))
            {
                var endpoints = wire.Elements().ToList();
                // Wires with fewer than two endpoints cannot connect anything and are skipped.
                if (endpoints.Count < 2) continue;

                // first endpoint is the source
                var srcLabel = EndpointLabel(endpoints[0], accessMap, partLabels);
                foreach (var dst in endpoints.Skip(1))
                {
                    if (dst.Name.LocalName == "NameCon")
                    {
                        var refUid = dst.Attribute("UId")?.Value;
                        var pin  = dst.Attribute("Name")?.Value ?? "";
                        // Power-rail and open-connection inputs are not listed. If a pin is wired
                        // more than once, the last wire wins.
                        if (refUid != null && srcLabel != "POWER" && srcLabel != "(open)")
                            connections[refUid + "::" + pin] = srcLabel;
                    }
                    else if (dst.Name.LocalName == "IdentCon")
                    {
                        var refUid = dst.Attribute("UId")?.Value;
                        string operandLabel;
                        // Only a part output (NameCon) wired to an operand (IdentCon) is recorded
                        // as an output. Operand-to-operand wires produce nothing.
                        if (refUid != null && accessMap.TryGetValue(refUid, out operandLabel)
                            && endpoints[0].Name.LocalName == "NameCon")
                        {
                            // part-output → operand: record as source annotation
                            var srcPartUid = endpoints[0].Attribute("UId")?.Value;
                            var srcPinName = endpoints[0].Attribute("Name")?.Value ?? "";
                            if (srcPartUid != null)
                            {
                                var cKey = srcPartUid + "::" + srcPinName;
                                // A list is used because one output pin can drive several
                                // operands, and each one gets its own → line.
                                if (!crossConns.ContainsKey(cKey)) crossConns[cKey] = new List<string>();
                                crossConns[cKey].Add(operandLabel);
                            }
                        }
                    }
                }
            }
        }

        // render network
        var sb = new StringBuilder();
        // Parts are printed in the order they appear in the XML, not in signal-flow order.
        foreach (var (uid, label) in partOrder)
        {
            sb.Append("  " + label).Append('\n');

            // inputs wired into this part
            foreach (var kv in connections.Where(k => k.Key.StartsWith(uid + "::")).OrderBy(k => k.Key))
            {
                var pinName = kv.Key.Substring((uid + "::").Length);
                // Enable pins are hidden because they only carry the power flow.
                if (pinName == "en" || pinName == "eno") continue;
                // negated pins recorded while parsing the part
                System.Collections.Generic.HashSet<string> negs;
                var negTag = negatedPins.TryGetValue(uid, out negs) && negs.Contains(pinName) ? " [NOT]" : "";
                sb.Append($"      {'←'} .{pinName}{negTag} = {kv.Value}").Append('\n');
            }

            // outputs wired to operands
            foreach (var kv in crossConns.Where(k => k.Key.StartsWith(uid + "::")).OrderBy(k => k.Key))
            {
                var pinName = kv.Key.Substring((uid + "::").Length);
                if (pinName == "en" || pinName == "eno") continue;
                foreach (var target in kv.Value)
                    sb.Append($"      {'→'} .{pinName} = {target}").Append('\n');
            }
        }

        // A network whose only parts are Access elements has no lines and reports "(empty
        // network)".
        return sb.Length > 0 ? sb.ToString().TrimEnd() : "(empty network)";
    }

    static string EndpointLabel(XElement ep, Dictionary<string, string> accessMap, Dictionary<string, string> partLabels)
    {
        switch (ep.Name.LocalName)
        {
            // These fixed labels are the values that the NameCon branch checks to filter out
            // power-rail and open sources.
            case "Powerrail": return "POWER";
            case "OpenCon":   return "(open)";
            case "IdentCon":
                {
                    var accessUid = ep.Attribute("UId")?.Value;
                    string lbl;
                    return accessUid != null && accessMap.TryGetValue(accessUid, out lbl) ? lbl : "?";
                }
            case "NameCon":
                {
                    var partUid = ep.Attribute("UId")?.Value;
                    var pinName = ep.Attribute("Name")?.Value ?? "";
                    string rawLbl;
                    if (partUid != null && partLabels.TryGetValue(partUid, out rawLbl))
                    {
                        // Keep only the part name before any '(', '[' or ' ', e.g. "AND.in1"
                        // Contact and coil labels ("--[ ]--  x") are kept whole.
                        var baseName = rawLbl.StartsWith("--") ? rawLbl.Trim()
                            : (rawLbl.StartsWith("CALL ") ? rawLbl.Substring(5) : rawLbl).Split('(', '[', ' ')[0].Trim();
                        return baseName + "." + pinName;
                    }
                    // An unknown part still shows the pin name, for example "?.IN".
                    return "?." + pinName;
                }
            default: return ep.Name.LocalName;
        }
    }

    /// <summary>Extracts the operand name from an FBD contact or coil.</summary>
    static string BuildInlineOperandLabel(XElement part)
    {
        // Symbol > Component children, prefixed with '#' for local variables
        var symbol = part.Descendants().FirstOrDefault(e => e.Name.LocalName == "Symbol");
        if (symbol != null)
        {
            // Check scope of child Access
            var accessEl = part.Descendants().FirstOrDefault(e => e.Name.LocalName == "Access");
            var scope = accessEl?.Attribute("Scope")?.Value;
            var comps = symbol.Elements().Where(e => e.Name.LocalName == "Component")
                               .Select(c => BuildComponentName(c)).ToList();
            if (comps.Any())
            {
                var path = string.Join(".", comps);
                return scope == "LocalVariable" ? "#" + path : path;
            }
        }
        // FBD-style: Component->Name attribute value directly
        var components = part.Descendants().Where(e => e.Name.LocalName == "Component")
                          .Select(c => c.Attribute("Name")?.Value ?? "?").ToList();
        if (components.Any()) return string.Join(".", components);
        // Without any components, the text of a Name element is used, and "?" when there is none.
        return part.Descendants().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value ?? "?";
    }

    static string RenderSTL(XElement stl)
    {
        var sb = new StringBuilder();
        // STL networks wrap instructions in InstructionList > StmText or Statement
        foreach (var node in stl.Descendants())
        {
            // Descendants are visited in document order, so statement text and access labels come
            // out interleaved as they appear in the source.
            if (node.Name.LocalName == "StmText" || node.Name.LocalName == "Statement")
                sb.Append(node.Value?.Trim()).Append('\n');
            // An StlStatement is one line: its tokens' Text and its operands' access labels.
            else if (node.Name.LocalName == "StlStatement")
                sb.Append(string.Join(" ", node.Elements()
                    .Select(e => e.Name.LocalName == "StlToken" ? e.Attribute("Text")?.Value : e.Name.LocalName == "Access" ? BuildAccessLabel(e) : null)
                    .Where(t => !string.IsNullOrEmpty(t) && t != "?"))).Append('\n');
            else if (node.Name.LocalName == "Access" && node.Parent?.Name.LocalName != "StlStatement")
            {
                var lbl = BuildAccessLabel(node);
                if (!string.IsNullOrEmpty(lbl) && lbl != "?") sb.Append(lbl).Append('\n');
            }
        }
        // When no StmText, Statement, StlStatement or resolvable Access is found, all of the element's raw text
        // is returned, and "(empty)" only when that is null.
        return sb.Length > 0 ? sb.ToString().TrimEnd() : (stl.Value?.Trim() ?? "(empty)");
    }

    static int ParseInt(string s, int def) => int.TryParse(s, out var v) ? v : def;

    static string NormalizeNewlines(string s)
    {
        // Replace \r\n with \n, collapse runs of 3+ empty lines to 2
        var lines = s.Replace("\r\n", "\n").Split('\n');
        var result = new System.Collections.Generic.List<string>();
        int emptyRun = 0;
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                emptyRun++;
                // At most two blank lines in a row are kept, so five empty lines become two. Lines
                // holding only whitespace count as blank and are written as "".
                if (emptyRun <= 2) result.Add("");
            }
            else { emptyRun = 0; result.Add(line); }
        }
        return string.Join("\n", result);
    }

    /// <summary>
    /// Maps TIA Portal's capitalised internal part names to the canonical SCL/IL
    /// uppercase operator names used in training text and LAD diagnostics.
    /// </summary>
    static readonly Dictionary<string, string> PartNameMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        // Logic
        { "A",        "AND"   },
        { "O",        "OR"    },
        { "Not",      "NOT"   },
        { "Xor",      "XOR"   },
        // Comparison
        { "Eq",       "=="    },
        { "Ne",       "<>"    },
        { "Gt",       ">"     },
        { "Ge",       ">="    },
        { "Lt",       "<"     },
        { "Le",       "<="    },
        // Math
        { "Add",      "ADD"   },
        { "Sub",      "SUB"   },
        { "Mul",      "MUL"   },
        { "Div",      "DIV"   },
        { "Mod",      "MOD"   },
        { "Neg",      "NEG"   },
        { "Abs",      "ABS"   },
        // Bit/wire-level coil parts
        { "Coil",     "COIL"  },
        { "SCoil",    "SET_COIL" },
        { "RCoil",    "RESET_COIL" },
        { "Contact",  "CONTACT" },
        // Flip-flops
        { "Rs",       "RS (Reset-dominant)" },
        { "Sr",       "SR (Set-dominant)" },
        // Timers
        { "TON",      "TON (On-delay)"    },
        { "TOF",      "TOF (Off-delay)"   },
        { "TP",       "TP (Pulse)"        },
        { "TONR",     "TONR (Retentive on-delay)" },
        // Counters
        { "CTU",      "CTU (Count up)"    },
        { "CTD",      "CTD (Count down)"  },
        { "CTUD",     "CTUD (Count up/down)" },
        // Move
        { "Move",     "MOVE"  },
        { "Convert",  "CONVERT" },
        { "Swap",     "SWAP"  },
        { "PBox",     "P_TRIG (Pos edge)" },
        { "NBox",     "N_TRIG (Neg edge)" },
        // Selectors
        { "Sel",      "SEL (Select)"  },
        { "Mux",      "MUX (Multiplex)" },
        { "Limit",    "LIMIT" },
        { "Min",      "MIN"   },
        { "Max",      "MAX"   },
        // Control flow
        { "Jmp",      "JMP"   },
        { "Jmpn",     "JMPN"  },
        { "Label",    "LABEL" },
        { "Ret",      "RET"   },
    };
}
