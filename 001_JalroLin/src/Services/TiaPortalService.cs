using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalroLin.Core.Runtime;
using JalroLin.Core.Serialization;
using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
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
            if (all) softwares.AddRange(Targets<HmiTarget>().Select(t => t.Software));
            else if (!string.IsNullOrWhiteSpace(hmi)) softwares.Add(Hmi(hmi));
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
