using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace JalroLin.Core.Generation;

/// <summary>
/// Writes the I/O list as a Siemens SimaticML PlcTagTable — the shape TIA
/// exports for "Default tag table". Pure string in, string out (no Portal,
/// no disk) so it is testable on any platform (docs/io-list-design.md §2.3, §10).
/// </summary>
public static class SimaticMlWriter
{
    /// <summary>The whole Tags export document for one table.</summary>
    public static string PlcTagTable(string tableName, IEnumerable<IoRow> tags,
        string engineeringVersion = "V21", IList<string> cultures = null)
    {
        // A null or empty culture list falls back to en-US; the first culture always receives the
        // comment text.
        cultures = cultures is { Count: > 0 } ? cultures : new[] { "en-US" };
        // One counter numbers the table, each tag and each comment block and item, so every ID in
        // the document is unique and increases in document order.
        int id = 0;
        var table = new XElement("SW.Tags.PlcTagTable",
            new XAttribute("ID", id++),
            new XElement("AttributeList", new XElement("Name", tableName)));
        var objects = new XElement("ObjectList");
        foreach (var r in tags)
        {
            var tag = new XElement("SW.Tags.PlcTag",
                new XAttribute("ID", id++), new XAttribute("CompositionName", "Tags"),
                new XElement("AttributeList",
                    new XElement("DataTypeName", r.DataType),
                    new XElement("ExternalAccessible", "true"),
                    new XElement("ExternalVisible", "true"),
                    new XElement("ExternalWritable", "true"),
                    new XElement("LogicalAddress", r.Address),
                    new XElement("Name", r.Name)));
            // A tag with no comment still gets a text block with empty texts, one per culture.
            tag.Add(new XElement("ObjectList", Comment(ref id, r.Comment, cultures)));
            objects.Add(tag);
        }
        table.Add(objects);
        return Document(engineeringVersion, table);
    }

    /// <summary>A multilingual text block (tag/table comments or descriptions).</summary>
    internal static XElement Comment(ref int id, string text, IList<string> cultures)
    {
        var mt = new XElement("MultilingualText",
            new XAttribute("ID", id++), new XAttribute("CompositionName", "Comment"));
        var items = new XElement("ObjectList");
        foreach (var c in cultures)
            items.Add(new XElement("MultilingualTextItem",
                new XAttribute("ID", id++), new XAttribute("CompositionName", "Items"),
                new XElement("AttributeList",
                    new XElement("Culture", c),
                    string.IsNullOrEmpty(text) || c != cultures[0]
                        ? new XElement("Text")   // TIA exports empty culture texts as bare <Text/>
                        : new XElement("Text", text))));
        mt.Add(items);
        return mt;
    }

    /// <summary>
    /// Wraps a body in Document/Engineering and renders it indented as UTF-8
    /// without BOM, with every ID= attribute written in uppercase hex.
    /// </summary>
    public static string Document(string engineeringVersion, XElement body)
    {
        // IDs are built as decimals and turned into hex here, so 10 becomes "A" and 255 becomes
        // "FF"; an ID that is not a decimal integer makes int.Parse throw.
        foreach (var e in body.DescendantsAndSelf())
        {
            var a = e.Attribute("ID");
            if (a != null) a.Value = int.Parse(a.Value).ToString("X");
        }
        var doc = new XDocument(new XDeclaration("1.0", "utf-8", null),
            new XElement("Document",
                new XElement("Engineering", new XAttribute("version", engineeringVersion)),
                body));
        return Serialize(doc);
    }

    internal static string Serialize(XDocument doc)
    {
        var sb = new StringBuilder();
        // A plain StringWriter reports UTF-16, and XmlWriter would then put encoding="utf-16" in
        // the declaration; this override makes it say utf-8.
        var sw = new Utf8StringWriter(sb);
        var settings = new XmlWriterSettings
        {
            Indent = true,
            Encoding = new UTF8Encoding(false)   // no BOM
        };
        using (var xw = XmlWriter.Create(sw, settings))
            doc.Save(xw);
        return sb.ToString();
    }

    private sealed class Utf8StringWriter : StringWriter
    {
        public Utf8StringWriter(StringBuilder sb) : base(sb) { }
        /// <summary>
        /// Returns UTF-8 without a byte-order mark, matching the writer settings.
        /// </summary>
        public override Encoding Encoding => new UTF8Encoding(false);
    }
}
