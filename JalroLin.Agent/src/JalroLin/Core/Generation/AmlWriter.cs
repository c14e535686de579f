/*
 * Turns I/O rows into a CAEX 2.15 AML document in two steps that callers run in order: Plan groups
 * rows into stations and splits each station's order-numbered rows into one CPU and a slot-sorted
 * module list, then Write renders those stations. Each station becomes a device with one rail,
 * holding the CPU (with a tag table of every station tag) followed by the modules. Element IDs
 * come from the injectable newId delegate, and the finished XDocument is rendered by
 * SimaticMlWriter.Serialize.
 */
using System.Xml.Linq;

namespace JalroLin.Core.Generation;

/// <summary>
/// Writes the I/O list as a TIA Portal AML engineering file (CAEX 2.15),
/// pure I/O scope: CPU and modules as device items carrying their order
/// numbers + an external-interface tag table, no logic interfaces.
/// docs/io-list-design.md §13.
/// </summary>
public static class AmlWriter
{
    /// <summary>
    /// Build the station list: one station per distinct Station value, the
    /// default when rows leave it blank. Slot 1 is the CPU.
    /// </summary>
    public static List<Station> Plan(IEnumerable<IoRow> rows,
        string defaultStation = "S71500/ET200MP station_1")
    {
        var stations = new List<Station>();
        // Blank or whitespace Station values share one group keyed by defaultStation, so rows with
        // Station "" and "A" yield two stations.
        foreach (var g in rows.GroupBy(r => string.IsNullOrWhiteSpace(r.Station) ? defaultStation : r.Station))
        {
            var s = new Station { Name = g.Key, Tags = g.ToList() };
            // Rows without an order number stay tags only; the rest collapse per (Slot, Module,
            // OrderNumber), so eight channel rows of one card give one device item, keeping the
            // first row's Firmware.
            var devRows = g.Where(r => !string.IsNullOrWhiteSpace(r.OrderNumber))
                .GroupBy(r => (r.Slot, r.Module ?? "", r.OrderNumber))
                .Select(m => m.First()).ToList();
            // If several distinct order-numbered rows sit in slot 1, only the first becomes the
            // CPU; the others stay in the module list.
            var cpu = devRows.FirstOrDefault(m => m.Slot == 1);
            if (cpu != null)
            {
                s.CpuOrderNumber = cpu.OrderNumber;
                s.CpuFirmware = cpu.Firmware;
                if (!string.IsNullOrWhiteSpace(cpu.Module)) s.CpuName = cpu.Module;
                // Removing the CPU row keeps it from being written a second time as a module.
                devRows.Remove(cpu);
            }
            // Rows with no slot sort after every numbered slot.
            s.Modules = devRows.OrderBy(m => m.Slot ?? 999).ToList();
            stations.Add(s);
        }
        return stations;
    }

    public sealed class Station
    {
        public string Name;
        /// <summary>
        /// Kept when the CPU row has no Module text.
        /// </summary>
        public string CpuName = "PLC_1";
        public string CpuOrderNumber;
        public string CpuFirmware;
        public List<IoRow> Modules = new();   // slots 2..n, user modules only
        public List<IoRow> Tags = new();      // every tag of the station
    }

    /// <summary>The whole .aml document (CAEXFile, CAEX 2.15).</summary>
    public static string Write(string projectName, IEnumerable<Station> stations,
        Func<string> newId = null)
    {
        // Fresh GUIDs by default; a caller can pass a counter to get repeatable IDs.
        newId ??= () => Guid.NewGuid().ToString();
        XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";

        XElement Attr(string name, string type, string value) =>
            new("Attribute", new XAttribute("Name", name),
                new XAttribute("AttributeDataType", type),
                new XElement("Value", value));
        XElement Role(string r) => new("SupportedRoleClass",
            new XAttribute("RefRoleClassPath", "AutomationProjectConfigurationRoleClassLib/" + r));

        var root = new XElement("InternalElement",
            new XAttribute("ID", newId()), new XAttribute("Name", projectName));
        foreach (var s in stations)
        {
            var station = new XElement("InternalElement",
                new XAttribute("ID", newId()), new XAttribute("Name", s.Name),
                Attr("TypeIdentifier", "xs:string", "System:Device.S71500"));
            var rail = new XElement("InternalElement",
                new XAttribute("ID", newId()), new XAttribute("Name", "Rail_0"),
                Attr("TypeIdentifier", "xs:string", "System:Rack.S71500"));

            // Tags are attached only under the CPU, so a station without a CPU order number writes
            // its modules but no tag table.
            if (!string.IsNullOrWhiteSpace(s.CpuOrderNumber))
            {
                var cpu = Item(newId, s.CpuName, s.CpuOrderNumber, s.CpuFirmware, 1, Attr);
                // Tag list first, then roles.
                var table = new XElement("InternalElement",
                    new XAttribute("ID", newId()), new XAttribute("Name", "IO list"));
                foreach (var t in s.Tags)
                {
                    // The address loses its leading '%' and the type is upper-cased, e.g. "%IW64"
                    // and "Int" become "IW64" and "INT".
                    var et = new XElement("ExternalInterface",
                        new XAttribute("ID", newId()), new XAttribute("Name", t.Name),
                        new XAttribute("RefBaseClassPath", "AutomationProjectConfigurationInterfaceClassLib/Tag"),
                        Attr("DataType", "xs:string", t.DataType.ToUpperInvariant()),
                        Attr("LogicalAddress", "xs:string", t.Address.TrimStart('%')));
                    if (!string.IsNullOrEmpty(t.Comment))
                        et.Add(Attr("Comment", "xs:string", t.Comment));
                    table.Add(et);
                }
                table.Add(Role("TagTable"));
                // AddFirst puts the table ahead of the attributes and role that Item already added
                // to the CPU.
                cpu.AddFirst(table);
                rail.Add(cpu);
            }
            foreach (var m in s.Modules)
                rail.Add(Item(newId, string.IsNullOrWhiteSpace(m.Module) ? $"Module_{m.Slot}" : m.Module,
                    m.OrderNumber, m.Firmware, m.Slot ?? 2, Attr));

            rail.Add(Role("DeviceItem"));
            station.Add(rail, Role("Device"));
            root.Add(station);
        }
        root.Add(Role("AutomationProject"));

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
                new XElement("InstanceHierarchy", new XAttribute("Name", "JalroLin I/O list"), root)));
        return SimaticMlWriter.Serialize(doc);
    }

    /// <summary>
    /// Shared by the CPU and modules: the trimmed order number is prefixed with "OrderNumber:" to
    /// form the TypeIdentifier, FirmwareVersion is added only when firmware text exists, and attr
    /// is Write's local attribute builder.
    /// </summary>
    private static XElement Item(Func<string> newId, string name, string order,
        string fw, int slot, Func<string, string, string, XElement> attr)
    {
        var el = new XElement("InternalElement",
            new XAttribute("ID", newId()), new XAttribute("Name", name),
            attr("TypeIdentifier", "xs:string", "OrderNumber:" + order.Trim()),
            attr("PositionNumber", "xs:int", slot.ToString()),
            attr("BuiltIn", "xs:boolean", "false"));
        if (!string.IsNullOrWhiteSpace(fw))
            el.Add(attr("FirmwareVersion", "xs:string", fw.Trim()));
        el.Add(new XElement("SupportedRoleClass",
            new XAttribute("RefRoleClassPath", "AutomationProjectConfigurationRoleClassLib/DeviceItem")));
        return el;
    }
}
