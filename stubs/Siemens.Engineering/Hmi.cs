// STAND-IN (see Engineering.cs): a classic HMI, kept under Software/<HMI>/ as HmiTags/ (one
// SimaticML tag table per file) and Screens/ (one screen per file).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.HW;
using Siemens.Engineering.Hmi.Screen;
using Siemens.Engineering.Hmi.Tag;

namespace Siemens.Engineering.Hmi
{
    /// <summary>
    /// Only the tag and screen folders are kept here. The HmiTarget of TIA Portal Openness has
    /// more, such as screen templates, cycles and connections.
    /// </summary>
    public sealed class HmiTarget : Software
    {
        internal HmiTarget(DeviceItem item, string name) : base(item, name)
        {
            TagFolder = new TagSystemFolder(this);
            ScreenFolder = new ScreenSystemFolder(this);
        }

        public TagSystemFolder TagFolder { get; }
        public ScreenSystemFolder ScreenFolder { get; }

        internal override IEnumerable<KeyValuePair<string, StoredFolder>> Roots => new Dictionary<string, StoredFolder>
        {
            ["HmiTags"] = TagFolder, ["Screens"] = ScreenFolder,
        };
    }
}

namespace Siemens.Engineering.Hmi.Tag
{
    public sealed class TagSystemFolder : StoredFolder
    {
        /// <summary>Every HMI has this table; the host adds it when a project names none.</summary>
        internal const string DefaultTable = "Default tag table";

        internal TagSystemFolder(HmiTarget hmi) : base(hmi, "HMI tags")
        {
            TagTables = new TagTableComposition(this);
        }

        public TagTableComposition TagTables { get; }

        internal override string[] Accepts => new[] { "Hmi.Tag.TagTable" };
        internal override IEnumerable<StoredObject> Objects => TagTables;
        internal override StoredObject Add(string content, DateTime modified, string name) => TagTables.Add(new TagTable(this, content, modified));
        internal override void Remove(object item) => TagTables.Items.Remove(item as TagTable);

        internal override void Loaded()
        {
            if (TagTables.Find(DefaultTable) == null)
                Add(SimaticML.Document(new XElement("Hmi.Tag.TagTable", new XAttribute("ID", 0),
                    new XElement("AttributeList", new XElement("Name", DefaultTable)))), Software.Created, null);
        }
    }

    public sealed class TagTableComposition : StoredComposition<TagTable>
    {
        internal TagTableComposition(StoredFolder owner) : base(owner) { }
    }

    public sealed class TagTable : StoredObject
    {
        internal TagTable(StoredFolder folder, string content, DateTime modified) : base(folder, content, modified) { }

        public bool IsDefault => Name == TagSystemFolder.DefaultTable;
        public TagComposition Tags => new TagComposition(this);

        internal IEnumerable<XElement> TagElements(XElement root) => SimaticML.Descendants(root, "Hmi.Tag.Tag");

        /// <summary>Writes a changed copy of the table's document back as its content.</summary>
        internal void Edit(Action<XElement> change)
        {
            var doc = XDocument.Parse(Content);
            change(SimaticML.ObjectElement(doc));
            Replace(doc.Declaration + "\n" + doc.Root + "\n");
        }
    }

    /// <summary>The tags of one table, read from its document.</summary>
    public sealed class TagComposition : IEnumerable<Tag>
    {
        readonly TagTable _table;
        internal TagComposition(TagTable table) { _table = table; }

        IEnumerable<Tag> Tags => _table.TagElements(_table.Root).Select(e => new Tag(_table, e));
        public int Count => Tags.Count();
        public Tag Find(string name) => Tags.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<Tag> GetEnumerator() => Tags.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Reads one tag document (root Hmi.Tag.Tag) into this table; a tag of the same name here is replaced with Override.</summary>
        public IList<Tag> Import(FileInfo path, ImportOptions options)
        {
            if (!path.Exists) throw new FileNotFoundException("The file to import does not exist.", path.FullName);
            XElement tag;
            try { tag = SimaticML.ObjectElement(XDocument.Load(path.FullName)); }
            catch (System.Xml.XmlException ex) { throw new InvalidOperationException(path.Name + " is not a SimaticML document: " + ex.Message, ex); }
            if (tag == null || tag.Name.LocalName != "Hmi.Tag.Tag") throw new InvalidOperationException(path.Name + " holds no HMI tag (Hmi.Tag.Tag).");
            var name = SimaticML.Attribute(tag, "Name");
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException(path.Name + " names no tag.");
            var elsewhere = _table.Folder.AllObjects.OfType<TagTable>().FirstOrDefault(t => !ReferenceEquals(t, _table) && t.Tags.Find(name) != null);
            if (elsewhere != null) throw new InvalidOperationException("The HMI tag '" + name + "' already exists in " + elsewhere.Name + ".");
            if (Find(name) != null && (options & ImportOptions.Override) == 0)
                throw new InvalidOperationException("The HMI tag '" + name + "' already exists; import with ImportOptions.Override to replace it.");
            _table.Edit(root =>
            {
                _table.TagElements(root).Where(e => string.Equals(SimaticML.Attribute(e, "Name"), name, StringComparison.OrdinalIgnoreCase)).Remove();
                var list = SimaticML.Child(root, "ObjectList");
                if (list == null) root.Add(list = new XElement("ObjectList"));
                tag.SetAttributeValue("CompositionName", "Tags");
                list.Add(tag);
            });
            return new List<Tag> { Find(name) };
        }
    }

    /// <summary>An HMI tag. Its attributes are the values of its AttributeList and the names of its links.</summary>
    public sealed class Tag : EngineeringObject
    {
        internal Tag(TagTable table, XElement e) : base(table)
        {
            foreach (var a in SimaticML.Child(e, "AttributeList")?.Elements() ?? Enumerable.Empty<XElement>())
                Extra[a.Name.LocalName] = a.Value.Trim();
            foreach (var l in SimaticML.Child(e, "LinkList")?.Elements() ?? Enumerable.Empty<XElement>())
                Extra[l.Name.LocalName] = SimaticML.Child(l, "Name")?.Value.Trim() ?? "";
            Name = Extra.TryGetValue("Name", out var n) ? n : "";
            Extra.Remove("Name");
        }

        public string Name { get; }

        internal override void Changed()
        {
            var table = (TagTable)Parent;
            table.Edit(root =>
            {
                var e = table.TagElements(root).First(t => SimaticML.Attribute(t, "Name") == Name);
                foreach (var x in Extra)
                {
                    var attribute = SimaticML.Child(SimaticML.Child(e, "AttributeList"), x.Key);
                    if (attribute != null) attribute.Value = x.Value;
                    else { var link = SimaticML.Child(SimaticML.Child(SimaticML.Child(e, "LinkList"), x.Key), "Name"); if (link != null) link.Value = x.Value; }
                }
            });
        }
    }
}

namespace Siemens.Engineering.Hmi.Screen
{
    public sealed class ScreenSystemFolder : StoredFolder
    {
        internal ScreenSystemFolder(HmiTarget hmi) : base(hmi, "Screens")
        {
            Screens = new ScreenComposition(this);
        }

        public ScreenComposition Screens { get; }

        internal override string[] Accepts => new[] { "Hmi.Screen.Screen" };
        internal override IEnumerable<StoredObject> Objects => Screens;
        internal override StoredObject Add(string content, DateTime modified, string name) => Screens.Add(new Screen(this, content, modified));
        internal override void Remove(object item) => Screens.Items.Remove(item as Screen);
    }

    public sealed class ScreenComposition : StoredComposition<Screen>
    {
        internal ScreenComposition(StoredFolder owner) : base(owner) { }
    }

    public sealed class Screen : StoredObject
    {
        internal Screen(StoredFolder folder, string content, DateTime modified) : base(folder, content, modified) { }
    }
}
