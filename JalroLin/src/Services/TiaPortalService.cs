using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using JalroLin.Core.Generation.Templates;
using JalroLin.Core.Runtime;
using JalroLin.Core.Serialization;
using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

namespace JalroLin.Services
{
    /// <summary>
    /// One session with TIA Portal through Openness: a portal and at most one project. The session
    /// either starts its own headless portal or wraps a user's portal that already has the project
    /// open (attach, read-only). <see cref="Dispose"/> closes only what this session opened.
    ///
    /// PLC and HMI targets are named the way <see cref="TargetResolver"/> rules: a target's software
    /// name, or the device item or device (station) it sits on; no name picks the only one.
    /// </summary>
    public sealed class TiaPortalService : IDisposable
    {
        private readonly Action<string> _log;
        // Held as object: the Openness assembly is resolved only once a version is selected, so
        // this class must load without it.
        private object _portal;
        private object _project;
        private bool _ownsPortal;
        private bool _ownsProject;

        public TiaPortalService(Action<string> log)
        {
            _log = log ?? (_ => { });
        }

        /// <summary>
        /// A session over a portal the user runs, reading the project it has open. Nothing is started,
        /// and Dispose leaves the portal and its project open.
        /// </summary>
        public static TiaPortalService ForAttachedPortal(TiaPortal portal, string projectPath, Action<string> log)
        {
            string full = Path.GetFullPath(projectPath);
            Project project = portal.Projects.FirstOrDefault(p => string.Equals(p.Path.FullName, full, StringComparison.OrdinalIgnoreCase));
            if (project == null)
                throw new InvalidOperationException(TiaGuard.AttachNotOpen + ": the attached TIA Portal does not have " + full + " open.");
            return new TiaPortalService(log) { _portal = portal, _project = project };
        }

        public bool HasPortal => _portal != null;

        /// <summary>The portal (a TiaPortal), for code that works on Openness directly.</summary>
        public object PortalObject => _portal;

        /// <summary>The open project (a Project), or null.</summary>
        public object ProjectObject => _project;

        private TiaPortal Portal => (TiaPortal)_portal ?? throw new InvalidOperationException("TIA Portal is not open.");
        private Project Project => (Project)_project ?? throw new InvalidOperationException("No project is open.");

        // ---- session -------------------------------------------------------------------

        public void OpenTiaPortal()
        {
            if (_portal != null) return;
            _log("Starting TIA Portal (no user interface)...");
            _portal = new TiaPortal(TiaPortalMode.WithoutUserInterface);
            _ownsPortal = true;
        }

        public void OpenProject(string projectPath)
        {
            CloseProject();
            _log("Opening project " + projectPath);
            _project = Portal.Projects.Open(new FileInfo(projectPath));
            _ownsProject = true;
        }

        /// <summary>Closes the project if this session opened it; an attached project is only let go.</summary>
        public void CloseProject()
        {
            if (_project != null && _ownsProject)
            {
                _log("Closing project.");
                Project.Close();
            }
            _project = null;
            _ownsProject = false;
        }

        public void SaveProject()
        {
            Project.Save();
            _log("Project saved.");
        }

        public void Dispose()
        {
            try { CloseProject(); }
            finally
            {
                if (_portal != null && _ownsPortal) Portal.Dispose();
                _portal = null;
                _ownsPortal = false;
            }
        }

        // ---- projects ------------------------------------------------------------------

        /// <summary>Creates &lt;directory&gt;\&lt;name&gt;\&lt;name&gt;.apNN and returns the project file.</summary>
        public string CreateProject(string directory, string name)
        {
            Project created = Portal.Projects.Create(new DirectoryInfo(directory), name);
            string path = created.Path.FullName;
            created.Close();
            return path;
        }

        public void ArchiveProject(string outFile)
        {
            string full = Path.GetFullPath(outFile);
            Project.Archive(new DirectoryInfo(Path.GetDirectoryName(full)), Path.GetFileName(full), ProjectArchivationMode.Compressed);
        }

        /// <summary>Unpacks an archive into <paramref name="outDir"/> and returns the project file found there.</summary>
        public string RetrieveProject(string archive, string outDir)
        {
            Project retrieved = Portal.Projects.Retrieve(new FileInfo(archive), new DirectoryInfo(outDir));
            string path = retrieved.Path.FullName;
            retrieved.Close();
            return path;
        }

        // ---- targets -------------------------------------------------------------------

        /// <summary>A PLC or HMI software, with the device item and the device that carry it.</summary>
        private sealed class Target<T>
        {
            public T Software;
            public string Name;
            public string Item;
            public string Device;
        }

        // Constrained to class, not to Software: the constraints of a generic method load with its
        // class, which must load before the Openness assembly is resolved.
        private List<Target<T>> Targets<T>() where T : class
        {
            var found = new List<Target<T>>();
            foreach (Device device in DeviceEnumerator.Devices<Device>(Project))
                Collect(device, device.DeviceItems, found);
            return found;
        }

        private static void Collect<T>(Device device, DeviceItemComposition items, List<Target<T>> into) where T : class
        {
            foreach (DeviceItem item in items)
            {
                if (item.GetService<SoftwareContainer>()?.Software is Software software && software is T typed)
                    into.Add(new Target<T> { Software = typed, Name = software.Name, Item = item.Name, Device = device.Name });
                Collect(device, item.DeviceItems, into);
            }
        }

        private T Pick<T>(string selector, string kind) where T : class =>
            TargetResolver.Pick(Targets<T>(), t => t.Name, t => new[] { t.Item, t.Device }, selector, kind).Software;

        private PlcSoftware Plc(string name) => Pick<PlcSoftware>(name, "PLC");

        private HmiTarget Hmi(string name)
        {
            if (Targets<HmiTarget>().Count == 0)
                throw new NotSupportedException("The project has no HMI station.");
            return Pick<HmiTarget>(name, "HMI");
        }

        /// <summary>The name of the PLC <paramref name="plc"/> selects (null: the only PLC).</summary>
        public string ResolvePlcName(string plc) => Plc(plc).Name;

        /// <summary>The name of the HMI <paramref name="hmi"/> selects; NotSupportedException when the project has none.</summary>
        public string ResolveHmiName(string hmi) => Hmi(hmi).Name;

        // ---- reading: devices, catalogue, HMI tags ---------------------------------------

        /// <summary>Every device with its items, their article numbers, firmware, software and I/O addresses.</summary>
        public List<DeviceNode> DescribeDevices()
        {
            var roots = new List<DeviceNode>();
            foreach (Device device in DeviceEnumerator.Devices<Device>(Project))
            {
                var node = new DeviceNode { Name = device.Name, TypeIdentifier = device.TypeIdentifier };
                foreach (DeviceItem item in device.DeviceItems) node.Children.Add(Describe(item));
                roots.Add(node);
            }
            return roots;
        }

        private static DeviceNode Describe(DeviceItem item)
        {
            var node = new DeviceNode
            {
                Name = item.Name,
                TypeIdentifier = item.TypeIdentifier,
                ArticleNumber = Attribute(item, "OrderNumber") as string,
                FirmwareVersion = Attribute(item, "FirmwareVersion") as string,
                PositionNumber = item.PositionNumber,
                IsBuiltIn = Attribute(item, "IsBuiltIn") as bool? ?? false,
            };
            Software software = item.GetService<SoftwareContainer>()?.Software;
            if (software != null)
            {
                // A Unified panel is reported under its own kind, so it is never counted as a classic HMI.
                node.SoftwareKind = software is PlcSoftware ? "PLC" : software is HmiTarget ? "HMI"
                    : software.GetType().FullName.IndexOf("Unified", StringComparison.OrdinalIgnoreCase) >= 0 ? "HMI-Unified" : software.GetType().Name;
                node.SoftwareName = software.Name;
            }
            foreach (Address address in item.Addresses)
                node.Addresses.Add(new DeviceAddress { IoType = address.IoType.ToString(), StartAddress = address.StartAddress, Length = address.Length });
            foreach (DeviceItem child in item.DeviceItems) node.Children.Add(Describe(child));
            return node;
        }

        /// <summary>An attribute, or null when the object does not have it.</summary>
        private static object Attribute(IEngineeringObject obj, string name)
        {
            try { return obj.GetAttribute(name); }
            catch (Exception) { return null; }
        }

        /// <summary>The catalogue entries matching <paramref name="text"/>, one line per article number with the firmware versions offered.</summary>
        public List<string> SearchCatalog(string text)
        {
            IList<CatalogEntry> entries = Portal.HardwareCatalog.Find(text);
            if (entries.Count == 0)
                return new List<string> { "No hardware catalogue entry matches \"" + text + "\"." };
            return entries.GroupBy(e => e.ArticleNumber)
                .Select(g => g.Key + "  " + string.Join(", ", g.Select(e => e.Version)) + "  " + g.First().Description)
                .ToList();
        }

        /// <summary>Every attribute of the HMI tag <paramref name="tag"/>, in each HMI that has one of that name.</summary>
        public List<string> DescribeHmiTagAttributes(string tag)
        {
            var lines = new List<string>();
            var tables = new List<string>();
            foreach (var hmi in Targets<HmiTarget>())
                foreach (Siemens.Engineering.Hmi.Tag.TagTable table in hmi.Software.TagFolder.TagTables)
                {
                    tables.Add(hmi.Name + "/" + table.Name);
                    Siemens.Engineering.Hmi.Tag.Tag found = table.Tags.Find(tag);
                    if (found == null) continue;
                    lines.Add(hmi.Name + " / " + table.Name + " / " + found.Name + ":");
                    foreach (EngineeringAttributeInfo info in found.GetAttributeInfos())
                    {
                        object value;
                        try { value = found.GetAttribute(info.Name); }
                        catch (Exception ex) { value = "(unreadable: " + ex.Message + ")"; }
                        lines.Add("  " + info.Name + " = " + value);
                    }
                }
            if (lines.Count == 0)
                throw new TargetResolutionException(TargetResolver.NotFound, "HMI tag '" + tag + "' not found in any HMI tag table.", tables);
            return lines;
        }

        // ---- export --------------------------------------------------------------------

        /// <summary>One artifact the export writes, at &lt;device&gt;/&lt;Category&gt;/&lt;groups&gt;/&lt;name&gt;.</summary>
        private sealed class Planned
        {
            public string Category;
            public string Name;
            public string Rel;
            /// <summary>Null for what carries no date (watch tables, external sources, HMI): always exported.</summary>
            public DateTime? Modified;
            public DateTime? InterfaceModified;
            public DateTime? CodeModified;
            public Action<FileInfo> Export;
        }

        /// <summary>
        /// Exports every PLC's blocks, types, tag tables, watch tables and external sources and every
        /// HMI's screens and tag tables under <paramref name="root"/>, as &lt;device&gt;/&lt;Category&gt;/...
        /// With <paramref name="plan"/>, blocks, types and tag tables it finds unchanged are kept, not
        /// exported. What cannot be exported is listed as an omission.
        /// </summary>
        public ExportResult ExportAll(string root, bool compileFirst, IncrementalExport plan)
        {
            var result = new ExportResult();
            if (compileFirst)
            {
                var compiled = CompileEverything();
                _log(string.Format("Compiled: {0} error(s), {1} warning(s)", compiled.Item1, compiled.Item2));
            }
            foreach (var plc in Targets<PlcSoftware>())
            {
                PlcSoftware sw = plc.Software;
                string device = FileName(sw.Name);
                var items = new List<Planned>();
                PlanBlocks(sw.BlockGroup, device + "/Blocks", items);
                PlanTypes(sw.TypeGroup, device + "/Types", items);
                PlanTagTables(sw.TagTableGroup, device + "/TagTables", items);
                foreach (var table in sw.WatchAndForceTableGroup.WatchTables)
                    items.Add(new Planned { Category = "WatchTables", Name = table.Name, Rel = device + "/WatchTables/" + FileName(table.Name) + ".xml", Export = f => table.Export(f, ExportOptions.WithDefaults) });
                foreach (var source in sw.ExternalSourceGroup.ExternalSources)
                    items.Add(new Planned { Category = "ExternalSources", Name = source.Name, Rel = device + "/ExternalSources/" + FileName(source.Name) + ".scl", Export = f => source.Export(f, ExportOptions.None) });
                ExportPlanned(device, items, plan, root, result);
            }
            foreach (var hmi in Targets<HmiTarget>())
            {
                string device = FileName(hmi.Name);
                var items = new List<Planned>();
                foreach (var screen in hmi.Software.ScreenFolder.Screens)
                    items.Add(new Planned { Category = "Screens", Name = screen.Name, Rel = device + "/Screens/" + FileName(screen.Name) + ".xml", Export = f => screen.Export(f, ExportOptions.WithDefaults) });
                foreach (var table in hmi.Software.TagFolder.TagTables)
                    items.Add(new Planned { Category = "HmiTags", Name = table.Name, Rel = device + "/HmiTags/" + FileName(table.Name) + ".xml", Export = f => table.Export(f, ExportOptions.WithDefaults) });
                ExportPlanned(device, items, plan, root, result);
            }
            if (plan != null) result.Unchanged = plan.Kept.Count;
            return result;
        }

        private static void PlanBlocks(PlcBlockGroup group, string rel, List<Planned> into)
        {
            foreach (PlcBlock block in group.Blocks)
                into.Add(new Planned
                {
                    Category = "Blocks", Name = block.Name, Rel = rel + "/" + FileName(block.Name) + ".xml",
                    Modified = block.ModifiedDate, InterfaceModified = block.InterfaceModifiedDate, CodeModified = block.CodeModifiedDate,
                    Export = f => block.Export(f, ExportOptions.WithDefaults),
                });
            foreach (PlcBlockUserGroup sub in group.Groups) PlanBlocks(sub, rel + "/" + FileName(sub.Name), into);
        }

        private static void PlanTypes(PlcTypeGroup group, string rel, List<Planned> into)
        {
            foreach (PlcType type in group.Types)
                into.Add(new Planned
                {
                    Category = "Types", Name = type.Name, Rel = rel + "/" + FileName(type.Name) + ".xml",
                    Modified = type.ModifiedDate, Export = f => type.Export(f, ExportOptions.WithDefaults),
                });
            foreach (PlcTypeUserGroup sub in group.Groups) PlanTypes(sub, rel + "/" + FileName(sub.Name), into);
        }

        private static void PlanTagTables(PlcTagTableGroup group, string rel, List<Planned> into)
        {
            foreach (PlcTagTable table in group.TagTables)
                into.Add(new Planned
                {
                    Category = "TagTables", Name = table.Name, Rel = rel + "/" + FileName(table.Name) + ".xml",
                    Modified = table.ModifiedDate, Export = f => table.Export(f, ExportOptions.WithDefaults),
                });
            foreach (PlcTagTableUserGroup sub in group.Groups) PlanTagTables(sub, rel + "/" + FileName(sub.Name), into);
        }

        private void ExportPlanned(string device, List<Planned> items, IncrementalExport plan, string root, ExportResult result)
        {
            // The plan decides every dated artifact first; a kept one that names something this
            // run re-exports is exported again too.
            var keep = new HashSet<string>(StringComparer.Ordinal);
            if (plan != null)
            {
                foreach (var p in items.Where(i => i.Modified != null))
                    if (plan.Decide(p.Rel, p.Modified, p.InterfaceModified, p.CodeModified, p.Name) == IncrementalVerdict.Keep)
                        keep.Add(p.Rel);
                foreach (var rel in plan.Dependents(device)) keep.Remove(rel);
            }
            int exported = 0;
            foreach (var p in items.Where(i => !keep.Contains(i.Rel)))
            {
                var file = new FileInfo(Path.Combine(root, p.Rel.Replace('/', Path.DirectorySeparatorChar)));
                try
                {
                    Directory.CreateDirectory(file.DirectoryName);
                    p.Export(file);
                }
                catch (Exception ex)
                {
                    result.Omissions.Add(new ExportOmission { Category = p.Category, Name = p.Name, Reason = ex.Message });
                    continue;
                }
                exported++;
                if (p.Modified != null) result.ModifiedDates[file.FullName] = p.Modified.Value;
                switch (p.Category)
                {
                    case "Blocks": result.Blocks++; break;
                    case "Types": result.Types++; break;
                    case "TagTables": result.TagTables++; break;
                    case "WatchTables": result.WatchTables++; break;
                    case "ExternalSources": result.ExternalSources++; break;
                    case "Screens": result.Screens++; break;
                    case "HmiTags": result.HmiTagTables++; break;
                    default: result.HmiOther++; break;
                }
            }
            _log(string.Format("Exported: {0}: {1} artifact(s){2}", device, exported, keep.Count > 0 ? ", " + keep.Count + " unchanged" : ""));
        }

        /// <summary>An object name as a file name: characters a file name cannot hold become '_'.</summary>
        private static string FileName(string name)
        {
            char[] bad = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            return new string((name ?? "").Select(c => Array.IndexOf(bad, c) >= 0 ? '_' : c).ToArray());
        }

        // ---- writing: hardware, tag tables, SCL, deletes ----------------------------------

        /// <summary>
        /// Removes and plugs modules in a station and sets their start addresses. The station is the
        /// one named, else the one holding the PLC; modules go into the rack that holds the CPU. What
        /// cannot be done is a problem in the result; nothing throws for it.
        /// </summary>
        public HardwareResult ApplyModules(string station, List<string> remove, List<ModuleSpec> modules, string plc)
        {
            var result = new HardwareResult();
            List<Device> devices = DeviceEnumerator.Devices<Device>(Project).ToList();
            Device device;
            if (!string.IsNullOrWhiteSpace(station))
            {
                device = devices.FirstOrDefault(d => string.Equals(d.Name, station.Trim(), StringComparison.OrdinalIgnoreCase));
                if (device == null)
                {
                    result.Problems.Add("station '" + station + "' not found. Stations: " + string.Join(", ", devices.Select(d => d.Name)) + ".");
                    return result;
                }
                if (!string.IsNullOrWhiteSpace(plc))
                {
                    var target = TargetResolver.Pick(Targets<PlcSoftware>(), t => t.Name, t => new[] { t.Item, t.Device }, plc, "PLC");
                    if (!string.Equals(target.Device, device.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        result.Problems.Add("station '" + device.Name + "' does not hold PLC " + target.Name + " (it is in " + target.Device + ").");
                        return result;
                    }
                }
            }
            else
            {
                var target = TargetResolver.Pick(Targets<PlcSoftware>(), t => t.Name, t => new[] { t.Item, t.Device }, plc, "PLC");
                device = devices.First(d => d.Name == target.Device);
            }

            DeviceItem cpu = Items(device.DeviceItems).FirstOrDefault(i => i.GetService<SoftwareContainer>()?.Software is PlcSoftware);
            if (cpu == null)
            {
                result.Problems.Add("station '" + device.Name + "' holds no PLC, so there is no rack to plug modules into.");
                return result;
            }
            var rack = (HardwareObject)cpu.Parent;

            foreach (string name in remove ?? new List<string>())
            {
                // A module already gone is not a problem: a build runs again on its own result.
                DeviceItem item = Items(device.DeviceItems).FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
                if (item == null) continue;
                try { item.Delete(); result.Removed.Add(name); }
                catch (Exception ex) { result.Problems.Add("cannot remove " + name + ": " + ex.Message); }
            }

            foreach (ModuleSpec spec in modules ?? new List<ModuleSpec>())
            {
                CatalogEntry entry = Portal.HardwareCatalog.Find(spec.ArticleNumber)
                    .Where(e => Plain(e.ArticleNumber) == Plain(spec.ArticleNumber))
                    .OrderByDescending(e => Version.TryParse(e.Version.TrimStart('V', 'v'), out var v) ? v : new Version())
                    .FirstOrDefault();
                if (entry == null)
                {
                    result.Problems.Add(spec.Name + ": " + spec.ArticleNumber + " is not in the hardware catalogue.");
                    continue;
                }
                DeviceItem module = rack.DeviceItems.FirstOrDefault(i => string.Equals(i.Name, spec.Name, StringComparison.OrdinalIgnoreCase));
                // A module of another article or at another position is replaced; the same one is kept.
                if (module != null && (Plain(Attribute(module, "OrderNumber") as string) != Plain(spec.ArticleNumber) || module.PositionNumber != spec.Position))
                {
                    try { module.Delete(); result.Removed.Add(spec.Name); module = null; }
                    catch (Exception ex) { result.Problems.Add("cannot replace " + spec.Name + ": " + ex.Message); continue; }
                }
                if (module == null)
                {
                    try { module = rack.PlugNew(entry.TypeIdentifier, spec.Name, spec.Position); }
                    catch (Exception ex) { result.Problems.Add("cannot plug " + spec.Name + " (" + spec.ArticleNumber + ") at position " + spec.Position + ": " + ex.Message); continue; }
                    result.Added.Add(spec.Name + " (" + entry.ArticleNumber + " " + entry.Version + ") at position " + spec.Position);
                }
                Readdress(module, AddressIoType.Input, spec.InputStartByte, result);
                Readdress(module, AddressIoType.Output, spec.OutputStartByte, result);
            }
            return result;
        }

        private static void Readdress(DeviceItem module, AddressIoType type, int? start, HardwareResult result)
        {
            if (start == null) return;
            Address address = new[] { module }.Concat(Items(module.DeviceItems)).SelectMany(i => i.Addresses).FirstOrDefault(a => a.IoType == type);
            if (address == null)
            {
                result.Problems.Add(module.Name + " has no " + type.ToString().ToLowerInvariant() + " addresses.");
                return;
            }
            if (address.StartAddress == start.Value) return;
            try
            {
                address.StartAddress = start.Value;
                result.Readdressed.Add(module.Name + " " + type.ToString().ToLowerInvariant() + " from byte " + start.Value);
            }
            catch (Exception ex) { result.Problems.Add(module.Name + ": " + ex.Message); }
        }

        private static IEnumerable<DeviceItem> Items(DeviceItemComposition items) =>
            items.SelectMany(i => new[] { i }.Concat(Items(i.DeviceItems)));

        private static string Plain(string s) => (s ?? "").Replace(" ", "").ToUpperInvariant();

        /// <summary>Imports every *.xml of <paramref name="folder"/> as a PLC tag table, replacing one of the same name; returns how many.</summary>
        public int ImportPlcTagTables(string folder, string plc)
        {
            PlcSoftware sw = Plc(plc);
            int imported = 0;
            foreach (string file in Directory.GetFiles(folder, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
            {
                sw.TagTableGroup.TagTables.Import(new FileInfo(file), ImportOptions.Override);
                _log("  " + Path.GetFileName(file));
                imported++;
            }
            return imported;
        }

        /// <summary>
        /// Adds <paramref name="sclFile"/> as an external source (named after the file; an earlier
        /// one of that name is replaced) and generates its blocks; returns the units it generated.
        /// With <paramref name="group"/>, the blocks that are new go into that block group.
        /// </summary>
        public List<string> GenerateBlocksFromScl(string sclFile, string plc, string group = null)
        {
            PlcSoftware sw = Plc(plc);
            string name = Path.GetFileNameWithoutExtension(sclFile);
            List<string> units = SclSelfCheck.Units(File.ReadAllText(sclFile)).Where(u => !u.Stray && u.Name.Length > 0).Select(u => u.Name).ToList();
            var before = new HashSet<string>(AllBlocks(sw.BlockGroup).Select(b => b.Name), StringComparer.OrdinalIgnoreCase);

            sw.ExternalSourceGroup.ExternalSources.Find(name)?.Delete();
            PlcExternalSource source = sw.ExternalSourceGroup.ExternalSources.CreateFromFile(name, sclFile);
            source.GenerateBlocksFromSource();

            var generated = units.Where(u => AllBlocks(sw.BlockGroup).Any(b => Same(b.Name, u)) || AllTypes(sw.TypeGroup).Any(t => Same(t.Name, u))).ToList();
            if (!string.IsNullOrWhiteSpace(group))
                foreach (string unit in generated.Where(u => !before.Contains(u)))
                    MoveIntoGroup(sw, unit, group);
            return generated;
        }

        /// <summary>Moves a new block from the top of the program blocks into a group (created when missing), by export and import.</summary>
        private void MoveIntoGroup(PlcSoftware sw, string blockName, string groupPath)
        {
            PlcBlock block = sw.BlockGroup.Blocks.Find(blockName);
            if (block == null) return;  // a PLC data type, or a block that already sits in a group
            CompilerResult compiled = block.GetService<ICompilable>().Compile();
            if (compiled.ErrorCount > 0)
            {
                _log("  " + blockName + " does not compile, so it stays at the top of the program blocks.");
                return;
            }
            PlcBlockGroup target = sw.BlockGroup;
            foreach (string part in groupPath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
                target = target.Groups.Find(part.Trim()) ?? (PlcBlockGroup)target.Groups.Create(part.Trim());
            string file = Path.Combine(Path.GetTempPath(), "jalrolin-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                block.Export(new FileInfo(file), ExportOptions.WithDefaults);
                block.Delete();
                target.Blocks.Import(new FileInfo(file), ImportOptions.Override);
                _log("  " + blockName + " -> " + groupPath);
            }
            finally { File.Delete(file); }
        }

        /// <summary>
        /// Deletes the external sources named (none named: all) of one PLC, or of every PLC when
        /// <paramref name="plc"/> is null; a dry run only lists them. Returns the sources concerned.
        /// </summary>
        public List<string> DeleteExternalSources(List<string> names, bool dryRun, string plc = null)
        {
            IEnumerable<PlcSoftware> plcs = plc == null ? Targets<PlcSoftware>().Select(t => t.Software) : new[] { Plc(plc) };
            var concerned = new List<string>();
            foreach (PlcSoftware sw in plcs)
                foreach (PlcExternalSource source in sw.ExternalSourceGroup.ExternalSources)
                {
                    if (names != null && names.Count > 0 && !names.Any(n => Same(n, source.Name) || Same(Path.GetFileNameWithoutExtension(n), source.Name)))
                        continue;
                    if (!dryRun) source.Delete();
                    _log((dryRun ? "  would delete " : "  deleted ") + sw.Name + "/" + source.Name);
                    concerned.Add(source.Name);
                }
            return concerned;
        }

        /// <summary>Deletes blocks by exact name: (deleted, not found).</summary>
        public (List<string>, List<string>) DeleteBlocks(List<string> names, string plc)
        {
            PlcSoftware sw = Plc(plc);
            var deleted = new List<string>();
            var notFound = new List<string>();
            foreach (string name in names)
            {
                PlcBlock block = AllBlocks(sw.BlockGroup).FirstOrDefault(b => Same(b.Name, name));
                if (block == null) { notFound.Add(name); continue; }
                block.Delete();
                deleted.Add(block.Name);
            }
            return (deleted, notFound);
        }

        /// <summary>
        /// Deletes PLC data types by exact name, in passes, so that orphans that use each other go
        /// too: (deleted, kept with the reason).
        /// </summary>
        public (List<string>, List<string>) DeleteTypes(List<string> names, string plc)
        {
            PlcSoftware sw = Plc(plc);
            var deleted = new List<string>();
            var why = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var pending = new List<string>(names);
            for (bool progress = true; progress && pending.Count > 0; )
            {
                progress = false;
                foreach (string name in pending.ToList())
                {
                    PlcType type = AllTypes(sw.TypeGroup).FirstOrDefault(t => Same(t.Name, name));
                    if (type == null) { why[name] = "not found"; pending.Remove(name); continue; }
                    try
                    {
                        type.Delete();
                        deleted.Add(type.Name);
                        why.Remove(name);
                        pending.Remove(name);
                        progress = true;
                    }
                    catch (Exception ex) { why[name] = ex.Message; }
                }
            }
            return (deleted, names.Where(why.ContainsKey).Select(n => n + " (" + why[n] + ")").ToList());
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static IEnumerable<PlcType> AllTypes(PlcTypeGroup group) =>
            group.Types.Concat(group.Groups.SelectMany(g => AllTypes(g)));

        // ---- writing: one block or type --------------------------------------------------

        /// <summary>Overrides the block <paramref name="name"/> with <paramref name="xml"/> in the group holding it, and saves.</summary>
        public void ImportBlockInPlace(string xml, string name, string plc) =>
            ImportInto(xml, HolderOf(name, plc, Blocks, "block"), "the group of block " + name);

        /// <summary>Imports <paramref name="xml"/> into the group holding the block <paramref name="sibling"/>, and saves.</summary>
        public void ImportBlockIntoGroupOf(string xml, string sibling, string plc) =>
            ImportInto(xml, HolderOf(sibling, plc, Blocks, "block"), "the group of block " + sibling);

        public void ImportTypeInPlace(string xml, string name, string plc) =>
            ImportInto(xml, HolderOf(name, plc, Types, "PLC data type"), "the group of PLC data type " + name);

        public void ImportTypeIntoGroupOf(string xml, string sibling, string plc) =>
            ImportInto(xml, HolderOf(sibling, plc, Types, "PLC data type"), "the group of PLC data type " + sibling);

        private static IEnumerable<(string Name, IEngineeringObject Group)> Blocks(PlcSoftware sw) =>
            AllBlocks(sw.BlockGroup).Select(b => (b.Name, ((IEngineeringInstance)b).Parent));

        private static IEnumerable<(string Name, IEngineeringObject Group)> Types(PlcSoftware sw) =>
            AllTypes(sw.TypeGroup).Select(t => (t.Name, ((IEngineeringInstance)t).Parent));

        /// <summary>
        /// The group holding the one object of that name: in the PLC named, or in the only PLC that
        /// has it. A name several PLCs have is AMBIGUOUS_TARGET; one no PLC has, NOT_FOUND.
        /// </summary>
        private IEngineeringObject HolderOf(string name, string plc, Func<PlcSoftware, IEnumerable<(string Name, IEngineeringObject Group)>> objects, string kind)
        {
            List<PlcSoftware> plcs = string.IsNullOrWhiteSpace(plc) ? Targets<PlcSoftware>().Select(t => t.Software).ToList() : new List<PlcSoftware> { Plc(plc) };
            var hits = plcs.Select(sw => new { Plc = sw, Found = objects(sw).FirstOrDefault(o => Same(o.Name, name)) })
                .Where(h => h.Found.Group != null).ToList();
            List<string> searched = plcs.Select(p => p.Name).ToList();
            if (hits.Count == 0)
                throw new TargetResolutionException(TargetResolver.NotFound, kind + " '" + name + "' not found in " + string.Join(", ", searched) + ".", searched);
            if (hits.Count > 1)
                throw new TargetResolutionException(TargetResolver.Ambiguous, "'" + name + "' is a " + kind + " of " + hits.Count + " PLCs ("
                    + string.Join(", ", hits.Select(h => h.Plc.Name)) + "). Name the PLC with " + TargetResolver.OptionFor("PLC") + ".", hits.Select(h => h.Plc.Name).ToList());
            return hits[0].Found.Group;
        }

        /// <summary>Imports one block or type document into a group with Override, inside a transaction, and saves.</summary>
        private void ImportInto(string xml, IEngineeringObject group, string where)
        {
            const string what = "torvenex import-block";
            using (ExclusiveAccess access = Portal.ExclusiveAccess(what))
            using (Transaction transaction = access.Transaction(Project, what))
            {
                if (group is PlcTypeGroup types) types.Types.Import(new FileInfo(xml), ImportOptions.Override);
                else ((PlcBlockGroup)group).Blocks.Import(new FileInfo(xml), ImportOptions.Override);
                transaction.CommitOnDispose();
            }
            _log("Imported " + Path.GetFileName(xml) + " into " + where + ".");
            SaveProject();
        }

        // ---- writing: HMI and languages ----------------------------------------------------

        /// <summary>
        /// Imports every *.xml of <paramref name="folder"/> as one HMI tag into the tag table
        /// <paramref name="table"/>, overriding a tag of the same name: (imported, failures). The
        /// table must exist; a folder named after the HMI itself (build's HmiTags\&lt;device&gt;)
        /// fills its default tag table.
        /// </summary>
        public (int, List<string>) ImportHmiTags(string folder, string table, string hmi)
        {
            HmiTarget target = Hmi(hmi);
            Siemens.Engineering.Hmi.Tag.TagTable tags = target.TagFolder.TagTables.Find(table);
            if (tags == null && Targets<HmiTarget>().Any(t => ReferenceEquals(t.Software, target) && new[] { t.Name, t.Item, t.Device }.Any(n => Same(n, table))))
                tags = target.TagFolder.TagTables.FirstOrDefault(t => t.IsDefault);
            if (tags == null)
                return (0, new List<string> { "HMI tag table '" + table + "' not found in " + target.Name + "; create it first." });
            int imported = 0;
            var failures = new List<string>();
            foreach (string file in Directory.GetFiles(folder, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
            {
                try { tags.Tags.Import(new FileInfo(file), ImportOptions.Override); imported++; }
                catch (Exception ex) { failures.Add(Path.GetFileName(file) + ": " + ex.Message); }
            }
            return (imported, failures);
        }

        /// <summary>Imports every *.xml of <paramref name="folder"/> as a whole HMI tag table, replacing one of the same name.</summary>
        public int ImportHmiTagTables(string folder, string hmi)
        {
            HmiTarget target = Hmi(hmi);
            int imported = 0;
            foreach (string file in Directory.GetFiles(folder, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
            {
                target.TagFolder.TagTables.Import(new FileInfo(file), ImportOptions.Override);
                imported++;
            }
            return imported;
        }

        /// <summary>Imports every *.xml of <paramref name="folder"/> as a screen, overriding by name: (imported, failures).</summary>
        public (int, List<string>) ImportHmiScreens(string folder, string hmi)
        {
            HmiTarget target = Hmi(hmi);
            int imported = 0;
            var failures = new List<string>();
            foreach (string file in Directory.GetFiles(folder, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
            {
                try { target.ScreenFolder.Screens.Import(new FileInfo(file), ImportOptions.Override); imported++; }
                catch (Exception ex) { failures.Add(Path.GetFileName(file) + ": " + ex.Message); }
            }
            return (imported, failures);
        }

        /// <summary>The project's active languages, as culture names.</summary>
        public List<string> GetProjectLanguages() =>
            Project.LanguageSettings.ActiveLanguages.Select(l => l.Culture.Name).ToList();

        /// <summary>Activates the cultures named that are not active yet; returns those added. Nothing is ever removed.</summary>
        public List<string> AddProjectLanguages(List<string> cultures)
        {
            LanguageSettings settings = Project.LanguageSettings;
            var added = new List<string>();
            foreach (string name in cultures)
            {
                if (settings.ActiveLanguages.Any(l => Same(l.Culture.Name, name)))
                {
                    _log("  " + name + " is already active");
                    continue;
                }
                CultureInfo culture;
                try { culture = new CultureInfo(name); }
                catch (CultureNotFoundException) { throw new ArgumentException("'" + name + "' is not a culture name such as de-DE."); }
                Language language = settings.Languages.Find(culture)
                    ?? throw new ArgumentException("TIA Portal offers no project language '" + name + "'.");
                settings.ActiveLanguages.Add(language);
                added.Add(culture.Name);
                _log("  + " + culture.Name);
            }
            return added;
        }

        // ---- compile -------------------------------------------------------------------

        /// <summary>Compiles every PLC and HMI: (errors, warnings, the compiler's lines).</summary>
        public (int, int, List<string>) CompileEverything()
        {
            CompileReport report = Compile(null, null, new List<string>(), null);
            return (report.Errors, report.Warnings, report.Lines);
        }

        /// <summary>
        /// Compiles the PLC and/or HMI named (both null: every target), or only <paramref name="blocks"/>
        /// of one PLC; each message carries the knowledge entries matching it when an index is given.
        /// </summary>
        public CompileReport Compile(string plc, string hmi, List<string> blocks, JalroLin.Core.Knowledge.KnowledgeIndex knowledge)
        {
            var report = new CompileReport();
            blocks = blocks ?? new List<string>();
            if (blocks.Count > 0)
            {
                PlcSoftware target = Plc(plc);
                // Every block is found before any is compiled.
                var found = blocks.Select(name => AllBlocks(target.BlockGroup).FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new TargetResolutionException(TargetResolver.NotFound, "block '" + name + "' not found in " + target.Name + ".",
                        AllBlocks(target.BlockGroup).Select(b => b.Name).ToList())).ToList();
                foreach (PlcBlock block in found)
                    Add(report, target.Name + "/" + block.Name, block.GetService<ICompilable>(), knowledge);
                return report;
            }
            var softwares = new List<Software>();
            bool all = string.IsNullOrWhiteSpace(plc) && string.IsNullOrWhiteSpace(hmi);
            if (all) softwares.AddRange(Targets<PlcSoftware>().Select(t => t.Software));
            else if (!string.IsNullOrWhiteSpace(plc)) softwares.Add(Plc(plc));
            // Classic and WinCC Unified HMIs.
            var hmis = Targets<Software>().Where(t => t.Software is HmiTarget || t.Software.GetType().FullName.IndexOf("Unified", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (all) softwares.AddRange(hmis.Select(t => t.Software));
            else if (!string.IsNullOrWhiteSpace(hmi)) softwares.Add(hmis.Count == 0 ? throw new NotSupportedException("The project has no HMI station.")
                : TargetResolver.Pick(hmis, t => t.Name, t => new[] { t.Item, t.Device }, hmi, "HMI").Software);
            foreach (Software sw in softwares)
                Add(report, sw.Name, sw.GetService<ICompilable>(), knowledge);
            return report;
        }

        private void Add(CompileReport report, string target, ICompilable compiler, JalroLin.Core.Knowledge.KnowledgeIndex knowledge)
        {
            if (compiler == null)
            {
                report.AddUncompiled(target, "Openness offers no compiler for it");
                return;
            }
            _log("Compiling " + target + "...");
            CompilerResult result = compiler.Compile();
            report.Errors += result.ErrorCount;
            report.Warnings += result.WarningCount;
            report.Add(target, Nodes(result.Messages), knowledge);
            _log(string.Format("  {0}: {1} error(s), {2} warning(s)", result.State, result.ErrorCount, result.WarningCount));
        }

        private static List<CompilerNode> Nodes(IEnumerable<CompilerResultMessage> messages)
        {
            var nodes = new List<CompilerNode>();
            foreach (CompilerResultMessage m in messages)
            {
                var node = new CompilerNode { Path = m.Path, Description = m.Description, State = m.State.ToString() };
                node.Children.AddRange(Nodes(m.Messages));
                nodes.Add(node);
            }
            return nodes;
        }

        private static IEnumerable<PlcBlock> AllBlocks(PlcBlockGroup group) =>
            group.Blocks.Concat(group.Groups.SelectMany(g => AllBlocks(g)));
    }
}
