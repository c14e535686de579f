/*
 * Loads an exported block XML file into a BlockView and renders each network's source as readable
 * text. RenderFile takes the first root child other than DocumentInfo and Engineering as the
 * block. It fills the header and interface from its AttributeList, then adds one NetworkView per
 * CompileUnit found in its ObjectList. RenderSource sends each network's source to the SCL, FlgNet
 * or STL renderer by element name. All three turn operands into text through BuildAccessLabel,
 * BuildSymbolPath and BuildComponentName, which call each other recursively. Any exception is
 * caught and stored in ParseError, so callers always get a view back, possibly filled only in
 * part.
 */
using System.Text;
using System.Xml.Linq;
using JalroLin.Models;

namespace JalroLin.Services;

public static class XmlBlockRenderer
{
    /// <summary>
    /// Always returns a view: on failure ParseError holds the exception message, and whatever was
    /// filled in before the throw (header fields, earlier networks) stays in the view.
    /// </summary>
    public static BlockView RenderFile(string filePath)
    {
        var view = new BlockView { FilePath = filePath };

        try
        {
            var doc = XDocument.Load(filePath);
            var root = doc.Root;

            // A missing root yields null here too, so an empty document is reported as "Unknown"
            // with a ParseError instead of throwing.
            XElement? blockEl = root?.Elements().FirstOrDefault(e =>
                e.Name.LocalName != "DocumentInfo" && e.Name.LocalName != "Engineering");

            if (blockEl == null)
            {
                view.BlockType = "Unknown";
                view.ParseError = "No block element found in document.";
                return view;
            }

            var rawType = blockEl.Name.LocalName;
            // Keeps only the text after the last dot of the element name, so "Ns.Block" gives
            // "Block"; a name without dots is used unchanged.
            view.BlockType = rawType.Contains('.')
                ? rawType[(rawType.LastIndexOf('.') + 1)..]
                : rawType;

            // ParseHeader must run before ParseNetworks, because networks without their own
            // ProgrammingLanguage fall back to the view.Language set there.
            var attrList = blockEl.Element("AttributeList");
            if (attrList != null)
            {
                ParseHeader(attrList, view);
                ParseInterface(attrList, view);
            }

            var objList = blockEl.Element("ObjectList");
            if (objList != null)
                ParseNetworks(objList, view);
        }
        catch (Exception ex)
        {
            view.ParseError = ex.Message;
        }

        return view;
    }

    /// <summary>
    /// Renders a single compile unit outside of RenderFile by taking the first child of
    /// AttributeList/NetworkSource and dispatching it by element name; it returns "(empty)" when
    /// that child is missing.
    /// </summary>
    public static string RenderCompileUnit(XElement compileUnit)
    {
        var lang = compileUnit.Element("AttributeList")
            ?.Element("ProgrammingLanguage")?.Value ?? "";
        var netSrc = compileUnit.Element("AttributeList")
            ?.Element("NetworkSource")
            ?.Elements().FirstOrDefault();
        if (netSrc == null) return "(empty)";
        return RenderSource(netSrc, lang);
    }

    /// <summary>
    /// Names in this set are skipped by ParseHeader, so they appear neither in HeaderFields nor in
    /// the Name, Number or Language properties.
    /// </summary>
    private static readonly HashSet<string> VolatileFieldNames = VolatileFields.Names;

    /// <summary>
    /// Walks every direct child of AttributeList except Interface and the volatile names. Name,
    /// Number and ProgrammingLanguage also go to their own properties, and if one repeats, the last
    /// one wins.
    /// </summary>
    private static void ParseHeader(XElement attrList, BlockView view)
    {
        foreach (var child in attrList.Elements())
        {
            var name = child.Name.LocalName;
            if (name == "Interface" || VolatileFieldNames.Contains(name)) continue;

            if (name == "Name")   view.Name = child.Value?.Trim();
            if (name == "Number") view.Number = child.Value?.Trim();
            if (name == "ProgrammingLanguage") view.Language = child.Value?.Trim();

            // Only leaf elements become header fields; any child with nested elements is left out
            // of the flat list, and its text is not concatenated into a value.
            if (!child.HasElements)
                view.HeaderFields.Add(new BlockField { Name = name, Value = child.Value?.Trim() ?? "" });
        }
    }

    /// <summary>
    /// Each top-level section must carry a Name attribute; without one the null-forgiving access
    /// throws, and RenderFile records the message as ParseError.
    /// </summary>
    private static void ParseInterface(XElement attrList, BlockView view)
    {
        var ifaceEl = attrList.Element("Interface");
        if (ifaceEl == null) return;

        foreach (var section in SimaticMlDocument.TopLevelSections(ifaceEl))
        {
            var iSection = new InterfaceSection { Name = section.Attribute("Name")!.Value };
            // Sections whose member tree flattens to nothing are dropped, so the view lists only
            // sections that declare at least one variable.
            FlattenMembers(section.Elements().Where(e => e.Name.LocalName == "Member"), iSection.Variables, 0);
            if (iSection.Variables.Count > 0)
                view.Sections.Add(iSection);
        }
    }

    /// <summary>
    /// Flattens a member tree depth-first into one list, adding each member before its children
    /// with Depth set to its nesting level. For example, Motor containing Speed and a struct Cfg
    /// holding Limit gives Motor(0), Speed(1), Cfg(1), Limit(2).
    /// </summary>
    private static void FlattenMembers(IEnumerable<XElement> members, List<InterfaceVariable> target, int depth)
    {
        foreach (var m in members)
        {
            // The comment is the first non-empty MultiLanguageText under any Comment child;
            // StartValue stays null when the member has no StartValue element.
            target.Add(new InterfaceVariable
            {
                Name = m.Attribute("Name")?.Value ?? "",
                Datatype = m.Attribute("Datatype")?.Value ?? "",
                Depth = depth,
                Comment = m.Elements().Where(e => e.Name.LocalName == "Comment")
                    .Elements().Where(e => e.Name.LocalName == "MultiLanguageText")
                    .Select(e => e.Value?.Trim()).FirstOrDefault(s => !string.IsNullOrEmpty(s)),
                StartValue = m.Elements().FirstOrDefault(e => e.Name.LocalName == "StartValue")?.Value?.Trim()
            });

            // Members that wrap their children in Sections/Section are descended through every
            // Section; otherwise their direct Member children are used, so both nesting styles
            // produce the same depth numbering.
            var sections = m.Elements().Where(e => e.Name.LocalName == "Sections").ToList();
            if (sections.Any())
            {
                foreach (var subSection in sections.SelectMany(s => s.Elements().Where(e => e.Name.LocalName == "Section")))
                    FlattenMembers(subSection.Elements().Where(e => e.Name.LocalName == "Member"), target, depth + 1);
            }
            else
            {
                FlattenMembers(m.Elements().Where(e => e.Name.LocalName == "Member"), target, depth + 1);
            }
        }
    }

    /// <summary>
    /// Numbers networks from 1 in document order, counting only ObjectList children whose element
    /// name ends in "CompileUnit".
    /// </summary>
    private static void ParseNetworks(XElement objList, BlockView view)
    {
        int idx = 0;
        foreach (var child in objList.Elements().Where(e => e.Name.LocalName.EndsWith("CompileUnit")))
        {
            idx++;
            var net = new NetworkView { Index = idx, Title = GetMlText(child, "Title"), Comment = GetMlText(child, "Comment") };
            // A network's own language wins, then the block's language from ParseHeader, then an
            // empty string.
            net.Language = child.Element("AttributeList")?.Element("ProgrammingLanguage")?.Value?.Trim()
                           ?? view.Language ?? "";
            var content = child.Element("AttributeList")?.Element("NetworkSource")?.Elements().FirstOrDefault();
            // Networks with no NetworkSource child get "(empty)" instead of a rendering.
            net.Content = content != null ? RenderSource(content, net.Language) : "(empty)";
            view.Networks.Add(net);
        }
    }

    /// <summary>
    /// Searches all descendants, so a matching MultilingualText nested anywhere below the parent
    /// counts. It returns the first non-empty trimmed Text among them, or an empty string when none
    /// has text.
    /// </summary>
    private static string GetMlText(XElement parent, string compositionName) =>
        parent.Descendants().Where(e => e.Name.LocalName == "MultilingualText" &&
                                         e.Attribute("CompositionName")?.Value == compositionName)
            .SelectMany(t => t.Descendants().Where(e => e.Name.LocalName == "Text"))
            .Select(e => e.Value?.Trim()).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "";

    /// <summary>
    /// Picks the renderer by element name only; an unrecognized element gives a bracketed marker
    /// such as "[Foo]  (unsupported network format)" instead of throwing.
    /// </summary>
    private static string RenderSource(XElement source, string lang)
    {
        var type = source.Name.LocalName;
        return type switch
        {
            "StructuredText" => RenderSCL(source),
            "FlgNet"         => RenderFlgNet(source),
            "StatementList"  => RenderSTL(source),
            _                => $"[{source.Name.LocalName}]  (unsupported network format)"
        };
    }

    /// <summary>
    /// Builds raw text from the token stream, then collapses runs of blank lines and trims trailing
    /// whitespace.
    /// </summary>
    public static string RenderSCL(XElement st)
    {
        var sb = new StringBuilder();
        RenderSCLElement(st, sb);
        return NormalizeNewlines(sb.ToString()).TrimEnd();
    }

    /// <summary>
    /// Recursive walk over element children; text nodes between elements are ignored, and unknown
    /// wrapper elements are transparent because the default case simply descends into them.
    /// </summary>
    private static void RenderSCLElement(XElement parent, StringBuilder sb)
    {
        foreach (var node in parent.Nodes())
        {
            if (node is not XElement el) continue;
            switch (el.Name.LocalName)
            {
                case "Token":
                    sb.Append(el.Attribute("Text")?.Value ?? "");
                    break;
                case "Blank":
                    // A missing or non-numeric Num counts as 1, so Num="4" appends four spaces and
                    // a bare Blank appends one.
                    int spaces = ParseInt(el.Attribute("Num")?.Value, 1);
                    sb.Append(new string(' ', spaces));
                    break;
                case "NewLine":
                    int newlines = ParseInt(el.Attribute("Num")?.Value, 1);
                    for (int i = 0; i < newlines; i++) sb.Append('\n');
                    break;
                // Trailing whitespace is trimmed first so the text does not end in an empty "// "
                // line; each remaining line gets its own "// " prefix and newline, with a stray
                // carriage return removed.
                case "LineComment":
                    var lcText = el.Descendants().FirstOrDefault(e => e.Name.LocalName == "Text")?.Value ?? "";
                    var lcLines = lcText.TrimEnd().Split('\n');
                    foreach (var lcLine in lcLines)
                        sb.Append("// ").Append(lcLine.TrimEnd('\r')).Append('\n');
                    break;
                case "Comment":
                    var commentText = el.Descendants().FirstOrDefault(e => e.Name.LocalName == "Text")?.Value ?? "";
                    // Block comments stay inline without a newline, so surrounding tokens continue
                    // on the same line.
                    sb.Append($"(* {commentText.Trim()} *)");
                    break;
                case "Access":
                    // Access elements are not descended into here; BuildAccessLabel produces their
                    // whole text, including any nested call.
                    sb.Append(BuildAccessLabel(el));
                    break;
                // With an Instance child, the instance path is built from its Component children
                // plus the Components inside its Symbol children, skipping empty names. Components
                // "Drives" and "Pump1" give "#Drives.Pump1" when the scope contains "Local", and
                // "\"Drives.Pump1\"" otherwise.
                case "CallInfo":
                    var instanceEl = el.Elements().FirstOrDefault(e => e.Name.LocalName == "Instance");
                    if (instanceEl != null)
                    {
                        var nameParts = instanceEl.Elements().Where(e => e.Name.LocalName == "Component")
                            .Concat(instanceEl.Elements().Where(e => e.Name.LocalName == "Symbol")
                                .SelectMany(s => s.Elements().Where(e => e.Name.LocalName == "Component")))
                            .Select(c => c.Attribute("Name")?.Value)
                            .Where(n => !string.IsNullOrEmpty(n));
                        var instancePath = string.Join(".", nameParts);
                        // An Instance whose components yield no names appends nothing for the
                        // callee, and the CallInfo Name attribute is not used as a fallback in
                        // that case.
                        if (instancePath.Length > 0)
                        {
                            var scope = instanceEl.Attribute("Scope")?.Value ?? "";
                            // Any scope containing "Local" renders as a #-ref.
                            if (scope.IndexOf("Local", StringComparison.OrdinalIgnoreCase) >= 0)
                                sb.Append("#" + instancePath);
                            else
                                sb.Append("\"" + instancePath + "\"");
                        }
                    }
                    else
                    {
                        sb.Append(el.Attribute("Name")?.Value ?? "");
                    }
                    // After the callee name, every child element of the CallInfo is rendered
                    // through the same switch.
                    RenderSCLElement(el, sb);
                    break;
                // Instructions and parameters both emit their Name attribute followed by the
                // rendering of their children.
                case "Instruction":
                    sb.Append(el.Attribute("Name")?.Value ?? "");
                    RenderSCLElement(el, sb);
                    break;
                case "Parameter":
                    sb.Append(el.Attribute("Name")?.Value ?? "");
                    RenderSCLElement(el, sb);
                    break;
                default:
                    RenderSCLElement(el, sb);
                    break;
            }
        }
    }

    /// <summary>
    /// Chooses the operand text by the Access Scope attribute. Local variables get a '#' prefix and
    /// globals use the bare symbol path. Constants prefer a Constant name, then their
    /// ConstantValue, and Call scopes are rendered recursively through the SCL walker.
    /// </summary>
    private static string BuildAccessLabel(XElement access)
    {
        var scope = access.Attribute("Scope")?.Value ?? "";
        switch (scope)
        {
            case "LocalVariable":
                return "#" + BuildSymbolPath(access);
            case "GlobalVariable":
                return BuildSymbolPath(access);
            // A local constant falls back from its Constant Name to a non-blank ConstantValue, and
            // then to the symbol path.
            case "LocalConstant":
                var localConst = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "Constant");
                var localConstName = localConst?.Attribute("Name")?.Value;
                if (localConstName != null) return localConstName;
                var lcVal = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "ConstantValue")?.Value;
                return !string.IsNullOrWhiteSpace(lcVal) ? lcVal.Trim() : BuildSymbolPath(access);
            case "LiteralConstant":
                var constVal = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "ConstantValue")?.Value;
                // A literal with no ConstantValue descendant renders as "?".
                return constVal?.Trim() ?? "?";
            case "TypedConstant":
                // DInt#-1, Bool#TRUE -- typed literal; ConstantValue contains the raw value.
                var typedVal = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "ConstantValue")?.Value;
                return typedVal?.Trim() ?? "?";
            // For global constants only a missing ConstantValue falls through to the symbol path;
            // an empty one is returned as an empty string after trimming.
            case "GlobalConstant":
                var gConst = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "Constant");
                var gName = gConst?.Attribute("Name")?.Value;
                if (gName != null) return gName;
                var gVal = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "ConstantValue")?.Value;
                return gVal?.Trim() ?? BuildSymbolPath(access);
            case "Label":
                var labelEl = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "Constant");
                // A label access without a Constant name renders as the fixed text "LABEL".
                return labelEl?.Attribute("Name")?.Value ?? "LABEL";
            // RenderSCLElement and BuildAccessLabel call each other here, so a call nested inside
            // an operand is rendered in full, parameters included.
            case "Call":
                var nested = new StringBuilder();
                RenderSCLElement(access, nested);
                return nested.ToString();
            default:
                var path = BuildSymbolPath(access);
                return path != "?" ? path : "?";
        }
    }

    /// <summary>
    /// Builds a dotted operand path from the first Symbol descendant. Without a Symbol it joins
    /// every Component descendant in document order, and returns "?" when there are none.
    /// </summary>
    private static string BuildSymbolPath(XElement access)
    {
        var symbol = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "Symbol");
        if (symbol == null)
        {
            var comps = access.Descendants().Where(e => e.Name.LocalName == "Component").ToList();
            if (!comps.Any()) return "?";
            return string.Join(".", comps.Select(c => BuildComponentName(c)));
        }
        var parts = new List<string>();
        // Only Component and "%"-prefixed Token children contribute. Other tokens such as
        // separators are dropped, because the join already inserts the dots.
        foreach (var child in symbol.Nodes())
        {
            if (child is not XElement el) continue;
            if (el.Name.LocalName == "Component")
            {
                parts.Add(BuildComponentName(el));
            }
            else if (el.Name.LocalName == "Token")
            {
                var tok = el.Attribute("Text")?.Value;
                // A slice token is glued to the previous component: Component "Status" then Token
                // "%X3" gives "Status.%X3". A slice token before any component is dropped.
                if (tok != null && tok.StartsWith("%") && parts.Count > 0)
                    parts[^1] = parts[^1] + "." + tok;
            }
        }
        return parts.Count > 0 ? string.Join(".", parts) : "?";
    }

    /// <summary>
    /// Empty names, "?" and names already starting with a quote are returned as they are. Otherwise
    /// the name is quoted if it starts with something other than a letter or underscore, or
    /// contains a character other than letters, digits, underscores or dots. So "Motor_1" stays
    /// bare while "1stStage" and "Pump Speed" are quoted.
    /// </summary>
    private static string QuoteIfNeeded(string name)
    {
        if (string.IsNullOrEmpty(name) || name == "?") return name;
        if (name[0] == '"') return name;
        bool needsQuote = !char.IsLetter(name[0]) && name[0] != '_';
        if (!needsQuote)
        {
            foreach (var c in name)
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '.') { needsQuote = true; break; }
        }
        return needsQuote ? "\"" + name + "\"" : name;
    }

    /// <summary>
    /// Renders one path component with its slice suffix and any index. SliceAccessModifier "x3"
    /// adds ".%X3", because the first letter is upper-cased.
    /// </summary>
    private static string BuildComponentName(XElement comp)
    {
        var name = QuoteIfNeeded(comp.Attribute("Name")?.Value ?? "?");
        var sliceMod = comp.Attribute("SliceAccessModifier")?.Value;
        var bitSuffix = !string.IsNullOrEmpty(sliceMod)
            ? ".%" + char.ToUpperInvariant(sliceMod[0]) + sliceMod.Substring(1)
            : "";

        var children = comp.Elements().ToList();
        // A component without child elements is a plain name, such as "Speed" or "Word1.%X0" with
        // a slice.
        if (children.Count == 0)
            return name + bitSuffix;

        bool hasBrackets = children.Any(c =>
            c.Name.LocalName == "Token" &&
                (c.Attribute("Text")?.Value == "[" || c.Attribute("Text")?.Value == "]"));

        // If the children already contain "[" or "]" tokens, they are copied in order right after
        // the name, with Access children rendered as labels. Other child element types are
        // skipped.
        if (hasBrackets)
        {
            var sb = new StringBuilder(name);
            foreach (var child in children)
            {
                switch (child.Name.LocalName)
                {
                    case "Token":  sb.Append(child.Attribute("Text")?.Value ?? ""); break;
                    case "Access": sb.Append(BuildAccessLabel(child));  break;
                }
            }
            return sb.ToString() + bitSuffix;
        }

        // Without bracket tokens, each Access or Token child becomes one index, joined by commas.
        // Two local-variable accesses i and j give "Arr[#i,#j]".
        var indexParts = new List<string>();
        foreach (var c in children)
        {
            if (c.Name.LocalName == "Access") indexParts.Add(BuildAccessLabel(c));
            else if (c.Name.LocalName == "Token") indexParts.Add(c.Attribute("Text")?.Value ?? "");
        }
        if (indexParts.Count > 0)
            return name + "[" + string.Join(",", indexParts) + "]" + bitSuffix;
        return name + bitSuffix;
    }


    /// <summary>
    /// Works in three passes. The Parts pass gives each element with a UId a label, operands in
    /// accessMap and boxes, calls, contacts and coils in partMap. The Wires pass records what feeds
    /// each part pin and which operands each output pin drives. The output pass then prints each
    /// part in Parts order, followed by its input and output pin lines.
    /// </summary>
    public static string RenderFlgNet(XElement flgNet)
    {
        var parts = flgNet.Elements().FirstOrDefault(e => e.Name.LocalName == "Parts");
        var wires = flgNet.Elements().FirstOrDefault(e => e.Name.LocalName == "Wires");
        if (parts == null) return "(empty network)";

        // The two maps are kept apart because wire IdentCon endpoints refer to operand accesses,
        // while NameCon endpoints refer to pins of parts.
        var accessMap = new Dictionary<string, string>();   // UId -> label
        var partMap = new Dictionary<string, string>();     // UId -> label

        // ordered list of (uid, label) for header printing
        var headerPartOrder = new List<(string uid, string label)>();

        // Negated input pins per part: partUId -> set of pin names
        var negatedBodyConns = new Dictionary<string, HashSet<string>>();

        foreach (var el in parts.Elements())
        {
            var uid = el.Attribute("UId")?.Value;
            // Parts without a UId cannot be wired, so they are skipped entirely.
            if (uid == null) continue;
            switch (el.Name.LocalName)
            {
                case "Access":
                    accessMap[uid] = BuildAccessLabel(el);
                    break;
                // Call headers combine the callee name, its BlockType and the instance path; with
                // an instance DB this gives something like "CALL Mixer (FB)  [MixerDB]".
                case "Call":
                    // Header: "CALL <name> (<kind>)  [<instance>]".
                    var callInfo = el.Elements().FirstOrDefault(e => e.Name.LocalName == "CallInfo");
                    string calledName = callInfo?.Attribute("Name")?.Value ?? "?";
                    string calledKind = callInfo?.Attribute("BlockType")?.Value ?? "";
                    var instForCallee = callInfo?.Elements().FirstOrDefault(e => e.Name.LocalName == "Instance");
                    string? calleePath = null;
                    if (instForCallee != null)
                    {
                        // The instance path joins every Component descendant, writing "?" for
                        // unnamed ones. If no components exist, it uses the Instance's own Name
                        // attribute, which may still be null and then omits the bracket.
                        var callParts = instForCallee.Descendants()
                            .Where(e => e.Name.LocalName == "Component")
                            .Select(c => c.Attribute("Name")?.Value ?? "?");
                        calleePath = string.Join(".", callParts);
                        if (string.IsNullOrEmpty(calleePath))
                            calleePath = instForCallee.Attribute("Name")?.Value;
                    }

                    var paramEntries = new List<string>();
                    foreach (var p in callInfo?.Elements().Where(e => e.Name.LocalName == "Parameter") ?? Enumerable.Empty<XElement>())
                    {
                        var pName = p.Attribute("Name")?.Value;
                        var pSection = p.Attribute("Section")?.Value;
                        var pType = p.Attribute("Type")?.Value;
                        if (pName == null) continue;
                        paramEntries.Add($"{pSection ?? "?"}: {pName} : {pType ?? "?"}");
                    }

                    string header = calleePath != null
                        ? $"CALL {calledName} ({calledKind})  [{calleePath}]"
                        : $"CALL {calledName} ({calledKind})";
                    partMap[uid] = header;
                    headerPartOrder.Add((uid, header));
                    if (paramEntries.Count > 0)
                        partMap[uid + "::params"] = string.Join(", ", paramEntries);
                    break;
                // Box parts: the raw Name is mapped through PartNameMap case-insensitively, then
                // template values, the instance and a disabled-ENO marker are appended. "Add" with
                // TemplateValue "Int" becomes "ADD<Int>", and "TON" with instance T1 becomes "TON
                // (On-delay)  [T1]".
                case "Part":
                    var pName2 = el.Attribute("Name")?.Value ?? "?";
                    var pType2 = el.Attribute("Version")?.Value;
                    var pEno2  = el.Attribute("DisabledENO")?.Value;
                    var pRich2 = PartNameMap.TryGetValue(pName2, out var rich2) ? rich2 : pName2;

                    // Template values other than "Card" are appended to the label.
                    var tplarityList = new List<string>();
                    foreach (var tv in el.Elements().Where(e => e.Name.LocalName == "TemplateValue"))
                    {
                        var tvName = tv.Attribute("Name")?.Value;
                        var tvVal  = tv.Value?.Trim();
                        if (tvName == "Card") continue;
                        if (!string.IsNullOrEmpty(tvVal)) tplarityList.Add(tvVal);
                    }

                    // Timers/counters/FBs carry their instance under an inline Instance child.
                    var inlineInst = el.Elements().FirstOrDefault(e => e.Name.LocalName == "Instance");
                    string? instPath = null;
                    if (inlineInst != null)
                    {
                        var instPathParts = inlineInst.Descendants()
                            .Where(e => e.Name.LocalName == "Component")
                            .Select(c => c.Attribute("Name")?.Value ?? "?");
                        instPath = string.Join(".", instPathParts);
                    }

                    // Input-side <Negated Name="cfgName"/> children; each negated pin
                    // is marked in the connections section below.
                    var negatedConnsSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var nConn in el.Elements().Where(e => e.Name.LocalName == "Negated"))
                    {
                        var nName = nConn.Attribute("Name")?.Value;
                        if (nName != null) negatedConnsSet.Add(nName);
                    }
                    if (negatedConnsSet.Count > 0)
                        negatedBodyConns[uid] = negatedConnsSet;

                    // Build final label by appending parts.
                    var labelSb = new System.Text.StringBuilder(pRich2);
                    if (tplarityList.Count > 0)
                        labelSb.Append($"<{string.Join(", ", tplarityList)}>");
                    if (instPath != null)
                        labelSb.Append($"  [{instPath}]");
                    // Only the exact string "true" adds the marker; any other value, or no
                    // attribute, leaves the label unchanged.
                    if (pEno2 == "true")
                        labelSb.Append("  [ENO off]");

                    var partHeader = labelSb.ToString();
                    partMap[uid] = partHeader;
                    headerPartOrder.Add((uid, partHeader));
                    break;
                // Block parts are labeled by their CallInfo Name, then a lowercase "type"
                // attribute, then the fixed text "BLOCK".
                case "Block":
                    var blkInfo = el.Elements().FirstOrDefault(e => e.Name.LocalName == "CallInfo");
                    var blkName = blkInfo?.Attribute("Name")?.Value
                                ?? el.Attribute("type")?.Value
                                ?? "BLOCK";
                    partMap[uid] = blkName;
                    headerPartOrder.Add((uid, blkName));
                    break;
                // Contacts show their operand inline, with "--[/]--" when any Negated child is
                // present and "--[ ]--" otherwise.
                case "Contact":
                    var contactOp = BuildInlineOperandLabel(el);
                    bool isNegated = el.Elements().Any(e => e.Name.LocalName == "Negated");
                    var contactHeader = isNegated ? "--[/]--  " + contactOp : "--[ ]--  " + contactOp;
                    partMap[uid] = contactHeader;
                    headerPartOrder.Add((uid, contactHeader));
                    break;
                case "Coil":
                    var coilOp = BuildInlineOperandLabel(el);
                    bool isSCoil = el.Elements().Any(e => e.Name.LocalName == "SetCoil");
                    bool isRCoil = el.Elements().Any(e => e.Name.LocalName == "ResetCoil");
                    // A SetCoil child wins over a ResetCoil child; a coil with neither renders as
                    // "( )".
                    var coilType = isSCoil ? "(S)" : isRCoil ? "(R)" : "( )";
                    var coilHeader = "--" + coilType + "--  " + coilOp;
                    partMap[uid] = coilHeader;
                    headerPartOrder.Add((uid, coilHeader));
                    break;
            }
        }

        // Parse wires for endpoint names
        var wireMap = new Dictionary<string, string>();
        var wireDest = new Dictionary<string, List<string>>();
        // In each wire the first child is the source and every later child is a destination; wires
        // with fewer than two children carry no connection and are skipped.
        if (wires != null)
        {
            foreach (var wire in wires.Elements().Where(e => e.Name.LocalName == "Wire"))
            {
                var conns = wire.Elements().ToList();
                if (conns.Count < 2) continue;
                string src = EndpointLabel(conns[0], accessMap, partMap);
                foreach (var dst in conns.Skip(1))
                {
                    if (dst.Name.LocalName == "NameCon")
                    {
                        var uid2 = dst.Attribute("UId")?.Value;
                        var name = dst.Attribute("Name")?.Value ?? "";
                        // Pins fed by the power rail or an open connection get no input line. A
                        // later wire to the same "uid::pin" key overwrites the earlier source.
                        if (uid2 != null && src != "POWER" && src != "(open)")
                            wireMap[uid2 + "::" + name] = src;
                    }
                    else if (dst.Name.LocalName == "IdentCon")
                    {
                        // An output pin flows to an operand; record it under the source pin.
                        var destUid = dst.Attribute("UId")?.Value;
                        // Output-to-operand links are recorded only when the destination is a
                        // known operand and the wire's source is a part pin. One pin may drive
                        // several operands, so they collect in a list.
                        if (destUid != null && accessMap.TryGetValue(destUid, out var destLabel))
                        {
                            if (conns[0].Name.LocalName == "NameCon")
                            {
                                var srcUid = conns[0].Attribute("UId")?.Value;
                                var srcCfg = conns[0].Attribute("Name")?.Value ?? "";
                                if (srcUid != null)
                                {
                                    var srcKey = srcUid + "::" + srcCfg;
                                    if (!wireDest.ContainsKey(srcKey)) wireDest[srcKey] = new List<string>();
                                    wireDest[srcKey].Add(destLabel);
                                }
                            }
                        }
                    }
                }
            }
        }

        // Build final text
        var sb = new StringBuilder();
        // Operands never get their own lines; they appear only as wire ends. Keys are matched on
        // uid plus "::", so UId "2" does not pick up the pins of UId "21".
        foreach (var (uid, label) in headerPartOrder)
        {
            sb.Append($"  {label}").Append('\n');

            foreach (var kv in wireMap
                .Where(k => k.Key.StartsWith(uid + "::"))
                .OrderBy(k => k.Key))
            {
                var cfg = kv.Key.Substring(uid.Length + 2);
                // Enable pins are left out of the listing; every other input prints as "      ←
                // .in1 = #Start", with " [NOT]" added after the pin when it is negated.
                if (cfg == "en" || cfg == "eno") continue;
                bool isNeg = negatedBodyConns.TryGetValue(uid, out var negSet) && negSet.Contains(cfg);
                var neg = isNeg ? " [NOT]" : "";
                sb.Append($"      {'←'} .{cfg}{neg} = {kv.Value}").Append('\n');
            }
            foreach (var kv in wireDest
                .Where(k => k.Key.StartsWith(uid + "::"))
                .OrderBy(k => k.Key))
            {
                // Outputs print one line per driven operand, such as "      → .Q = #Done", again
                // skipping en and eno.
                var cfg = kv.Key.Substring(uid.Length + 2);
                if (cfg == "en" || cfg == "eno") continue;
                foreach (var dstLabel in kv.Value)
                    sb.Append($"      {'→'} .{cfg} = {dstLabel}").Append('\n');
            }
        }

        // Networks whose Parts hold no box, call, block, contact or coil produce "(empty
        // network)".
        return sb.Length > 0 ? sb.ToString().TrimEnd() : "(empty network)";
    }

    /// <summary>
    /// Turns a wire endpoint into text: rail and open ends get fixed names, operands get their
    /// access label, and part pins get a short part name plus the pin. Any other element kind
    /// returns its element name.
    /// </summary>
    private static string EndpointLabel(XElement ep,
        Dictionary<string, string> accessMap, Dictionary<string, string> partLabels)
    {
        switch (ep.Name.LocalName)
        {
            case "Powerrail": return "POWER";
            case "OpenCon": return "(open)";
            case "IdentCon":
                var iUid = ep.Attribute("UId")?.Value;
                return iUid != null && accessMap.TryGetValue(iUid, out var l) ? l : "?";
            case "NameCon":
                var nUid = ep.Attribute("UId")?.Value;
                var pName = ep.Attribute("Name")?.Value ?? "";
                // A part label "TON (On-delay)  [T1]" with pin "Q" gives "TON.Q". A contact label
                // such as "--[ ]--  #Start" is trimmed and kept whole, giving "--[ ]--
                // #Start.out". An unknown UId gives "?.pin".
                if (nUid != null && partLabels.TryGetValue(nUid, out var pLabel))
                {
                    // First word of the part label, cut at '(', '[' or a space; contact and coil
                    // labels are kept whole.
                    var shortPart = pLabel.StartsWith("--")
                        ? pLabel.Trim()
                        : pLabel.Split('(', '[', ' ')[0].Trim();
                    return $"{shortPart}.{pName}";
                }
                return "?." + pName;
            default: return ep.Name.LocalName;
        }
    }

    /// <summary>
    /// Finds a contact's or coil's operand. It first uses the Symbol's direct Components, formatted
    /// with quoting and slices, and adds '#' when the first Access is LocalVariable. It then falls
    /// back to the raw names of all Component descendants, then to the first Name element, then to
    /// "?".
    /// </summary>
    private static string BuildInlineOperandLabel(XElement part)
    {
        var sym = part.Descendants().FirstOrDefault(e => e.Name.LocalName == "Symbol");
        if (sym != null)
        {
            var scope = part.Descendants().FirstOrDefault(e => e.Name.LocalName == "Access")
                ?.Attribute("Scope")?.Value;
            var symNames = sym.Elements().Where(e => e.Name.LocalName == "Component")
                .Select(c => BuildComponentName(c)).ToList();
            if (symNames.Any())
            {
                var joined = string.Join(".", symNames);
                return scope == "LocalVariable" ? "#" + joined : joined;
            }
        }

        var compNames = part.Descendants().Where(e => e.Name.LocalName == "Component")
            .Select(c => c.Attribute("Name")?.Value ?? "?").ToList();
        if (compNames.Any()) return string.Join(".", compNames);

        return part.Descendants().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value ?? "?";
    }

    /// <summary>
    /// Walks all descendants in document order. StmText and Statement elements become trimmed
    /// lines, and each StlStatement becomes one space-separated line of its tokens and operand
    /// labels, with empty and "?" entries dropped.
    /// </summary>
    private static string RenderSTL(XElement stl)
    {
        var sb = new StringBuilder();
        foreach (var el in stl.Descendants())
        {
            if (el.Name.LocalName == "StmText" || el.Name.LocalName == "Statement")
                sb.Append(el.Value?.Trim()).Append('\n');
            // An StlStatement is one line: its tokens' Text and its operands' access labels.
            else if (el.Name.LocalName == "StlStatement")
                sb.Append(string.Join(" ", el.Elements()
                    .Select(e => e.Name.LocalName == "StlToken" ? e.Attribute("Text")?.Value : e.Name.LocalName == "Access" ? BuildAccessLabel(e) : null)
                    .Where(t => !string.IsNullOrEmpty(t) && t != "?"))).Append('\n');
            else if (el.Name.LocalName == "Access" && el.Parent?.Name.LocalName != "StlStatement")
            {
                var access = BuildAccessLabel(el);
                if (!string.IsNullOrEmpty(access) && access != "?")
                    sb.Append(access);
            }
        }
        // When nothing was recognized, the trimmed text content of the whole element is returned,
        // and "(empty)" only if that is unavailable.
        return sb.Length > 0 ? sb.ToString().TrimEnd() : stl.Value?.Trim() ?? "(empty)";
    }

    /// <summary>
    /// Returns the default for null, empty or non-integer input, so "abc" with default 1 yields 1.
    /// </summary>
    private static int ParseInt(string? s, int def) => int.TryParse(s, out int v) ? v : def;

    /// <summary>
    /// Normalizes CRLF to LF, turns whitespace-only lines into empty ones and keeps at most two
    /// empty lines in a row. Five blank lines between statements shrink to two, and the counter
    /// resets at each non-empty line.
    /// </summary>
    private static string NormalizeNewlines(string s)
    {
        var lines = s.Replace("\r\n", "\n").Split('\n');
        var result = new List<string>();
        int consecutiveEmpty = 0;
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                consecutiveEmpty++;
                if (consecutiveEmpty <= 2) result.Add("");
            }
            else
            {
                consecutiveEmpty = 0;
                result.Add(line);
            }
        }
        return string.Join("\n", result);
    }

    // Siemens PartName -> readable label (extend as new opcodes show up in the wild).
    // Keys cover LAD/FBD/SIC boolean ops, comparators, arithmetic, DCB primitives and
    // classic S7 timers/counters; anything not listed falls through to the raw name.
    private static readonly Dictionary<string, string> PartNameMap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // boolean / control flow
            { "A",       "AND"    },
            { "O",       "OR"     },
            { "Not",     "NOT"    },
            { "Xor",     "XOR"    },
            // comparators
            { "Eq",      "=="     },
            { "Ne",      "<>"     },
            { "Gt",      ">"      },
            { "Ge",      ">="     },
            { "Lt",      "<"      },
            { "Le",      "<="     },
            // arithmetic
            { "Add",     "ADD"    },
            { "Sub",     "SUB"    },
            { "Mul",     "MUL"    },
            { "Div",     "DIV"    },
            { "Mod",     "MOD"    },
            { "Neg",     "NEG"    },
            { "Abs",     "ABS"    },
            // coils / contacts (reaching parts with Version/InstanceType)
            { "Coil",    "COIL"   },
            { "SCoil",   "SET_COIL" },
            { "RCoil",   "RESET_COIL" },
            { "Contact", "CONTACT"  },
            // S7 timers
            { "Rs",      "RS (Reset-dominant)"   },
            { "Sr",      "SR (Set-dominant)"     },
            { "TON",     "TON (On-delay)"        },
            { "TOF",     "TOF (Off-delay)"       },
            { "TP",      "TP (Pulse)"            },
            { "TONR",    "TONR (Retentive on-delay)" },
            // S7 counters
            { "CTU",     "CTU (Count up)"        },
            { "CTD",     "CTD (Count down)"      },
            { "CTUD",    "CTUD (Count up/down)"  },
            // data ops
            { "Move",    "MOVE"   },
            { "Convert", "CONVERT" },
            { "Swap",    "SWAP"   },
            { "PBox",    "P_TRIG (Pos edge)"     },
            { "NBox",    "N_TRIG (Neg edge)"     },
            { "Sel",     "SEL (Select)" },
            { "Mux",     "MUX (Multiplex)" },
            { "Limit",   "LIMIT" },
            { "Min",     "MIN" },
            { "Max",     "MAX" },
            // SIC / SCL instruction aliases (appear as <Instruction Name="..."/> in some dumps)
            { "Jmp",     "JMP"    },
            { "Jmpn",    "JMPN"   },
            { "Label",   "LABEL"  },
            { "Ret",     "RET"    },
        };
}
