// STAND-IN (see Engineering.cs): the project library and global libraries, their types and the
// versions of each type. The project library is kept in the project file; a global library is a file
// <Name>.al21 of the same form, which a person can write:
//   <Library>
//     <Folder Name="Valves">
//       <Type Name="FB_Valve">
//         <Version Number="1.0.0" State="Released" Default="true"> <Document>...SimaticML...</Document> </Version>
// A type whose versions hold a PLC data type (SW.Types.*) is a PLC data type; one whose versions hold a
// block (SW.Blocks.*) is a block type. An object made from a version carries the type and the version
// on its SimaticML object element (LibraryType, LibraryVersion), so an update finds it again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.Library.Types;

namespace Siemens.Engineering.Library
{
    public abstract class Library : EngineeringObject
    {
        internal Library(IEngineeringObject parent, XElement e) : base(parent)
        {
            TypeFolder = new LibraryTypeSystemFolder(this);
            TypeFolder.Read(e);
        }

        public LibraryTypeSystemFolder TypeFolder { get; }

        internal virtual bool ReadOnly => false;

        internal XElement Write() => TypeFolder.Write("Library");

        /// <summary>Copies the selected types, or every type of the selected folders, with their versions into <paramref name="targetLibrary"/>.</summary>
        public void UpdateLibrary(IEnumerable<ILibraryTypeOrFolderSelection> selection, Library targetLibrary)
        {
            if (targetLibrary.ReadOnly) throw new InvalidOperationException("The target library is open read-only.");
            foreach (var type in Selected(selection))
            {
                LibraryTypeFolder folder = targetLibrary.TypeFolder;
                foreach (var name in type.FolderPath()) folder = folder.Folders.Find(name) ?? folder.Folders.Add(name);
                var copy = folder.Types.Find(type.Name) ?? folder.Types.Add(type.Name, type.IsPlcType);
                // A released version is fixed; one still in work takes the source's state and content.
                foreach (var v in type.Versions)
                {
                    var there = copy.Versions.Find(v.VersionNumber);
                    if (there?.State == LibraryTypeVersionState.Released) continue;
                    if (there != null) copy.Versions.Items.Remove(there);
                    copy.Versions.Add(v.VersionNumber, v.State, v.Content);
                }
                foreach (var v in copy.Versions) v.IsDefault = type.Versions.Find(v.VersionNumber)?.IsDefault ?? v.IsDefault;
            }
        }

        /// <summary>Brings every object made from a selected type in the given PLCs to the type's newest released version.</summary>
        public void UpdateProject(IEnumerable<ILibraryTypeOrFolderSelection> selection, IEnumerable<IUpdateProjectScope> scope)
        {
            foreach (var type in Selected(selection))
            {
                var newest = type.Versions.Where(v => v.State == LibraryTypeVersionState.Released).OrderBy(v => v.VersionNumber).LastOrDefault()
                    ?? throw new InvalidOperationException("The type '" + type.Name + "' has no released version.");
                foreach (var plc in scope.OfType<SW.PlcSoftware>())
                {
                    StoredFolder category = type.IsPlcType ? (StoredFolder)plc.TypeGroup : plc.BlockGroup;
                    foreach (var o in category.AllObjects.Where(o => (string)o.Root.Attribute("LibraryType") == type.Name
                                                                   && (string)o.Root.Attribute("LibraryVersion") != newest.VersionNumber.ToString()).ToList())
                        o.Replace(newest.Instance(o.Name));
                }
            }
        }

        static IEnumerable<LibraryType> Selected(IEnumerable<ILibraryTypeOrFolderSelection> selection) =>
            selection.SelectMany(s => s is LibraryTypeFolder f ? f.AllTypes() : new[] { (LibraryType)s }).Distinct();
    }

    public sealed class ProjectLibrary : Library
    {
        internal ProjectLibrary(Project project, XElement e) : base(project, e) { }
    }

    /// <summary>A global library: a file of its own, read when opened. This stand-in never writes one, so it takes no updates.</summary>
    public sealed class GlobalLibrary : Library
    {
        internal GlobalLibrary(TiaPortal portal, FileInfo path) : base(portal, Load(path)) { Path = path; }

        public FileInfo Path { get; }
        internal override bool ReadOnly => true;

        static XElement Load(FileInfo path)
        {
            try { return XElement.Load(path.FullName); }
            catch (System.Xml.XmlException ex) { throw new InvalidDataException(path.FullName + " is not a library file: " + ex.Message, ex); }
        }
    }

    public sealed class GlobalLibraryComposition : EngineeringComposition<GlobalLibrary>
    {
        internal GlobalLibraryComposition(TiaPortal portal) : base(portal) { }

        /// <summary>Opens a library of this version; one of an older version would have to be upgraded first.</summary>
        public GlobalLibrary Open(FileInfo path, OpenMode openMode)
        {
            var version = VersionOf(path);
            if (version < TiaPortal.Major)
                throw new InvalidOperationException(path.Name + " is a V" + version + " library; it would have to be upgraded to V" + TiaPortal.Major + ", which Open does not do.");
            return Add(path);
        }

        /// <summary>Opens a library of this or an older version; this stand-in keeps every version in the same form.</summary>
        public GlobalLibrary OpenWithUpgrade(FileInfo path)
        {
            VersionOf(path);
            return Add(path);
        }

        static int VersionOf(FileInfo path)
        {
            if (!path.Exists) throw new FileNotFoundException("The library does not exist.", path.FullName);
            var ext = path.Extension;
            if (!ext.StartsWith(".al", StringComparison.OrdinalIgnoreCase) || !int.TryParse(ext.Substring(3), out var version) || version > TiaPortal.Major)
                throw new InvalidOperationException(path.Name + " is not a global library of V" + TiaPortal.Major + " or older (.al" + TiaPortal.Major + ").");
            return version;
        }

        GlobalLibrary Add(FileInfo path)
        {
            var library = new GlobalLibrary((TiaPortal)Owner, new FileInfo(path.FullName));
            Items.Add(library);
            return library;
        }
    }
}

namespace Siemens.Engineering.Library.Types
{
    /// <summary>What a library update can be asked for: a type or a folder of types.</summary>
    public interface ILibraryTypeOrFolderSelection { }

    /// <summary>Where a project update looks for objects made from a type: a PLC.</summary>
    public interface IUpdateProjectScope { }

    public enum UpdatePathsMode { UpdatePathsInTarget }

    public enum LibraryTypeVersionState { InWork, Released }

    public abstract class LibraryTypeFolder : EngineeringObject, ILibraryTypeOrFolderSelection
    {
        internal LibraryTypeFolder(IEngineeringObject parent, string name) : base(parent)
        {
            Name = name;
            Types = new LibraryTypeComposition(this);
            Folders = new LibraryTypeUserFolderComposition(this);
        }

        public string Name { get; }
        public LibraryTypeComposition Types { get; }
        public LibraryTypeUserFolderComposition Folders { get; }

        internal IEnumerable<LibraryType> AllTypes() => Types.Concat(Folders.SelectMany(f => f.AllTypes()));

        internal void Read(XElement e)
        {
            foreach (var f in e?.Elements("Folder") ?? Enumerable.Empty<XElement>()) Folders.Add((string)f.Attribute("Name")).Read(f);
            foreach (var t in e?.Elements("Type") ?? Enumerable.Empty<XElement>())
            {
                var versions = t.Elements("Version").ToList();
                var root = versions.Select(v => SimaticML.ObjectElement(new XDocument(v.Element("Document")))).FirstOrDefault(r => r != null);
                var type = Types.Add((string)t.Attribute("Name"), root != null && root.Name.LocalName.StartsWith("SW.Types.", StringComparison.Ordinal));
                foreach (var v in versions)
                {
                    var version = type.Versions.Add(Version.Parse((string)v.Attribute("Number")),
                        (LibraryTypeVersionState)Enum.Parse(typeof(LibraryTypeVersionState), (string)v.Attribute("State") ?? "Released", true),
                        v.Element("Document")?.ToString() ?? throw new InvalidDataException("Version " + (string)v.Attribute("Number") + " of '" + type.Name + "' holds no Document."));
                    version.IsDefault = (bool?)v.Attribute("Default") ?? false;
                }
            }
        }

        internal XElement Write(string element) =>
            new XElement(element, this is LibraryTypeUserFolder ? new XAttribute("Name", Name) : null,
                Folders.Select(f => f.Write("Folder")),
                Types.Select(t => new XElement("Type", new XAttribute("Name", t.Name), t.Versions.Select(v => new XElement("Version",
                    new XAttribute("Number", v.VersionNumber), new XAttribute("State", v.State), v.IsDefault ? new XAttribute("Default", true) : null,
                    XElement.Parse(v.Content))))));
    }

    public sealed class LibraryTypeSystemFolder : LibraryTypeFolder
    {
        internal LibraryTypeSystemFolder(Library library) : base(library, "Types") { }
    }

    public sealed class LibraryTypeUserFolder : LibraryTypeFolder
    {
        internal LibraryTypeUserFolder(IEngineeringObject parent, string name) : base(parent, name) { }
    }

    public sealed class LibraryTypeUserFolderComposition : EngineeringComposition<LibraryTypeUserFolder>
    {
        internal LibraryTypeUserFolderComposition(LibraryTypeFolder owner) : base(owner) { }
        public LibraryTypeUserFolder Find(string name) => Items.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        internal LibraryTypeUserFolder Add(string name) { var f = new LibraryTypeUserFolder(Owner, name); Items.Add(f); return f; }
    }

    public sealed class LibraryTypeComposition : EngineeringComposition<LibraryType>
    {
        internal LibraryTypeComposition(LibraryTypeFolder owner) : base(owner) { }
        public LibraryType Find(string name) => Items.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

        internal LibraryType Add(string name, bool plcType)
        {
            if (string.IsNullOrWhiteSpace(name) || Find(name) != null) throw new InvalidDataException("A library type needs a name of its own in its folder ('" + name + "').");
            var t = plcType ? (LibraryType)new PlcTypeLibraryType(Owner, name) : new CodeBlockLibraryType(Owner, name);
            Items.Add(t);
            return t;
        }
    }

    public abstract class LibraryType : EngineeringObject, ILibraryTypeOrFolderSelection
    {
        internal LibraryType(IEngineeringObject parent, string name) : base(parent)
        {
            Name = name;
            Versions = new LibraryTypeVersionComposition(this);
        }

        public string Name { get; }
        public LibraryTypeVersionComposition Versions { get; }
        internal bool IsPlcType => this is PlcTypeLibraryType;

        internal IEnumerable<string> FolderPath()
        {
            var path = new List<string>();
            for (var f = Parent as LibraryTypeUserFolder; f != null; f = f.Parent as LibraryTypeUserFolder) path.Insert(0, f.Name);
            return path;
        }
    }

    public sealed class PlcTypeLibraryType : LibraryType
    {
        internal PlcTypeLibraryType(IEngineeringObject parent, string name) : base(parent, name) { }
    }

    public sealed class CodeBlockLibraryType : LibraryType
    {
        internal CodeBlockLibraryType(IEngineeringObject parent, string name) : base(parent, name) { }
    }

    public sealed class LibraryTypeVersionComposition : EngineeringComposition<LibraryTypeVersion>
    {
        internal LibraryTypeVersionComposition(LibraryType owner) : base(owner) { }
        public LibraryTypeVersion Find(Version number) => Items.FirstOrDefault(v => v.VersionNumber == number);

        internal LibraryTypeVersion Add(Version number, LibraryTypeVersionState state, string content)
        {
            if (Find(number) != null) throw new InvalidDataException("'" + ((LibraryType)Owner).Name + "' holds version " + number + " twice.");
            var v = new LibraryTypeVersion((LibraryType)Owner, number, state, content);
            Items.Add(v);
            return v;
        }
    }

    /// <summary>One version of a type: the SimaticML document an object made from it gets.</summary>
    public sealed class LibraryTypeVersion : EngineeringObject
    {
        internal LibraryTypeVersion(LibraryType type, Version number, LibraryTypeVersionState state, string content) : base(type)
        {
            VersionNumber = number; State = state; Content = content;
        }

        public Version VersionNumber { get; }
        public LibraryTypeVersionState State { get; }
        public bool IsDefault { get; internal set; }
        internal string Content { get; }
        internal LibraryType Type => (LibraryType)Parent;

        /// <summary>The document of an object named <paramref name="name"/> made from this version.</summary>
        internal string Instance(string name)
        {
            var doc = XDocument.Parse(Content);
            var root = SimaticML.ObjectElement(doc) ?? throw new InvalidDataException("Version " + VersionNumber + " of '" + Type.Name + "' holds no object.");
            var attributes = SimaticML.Child(root, "AttributeList");
            if (attributes == null) root.AddFirst(attributes = new XElement("AttributeList"));
            var element = SimaticML.Child(attributes, "Name");
            if (element == null) attributes.Add(element = new XElement("Name"));
            element.Value = name;
            root.SetAttributeValue("LibraryType", Type.Name);
            root.SetAttributeValue("LibraryVersion", VersionNumber);
            return SimaticML.Document(root);
        }
    }
}
