/*
 * Builds an AutomationML instance hierarchy from IO rows in two steps. Plan groups rows into
 * stations, takes the slot-1 module as the CPU and sorts the remaining modules by slot. Write
 * turns each Station into a device element holding a rack, whose children are the CPU (carrying
 * the IO list as Tag interfaces) and the other modules. Every element gets its ID from the
 * supplied generator, so a deterministic newId gives repeatable output. The text is produced by
 * SimaticMlWriter.Serialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace JalroLin.Core.Generation
{
    /// <summary>
    /// CAEX/AutomationML for the TIA hardware catalog: CPU + modules with order numbers
    /// and firmware, plus the IO list as device data (Tag interface).
    /// </summary>
    public static class AmlWriter
    {
        /// <summary>
        /// One device to emit. The CPU fields are filled only when Plan found a slot-1 module. Tags
        /// holds every row of the station, module rows included, and becomes the CPU's IO list.
        /// </summary>
        public sealed class Station
        {
            public string Name;
            public string CpuOrderNumber;            // "6ES7 511-1AK02-0AB0"
            public string CpuFirmware;
            public string CpuName = "PLC_1";
            public List<IoRow> Modules = new List<IoRow>();
            public List<IoRow> Tags = new List<IoRow>();
        }

        /// <summary>
        /// Rows → stations and modules. Station comes from the row's Station; a row without
        /// one falls back to <paramref name="defaultStation"/>. A row whose OrderNumber is set
        /// is part of the configuration and lands in the station's Modules (one entry per
        /// slot+module+order number — several rows under one module are one module).
        /// A module at slot 1 is treated as that station's CPU.
        /// </summary>
        public static List<Station> Plan(IEnumerable<IoRow> rows, string defaultStation = "S71500/ET200MP station_1")
        {
            var stations = new List<Station>();
            // Blank or whitespace Station values fall into the default group, so rows with no
            // station and rows naming the default explicitly become one Station. Groups come out
            // in order of first appearance.
            foreach (var byStation in rows.GroupBy(r => string.IsNullOrWhiteSpace(r.Station) ? defaultStation : r.Station))
            {
                var s = new Station { Name = byStation.Key, Tags = byStation.ToList() };
                // Rows sharing slot, module name (null counted as "") and order number collapse to
                // their first row, so that row's Firmware wins. The same order number at two slots
                // stays two modules.
                var modules = byStation
                    .Where(r => !string.IsNullOrWhiteSpace(r.OrderNumber))
                    .GroupBy(r => (r.Slot, r.Module ?? "", r.OrderNumber))
                    .Select(m => m.First())
                    .ToList();
                // If several distinct modules sit at slot 1, only the first in row order becomes
                // the CPU, and the rest stay in Modules.
                var cpu = modules.FirstOrDefault(m => m.Slot == 1);
                if (cpu != null)
                {
                    s.CpuOrderNumber = cpu.OrderNumber; s.CpuFirmware = cpu.Firmware;
                    // A blank module name keeps the default CPU name "PLC_1".
                    if (!string.IsNullOrWhiteSpace(cpu.Module)) s.CpuName = cpu.Module!;
                    // Removed so the module loop in Write does not emit the CPU a second time.
                    modules.Remove(cpu);
                }
                // Modules without a slot sort as 999, which puts them last. OrderBy is stable, so
                // equal slots keep row order. Example: slots 3, null, 2 come out as 2, 3, null.
                s.Modules = modules.OrderBy(m => m.Slot ?? 999).ToList();
                stations.Add(s);
            }
            return stations;
        }

        /// <summary>
        /// newId is called once for each element that gets an ID, in the order the elements are
        /// built, so a counter yields stable IDs.
        /// </summary>
        public static string Write(string projectName, IEnumerable<Station> stations, Func<string>? newId = null)
        {
            newId ??= () => Guid.NewGuid().ToString();
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            // Builds a CAEX Attribute: name and data type as XML attributes, with the value in a
            // Value child element.
            XElement Attr(string name, string type, string value) => new XElement("Attribute",
                new XAttribute("Name", name), new XAttribute("AttributeDataType", type),
                new XElement("Value", value));
            XElement Role(string r) => new XElement("SupportedRoleClass",
                new XAttribute("RefRoleClassPath", "AutomationProjectConfigurationRoleClassLib/" + r));

            var project = new XElement("InternalElement", new XAttribute("ID", newId()),
                new XAttribute("Name", projectName));
            foreach (var s in stations)
            {
                var dev = new XElement("InternalElement", new XAttribute("ID", newId()),
                    new XAttribute("Name", s.Name),
                    Attr("TypeIdentifier", "xs:string", "System:Device.S71500"));
                var rackEl = new XElement("InternalElement", new XAttribute("ID", newId()),
                    new XAttribute("Name", "Rail_0"),
                    Attr("TypeIdentifier", "xs:string", "System:Rack.S71500"));

                // Without a CPU order number, Write creates neither a CPU element nor an IO list,
                // so the station's tags do not appear in the output. The rack still receives the
                // other modules.
                if (!string.IsNullOrWhiteSpace(s.CpuOrderNumber))
                {
                    var cpu = Item(newId, s.CpuName, s.CpuOrderNumber!, s.CpuFirmware, 1, Attr);
                    var ioList = new XElement("InternalElement", new XAttribute("ID", newId()),
                        new XAttribute("Name", "IO list"));
                    foreach (var row in s.Tags)
                    {
                        // Each row becomes an ExternalInterface. DataType is upper-cased ("Bool"
                        // becomes "BOOL"), and every leading % is stripped from the address
                        // ("%I0.0" becomes "I0.0").
                        var tag = new XElement("ExternalInterface", new XAttribute("ID", newId()),
                            new XAttribute("Name", row.Name),
                            new XAttribute("RefBaseClassPath", "AutomationProjectConfigurationInterfaceClassLib/Tag"),
                            Attr("DataType", "xs:string", row.DataType.ToUpperInvariant()),
                            Attr("LogicalAddress", "xs:string", row.Address.TrimStart('%')));
                        // The Comment attribute is written only for rows with non-empty comment
                        // text.
                        if (!string.IsNullOrEmpty(row.Comment)) tag.Add(Attr("Comment", "xs:string", row.Comment!));
                        ioList.Add(tag);
                    }
                    ioList.Add(Role("TagTable"));
                    // AddFirst places the IO list ahead of the CPU's attributes and its role
                    // element.
                    cpu.AddFirst(ioList);
                    rackEl.Add(cpu);
                }
                // A blank module name becomes "Module_" plus the slot. A module with no slot is
                // named "Module_" and gets position 2.
                foreach (var m in s.Modules)
                    rackEl.Add(Item(newId,
                        string.IsNullOrWhiteSpace(m.Module) ? $"Module_{m.Slot}" : m.Module!,
                        m.OrderNumber!, m.Firmware, m.Slot ?? 2, Attr));
                // The role element is added after all rack children, and the Device role after the
                // rack.
                rackEl.Add(Role("DeviceItem"));
                dev.Add(rackEl, Role("Device"));
                project.Add(dev);
            }
            // The AutomationProject role goes after all devices.
            project.Add(Role("AutomationProject"));

            var doc = new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement("CAEXFile",
                    new XAttribute(XNamespace.Xmlns + "xsi", xsi),
                    new XAttribute("FileName", projectName + ".aml"),
                    new XAttribute("SchemaVersion", "2.15"),
                    new XAttribute(xsi + "noNamespaceSchemaLocation", "CAEX_ClassModel_V2.15.xsd"),
                    new XElement("AdditionalInformation",
                        new XElement("WriterHeader",
                            new XElement("WriterName", "JalroLin"),
                            new XElement("WriterID", "AlbeTia.JalroLin"),
                            new XElement("WriterVendor", "AlbeTia OÜ"),
                            new XElement("WriterVersion", "0.5"))),
                    new XElement("InstanceHierarchy",
                        new XAttribute("Name", "JalroLin I/O list"), project)));
            return SimaticMlWriter.Serialize(doc);
        }

        /// <summary>
        /// Shared by the CPU and the modules. TypeIdentifier is "OrderNumber:" plus the trimmed
        /// order number, and PositionNumber is the slot. FirmwareVersion is added only when fw has
        /// non-blank text.
        /// </summary>
        private static XElement Item(Func<string> newId, string name, string order,
                                     string? fw, int slot, Func<string, string, string, XElement> attr)
        {
            var el = new XElement("InternalElement", new XAttribute("ID", newId()),
                new XAttribute("Name", name),
                attr("TypeIdentifier", "xs:string", "OrderNumber:" + order.Trim()),
                attr("PositionNumber", "xs:int", slot.ToString()),
                attr("BuiltIn", "xs:boolean", "false"));
            if (!string.IsNullOrWhiteSpace(fw)) el.Add(attr("FirmwareVersion", "xs:string", fw!.Trim()));
            el.Add(new XElement("SupportedRoleClass", new XAttribute("RefRoleClassPath",
                "AutomationProjectConfigurationRoleClassLib/DeviceItem")));
            return el;
        }
    }
}
