// STAND-IN (see Engineering.cs): a PLC program, kept under Software/<PLC>/ as Blocks/, Types/,
// TagTables/ (sub-folders are groups), WatchTables/ and ExternalSources/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.WatchAndForceTables;

namespace Siemens.Engineering.SW
{
    public sealed class PlcSoftware : Software, Library.Types.IUpdateProjectScope
    {
        internal PlcSoftware(DeviceItem item, string name) : base(item, name)
        {
            BlockGroup = new PlcBlockSystemGroup(this);
            TypeGroup = new PlcTypeSystemGroup(this);
            TagTableGroup = new PlcTagTableSystemGroup(this);
            WatchAndForceTableGroup = new PlcWatchAndForceTableSystemGroup(this);
            ExternalSourceGroup = new PlcExternalSourceSystemGroup(this);
            TextListGroup = new TextLists.PlcTextListSystemGroup(this);
        }

        public PlcBlockSystemGroup BlockGroup { get; }
        public PlcTypeSystemGroup TypeGroup { get; }
        public PlcTagTableSystemGroup TagTableGroup { get; }
        public PlcWatchAndForceTableSystemGroup WatchAndForceTableGroup { get; }
        public PlcExternalSourceSystemGroup ExternalSourceGroup { get; }
        internal TextLists.PlcTextListSystemGroup TextListGroup { get; }

        internal override IEnumerable<KeyValuePair<string, StoredFolder>> Roots => new Dictionary<string, StoredFolder>
        {
            ["Blocks"] = BlockGroup, ["Types"] = TypeGroup, ["TagTables"] = TagTableGroup,
            ["WatchTables"] = WatchAndForceTableGroup, ["ExternalSources"] = ExternalSourceGroup, ["TextLists"] = TextListGroup,
        };

        internal override object Service(Type type) =>
            type == typeof(Alarm.PlcAlarmTextListProvider) ? new Alarm.PlcAlarmTextListProvider(this) : base.Service(type);

        /// <summary>The project (left) against what the PLC holds (right); the PLC must be online.</summary>
        public Compare.CompareResult CompareToOnline()
        {
            if (((DeviceItem)Parent).Link.State != Online.OnlineState.Online) throw new InvalidOperationException(Name + " is not online; go online before comparing.");
            return Online.OnlineRecord.Compare(this);
        }

        /// <summary>The names of the PLC tags and user constants of every tag table.</summary>
        internal HashSet<string> TagNames() => new HashSet<string>(
            TagTableGroup.AllObjects.SelectMany(t => t.Root.Descendants())
                .Where(e => e.Name.LocalName == "SW.Tags.PlcTag" || e.Name.LocalName == "SW.Tags.PlcUserConstant")
                .Select(e => SimaticML.Attribute(e, "Name")).Where(n => n != null),
            StringComparer.OrdinalIgnoreCase);

        internal HashSet<string> BlockNames() => new HashSet<string>(BlockGroup.AllObjects.Select(b => b.Name), StringComparer.OrdinalIgnoreCase);

        internal HashSet<string> TypeNames() => new HashSet<string>(TypeGroup.AllObjects.Select(b => b.Name), StringComparer.OrdinalIgnoreCase);
    }
}

namespace Siemens.Engineering.SW.Blocks
{
    public abstract class PlcBlockGroup : StoredFolder
    {
        internal PlcBlockGroup(IEngineeringObject parent, string name) : base(parent, name)
        {
            Blocks = new PlcBlockComposition(this);
            Groups = new PlcBlockUserGroupComposition(this);
        }

        public PlcBlockComposition Blocks { get; }
        public PlcBlockUserGroupComposition Groups { get; }

        internal override string[] Accepts => new[] { "SW.Blocks." };
        internal override IEnumerable<StoredObject> Objects => Blocks;
        internal override IEnumerable<StoredFolder> Folders => Groups;
        internal override StoredObject Add(string content, DateTime modified, string name) => Blocks.Add(new PlcBlock(this, content, modified));
        internal override StoredFolder AddFolder(string name) => Groups.Add(new PlcBlockUserGroup(this, name));
        internal override void Remove(object item) { Blocks.Items.Remove(item as PlcBlock); Groups.Items.Remove(item as PlcBlockUserGroup); }
    }

    public sealed class PlcBlockSystemGroup : PlcBlockGroup
    {
        internal PlcBlockSystemGroup(PlcSoftware plc) : base(plc, "Program blocks") { }
    }

    public sealed class PlcBlockUserGroup : PlcBlockGroup
    {
        internal PlcBlockUserGroup(IEngineeringObject parent, string name) : base(parent, name) { }
    }

    public sealed class PlcBlockComposition : StoredComposition<PlcBlock>
    {
        internal PlcBlockComposition(PlcBlockGroup owner) : base(owner) { }

        /// <summary>A block made from a version of a block type, named as the type.</summary>
        public PlcBlock CreateFrom(Library.Types.LibraryTypeVersion version, Library.Types.UpdatePathsMode updatePathsMode) => CreateFrom(version);
        public PlcBlock CreateFrom(Library.Types.LibraryTypeVersion version) => (PlcBlock)((StoredFolder)Owner).CreateFrom(version, false);
    }

    public sealed class PlcBlockUserGroupComposition : StoredFolderComposition<PlcBlockUserGroup>
    {
        internal PlcBlockUserGroupComposition(PlcBlockGroup owner) : base(owner) { }
    }

    /// <summary>
    /// A program block. The stand-in keeps one date per block file, so the interface and code
    /// dates are the block's date. A block that names what its PLC lacks is inconsistent and does not export.
    /// </summary>
    public sealed class PlcBlock : StoredObject, IEngineeringServiceProvider
    {
        internal PlcBlock(StoredFolder folder, string content, DateTime modified) : base(folder, content, modified) { }

        public int Number => int.TryParse(SimaticML.Attribute(Root, "Number"), out var n) ? n : 0;
        public DateTime InterfaceModifiedDate => ModifiedDate;
        public DateTime CodeModifiedDate => ModifiedDate;

        /// <summary>FB, FC, OB or DB, from the document's root element.</summary>
        internal string Kind
        {
            get
            {
                var kind = Root.Name.LocalName.Substring("SW.Blocks.".Length);
                return kind.EndsWith("DB", StringComparison.Ordinal) ? "DB" : kind;
            }
        }

        internal override string ExportProblem()
        {
            var first = Compiler.Checks.Of(this).FirstOrDefault();
            return first == null ? null : "The block '" + Name + "' is inconsistent (" + first.Text + "); compile it before exporting it.";
        }

        public T GetService<T>() where T : class, IEngineeringService => new Compiler.Compiler(this) as T;
    }
}

namespace Siemens.Engineering.SW.Types
{
    public abstract class PlcTypeGroup : StoredFolder
    {
        internal PlcTypeGroup(IEngineeringObject parent, string name) : base(parent, name)
        {
            Types = new PlcTypeComposition(this);
            Groups = new PlcTypeUserGroupComposition(this);
        }

        public PlcTypeComposition Types { get; }
        public PlcTypeUserGroupComposition Groups { get; }

        internal override string[] Accepts => new[] { "SW.Types." };
        internal override IEnumerable<StoredObject> Objects => Types;
        internal override IEnumerable<StoredFolder> Folders => Groups;
        internal override StoredObject Add(string content, DateTime modified, string name) => Types.Add(new PlcType(this, content, modified));
        internal override StoredFolder AddFolder(string name) => Groups.Add(new PlcTypeUserGroup(this, name));
        internal override void Remove(object item) { Types.Items.Remove(item as PlcType); Groups.Items.Remove(item as PlcTypeUserGroup); }
    }

    public sealed class PlcTypeSystemGroup : PlcTypeGroup
    {
        internal PlcTypeSystemGroup(PlcSoftware plc) : base(plc, "PLC data types") { }
    }

    public sealed class PlcTypeUserGroup : PlcTypeGroup
    {
        internal PlcTypeUserGroup(IEngineeringObject parent, string name) : base(parent, name) { }
    }

    public sealed class PlcTypeComposition : StoredComposition<PlcType>
    {
        internal PlcTypeComposition(PlcTypeGroup owner) : base(owner) { }

        /// <summary>A PLC data type made from a version of a PLC data type type, named as the type.</summary>
        public PlcType CreateFrom(Library.Types.LibraryTypeVersion version, Library.Types.UpdatePathsMode updatePathsMode) => CreateFrom(version);
        public PlcType CreateFrom(Library.Types.LibraryTypeVersion version) => (PlcType)((StoredFolder)Owner).CreateFrom(version, true);
    }

    public sealed class PlcTypeUserGroupComposition : StoredFolderComposition<PlcTypeUserGroup>
    {
        internal PlcTypeUserGroupComposition(PlcTypeGroup owner) : base(owner) { }
    }

    public sealed class PlcType : StoredObject
    {
        internal PlcType(StoredFolder folder, string content, DateTime modified) : base(folder, content, modified) { }

        /// <summary>A type another type still uses cannot be deleted.</summary>
        internal override string DeleteProblem()
        {
            var user = Folder.System.AllObjects.FirstOrDefault(t => !ReferenceEquals(t, this)
                && Compiler.Checks.TypesNamed(t.Root).Contains(Name, StringComparer.OrdinalIgnoreCase));
            return user == null ? null : "The PLC data type '" + Name + "' is used by '" + user.Name + "'.";
        }
    }
}

namespace Siemens.Engineering.SW.Tags
{
    public abstract class PlcTagTableGroup : StoredFolder
    {
        internal PlcTagTableGroup(IEngineeringObject parent, string name) : base(parent, name)
        {
            TagTables = new PlcTagTableComposition(this);
            Groups = new PlcTagTableUserGroupComposition(this);
        }

        public PlcTagTableComposition TagTables { get; }
        public PlcTagTableUserGroupComposition Groups { get; }

        internal override string[] Accepts => new[] { "SW.Tags.PlcTagTable" };
        internal override IEnumerable<StoredObject> Objects => TagTables;
        internal override IEnumerable<StoredFolder> Folders => Groups;
        internal override StoredObject Add(string content, DateTime modified, string name) => TagTables.Add(new PlcTagTable(this, content, modified));
        internal override StoredFolder AddFolder(string name) => Groups.Add(new PlcTagTableUserGroup(this, name));
        internal override void Remove(object item) { TagTables.Items.Remove(item as PlcTagTable); Groups.Items.Remove(item as PlcTagTableUserGroup); }
    }

    public sealed class PlcTagTableSystemGroup : PlcTagTableGroup
    {
        internal PlcTagTableSystemGroup(PlcSoftware plc) : base(plc, "PLC tags") { }
    }

    public sealed class PlcTagTableUserGroup : PlcTagTableGroup
    {
        internal PlcTagTableUserGroup(IEngineeringObject parent, string name) : base(parent, name) { }
    }

    public sealed class PlcTagTableComposition : StoredComposition<PlcTagTable>
    {
        internal PlcTagTableComposition(PlcTagTableGroup owner) : base(owner) { }
    }

    public sealed class PlcTagTableUserGroupComposition : StoredFolderComposition<PlcTagTableUserGroup>
    {
        internal PlcTagTableUserGroupComposition(PlcTagTableGroup owner) : base(owner) { }
    }

    public sealed class PlcTagTable : StoredObject
    {
        internal PlcTagTable(StoredFolder folder, string content, DateTime modified) : base(folder, content, modified) { }
    }
}

namespace Siemens.Engineering.SW.WatchAndForceTables
{
    public sealed class PlcWatchAndForceTableSystemGroup : StoredFolder
    {
        internal PlcWatchAndForceTableSystemGroup(PlcSoftware plc) : base(plc, "Watch and force tables")
        {
            WatchTables = new PlcWatchTableComposition(this);
        }

        /// <summary>
        /// This stub offers watch tables only, with no force table and no user groups, whereas the
        /// Openness system group also holds the force table and user groups of watch tables.
        /// </summary>
        public PlcWatchTableComposition WatchTables { get; }

        internal override string[] Accepts => new[] { "SW.WatchAndForceTables.PlcWatchTable" };
        internal override IEnumerable<StoredObject> Objects => WatchTables;
        internal override StoredObject Add(string content, DateTime modified, string name) => WatchTables.Add(new PlcWatchTable(this, content, modified));
        internal override void Remove(object item) => WatchTables.Items.Remove(item as PlcWatchTable);
    }

    public sealed class PlcWatchTableComposition : StoredComposition<PlcWatchTable>
    {
        internal PlcWatchTableComposition(StoredFolder owner) : base(owner) { }
    }

    public sealed class PlcWatchTable : StoredObject
    {
        internal PlcWatchTable(StoredFolder folder, string content, DateTime modified) : base(folder, content, modified) { }
    }
}

namespace Siemens.Engineering.SW.ExternalSources
{
    public sealed class PlcExternalSourceSystemGroup : StoredFolder
    {
        internal PlcExternalSourceSystemGroup(PlcSoftware plc) : base(plc, "External source files")
        {
            ExternalSources = new PlcExternalSourceComposition(this);
        }

        public PlcExternalSourceComposition ExternalSources { get; }

        internal override string[] Accepts => null;
        internal override IEnumerable<StoredObject> Objects => ExternalSources;
        internal override StoredObject Add(string content, DateTime modified, string fileName) => ExternalSources.Add(new PlcExternalSource(this, content, modified, fileName));
        internal override void Remove(object item) => ExternalSources.Items.Remove(item as PlcExternalSource);
    }

    public sealed class PlcExternalSourceComposition : StoredComposition<PlcExternalSource>
    {
        internal PlcExternalSourceComposition(StoredFolder owner) : base(owner) { }

        /// <summary>Adds the file's text as a source named <paramref name="name"/>; the file itself is not kept.</summary>
        public PlcExternalSource CreateFromFile(string name, string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("The source file does not exist.", path);
            if (Find(name) != null) throw new InvalidOperationException("The external source '" + name + "' already exists.");
            var ext = Path.GetExtension(path);
            var fileName = name.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ? name : name + ext;
            return (PlcExternalSource)((StoredFolder)Owner).Add(File.ReadAllText(path), DateTime.UtcNow, fileName);
        }
    }

    /// <summary>An external source: the text it was made from, kept under its file name.</summary>
    public sealed class PlcExternalSource : StoredObject
    {
        readonly string _fileName;

        internal PlcExternalSource(StoredFolder folder, string content, DateTime modified, string fileName)
            : base(folder, content, modified, Path.GetFileNameWithoutExtension(fileName))
        {
            _fileName = fileName;
        }

        internal override string FileName => _fileName;

        /// <summary>Turns every SCL unit of the source into a block or PLC data type of its PLC.</summary>
        public void GenerateBlocksFromSource() => SclSource.Generate(Content, (PlcSoftware)Folder.Software);
    }
}
