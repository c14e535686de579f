// STAND-IN (see Engineering.cs): CAx import. Reads an AutomationML (CAEX) file: every internal
// element with the Device role becomes a device, the elements below it with the DeviceItem role its
// items (racks, CPUs, modules). Items named by article number ("OrderNumber:<article>", with a
// FirmwareVersion attribute or the catalogue's first version) are plugged from the hardware catalogue,
// so they get its addresses, and a CPU gets a PLC program; other items are taken as they stand.
// Elements of other roles (the IO list's tags) are not hardware and are left out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.HW;

namespace Siemens.Engineering.Cax
{
    /// <summary>What happens to a device of the project that has the name of an imported one.</summary>
    public enum CaxImportOptions
    {
        /// <summary>The imported device goes into the device group "Parking lot", under a name of its own.</summary>
        MoveToParkingLot,
        /// <summary>The project's device stays; the imported one is left out.</summary>
        RetainTiaDevice,
        /// <summary>The imported device replaces the project's; the PLC program of an item of the same name stays on it.</summary>
        OverwriteTiaDevice,
    }

    public sealed class CaxImportResult : OperationResult
    {
        internal CaxImportResult(IEnumerable<OperationMessage> messages) : base(messages) { }
    }

    public sealed class CaxProvider : IEngineeringService
    {
        internal const string ParkingLot = "Parking lot";

        readonly Project _project;
        readonly List<OperationMessage> _log = new List<OperationMessage>();

        internal CaxProvider(Project project) { _project = project; }

        /// <summary>
        /// Adds the devices of <paramref name="importFilePath"/> to the project and writes every step to
        /// <paramref name="logFilePath"/>; the result carries the warnings and errors.
        /// </summary>
        public CaxImportResult Import(FileInfo importFilePath, FileInfo logFilePath, CaxImportOptions importOptions)
        {
            if (!importFilePath.Exists) throw new FileNotFoundException("The AML file does not exist.", importFilePath.FullName);
            XElement caex;
            try { caex = XElement.Load(importFilePath.FullName); }
            catch (System.Xml.XmlException ex) { throw new InvalidOperationException(importFilePath.Name + " is not an AML file: " + ex.Message, ex); }
            _log.Clear();

            var devices = caex.Descendants("InternalElement").Where(e => HasRole(e, "Device")).ToList();
            if (devices.Count == 0) Log(OperationState.Error, importFilePath.Name + " holds no element with the Device role.");
            foreach (var e in devices) ImportDevice(e, importOptions);

            logFilePath.Directory?.Create();
            new XElement("CaxImportLog", new XAttribute("File", importFilePath.FullName), new XAttribute("Options", importOptions),
                _log.Select(m => new XElement("LogEntry", new XAttribute("State", m.State), m.Message))).Save(logFilePath.FullName);
            return new CaxImportResult(_log.Where(m => m.State != OperationState.Success).ToList());
        }

        void ImportDevice(XElement e, CaxImportOptions options)
        {
            var name = (string)e.Attribute("Name");
            if (string.IsNullOrWhiteSpace(name)) { Log(OperationState.Error, "A device element has no name; left out."); return; }
            var existing = _project.AllDevices().FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
            IEngineeringObject parent = _project;
            var kept = new Dictionary<string, Software>(StringComparer.OrdinalIgnoreCase);
            if (existing != null)
            {
                switch (options)
                {
                    case CaxImportOptions.RetainTiaDevice:
                        Log(OperationState.Warning, name + ": the project has this device; it is kept and the imported one is left out.");
                        return;
                    case CaxImportOptions.OverwriteTiaDevice:
                        foreach (var item in existing.AllItems().Where(i => i.Software != null)) kept[item.Name] = item.Software;
                        parent = existing.Parent;
                        Remove(existing);
                        Log(OperationState.Success, name + ": replaces the project's device of that name.");
                        break;
                    default:
                        if (_project.DeviceGroups.Find(ParkingLot) == null) _project.DeviceGroups.Add(new DeviceUserGroup(_project, ParkingLot));
                        parent = _project.DeviceGroups.Find(ParkingLot);
                        var taken = name;
                        for (var n = 1; _project.AllDevices().Any(d => string.Equals(d.Name, taken, StringComparison.OrdinalIgnoreCase)); n++) taken = name + "_" + n;
                        Log(OperationState.Warning, name + ": the project has this device; the imported one goes to the " + ParkingLot + " as " + taken + ".");
                        name = taken;
                        break;
                }
            }

            var device = new Device(parent, name, Text(e, "TypeIdentifier"));
            Items(e, device, kept);
            foreach (var sw in kept.Values) Log(OperationState.Warning, "The PLC program " + sw.Name + " leaves the project with the device it was on.");
            if (parent is DeviceGroup group) group.Devices.Add(device);
            else _project.Devices.Add(device);
            Log(OperationState.Success, name + ": device added with " + device.AllItems().Count() + " item(s).");
        }

        void Items(XElement e, HardwareObject into, Dictionary<string, Software> kept)
        {
            foreach (var child in e.Elements("InternalElement").Where(c => HasRole(c, "DeviceItem")))
            {
                var name = (string)child.Attribute("Name");
                var typeIdentifier = Text(child, "TypeIdentifier") ?? "";
                int.TryParse(Text(child, "PositionNumber"), out var position);
                DeviceItem item;
                try
                {
                    if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("an item needs a name.");
                    const string prefix = "OrderNumber:";
                    if (typeIdentifier.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        var article = typeIdentifier.Substring(prefix.Length).Split('/')[0].Trim();
                        var firmware = Text(child, "FirmwareVersion") ?? (typeIdentifier.Contains("/") ? typeIdentifier.Split('/')[1] : null);
                        var entry = HardwareCatalog.ByArticle(article, firmware)
                            ?? throw new InvalidOperationException("'" + article + (firmware == null ? "" : " " + firmware) + "' is not in the hardware catalogue.");
                        item = into.PlugNew(entry.TypeIdentifier, name, position);
                        if (entry.Software == "PLC") item.Software = kept.TryGetValue(name, out var sw) && kept.Remove(name) ? Move(sw, item) : new SW.PlcSoftware(item, FreeName(name));
                    }
                    else
                    {
                        if (into.DeviceItems.Any(i => i.PositionNumber == position)) throw new InvalidOperationException("position " + position + " of " + into.Name + " is taken.");
                        into.DeviceItems.Insert(item = new DeviceItem(into, name, typeIdentifier, position));
                    }
                }
                catch (InvalidOperationException ex)
                {
                    Log(OperationState.Error, into.Device.Name + "/" + name + ": " + ex.Message + " Left out.");
                    continue;
                }
                Items(child, item, kept);
            }
        }

        static Software Move(Software software, DeviceItem to)
        {
            software.Parent = to;
            return software;
        }

        /// <summary>A PLC name no other program of the project has: the item's name, else the item's name with a number.</summary>
        string FreeName(string name)
        {
            var taken = new HashSet<string>(_project.Softwares().Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
            var free = name;
            for (var n = 1; taken.Contains(free); n++) free = name + "_" + n;
            if (free != name) Log(OperationState.Warning, "The PLC name " + name + " is taken; the imported PLC is called " + free + ".");
            return free;
        }

        void Remove(Device device)
        {
            if (device.Parent is DeviceGroup g) g.Devices.Items.Remove(device);
            else _project.Devices.Items.Remove(device);
        }

        void Log(OperationState state, string message) => _log.Add(new OperationMessage(state, message));

        static bool HasRole(XElement e, string role) =>
            e.Elements("SupportedRoleClass").Any(r => ((string)r.Attribute("RefRoleClassPath") ?? "").Split('/').Last() == role);

        /// <summary>The value of a CAEX attribute of the element.</summary>
        static string Text(XElement e, string attribute) =>
            e.Elements("Attribute").FirstOrDefault(a => (string)a.Attribute("Name") == attribute)?.Element("Value")?.Value.Trim();
    }
}
