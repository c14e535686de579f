// STAND-IN (see Engineering.cs): devices, modules, addresses and the hardware catalogue.
// A project file names them like this:
//   <Device Name="PLC_1" TypeIdentifier="System:Device.S71500">
//     <DeviceItem Name="Rack_0" PositionNumber="0">
//       <DeviceItem Name="PLC_1" TypeIdentifier="OrderNumber:6ES7 511-1AK02-0AB0/V2.9" PositionNumber="1" Software="PLC" />
//       <DeviceItem Name="DI_1" TypeIdentifier="OrderNumber:6ES7 521-1BH00-0AB0/V2.1" PositionNumber="2">
//         <Address IoType="Input" StartAddress="0" Length="16" />
// Software="PLC" or "HMI" puts a PLC program or a classic HMI on the item (SoftwareName names it,
// the item's name by default). Devices may sit in <Group Name="..."> elements, or in <Ungrouped>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.HW.Features;

namespace Siemens.Engineering.HW
{
    public abstract class HardwareObject : EngineeringObject
    {
        internal HardwareObject(IEngineeringObject parent, string name, string typeIdentifier) : base(parent)
        {
            Name = name; TypeIdentifier = typeIdentifier ?? "";
            DeviceItems = new DeviceItemComposition(this);
        }

        public string Name { get; }
        public string TypeIdentifier { get; }
        public DeviceItemComposition DeviceItems { get; }

        internal Device Device => this as Device ?? ((HardwareObject)Parent).Device;

        internal IEnumerable<DeviceItem> AllItems() => DeviceItems.SelectMany(i => new[] { i }.Concat(i.AllItems()));

        /// <summary>Plugs a module from the hardware catalogue into this rack; its addresses are the next free ones of the device.</summary>
        public DeviceItem PlugNew(string typeIdentifier, string name, int positionNumber)
        {
            var problem = PlugProblem(typeIdentifier, name, positionNumber);
            if (problem != null) throw new InvalidOperationException(problem);
            var entry = HardwareCatalog.Entry(typeIdentifier);
            var item = new DeviceItem(this, name, typeIdentifier, positionNumber);
            if (entry.InputBytes > 0) item.Addresses.Add(new Address(item, AddressIoType.Input, Device.FreeStart(AddressIoType.Input, entry.InputBytes), entry.InputBytes * 8));
            if (entry.OutputBytes > 0) item.Addresses.Add(new Address(item, AddressIoType.Output, Device.FreeStart(AddressIoType.Output, entry.OutputBytes), entry.OutputBytes * 8));
            DeviceItems.Insert(item);
            return item;
        }

        string PlugProblem(string typeIdentifier, string name, int positionNumber)
        {
            if (HardwareCatalog.Entry(typeIdentifier) == null) return "'" + typeIdentifier + "' is not in the hardware catalogue.";
            if (string.IsNullOrWhiteSpace(name)) return "a module needs a name.";
            var taken = DeviceItems.FirstOrDefault(i => i.PositionNumber == positionNumber);
            if (taken != null) return "position " + positionNumber + " of " + Name + " holds " + taken.Name + ".";
            if (Device.AllItems().Any(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)))
                return "'" + name + "' is already a module of " + Device.Name + ".";
            return null;
        }

        internal void ReadItems(XElement e)
        {
            foreach (var a in e.Attributes())
                if (!Known.Contains(a.Name.LocalName)) Extra[a.Name.LocalName] = a.Value;
            foreach (var i in e.Elements("DeviceItem")) DeviceItems.Insert(DeviceItem.Read(i, this));
        }

        internal static readonly string[] Known = { "Name", "TypeIdentifier", "PositionNumber", "IsBuiltIn", "Software", "SoftwareName" };

        internal XElement Write(string element, params object[] content) =>
            new XElement(element, new XAttribute("Name", Name ?? ""),
                TypeIdentifier.Length > 0 ? new XAttribute("TypeIdentifier", TypeIdentifier) : null,
                content, Extra.Select(x => new XAttribute(x.Key, x.Value)), DeviceItems.Select(i => i.Write()));
    }

    public sealed class Device : HardwareObject, IEngineeringServiceProvider
    {
        internal Device(IEngineeringObject parent, string name, string typeIdentifier) : base(parent, name, typeIdentifier) { }

        /// <summary>Compiling a device compiles the software on its items.</summary>
        public T GetService<T>() where T : class, IEngineeringService => new Compiler.Compiler(this) as T;

        internal static Device Read(XElement e, IEngineeringObject parent)
        {
            var d = new Device(parent, (string)e.Attribute("Name"), (string)e.Attribute("TypeIdentifier"));
            d.ReadItems(e);
            return d;
        }

        internal XElement Write() => Write("Device");

        /// <summary>The lowest start byte from which <paramref name="bytes"/> bytes of this kind are free in the device.</summary>
        internal int FreeStart(AddressIoType type, int bytes)
        {
            var used = AllItems().SelectMany(i => i.Addresses).Where(a => a.IoType == type).ToList();
            var start = 0;
            while (used.Any(a => a.Overlaps(start, bytes))) start++;
            return start;
        }
    }

    public sealed class DeviceItem : HardwareObject, IEngineeringServiceProvider
    {
        internal DeviceItem(IEngineeringObject parent, string name, string typeIdentifier, int position) : base(parent, name, typeIdentifier)
        {
            PositionNumber = position;
            Addresses = new AddressComposition(this);
        }

        public int PositionNumber { get; }
        public bool IsBuiltIn { get; private set; }
        public AddressComposition Addresses { get; }
        internal Software Software { get; set; }

        Online.OnlineLink _link;
        internal Online.OnlineLink Link => _link ?? (_link = new Online.OnlineLink());

        /// <summary>The article number, from a catalogue type identifier ("OrderNumber:&lt;article&gt;/&lt;version&gt;").</summary>
        public string OrderNumber => Part(0);
        public string FirmwareVersion => Part(1);

        string Part(int i)
        {
            const string prefix = "OrderNumber:";
            if (!TypeIdentifier.StartsWith(prefix, StringComparison.Ordinal)) return null;
            var parts = TypeIdentifier.Substring(prefix.Length).Split('/');
            return i < parts.Length ? parts[i] : null;
        }

        /// <summary>The item's software container; a PLC's item also offers going online and downloading.</summary>
        public T GetService<T>() where T : class, IEngineeringService =>
            (typeof(T) == typeof(SoftwareContainer) && Software != null ? new SoftwareContainer(Software)
            : Software is SW.PlcSoftware && typeof(T) == typeof(Online.OnlineProvider) ? new Online.OnlineProvider(this)
            : Software is SW.PlcSoftware && typeof(T) == typeof(Download.DownloadProvider) ? (object)new Download.DownloadProvider(this) : null) as T;

        public void Delete()
        {
            if (IsBuiltIn) throw new InvalidOperationException(Name + " is built in and cannot be deleted.");
            ((HardwareObject)Parent).DeviceItems.Items.Remove(this);
        }

        internal static DeviceItem Read(XElement e, IEngineeringObject parent)
        {
            var item = new DeviceItem(parent, (string)e.Attribute("Name"), (string)e.Attribute("TypeIdentifier"), (int?)e.Attribute("PositionNumber") ?? 0)
            {
                IsBuiltIn = (bool?)e.Attribute("IsBuiltIn") ?? false,
            };
            foreach (var a in e.Elements("Address"))
                item.Addresses.Add(new Address(item, (AddressIoType)Enum.Parse(typeof(AddressIoType), (string)a.Attribute("IoType"), true),
                    (int?)a.Attribute("StartAddress") ?? 0, (int?)a.Attribute("Length") ?? 0));
            var software = (string)e.Attribute("Software");
            var softwareName = (string)e.Attribute("SoftwareName") ?? item.Name;
            if (string.Equals(software, "PLC", StringComparison.OrdinalIgnoreCase)) item.Software = new SW.PlcSoftware(item, softwareName);
            else if (string.Equals(software, "HMI", StringComparison.OrdinalIgnoreCase)) item.Software = new Hmi.HmiTarget(item, softwareName);
            else if (string.Equals(software, "Unified", StringComparison.OrdinalIgnoreCase)) item.Software = new HmiUnified.HmiSoftware(item, softwareName);
            else if (software != null) throw new InvalidDataException("DeviceItem " + item.Name + ": Software is PLC, HMI or Unified, not '" + software + "'.");
            item.ReadItems(e);
            return item;
        }

        internal XElement Write() => Write("DeviceItem",
            new XAttribute("PositionNumber", PositionNumber),
            IsBuiltIn ? new XAttribute("IsBuiltIn", true) : null,
            Software is SW.PlcSoftware ? new XAttribute("Software", "PLC") : Software is HmiUnified.HmiSoftware ? new XAttribute("Software", "Unified")
                : Software != null ? new XAttribute("Software", "HMI") : null,
            Software != null && Software.Name != Name ? new XAttribute("SoftwareName", Software.Name) : null,
            Addresses.Select(a => new XElement("Address", new XAttribute("IoType", a.IoType), new XAttribute("StartAddress", a.StartAddress), new XAttribute("Length", a.Length))));
    }

    public enum AddressIoType { None, Input, Output, Diagnosis, Substitute }

    /// <summary>An I/O address range of a module. Length counts bits; StartAddress is a byte.</summary>
    public sealed class Address : EngineeringObject
    {
        int _start;

        internal Address(DeviceItem item, AddressIoType type, int start, int length) : base(item)
        {
            IoType = type; _start = start; Length = length;
        }

        public AddressIoType IoType { get; }
        public int Length { get; }

        public int StartAddress
        {
            get => _start;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value), "an address starts at byte 0 or later.");
                var item = (DeviceItem)Parent;
                var clash = item.Device.AllItems().SelectMany(i => i.Addresses)
                    .FirstOrDefault(a => !ReferenceEquals(a, this) && a.IoType == IoType && a.Overlaps(value, Bytes));
                if (clash != null)
                    throw new InvalidOperationException(IoType + " bytes " + value + ".." + (value + Bytes - 1) + " of " + item.Name
                        + " overlap those of " + ((DeviceItem)clash.Parent).Name + " (from byte " + clash.StartAddress + ").");
                _start = value;
            }
        }

        int Bytes => Math.Max(1, (Length + 7) / 8);

        internal bool Overlaps(int start, int bytes) => start < _start + Bytes && _start < start + bytes;
    }

    public sealed class DeviceComposition : EngineeringComposition<Device>
    {
        internal DeviceComposition(IEngineeringObject owner) : base(owner) { }
        public Device Find(string name) => Items.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        internal void Add(Device d) => Items.Add(d);
    }

    public sealed class DeviceItemComposition : EngineeringComposition<DeviceItem>
    {
        internal DeviceItemComposition(IEngineeringObject owner) : base(owner) { }

        /// <summary>Keeps the items in position order.</summary>
        internal void Insert(DeviceItem item)
        {
            var at = Items.FindIndex(i => i.PositionNumber > item.PositionNumber);
            Items.Insert(at < 0 ? Items.Count : at, item);
        }
    }

    public sealed class AddressComposition : EngineeringComposition<Address>
    {
        internal AddressComposition(IEngineeringObject owner) : base(owner) { }
        internal void Add(Address a) => Items.Add(a);
    }

    public abstract class DeviceGroup : EngineeringObject
    {
        internal DeviceGroup(IEngineeringObject parent, string name) : base(parent)
        {
            Name = name;
            Devices = new DeviceComposition(this);
            Groups = new DeviceUserGroupComposition(this);
        }

        public string Name { get; }
        public DeviceComposition Devices { get; }
        public DeviceUserGroupComposition Groups { get; }

        internal IEnumerable<Device> AllDevices() => Devices.Concat(Groups.SelectMany(g => g.AllDevices()));

        internal static DeviceGroup Read(XElement e, DeviceGroup into)
        {
            foreach (var d in e.Elements("Device")) into.Devices.Add(Device.Read(d, into));
            foreach (var g in e.Elements("Group"))
                into.Groups.Add((DeviceUserGroup)Read(g, new DeviceUserGroup(into, (string)g.Attribute("Name"))));
            return into;
        }

        internal XElement Write(string element) =>
            new XElement(element, this is DeviceUserGroup ? new XAttribute("Name", Name) : null,
                Devices.Select(d => d.Write()), Groups.Select(g => g.Write("Group")));
    }

    public sealed class DeviceUserGroup : DeviceGroup
    {
        internal DeviceUserGroup(IEngineeringObject parent, string name) : base(parent, name) { }
    }

    public sealed class DeviceSystemGroup : DeviceGroup
    {
        internal DeviceSystemGroup(IEngineeringObject parent, string name) : base(parent, name) { }
    }

    public sealed class DeviceUserGroupComposition : EngineeringComposition<DeviceUserGroup>
    {
        internal DeviceUserGroupComposition(IEngineeringObject owner) : base(owner) { }
        public DeviceUserGroup Find(string name) => Items.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
        internal void Add(DeviceUserGroup g) => Items.Add(g);
    }

    /// <summary>What runs on a device item: a PLC program or an HMI.</summary>
    public abstract class Software : EngineeringObject, IEngineeringServiceProvider
    {
        internal Software(DeviceItem item, string name) : base(item) { Name = name; }

        public string Name { get; }

        /// <summary>When the project file was last written; the date of what the host adds on its own.</summary>
        internal DateTime Created { get; set; }

        /// <summary>The category folders, under the names the project keeps them.</summary>
        internal abstract IEnumerable<KeyValuePair<string, StoredFolder>> Roots { get; }

        public T GetService<T>() where T : class, IEngineeringService => Service(typeof(T)) as T;

        internal virtual object Service(Type type) => new Compiler.Compiler(this);
    }

    /// <summary>The modules the host can plug, from HardwareCatalog.xml beside this assembly.</summary>
    public sealed class HardwareCatalog : EngineeringObject
    {
        internal HardwareCatalog(TiaPortal portal) : base(portal) { }

        static readonly Lazy<List<CatalogEntry>> Entries = new Lazy<List<CatalogEntry>>(() =>
        {
            // The catalogue is read once, on first use, from HardwareCatalog.xml beside this
            // assembly. It is empty when that file is missing, so Find then returns nothing and
            // every PlugNew throws. The real TIA Portal catalogue comes instead from the hardware
            // installed with the portal.
            var file = Path.Combine(Path.GetDirectoryName(typeof(HardwareCatalog).Assembly.Location) ?? ".", "HardwareCatalog.xml");
            if (!File.Exists(file)) return new List<CatalogEntry>();
            return XElement.Load(file).Elements("Entry").Select(e => new CatalogEntry(
                (string)e.Attribute("ArticleNumber"), (string)e.Attribute("Version"), (string)e.Attribute("Description"),
                (int?)e.Attribute("InputBytes") ?? 0, (int?)e.Attribute("OutputBytes") ?? 0, (string)e.Attribute("Software"))).ToList();
        });

        /// <summary>The entries whose article number, type identifier or description contain <paramref name="filter"/> (blanks and case ignored).</summary>
        public IList<CatalogEntry> Find(string filter)
        {
            var f = Plain(filter);
            return Entries.Value.Where(e => Plain(e.ArticleNumber).Contains(f) || Plain(e.TypeIdentifier).Contains(f) || Plain(e.Description).Contains(f)).ToList();
        }

        internal static CatalogEntry Entry(string typeIdentifier) =>
            Entries.Value.FirstOrDefault(e => Plain(e.TypeIdentifier) == Plain(typeIdentifier));

        /// <summary>The entry of an article in a firmware version; with none given, the article's first entry.</summary>
        internal static CatalogEntry ByArticle(string article, string version) =>
            Entries.Value.FirstOrDefault(e => Plain(e.ArticleNumber) == Plain(article) && (version == null || Plain(e.Version) == Plain(version)));

        static string Plain(string s) => (s ?? "").Replace(" ", "").ToUpperInvariant();
    }

    public sealed class CatalogEntry
    {
        internal CatalogEntry(string articleNumber, string version, string description, int inputBytes, int outputBytes, string software)
        {
            ArticleNumber = articleNumber; Version = version; Description = description ?? "";
            InputBytes = inputBytes; OutputBytes = outputBytes; Software = software;
        }

        public string ArticleNumber { get; }
        public string Version { get; }
        public string Description { get; }
        public string TypeIdentifier => "OrderNumber:" + ArticleNumber + "/" + Version;
        internal int InputBytes { get; }
        internal int OutputBytes { get; }
        /// <summary>"PLC" for a CPU: plugged by a CAx import, it gets a PLC program.</summary>
        internal string Software { get; }
    }
}

namespace Siemens.Engineering.HW.Features
{
    /// <summary>The service of a device item that carries software.</summary>
    public sealed class SoftwareContainer : IEngineeringService
    {
        internal SoftwareContainer(Software software) { Software = software; }
        public Software Software { get; }
    }
}
