/*
 * Builds SimaticML XML. PlcTagTable makes a tag table with one tag per row, each carrying a
 * multilingual comment. Document wraps any body in Document/Engineering after renumbering its IDs.
 * IDs come from one counter passed by ref through Comment, so they run sequentially across the
 * table, tags, texts and text items. Serialize is also used by AmlWriter.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace JalroLin.Core.Generation
{
    // SimaticML writer: I/Q rows -> PlcTagTable XML.
    //
    // Output is UTF-8, indented, without a BOM.
    public static class SimaticMlWriter
    {
        // Full document for one PLC tag table. The comment text goes into the first culture;
        // the other cultures get an empty Text element.
        public static string PlcTagTable(
            string tableName,
            IEnumerable<IoRow> tags,
            string engineeringVersion = "V21",
            IList<string> cultures = null)
        {
            // A null or empty culture list falls back to "en-US".
            cultures = cultures != null && cultures.Count > 0 ? cultures : new[] { "en-US" };
            // The table takes ID 0, and each later element takes the next value.
            int id = 0;

            var table = new XElement("SW.Tags.PlcTagTable",
                new XAttribute("ID", id++),
                new XElement("AttributeList", new XElement("Name", tableName)));
            var objects = new XElement("ObjectList");

            foreach (var row in tags)
            {
                // The tag takes the next ID, then its comment takes one ID plus one per culture.
                // With one culture: table 0, first tag 1, its text 2, its item 3, second tag 4.
                var tag = new XElement("SW.Tags.PlcTag",
                    new XAttribute("ID", id++),
                    new XAttribute("CompositionName", "Tags"),
                    new XElement("AttributeList",
                        new XElement("DataTypeName", row.DataType),
                        new XElement("ExternalAccessible", "true"),
                        new XElement("ExternalVisible", "true"),
                        new XElement("ExternalWritable", "true"),
                        new XElement("LogicalAddress", row.Address),
                        new XElement("Name", row.Name)));

                // comment as MultilingualText in the tag's own ObjectList
                tag.Add(new XElement("ObjectList", Comment(ref id, row.Comment, cultures)));
                objects.Add(tag);
            }
            table.Add(objects);
            return Document(engineeringVersion, table);
        }

        /// <summary>
        /// Advances the caller's counter past every ID it hands out. Text goes only into the first
        /// culture's item; if text is empty, every item gets an empty Text.
        /// </summary>
        internal static XElement Comment(ref int id, string text, IList<string> cultures)
        {
            var c = new XElement("MultilingualText",
                new XAttribute("ID", id++),
                new XAttribute("CompositionName", "Comment"));
            var items = new XElement("ObjectList");
            foreach (var culture in cultures)
            {
                items.Add(new XElement("MultilingualTextItem",
                    new XAttribute("ID", id++),
                    new XAttribute("CompositionName", "Items"),
                    new XElement("AttributeList",
                        new XElement("Culture", culture),
                        (!string.IsNullOrEmpty(text) && culture == cultures[0])
                            ? new XElement("Text", text)
                            : new XElement("Text"))));
            }
            c.Add(items);
            return c;
        }

        // Renumber ids as uppercase hex and wrap body in Document/Engineering.
        public static string Document(string engineeringVersion, XElement body)
        {
            // Rewrites decimal IDs as uppercase hex in place: 10 becomes "A" and 26 becomes "1A".
            // Every ID in body must parse as a decimal int, or int.Parse throws.
            foreach (var el in body.DescendantsAndSelf())
            {
                var id = el.Attribute("ID");
                if (id != null) id.Value = int.Parse(id.Value).ToString("X");
            }
            var doc = new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement("Document",
                    new XElement("Engineering", new XAttribute("version", engineeringVersion)),
                    body));
            return Serialize(doc);
        }

        internal static string Serialize(XDocument doc)
        {
            // UTF-8 without BOM, indented.
            var sb = new System.Text.StringBuilder();
            // Utf8StringWriter reports UTF-8, so the XML declaration says utf-8. A plain
            // StringWriter would report UTF-16.
            using (var w = System.Xml.XmlWriter.Create(new Utf8StringWriter(sb),
                new System.Xml.XmlWriterSettings { Indent = true, Encoding = new System.Text.UTF8Encoding(false) }))
            {
                // The using block disposes the writer, flushing its output into sb before sb is
                // read.
                doc.Save(w);
            }
            return sb.ToString();
        }

        private sealed class Utf8StringWriter : System.IO.StringWriter
        {
            public Utf8StringWriter(System.Text.StringBuilder sb) : base(sb) { }
            public override System.Text.Encoding Encoding => new System.Text.UTF8Encoding(false);
        }
    }
}
