/*
 * Loads a SIMATIC XML export into an XDocument and reads the block element's header, interface and
 * object list into cached lists that the rest of the class serves. Load and FromXml both run Parse
 * once: it picks the block element, reads header and interface from its AttributeList, then fills
 * either tags or networks from its ObjectList depending on whether the element name contains
 * "Tags". Header edits change both the XML tree and the cached field list and set IsDirty, which
 * SaveAs clears after writing the same tree back out. Exceptions raised inside Parse are kept in
 * ParseError instead of reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace JalroLin.Models;

public class SimaticMlDocument
{
    private XDocument _doc;
    private string _filePath;
    /// <summary>
    /// A name found in this shared set is skipped entirely by ParseHeader, so it neither enters the
    /// field list nor sets Name, Number or Language.
    /// </summary>
    private static readonly HashSet<string> VolatileFieldNames = JalroLin.Services.VolatileFields.Names;
    private List<SimaticField> _headerFields = new();
    private List<SimaticSection> _sections = new();
    private List<SimaticNetwork> _networks = new();
    private List<SimaticTag> _tags = new();

    /// <summary>
    /// Private so that instances only come from Load or FromXml, both of which run Parse before
    /// returning.
    /// </summary>
    private SimaticMlDocument() { }

    public static SimaticMlDocument Load(string filePath)
    {
        // PreserveWhitespace keeps whitespace text nodes in the tree, which is why values are
        // trimmed wherever they are read below.
        var doc = new SimaticMlDocument { _filePath = filePath, _doc = XDocument.Load(filePath, LoadOptions.PreserveWhitespace) };
        doc.Parse();
        return doc;
    }

    /// <summary>
    /// Parses Simatic XML content directly from an in-memory string.
    /// Avoids re-reading from disk.
    /// </summary>
    public static SimaticMlDocument FromXml(string xml, string virtualPath = null)
    {
        // virtualPath may be null; FileName is then null and Save throws until SaveAs supplies a
        // path.
        var doc = new SimaticMlDocument { _filePath = virtualPath, _doc = XDocument.Parse(xml, LoadOptions.PreserveWhitespace) };
        doc.Parse();
        return doc;
    }

    // ─── Properties ───
    public string FilePath => _filePath;
    public string FileName => _filePath == null ? null : System.IO.Path.GetFileName(_filePath);
    public string BlockType { get; private set; }
    public string FullBlockType { get; private set; }
    public string Name { get; private set; }
    public string Number { get; private set; }
    public string Language { get; private set; }
    public string ParseError { get; private set; }
    public bool IsDirty { get; private set; }
    public IReadOnlyList<SimaticField> HeaderFields => _headerFields;
    public IReadOnlyList<SimaticSection> Sections => _sections;
    public IReadOnlyList<SimaticNetwork> Networks => _networks;
    public IReadOnlyList<SimaticTag> Tags => _tags;
    public XDocument RawDocument => _doc;

    // ─── Header convenience properties ───
    public string HeaderAuthor => GetHeaderValue("HeaderAuthor");
    public string HeaderVersion => GetHeaderValue("HeaderVersion");
    public string HeaderFamily => GetHeaderValue("HeaderFamily");

    public string Title
    {
        get
        {
            // The checks run in order, so a FullBlockType containing both "Tags" and "Types"
            // becomes TagTable. For example FullBlockType "SW.Blocks.FB" with Name "Motor" keeps
            // type "FB" and gives "FB  Motor".
            var type = BlockType ?? "Block";
            if (FullBlockType is not null)
            {
                if (FullBlockType.Contains("Tags")) type = "TagTable";
                else if (FullBlockType.Contains("Types")) type = "UDT";
                else if (FullBlockType.Contains("WatchAndForce")) type = "WatchTable";
            }
            return !string.IsNullOrEmpty(Name) ? $"{type}  {Name}" : type;
        }
    }

    public string Subtitle
    {
        get
        {
            // Tag tables carry no number or language, so the count of parsed tags is shown
            // instead.
            if (FullBlockType is not null && FullBlockType.Contains("Tags"))
                return $"{_tags.Count} tags  ·  {FileName}";
            return $"#{Number}  ·  {Language}  ·  {FileName}";
        }
    }

    // ─── Header mutation ───

    public string GetHeaderValue(string fieldName)
    {
        // Reads the cached list rather than the XML, so it only sees names ParseHeader kept or
        // SetHeaderValue added; returns null when the field is absent.
        return _headerFields.FirstOrDefault(f =>
            f.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase))?.Value;
    }

    /// <summary>
    /// Writes to the first AttributeList child whose local name matches case-insensitively, or
    /// appends a new element named exactly fieldName. Returns false when there is no AttributeList
    /// or when the trimmed old and new values are equal, e.g. stored " 1 " and new "1" count as
    /// unchanged and nothing is written. The XML receives the value as given, while the cache
    /// receives the trimmed one.
    /// </summary>
    public bool SetHeaderValue(string fieldName, string newValue)
    {
        var attrList = GetBlockElement()?.Element("AttributeList");
        if (attrList is null) return false;

        // Find the element (case-insensitive)
        var element = attrList.Elements().FirstOrDefault(e =>
            e.Name.LocalName.Equals(fieldName, StringComparison.OrdinalIgnoreCase));

        if (element != null)
        {
            if (element.Value?.Trim() == newValue?.Trim()) return false;
            element.Value = newValue ?? "";
        }
        else
        {
            // Constructing the XElement throws if fieldName is not a valid XML name.
            attrList.Add(new XElement(fieldName, newValue ?? ""));
        }

        // Update cached header field
        var hf = _headerFields.FirstOrDefault(f => f.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
        // Keeps the cache in step with the XML so GetHeaderValue and the text output show the edit
        // without reparsing.
        if (hf != null) hf.Value = newValue?.Trim() ?? "";
        else _headerFields.Add(new SimaticField { Name = fieldName, Value = newValue?.Trim() ?? "" });

        // Update Name/Number if that's what changed
        if (fieldName == "Name") Name = newValue?.Trim();
        if (fieldName == "Number") Number = newValue?.Trim();
        if (fieldName == "ProgrammingLanguage") Language = newValue?.Trim();

        IsDirty = true;
        return true;
    }

    /// <summary>
    /// Deletes the first matching XML element and every cached field with that name, both
    /// case-insensitively. Returns false, leaving IsDirty untouched, when there is no AttributeList
    /// or no such element.
    /// </summary>
    public bool RemoveHeaderField(string fieldName)
    {
        var attrList = GetBlockElement()?.Element("AttributeList");
        if (attrList is null) return false;

        var element = attrList.Elements().FirstOrDefault(e =>
            e.Name.LocalName.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
        if (element == null) return false;

        element.Remove();
        _headerFields.RemoveAll(f => f.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
        IsDirty = true;
        return true;
    }

    // ─── Variable access ───

    public SimaticVariable FindVariable(string name)
    {
        // Searches sections in order and returns the first case-insensitive name match; nested
        // struct members are found too because they were flattened into the same lists. Returns
        // null when nothing matches.
        foreach (var section in _sections)
        {
            foreach (var v in section.Variables)
            {
                if (v.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return v;
            }
        }
        return null;
    }

    public IReadOnlyList<SimaticVariable> GetSectionVariables(string sectionName)
    {
        var section = _sections.FirstOrDefault(s =>
            s.Name.Equals(sectionName, StringComparison.OrdinalIgnoreCase));
        // An unknown section yields an empty array instead of null, so callers can enumerate the
        // result directly.
        return section?.Variables ?? Array.Empty<SimaticVariable>();
    }

    // ─── Network access ───

    public string GetNetworkContent(int index)
    {
        // index is zero-based into the list, while each network's Index starts at 1, so "Network
        // 1" sits at index 0.
        if (index < 0 || index >= _networks.Count) return null;
        return _networks[index].RenderedContent;
    }

    public XElement GetNetworkSourceElement(int index)
    {
        if (index < 0 || index >= _networks.Count) return null;
        return _networks[index].SourceElement;
    }

    // ─── Save ───

    public void Save()
    {
        // Documents built by FromXml without a virtualPath have no path to save to.
        if (_filePath == null) throw new InvalidOperationException("No file path set. Use SaveAs() instead.");
        SaveAs(_filePath);
    }

    public void SaveAs(string path)
    {
        // Writes the whole tree, including every element Parse never read, and then makes that
        // path the new FilePath.
        _doc.Save(path, SaveOptions.None);
        _filePath = path;
        IsDirty = false;
    }

    /// <summary>
    /// Returns the full Simatic XML as string (for in-memory editing).
    /// </summary>
    public string ToXmlString()
    {
        return _doc.ToString(SaveOptions.None);
    }

    // ─── Text Output ───

    /// <summary>
    /// Generates a human-readable text summary.
    /// </summary>
    public string ToTextSummary()
    {
        // Builds a list of lines and joins them with the platform newline; each block is emitted
        // only when its list is non-empty.
        var lines = new List<string>();
        lines.Add($"=== {BlockType} {Name} (#{Number}) ===");
        lines.Add($"Language: {Language}");
        lines.Add($"File: {FileName}");
        lines.Add("");

        if (_headerFields.Count > 0)
        {
            lines.Add("── Header ──");
            foreach (var f in _headerFields) lines.Add($"  {f.Name}: {f.Value}");
            lines.Add("");
        }

        if (_sections.Count > 0)
        {
            lines.Add("── Interface ──");
            foreach (var section in _sections)
            {
                lines.Add($"  [{section.Name}]");
                foreach (var v in section.Variables)
                {
                    // Variables start two levels in, below the section label, and each Depth adds
                    // two spaces: Depth 0 gives four spaces, Depth 1 gives six.
                    var indent = new string(' ', (v.Depth + 2) * 2);
                    // Start value and comment are appended only when present, e.g. "Speed : Int :=
                    // 0  // setpoint" or just "Speed : Int".
                    var sv = string.IsNullOrEmpty(v.StartValue) ? "" : $" := {v.StartValue}";
                    var cm = string.IsNullOrEmpty(v.Comment) ? "" : $"  // {v.Comment}";
                    lines.Add($"{indent}{v.Name} : {v.Datatype}{sv}{cm}");
                }
            }
            lines.Add("");
        }

        if (_networks.Count > 0)
        {
            lines.Add("── Networks ──");
            foreach (var net in _networks)
            {
                var title = string.IsNullOrEmpty(net.Title) ? $"Network {net.Index}" : $"Network {net.Index}: {net.Title}";
                lines.Add($"  {title}  [{net.Language}]");
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Returns the complete text dump including all network logic.
    /// </summary>
    public string ToFullTextDump()
    {
        var lines = new List<string>();
        // Begins with the full summary, so networks appear twice: first as a title list, then with
        // their rendered content.
        lines.Add(ToTextSummary());
        lines.Add("");

        if (_networks.Count > 0)
        {
            lines.Add("══ Full Network Content ══");
            foreach (var net in _networks)
            {
                lines.Add("");
                var header = !string.IsNullOrEmpty(net.Title)
                    ? $"── Network {net.Index}: {net.Title} ──"
                    : $"── Network {net.Index} ──";
                lines.Add(header);
                if (!string.IsNullOrEmpty(net.Comment))
                    lines.Add($"// {net.Comment}");
                // ParseNetworks already sets a value for every network; the fallback also covers a
                // null left in RenderedContent.
                lines.Add(net.RenderedContent ?? "(empty)");
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    // ─── Parsing ───

    private void Parse()
    {
        // An exception in any step below is stored in ParseError, and whatever was set before it
        // stays; the caller still receives the document object.
        try
        {
            var blockElement = GetBlockElement();
            if (blockElement is null) { ParseError = "No block element found in document."; BlockType = "Unknown"; return; }

            var fullType = blockElement.Name.LocalName;
            FullBlockType = fullType;
            // Keeps only the part after the last dot, e.g. "SW.Blocks.OB" gives "OB"; a name
            // without a dot is used whole.
            BlockType = fullType.Contains('.') ? fullType.Substring(fullType.LastIndexOf('.') + 1) : fullType;

            var attrList = blockElement.Element("AttributeList");
            if (attrList is not null)
            {
                ParseHeader(attrList);
                ParseInterface(attrList);
            }

            var objList = blockElement.Element("ObjectList");
            if (objList is not null)
            {
                // Element names containing "Tags" hold tag entries rather than compile units, so
                // only one of the two lists is filled.
                if (FullBlockType != null && FullBlockType.Contains("Tags"))
                    ParseTags(objList);
                else
                    ParseNetworks(objList);
            }
        }
        catch (Exception ex) { ParseError = ex.Message; }
    }

    /// <summary>
    /// Skips the Interface element and the volatile names, and only stores children without child
    /// elements, so elements with nested content stay out of the field list but can still set Name,
    /// Number or Language.
    /// </summary>
    private void ParseHeader(XElement attrList)
    {
        _headerFields.Clear();
        foreach (var child in attrList.Elements())
        {
            var name = child.Name.LocalName;
            if (name == "Interface" || VolatileFieldNames.Contains(name)) continue;

            if (name == "Name") Name = child.Value?.Trim();
            if (name == "Number") Number = child.Value?.Trim();
            if (name == "ProgrammingLanguage") Language = child.Value?.Trim();
            if (!child.HasElements)
                _headerFields.Add(new SimaticField { Name = name, Value = child.Value?.Trim() ?? "" });
        }
    }

    private void ParseInterface(XElement attrList)
    {
        _sections.Clear();
        var iface = attrList.Element("Interface");
        if (iface is null) return;

        foreach (var section in TopLevelSections(iface))
        {
            // The Name attribute cannot be missing here because TopLevelSections only yields
            // Section elements that have one.
            var st = new SimaticSection { Name = section.Attribute("Name").Value };
            FlattenMembers(section.Elements().Where(e => e.Name.LocalName == "Member"), st._variables, depth: 0);
            // Sections without any members are dropped, so an empty section does not show up in
            // the interface.
            if (st.Variables.Count > 0) _sections.Add(st);
        }
    }

    /// <summary>
    /// Yields the direct Section children of every top-level Sections wrapper.
    /// </summary>
    public static IEnumerable<XElement> TopLevelSections(XElement iface)
    {
        if (iface is null) return Enumerable.Empty<XElement>();
        // Matching is by LocalName, so elements match regardless of their XML namespace.
        return iface.Elements().Where(e => e.Name.LocalName == "Sections")
            .SelectMany(s => s.Elements())
            .Where(e => e.Name.LocalName == "Section" && e.Attribute("Name") != null);
    }

    /// <summary>
    /// Depth-first walk that adds each member before its children, so a struct's fields follow it
    /// directly with Depth one higher: member A holding B and C yields A(0), B(1), C(1). Nested
    /// members come from Sections/Section/Member when such a wrapper exists, otherwise from direct
    /// Member children.
    /// </summary>
    private void FlattenMembers(IEnumerable<XElement> members, List<SimaticVariable> target, int depth)
    {
        foreach (var member in members)
        {
            var name = member.Attribute("Name")?.Value ?? "";
            var datatype = member.Attribute("Datatype")?.Value ?? "";

            // Descendants is used, so the first StartValue and the first non-empty
            // MultiLanguageText anywhere below the member are taken, nested members included.
            string startValue = member.Descendants().FirstOrDefault(e => e.Name.LocalName == "StartValue")?.Value?.Trim();
            string comment = member.Descendants().Where(e => e.Name.LocalName == "MultiLanguageText")
                .Select(e => e.Value?.Trim()).FirstOrDefault(s => !string.IsNullOrEmpty(s));

            target.Add(new SimaticVariable
            {
                Name = name, Datatype = datatype, Depth = depth,
                Comment = comment, StartValue = startValue,
                Remanence = member.Attribute("Remanence")?.Value,
                Accessibility = member.Attribute("Accessibility")?.Value,
                BooleanAttributes = OwnBooleanAttributes(member),
                SourceElement = member
            });

            // Records whether a Sections wrapper was present so direct Member children are walked
            // only when it was absent.
            bool memberHasStruct = false;
            foreach (var structChild in member.Elements().Where(e => e.Name.LocalName == "Sections"))
            {
                memberHasStruct = true;
                foreach (var struct_ in structChild.Elements().Where(e => e.Name.LocalName == "Section"))
                    FlattenMembers(struct_.Elements().Where(e => e.Name.LocalName == "Member"), target, depth + 1);
            }
            if (!memberHasStruct)
                FlattenMembers(member.Elements().Where(e => e.Name.LocalName == "Member"), target, depth + 1);
        }
    }

    /// <summary>
    /// Collects a member's OWN boolean attributes, skipping the nested
    /// struct-member list, so attributes of nested members are not mixed in.
    /// </summary>
    public static Dictionary<string, bool> OwnBooleanAttributes(XElement member)
    {
        // Keys compare case-insensitively; only AttributeList elements directly under the member
        // are read, a later duplicate name overwrites an earlier one, and values that are not
        // true/false (in any case) are skipped.
        var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var attrList in member.Elements().Where(e => e.Name.LocalName == "AttributeList"))
        foreach (var attr in attrList.Elements().Where(e => e.Name.LocalName == "BooleanAttribute"))
        {
            var attrName = (string)attr.Attribute("Name");
            if (attrName == null) continue;
            if (bool.TryParse((attr.Value ?? "").Trim(), out var boolValue))
                result[attrName] = boolValue;
        }
        return result;
    }

    private void ParseNetworks(XElement objList)
    {
        _networks.Clear();
        int idx = 0;
        // Numbers networks 1, 2, 3 in document order over every ObjectList child whose name ends
        // with "CompileUnit", whatever other elements lie between them.
        foreach (var cu in objList.Elements().Where(e => e.Name.LocalName.EndsWith("CompileUnit")))
        {
            idx++;
            var net = new SimaticNetwork
            {
                Index = idx,
                Title = GetMlText(cu, "Title"),
                Comment = GetMlText(cu, "Comment"),
                Language = cu.Element("AttributeList")?.Element("ProgrammingLanguage")?.Value?.Trim() ?? Language ?? "",
                CompileUnitElement = cu,
                SourceElement = cu.Element("AttributeList")?.Element("NetworkSource")?.Elements().FirstOrDefault()
            };

            // Only units with a child under NetworkSource are passed to the renderer; the others
            // are shown as "(empty)".
            net.RenderedContent = net.SourceElement != null
                ? JalroLin.Services.XmlBlockRenderer.RenderCompileUnit(cu)
                : "(empty)";

            _networks.Add(net);
        }
    }

    private void ParseTags(XElement objList)
    {
        _tags.Clear();
        // Takes elements whose name contains "PlcTag" but not "Table", so the table element itself
        // is left out; tags without an AttributeList are skipped.
        foreach (var tag in objList.Elements().Where(e => e.Name.LocalName.Contains("PlcTag") && !e.Name.LocalName.Contains("Table")))
        {
            var attrList = tag.Element("AttributeList");
            if (attrList is null) continue;
            _tags.Add(new SimaticTag
            {
                Name = attrList.Element("Name")?.Value?.Trim() ?? "",
                LogicalAddress = attrList.Element("LogicalAddress")?.Value?.Trim() ?? "",
                DataTypeName = attrList.Element("DataTypeName")?.Value?.Trim() ?? "",
                Comment = attrList.Descendants().Where(e => e.Name.LocalName == "MultiLanguageText")
                    .Select(e => e.Value?.Trim()).FirstOrDefault(s => !string.IsNullOrEmpty(s))
            });
        }
    }

    /// <summary>
    /// The block is the first root child that is neither DocumentInfo nor Engineering; returns null
    /// for a document without a root or without such a child.
    /// </summary>
    private XElement GetBlockElement()
    {
        var root = _doc?.Root;
        if (root is null) return null;
        return root.Elements().FirstOrDefault(e =>
            e.Name.LocalName != "DocumentInfo" && e.Name.LocalName != "Engineering");
    }

    /// <summary>
    /// Returns the first non-empty trimmed Text found under any MultilingualText with the given
    /// CompositionName anywhere below parent, or an empty string when there is none.
    /// </summary>
    private static string GetMlText(XElement parent, string compositionName)
    {
        return parent.Descendants()
            .Where(e => e.Name.LocalName == "MultilingualText" &&
                        e.Attribute("CompositionName")?.Value == compositionName)
            .SelectMany(t => t.Descendants().Where(e => e.Name.LocalName == "Text"))
            .Select(e => e.Value?.Trim())
            .FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "";
    }
}

// ─── Data classes ───

public class SimaticField
{
    public string Name { get; set; }
    public string Value { get; set; }
    public override string ToString() => $"{Name} = {Value}";
}

public class SimaticSection
{
    public string Name { get; set; }
    /// <summary>
    /// Internal so FlattenMembers can fill the list while outside callers only get the read-only
    /// view.
    /// </summary>
    internal List<SimaticVariable> _variables = new();
    public IReadOnlyList<SimaticVariable> Variables => _variables;
}

public class SimaticVariable
{
    public string Name { get; set; }
    public string Datatype { get; set; }
    public string StartValue { get; set; }
    public string Comment { get; set; }
    public int Depth { get; set; }
    public string Remanence { get; set; }
    public string Accessibility { get; set; }
    public Dictionary<string, bool> BooleanAttributes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Refers back into the loaded XDocument, so changes made through it are written out by Save.
    /// </summary>
    internal XElement SourceElement { get; set; }

    public string Indent => new string(' ', Depth * 2);
    public string DisplayName => Indent + Name;
}

public class SimaticNetwork
{
    public int Index { get; set; }
    public string Title { get; set; }
    public string Comment { get; set; }
    public string Language { get; set; }
    public string RenderedContent { get; set; }
    /// <summary>
    /// Also refers back into the loaded tree; SourceElement is the first child of the unit's
    /// NetworkSource, or null when it has none.
    /// </summary>
    internal XElement CompileUnitElement { get; set; }
    internal XElement SourceElement { get; set; }

    public string DisplayTitle => !string.IsNullOrEmpty(Title)
        ? $"Network {Index}: {Title}"
        : $"Network {Index}";
}

public class SimaticTag
{
    public string Name { get; set; }
    public string LogicalAddress { get; set; }
    public string DataTypeName { get; set; }
    public string Comment { get; set; }
}
