// STAND-IN (see Engineering.cs): the objects a project keeps as one file each, and the folders
// (groups) that hold them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.HW;

namespace Siemens.Engineering
{
    /// <summary>One object kept as one file: a SimaticML document, or for an external source the text it was made from.</summary>
    public abstract class StoredObject : EngineeringObject
    {
        string _content;
        XElement _root;
        readonly string _name;

        internal StoredObject(StoredFolder folder, string content, DateTime modified, string name = null) : base(folder)
        {
            _name = name;
            Content = content;
            ModifiedDate = modified;
        }

        internal StoredFolder Folder => (StoredFolder)Parent;

        internal string Content
        {
            get => _content;
            set { _content = value; _root = null; }
        }

        /// <summary>The object element of the SimaticML document (the first child of Document that is not its header).</summary>
        internal XElement Root => _root ?? (_root = SimaticML.ObjectElement(XDocument.Parse(Content)));

        public string Name => _name ?? SimaticML.Attribute(Root, "Name");

        public DateTime ModifiedDate { get; internal set; }

        internal virtual string FileName => SimaticML.SafeFileName(Name) + ".xml";

        /// <summary>Why this object cannot be exported now; null when it can.</summary>
        internal virtual string ExportProblem() => null;

        public void Export(FileInfo path, ExportOptions options)
        {
            if (path.Exists) throw new IOException("The file " + path.FullName + " already exists.");
            var problem = ExportProblem();
            if (problem != null) throw new InvalidOperationException(problem);
            Directory.CreateDirectory(path.DirectoryName);
            File.WriteAllText(path.FullName, Content);
        }

        public void Delete()
        {
            var problem = DeleteProblem();
            if (problem != null) throw new InvalidOperationException(problem);
            Folder.Remove(this);
        }

        internal virtual string DeleteProblem() => null;

        internal void Replace(string content)
        {
            Content = content;
            ModifiedDate = DateTime.UtcNow;
        }
    }

    /// <summary>A group of stored objects: a system group (the category itself) or a user group below it.</summary>
    public abstract class StoredFolder : EngineeringObject
    {
        internal StoredFolder(IEngineeringObject parent, string name) : base(parent) { Name = name; }

        public string Name { get; }

        /// <summary>The root element names this folder takes (a prefix ending in '.', or a whole name); null takes any file.</summary>
        internal abstract string[] Accepts { get; }
        internal abstract IEnumerable<StoredObject> Objects { get; }
        internal virtual IEnumerable<StoredFolder> Folders => Enumerable.Empty<StoredFolder>();
        internal abstract StoredObject Add(string content, DateTime modified, string name);
        internal virtual StoredFolder AddFolder(string name) => throw new NotSupportedException(GetType().Name + " has no sub-groups.");
        internal abstract void Remove(object item);

        /// <summary>Called once the folder has been read: what the host adds on its own goes in here.</summary>
        internal virtual void Loaded() { }

        /// <summary>The category folder this one belongs to: the system group at the top.</summary>
        internal StoredFolder System => Parent is StoredFolder f ? f.System : this;

        internal Software Software => System.Parent as Software;

        internal IEnumerable<StoredObject> AllObjects => Objects.Concat(Folders.SelectMany(f => f.AllObjects));

        internal bool Takes(string rootName) =>
            Accepts == null || Accepts.Any(a => a.EndsWith(".", StringComparison.Ordinal)
                ? rootName.StartsWith(a, StringComparison.Ordinal) : rootName == a);

        /// <summary>
        /// Reads one SimaticML document into this folder. An object of the same name elsewhere in the
        /// category is refused (names are unique per software); one in this folder is replaced when
        /// <paramref name="options"/> allows it.
        /// </summary>
        internal StoredObject Import(FileInfo path, ImportOptions options)
        {
            if (!path.Exists) throw new FileNotFoundException("The file to import does not exist.", path.FullName);
            var content = File.ReadAllText(path.FullName);
            XElement root;
            try { root = SimaticML.ObjectElement(XDocument.Parse(content)); }
            catch (System.Xml.XmlException ex) { throw new InvalidOperationException(path.Name + " is not a SimaticML document: " + ex.Message, ex); }
            if (root == null || !Takes(root.Name.LocalName))
                throw new InvalidOperationException(path.Name + " holds " + (root == null ? "no object" : "a " + root.Name.LocalName)
                    + ", which cannot be imported into " + System.Name + ".");
            var name = SimaticML.Attribute(root, "Name");
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException(path.Name + " names no object (AttributeList/Name).");
            return Place(content, name, options);
        }

        internal StoredObject Place(string content, string name, ImportOptions options)
        {
            var existing = System.AllObjects.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing == null) return Add(content, DateTime.UtcNow, null);
            if (!ReferenceEquals(existing.Folder, this))
                throw new InvalidOperationException("'" + name + "' already exists in " + existing.Folder.Name + "; names are unique in " + System.Name + ".");
            if ((options & ImportOptions.Override) == 0)
                throw new InvalidOperationException("'" + name + "' already exists; import with ImportOptions.Override to replace it.");
            existing.Replace(content);
            return existing;
        }

        /// <summary>An object made from a library type version, named as the type.</summary>
        internal StoredObject CreateFrom(Library.Types.LibraryTypeVersion version, bool plcType)
        {
            var type = version?.Type ?? throw new ArgumentNullException(nameof(version));
            if (type.IsPlcType != plcType)
                throw new InvalidOperationException("'" + type.Name + "' is " + (type.IsPlcType ? "a PLC data type" : "a block type") + " and is not made in " + System.Name + ".");
            if (System.AllObjects.Any(o => string.Equals(o.Name, type.Name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("'" + type.Name + "' already exists in " + System.Name + ".");
            return Add(version.Instance(type.Name), DateTime.UtcNow, null);
        }

        internal StoredFolder FolderNamed(string name) =>
            Folders.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

        internal StoredFolder CreateFolder(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A group needs a name.");
            if (FolderNamed(name) != null) throw new InvalidOperationException("The group '" + name + "' already exists in " + Name + ".");
            return AddFolder(name);
        }

        // ---- the files

        /// <summary>Adds this folder's objects to <paramref name="files"/> under <paramref name="path"/>; an empty user group as "path/".</summary>
        internal void Collect(string path, IDictionary<string, ProjectFile> files)
        {
            if (Parent is StoredFolder && !Objects.Any() && !Folders.Any()) files[path + "/"] = new ProjectFile("", DateTime.UtcNow);
            foreach (var o in Objects) files[path + "/" + o.FileName] = new ProjectFile(o.Content, o.ModifiedDate);
            foreach (var f in Folders) f.Collect(path + "/" + SimaticML.SafeFileName(f.Name), files);
        }

        /// <summary>Reads the objects kept under <paramref name="path"/>; each sub-folder is a user group where this category has them.</summary>
        internal void Read(string path, IDictionary<string, ProjectFile> files)
        {
            var prefix = path + "/";
            foreach (var pair in files.Where(p => p.Key.StartsWith(prefix, StringComparison.Ordinal)).OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                var rest = pair.Key.Substring(prefix.Length);
                if (rest.Length == 0) continue;
                var slash = rest.IndexOf('/');
                if (slash < 0)
                {
                    // An external source keeps its own file name; everything else is named inside.
                    Add(pair.Value.Content, pair.Value.Modified, Accepts == null ? rest : null);
                }
                else
                {
                    var sub = rest.Substring(0, slash);
                    if (FolderNamed(sub) != null) continue;
                    StoredFolder folder;
                    try { folder = AddFolder(sub); }
                    catch (NotSupportedException ex) { throw new InvalidDataException(prefix + sub + ": " + ex.Message); }
                    folder.Read(prefix + sub, files);
                }
            }
        }
    }

    /// <summary>The objects of one folder.</summary>
    public abstract class StoredComposition<T> : EngineeringComposition<T> where T : StoredObject
    {
        internal StoredComposition(StoredFolder owner) : base(owner) { }

        StoredFolder Folder => (StoredFolder)Owner;

        public T Find(string name) => Items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));

        public IList<T> Import(FileInfo path, ImportOptions options) => new List<T> { (T)Folder.Import(path, options) };

        internal T Add(T item) { Items.Add(item); return item; }
    }

    /// <summary>The user groups of one folder.</summary>
    public abstract class StoredFolderComposition<T> : EngineeringComposition<T> where T : StoredFolder
    {
        internal StoredFolderComposition(StoredFolder owner) : base(owner) { }

        public T Find(string name) => Items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));

        public T Create(string name) => (T)((StoredFolder)Owner).CreateFolder(name);

        internal T Add(T item) { Items.Add(item); return item; }
    }

    /// <summary>A file of a project: its text and when the object it holds last changed.</summary>
    internal sealed class ProjectFile
    {
        internal ProjectFile(string content, DateTime modified) { Content = content; Modified = modified; }
        internal string Content { get; }
        internal DateTime Modified { get; }
    }

    /// <summary>Reading SimaticML documents by local name, as the files a person writes may carry no namespaces.</summary>
    internal static class SimaticML
    {
        internal static XElement ObjectElement(XDocument doc) =>
            doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName != "DocumentInfo" && e.Name.LocalName != "Engineering");

        internal static XElement Child(XElement e, string localName) =>
            e?.Elements().FirstOrDefault(c => c.Name.LocalName == localName);

        internal static string Attribute(XElement obj, string name) =>
            Child(Child(obj, "AttributeList"), name)?.Value.Trim();

        internal static IEnumerable<XElement> Descendants(XElement e, string localName) =>
            e == null ? Enumerable.Empty<XElement>() : e.Descendants().Where(d => d.Name.LocalName == localName);

        /// <summary>The name of a link in a LinkList (<c>&lt;ControllerTag&gt;&lt;Name&gt;x&lt;/Name&gt;</c>).</summary>
        internal static string LinkName(XElement obj, string link) =>
            Child(Child(Child(obj, "LinkList"), link), "Name")?.Value.Trim();

        internal static string SafeFileName(string name)
        {
            var bad = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            return new string((name ?? "").Select(c => Array.IndexOf(bad, c) >= 0 ? '_' : c).ToArray());
        }

        internal static string Document(XElement obj)
        {
            var doc = new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement("Document", new XElement("Engineering", new XAttribute("version", "V" + TiaPortal.Major)), obj));
            return doc.Declaration + "\n" + doc.Root + "\n";
        }
    }
}
