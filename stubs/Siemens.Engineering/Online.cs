// STAND-IN (see Engineering.cs): going online with a PLC, downloading to it and comparing it with
// the project. There is no PLC: what a download brings is recorded in the project folder as
// Online/<PLC>.xml (the PC interface and target interface it went through, the address, whether the
// PLC was started, and a hash of each block, PLC data type and tag table), and that record is what a
// comparison reads as the PLC's side. Delete the file and the PLC is empty again. The PC interfaces
// are this machine's network interfaces; the target interface of a PLC is the device item that holds
// it, at the address its IpAddress attribute gives (or the one a download names).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Siemens.Engineering.Compare;
using Siemens.Engineering.Connection;
using Siemens.Engineering.HW;
using Siemens.Engineering.Online;
using Siemens.Engineering.SW;

namespace Siemens.Engineering.Connection
{
    /// <summary>How a PLC is reached from this machine.</summary>
    public sealed class ConnectionConfiguration : EngineeringObject
    {
        /// <summary>
        /// Connection objects are built fresh for each OnlineProvider and DownloadProvider, and
        /// each PC interface lists this machine's network interfaces when its mode is created. The
        /// applied target interface and the online state are not kept in those objects but on the
        /// device item's Link, so both providers see the same values. GoOnline works only once
        /// IsConfigured holds: either ApplyConfiguration was called in this session, or a download
        /// record file exists. Download first checks the options, the address and, for software,
        /// that no block or PLC data type has compile errors. It then passes each question to the
        /// pre-download delegate in turn and stops at the first one left unanswered. After that it
        /// asks StartModules through the post-download delegate, writes the record and sets the
        /// applied interface, which is the same record that Compare later reads as the PLC's side.
        /// </summary>
        internal ConnectionConfiguration(DeviceItem item) : base(item) { Modes = new ConfigurationModeComposition(this); }

        internal DeviceItem Item => (DeviceItem)Parent;
        public ConfigurationModeComposition Modes { get; }

        /// <summary>A target interface was applied in this session, or a download went through one.</summary>
        public bool IsConfigured => Item.Link.Applied != null || OnlineRecord.Read(Item) != null;

        public void ApplyConfiguration(ConfigurationTargetInterface targetInterface) =>
            Item.Link.Applied = targetInterface ?? throw new ArgumentNullException(nameof(targetInterface));
    }

    /// <summary>The one kind of connection this stand-in knows: PROFINET / Industrial Ethernet.</summary>
    public sealed class ConfigurationModeComposition : EngineeringComposition<ConfigurationMode>
    {
        internal ConfigurationModeComposition(ConnectionConfiguration owner) : base(owner) { Items.Add(new ConfigurationMode(owner, "PN/IE")); }
        public ConfigurationMode Find(string name) => Items.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class ConfigurationMode : EngineeringObject
    {
        internal ConfigurationMode(ConnectionConfiguration parent, string name) : base(parent)
        {
            Name = name;
            PcInterfaces = new ConfigurationPcInterfaceComposition(this);
        }

        public string Name { get; }
        public ConfigurationPcInterfaceComposition PcInterfaces { get; }
    }

    /// <summary>This machine's network interfaces.</summary>
    public sealed class ConfigurationPcInterfaceComposition : EngineeringComposition<ConfigurationPcInterface>
    {
        internal ConfigurationPcInterfaceComposition(ConfigurationMode owner) : base(owner)
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()) Items.Add(new ConfigurationPcInterface(owner, nic.Name, 1));
        }

        public ConfigurationPcInterface Find(string name, int number) =>
            Items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase) && i.Number == number);
    }

    public sealed class ConfigurationPcInterface : EngineeringObject
    {
        internal ConfigurationPcInterface(ConfigurationMode parent, string name, int number) : base(parent)
        {
            Name = name; Number = number;
            var item = ((ConnectionConfiguration)parent.Parent).Item;
            TargetInterfaces = new List<ConfigurationTargetInterface> { new ConfigurationTargetInterface(this, item) };
        }

        public string Name { get; }
        public int Number { get; }
        public IList<ConfigurationTargetInterface> TargetInterfaces { get; }
    }

    /// <summary>The PLC's interface: the device item that holds the PLC, at the address its IpAddress attribute gives.</summary>
    public sealed class ConfigurationTargetInterface : EngineeringObject
    {
        internal ConfigurationTargetInterface(ConfigurationPcInterface parent, DeviceItem item) : base(parent)
        {
            Name = item.Name;
            Addresses = new ConfigurationAddressComposition(this);
            if (item.Extra.TryGetValue("IpAddress", out var ip)) Addresses.Create(ip);
        }

        public string Name { get; }
        public ConfigurationAddressComposition Addresses { get; }
        internal ConfigurationPcInterface PcInterface => (ConfigurationPcInterface)Parent;
    }

    public sealed class ConfigurationAddressComposition : EngineeringComposition<ConfigurationAddress>
    {
        internal ConfigurationAddressComposition(ConfigurationTargetInterface owner) : base(owner) { }

        public ConfigurationAddress Create(string address)
        {
            if (!IPAddress.TryParse(address ?? "", out var ip)) throw new ArgumentException("'" + address + "' is not an IP address.");
            var a = new ConfigurationAddress(Owner, ip.ToString());
            Items.Add(a);
            return a;
        }
    }

    public sealed class ConfigurationAddress : EngineeringObject
    {
        internal ConfigurationAddress(IEngineeringObject parent, string name) : base(parent) { Name = name; }
        public string Name { get; }
    }
}

namespace Siemens.Engineering.Online
{
    public enum OnlineState { Offline, Online }

    /// <summary>What a PLC's device item knows of its connection in this session.</summary>
    internal sealed class OnlineLink
    {
        internal OnlineState State;
        internal ConfigurationTargetInterface Applied;
    }

    public sealed class OnlineProvider : IEngineeringService
    {
        readonly DeviceItem _item;
        internal OnlineProvider(DeviceItem item) { _item = item; Configuration = new ConnectionConfiguration(item); }

        public OnlineState State => _item.Link.State;
        public ConnectionConfiguration Configuration { get; }

        public OnlineState GoOnline()
        {
            if (!Configuration.IsConfigured) throw new InvalidOperationException("The connection to " + _item.Name + " is not configured.");
            // Going online here only checks IsConfigured and sets the shared link state, and no
            // device is contacted. In TIA Portal Openness, GoOnline opens a real connection to the
            // PLC and fails when the PLC cannot be reached.
            return _item.Link.State = OnlineState.Online;
        }

        public void GoOffline() => _item.Link.State = OnlineState.Offline;
    }

    /// <summary>The PLC's side: what the last download brought, kept in Online/&lt;PLC&gt;.xml of the project folder.</summary>
    internal static class OnlineRecord
    {
        internal static readonly string[] Categories = { "Program blocks", "PLC data types", "PLC tags" };

        static string FileOf(DeviceItem item) =>
            Path.Combine(item.ProjectOf.Path.DirectoryName, "Online", SimaticML.SafeFileName(item.Software.Name) + ".xml");

        internal static XElement Read(DeviceItem item)
        {
            var file = FileOf(item);
            return File.Exists(file) ? XElement.Load(file) : null;
        }

        internal static void Write(DeviceItem item, XElement record)
        {
            var file = FileOf(item);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            record.Save(file);
        }

        /// <summary>The PLC program as a download brings it: (category, name) to a hash of the object.</summary>
        internal static Dictionary<(string, string), string> Objects(PlcSoftware plc)
        {
            var folders = new StoredFolder[] { plc.BlockGroup, plc.TypeGroup, plc.TagTableGroup };
            var objects = new Dictionary<(string, string), string>();
            for (var i = 0; i < folders.Length; i++)
                foreach (var o in folders[i].AllObjects)
                    using (var sha = SHA256.Create())
                        objects[(Categories[i], o.Name)] = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(o.Content)).Select(b => b.ToString("x2")));
            return objects;
        }

        internal static Dictionary<(string, string), string> Objects(XElement record) =>
            record?.Elements("Object").ToDictionary(o => ((string)o.Attribute("Category"), (string)o.Attribute("Name")), o => (string)o.Attribute("Hash"))
            ?? new Dictionary<(string, string), string>();

        internal static IEnumerable<XElement> Elements(Dictionary<(string, string), string> objects) =>
            objects.Select(o => new XElement("Object", new XAttribute("Category", o.Key.Item1), new XAttribute("Name", o.Key.Item2), new XAttribute("Hash", o.Value)));

        /// <summary>The project (left) against the last download (right), one folder per category.</summary>
        internal static CompareResult Compare(PlcSoftware plc)
        {
            var record = Read((DeviceItem)plc.Parent);
            var left = Objects(plc);
            var right = Objects(record);
            var since = record == null ? "nothing was downloaded" : "the download of " + (string)record.Attribute("Time");
            var folders = Categories.Select(c =>
            {
                var names = left.Keys.Concat(right.Keys).Where(k => k.Item1 == c).Select(k => k.Item2).Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
                var elements = names.Select(n =>
                {
                    left.TryGetValue((c, n), out var l);
                    right.TryGetValue((c, n), out var r);
                    return l == null ? new CompareResultElement(null, n, CompareResultState.LeftMissing, "on the PLC only", null)
                        : r == null ? new CompareResultElement(n, null, CompareResultState.RightMissing, "not on the PLC", null)
                        : l == r ? new CompareResultElement(n, n, CompareResultState.ObjectsIdentical, null, null)
                        : new CompareResultElement(n, n, CompareResultState.ObjectsDifferent, "changed since " + since, null);
                }).ToList();
                return Folder(c, elements);
            }).ToList();
            return new CompareResult(Folder(plc.Name, folders));
        }

        static CompareResultElement Folder(string name, List<CompareResultElement> elements) =>
            new CompareResultElement(name, name, elements.All(e => e.ComparisonResult == CompareResultState.ObjectsIdentical || e.ComparisonResult == CompareResultState.FolderContentsIdentical)
                ? CompareResultState.FolderContentsIdentical : CompareResultState.FolderContentsDifferent, null, elements);
    }
}

namespace Siemens.Engineering.Compare
{
    public enum CompareResultState { ObjectsIdentical, ObjectsDifferent, LeftMissing, RightMissing, FolderContentsIdentical, FolderContentsDifferent }

    public sealed class CompareResult
    {
        internal CompareResult(CompareResultElement root) { RootElement = root; }
        public CompareResultElement RootElement { get; }
    }

    public sealed class CompareResultElement
    {
        internal CompareResultElement(string left, string right, CompareResultState state, string info, IEnumerable<CompareResultElement> elements)
        {
            LeftName = left; RightName = right; ComparisonResult = state; DetailedInformation = info;
            Elements = (elements ?? Enumerable.Empty<CompareResultElement>()).ToList();
        }

        public string LeftName { get; }
        public string RightName { get; }
        public CompareResultState ComparisonResult { get; }
        public string DetailedInformation { get; }
        public IList<CompareResultElement> Elements { get; }
    }
}

namespace Siemens.Engineering.Download
{
    [Flags]
    public enum DownloadOptions { None = 0, Hardware = 1, Software = 2 }

    public delegate void DownloadConfigurationDelegate(DownloadConfiguration downloadConfiguration);

    /// <summary>A question the host asks before or after a download; left at NoAction, it cancels the download.</summary>
    public abstract class DownloadConfiguration
    {
        internal abstract bool Answered { get; }
    }

    public enum OverwriteSystemDataSelections { NoAction, Overwrite }
    public enum StopModulesSelections { NoAction, StopAll }
    public enum DataBlockReinitializationSelections { NoAction, StopPlcAndReinitialize }
    public enum ConsistentBlocksDownloadSelections { NoAction, ConsistentDownload }
    public enum StartModulesSelections { NoAction, StartModule }

    /// <summary>Asked when the hardware configuration is downloaded: it replaces the PLC's system data.</summary>
    public sealed class OverwriteSystemData : DownloadConfiguration
    {
        public OverwriteSystemDataSelections CurrentSelection { get; set; }
        internal override bool Answered => CurrentSelection != OverwriteSystemDataSelections.NoAction;
    }

    /// <summary>Asked when the download changes a running PLC: it goes to STOP for the download.</summary>
    public sealed class StopModules : DownloadConfiguration
    {
        public StopModulesSelections CurrentSelection { get; set; }
        internal override bool Answered => CurrentSelection != StopModulesSelections.NoAction;
    }

    /// <summary>Asked when a data block the PLC holds changed: its actual values go back to the start values.</summary>
    public sealed class DataBlockReinitialization : DownloadConfiguration
    {
        public DataBlockReinitializationSelections CurrentSelection { get; set; }
        internal override bool Answered => CurrentSelection != DataBlockReinitializationSelections.NoAction;
    }

    public sealed class ConsistentBlocksDownload : DownloadConfiguration
    {
        public ConsistentBlocksDownloadSelections CurrentSelection { get; set; }
        internal override bool Answered => CurrentSelection != ConsistentBlocksDownloadSelections.NoAction;
    }

    /// <summary>Asked after the download; NoAction leaves the PLC in STOP.</summary>
    public sealed class StartModules : DownloadConfiguration
    {
        public StartModulesSelections CurrentSelection { get; set; }
        internal override bool Answered => true;
    }

    public sealed class DownloadResult : OperationResult
    {
        internal DownloadResult(IEnumerable<OperationMessage> messages) : base(messages) { }
    }

    public sealed class DownloadProvider : IEngineeringService
    {
        readonly DeviceItem _item;
        internal DownloadProvider(DeviceItem item) { _item = item; Configuration = new ConnectionConfiguration(item); }

        public ConnectionConfiguration Configuration { get; }

        public DownloadResult Download(ConfigurationTargetInterface targetInterface, DownloadConfigurationDelegate preDownloadConfigurationDelegate,
            DownloadConfigurationDelegate postDownloadConfigurationDelegate, DownloadOptions downloadOptions) =>
            Download(targetInterface, targetInterface?.Addresses.LastOrDefault(), preDownloadConfigurationDelegate, postDownloadConfigurationDelegate, downloadOptions);

        /// <summary>
        /// Checks the program, asks the questions the PLC's state raises, and records what went to the
        /// PLC through which interface. A question left unanswered cancels it before anything is recorded.
        /// </summary>
        public DownloadResult Download(ConfigurationTargetInterface targetInterface, ConfigurationAddress address, DownloadConfigurationDelegate preDownloadConfigurationDelegate,
            DownloadConfigurationDelegate postDownloadConfigurationDelegate, DownloadOptions downloadOptions)
        {
            if (targetInterface == null) throw new ArgumentNullException(nameof(targetInterface));
            var plc = (PlcSoftware)_item.Software;
            DownloadResult Failed(string why) => new DownloadResult(new[] { new OperationMessage(OperationState.Error, why) });
            bool hardware = (downloadOptions & DownloadOptions.Hardware) != 0, software = (downloadOptions & DownloadOptions.Software) != 0;
            if (!hardware && !software) return Failed("Nothing to download: the options name neither hardware nor software.");
            if (address == null) return Failed("The target interface " + targetInterface.Name + " has no IP address in the project; name the address to download to.");
            if (software)
            {
                var inconsistent = plc.TypeGroup.AllObjects.Concat(plc.BlockGroup.AllObjects).Where(o => Compiler.Checks.Of(o).Count > 0).Select(o => o.Name).ToList();
                if (inconsistent.Count > 0) return Failed("Compile first: " + string.Join(", ", inconsistent) + " is inconsistent. Nothing was downloaded.");
            }

            var before = OnlineRecord.Read(_item);
            var was = OnlineRecord.Objects(before);
            var now = software ? OnlineRecord.Objects(plc) : was;
            var questions = new List<DownloadConfiguration>();
            if (hardware) questions.Add(new OverwriteSystemData());
            if ((string)before?.Attribute("State") == "Run" && (hardware || !now.OrderBy(o => o.Key).SequenceEqual(was.OrderBy(o => o.Key)))) questions.Add(new StopModules());
            if (software && plc.BlockGroup.AllObjects.OfType<SW.Blocks.PlcBlock>().Any(b => b.Kind == "DB"
                    && was.TryGetValue((OnlineRecord.Categories[0], b.Name), out var hash) && hash != now[(OnlineRecord.Categories[0], b.Name)]))
                questions.Add(new DataBlockReinitialization());
            if (software) questions.Add(new ConsistentBlocksDownload());
            foreach (var q in questions)
            {
                preDownloadConfigurationDelegate?.Invoke(q);
                if (!q.Answered) return Failed("Download cancelled: " + q.GetType().Name + " was not answered. Nothing was downloaded.");
            }

            var start = new StartModules();
            postDownloadConfigurationDelegate?.Invoke(start);
            var running = start.CurrentSelection == StartModulesSelections.StartModule;
            var pc = targetInterface.PcInterface;
            OnlineRecord.Write(_item, new XElement("Download",
                new XAttribute("Time", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss 'UTC'")), new XAttribute("PcInterface", pc.Name), new XAttribute("Number", pc.Number),
                new XAttribute("TargetInterface", targetInterface.Name), new XAttribute("Address", address.Name),
                new XAttribute("Hardware", hardware || (bool?)before?.Attribute("Hardware") == true), new XAttribute("State", running ? "Run" : "Stop"),
                OnlineRecord.Elements(now)));
            _item.Link.Applied = targetInterface;

            string Count(int i, string what) => now.Keys.Count(k => k.Item1 == OnlineRecord.Categories[i]) + " " + what;
            return new DownloadResult(new[]
            {
                new OperationMessage(OperationState.Success, "Downloaded " + (hardware ? "the hardware configuration" + (software ? " and " : "") : "")
                    + (software ? Count(0, "block(s)") + ", " + Count(1, "PLC data type(s)") + ", " + Count(2, "tag table(s)") : "")
                    + " to " + plc.Name + " through " + pc.Name + " #" + pc.Number + ", target interface " + targetInterface.Name + " at " + address.Name + "."),
                new OperationMessage(OperationState.Success, plc.Name + " is in " + (running ? "RUN" : "STOP") + "."),
            });
        }
    }
}
