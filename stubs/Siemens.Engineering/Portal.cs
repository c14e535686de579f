// STAND-IN (see Engineering.cs): the portal, its projects, exclusive access and transactions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.HW;

namespace Siemens.Engineering
{
    public enum TiaPortalMode { WithoutUserInterface, WithUserInterface }

    public enum ProjectArchivationMode { None, Compressed, DiscardRestorableData, DiscardRestorableDataAndCompressed }

    /// <summary>A portal session. This stand-in runs inside the calling process; it has no window.</summary>
    public sealed class TiaPortal : EngineeringObject, IDisposable
    {
        static readonly List<TiaPortal> Live = new List<TiaPortal>();

        /// <summary>The version this host speaks: projects are .ap&lt;Major&gt;, archives .zap&lt;Major&gt;.</summary>
        internal static int Major => typeof(TiaPortal).Assembly.GetName().Version.Major;

        public TiaPortal(TiaPortalMode mode) : base(null)
        {
            Mode = mode;
            Projects = new ProjectComposition(this);
            HardwareCatalog = new HardwareCatalog(this);
            GlobalLibraries = new Library.GlobalLibraryComposition(this);
            lock (Live) Live.Add(this);
        }

        internal TiaPortalMode Mode { get; }
        public ProjectComposition Projects { get; }
        public HardwareCatalog HardwareCatalog { get; }
        public Library.GlobalLibraryComposition GlobalLibraries { get; }

        /// <summary>The portals running in this process.</summary>
        public static IList<TiaPortalProcess> GetProcesses()
        {
            // Only sessions created in this process are listed, unlike Openness, whose
            // GetProcesses lists every running TIA Portal process on the machine.
            lock (Live) return Live.Select(p => new TiaPortalProcess(p)).ToList();
        }

        public ExclusiveAccess ExclusiveAccess(string text) => new ExclusiveAccess(this, text);

        /// <summary>Ends the session; projects still open are closed without saving.</summary>
        public void Dispose()
        {
            foreach (var p in Projects) p.Close();
            lock (Live) Live.Remove(this);
        }

        internal static bool IsOpen(string projectFile)
        {
            lock (Live)
                return Live.SelectMany(p => p.Projects).Any(p => string.Equals(p.Path.FullName, projectFile, StringComparison.Ordinal));
        }
    }

    public sealed class TiaPortalProcess
    {
        readonly TiaPortal _portal;
        internal TiaPortalProcess(TiaPortal portal) { _portal = portal; }
        /// <summary>
        /// This gives the calling process's own id, since the stub runs in-process; in Openness it
        /// is the id of the separate TIA Portal process.
        /// </summary>
        public int Id => System.Diagnostics.Process.GetCurrentProcess().Id;
        public TiaPortalMode Mode => _portal.Mode;
        public FileInfo ProjectPath => _portal.Projects.FirstOrDefault()?.Path;
        /// <summary>
        /// Attach hands back the very session object behind this entry, where Openness connects to
        /// the other process and returns a new TiaPortal for it.
        /// </summary>
        public TiaPortal Attach() => _portal;
    }

    public sealed class ProjectComposition : EngineeringComposition<Project>
    {
        internal ProjectComposition(TiaPortal portal) : base(portal) { }

        TiaPortal Portal => (TiaPortal)Owner;

        public Project Open(FileInfo path)
        {
            if (!path.Exists) throw new FileNotFoundException("The project does not exist.", path.FullName);
            if (!string.Equals(path.Extension, ".ap" + TiaPortal.Major, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(path.Name + " is not a V" + TiaPortal.Major + " project; it would have to be upgraded, which Open does not do.");
            if (TiaPortal.IsOpen(path.FullName)) throw new InvalidOperationException(path.FullName + " is already open.");
            var project = new Project(Portal, path);
            Items.Add(project);
            return project;
        }

        public Project Create(DirectoryInfo targetDirectory, string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("'" + name + "' is not a usable project name.");
            var folder = Path.Combine(targetDirectory.FullName, name);
            if (Directory.Exists(folder) || File.Exists(folder)) throw new IOException(folder + " already exists.");
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, name + ".ap" + TiaPortal.Major);
            File.WriteAllText(file, new XElement("Project", new XElement("Languages", new XAttribute("Active", "en-US"))) + "\n");
            return Open(new FileInfo(file));
        }

        public Project Retrieve(FileInfo sourcePath, DirectoryInfo targetDirectory)
        {
            if (!sourcePath.Exists) throw new FileNotFoundException("The archive does not exist.", sourcePath.FullName);
            if (!string.Equals(sourcePath.Extension, ".zap" + TiaPortal.Major, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(sourcePath.Name + " is not a V" + TiaPortal.Major + " archive.");
            if (targetDirectory.Exists && targetDirectory.EnumerateFileSystemInfos().Any())
                throw new IOException(targetDirectory.FullName + " is not empty.");
            ZipFile.ExtractToDirectory(sourcePath.FullName, targetDirectory.FullName);
            var files = Directory.GetFiles(targetDirectory.FullName, "*.ap" + TiaPortal.Major, SearchOption.AllDirectories);
            if (files.Length != 1) throw new InvalidDataException(sourcePath.Name + " holds " + files.Length + " project files, not one.");
            return Open(new FileInfo(files[0]));
        }

        internal void Remove(Project project) => Items.Remove(project);
    }

    /// <summary>
    /// An open project. It is read from its files when opened and written back by <see cref="Save"/>;
    /// until then every change lives only here.
    /// </summary>
    public sealed class Project : EngineeringObject, IEngineeringServiceProvider
    {
        internal const string SoftwareFolder = "Software";

        internal Project(TiaPortal portal, FileInfo path) : base(portal)
        {
            Path = path;
            Read(ReadDisk());
        }

        public string Name => System.IO.Path.GetFileNameWithoutExtension(Path.Name);
        public FileInfo Path { get; }
        public DeviceComposition Devices { get; private set; }
        public DeviceUserGroupComposition DeviceGroups { get; private set; }
        public DeviceSystemGroup UngroupedDevicesGroup { get; private set; }
        public LanguageSettings LanguageSettings { get; private set; }
        public Library.ProjectLibrary ProjectLibrary { get; private set; }

        public T GetService<T>() where T : class, IEngineeringService =>
            typeof(T) == typeof(Cax.CaxProvider) ? new Cax.CaxProvider(this) as T : null;

        string Folder => Path.DirectoryName;

        internal IEnumerable<Device> AllDevices() =>
            Devices.Concat(DeviceGroups.SelectMany(g => g.AllDevices())).Concat(UngroupedDevicesGroup.AllDevices());

        internal IEnumerable<Software> Softwares() =>
            AllDevices().SelectMany(d => d.AllItems()).Select(i => i.Software).Where(s => s != null);

        public void Save()
        {
            var files = Capture();
            var written = new HashSet<string>(StringComparer.Ordinal);
            foreach (var pair in files)
            {
                var full = System.IO.Path.Combine(Folder, pair.Key.TrimEnd('/').Replace('/', System.IO.Path.DirectorySeparatorChar));
                written.Add(full);
                if (pair.Key.EndsWith("/", StringComparison.Ordinal)) { Directory.CreateDirectory(full); continue; }
                if (File.Exists(full) && File.ReadAllText(full) == pair.Value.Content) continue;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
                File.WriteAllText(full, pair.Value.Content);
                if (pair.Key != Path.Name) File.SetLastWriteTimeUtc(full, pair.Value.Modified);
            }
            // What the project no longer holds leaves its folder, and so do the folders it emptied (but for its empty groups).
            var software = System.IO.Path.Combine(Folder, SoftwareFolder);
            if (!Directory.Exists(software)) return;
            foreach (var file in Directory.GetFiles(software, "*", SearchOption.AllDirectories))
                if (!written.Contains(file)) File.Delete(file);
            foreach (var dir in Directory.GetDirectories(software, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
                if (!written.Contains(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        }

        /// <summary>Closes the project; what was not saved is dropped.</summary>
        public void Close() => ((TiaPortal)Parent).Projects.Remove(this);

        /// <summary>Writes the saved project into one archive file &lt;targetName&gt; in <paramref name="targetDirectory"/>.</summary>
        public void Archive(DirectoryInfo targetDirectory, string targetName, ProjectArchivationMode archivationMode)
        {
            var target = System.IO.Path.Combine(targetDirectory.FullName, targetName);
            if (File.Exists(target) || Directory.Exists(target)) throw new IOException(target + " already exists.");
            Directory.CreateDirectory(targetDirectory.FullName);
            // Only the compression part of the mode is honoured, so each discard-restorable-data
            // mode archives the same files as its counterpart, while TIA Portal leaves the
            // restorable data out of the archive for those modes.
            var compress = archivationMode == ProjectArchivationMode.Compressed || archivationMode == ProjectArchivationMode.DiscardRestorableDataAndCompressed;
            ZipFile.CreateFromDirectory(Folder, target, compress ? CompressionLevel.Optimal : CompressionLevel.NoCompression, includeBaseDirectory: true);
        }

        // ---- the project as files

        /// <summary>The project file and every file under Software/, as they are on disk; an empty folder as "folder/".</summary>
        Dictionary<string, ProjectFile> ReadDisk()
        {
            var files = new Dictionary<string, ProjectFile>(StringComparer.Ordinal)
            {
                [Path.Name] = new ProjectFile(File.ReadAllText(Path.FullName), File.GetLastWriteTimeUtc(Path.FullName)),
            };
            var software = System.IO.Path.Combine(Folder, SoftwareFolder);
            if (Directory.Exists(software))
                foreach (var file in Directory.GetFiles(software, "*", SearchOption.AllDirectories))
                    files[file.Substring(Folder.Length + 1).Replace(System.IO.Path.DirectorySeparatorChar, '/')] =
                        new ProjectFile(File.ReadAllText(file), File.GetLastWriteTimeUtc(file));
            if (Directory.Exists(software))
                foreach (var dir in Directory.GetDirectories(software, "*", SearchOption.AllDirectories).Where(d => !Directory.EnumerateFileSystemEntries(d).Any()))
                    files[dir.Substring(Folder.Length + 1).Replace(System.IO.Path.DirectorySeparatorChar, '/') + "/"] = new ProjectFile("", Directory.GetLastWriteTimeUtc(dir));
            return files;
        }

        /// <summary>The project as the files Save writes.</summary>
        internal Dictionary<string, ProjectFile> Capture()
        {
            var root = new XElement("Project", LanguageSettings.Write());
            var library = ProjectLibrary.Write();
            if (library.HasElements) root.Add(library);
            foreach (var d in Devices) root.Add(d.Write());
            foreach (var g in DeviceGroups) root.Add(g.Write("Group"));
            if (UngroupedDevicesGroup.Devices.Count + UngroupedDevicesGroup.Groups.Count > 0) root.Add(UngroupedDevicesGroup.Write("Ungrouped"));
            var files = new Dictionary<string, ProjectFile>(StringComparer.Ordinal) { [Path.Name] = new ProjectFile(root + "\n", DateTime.UtcNow) };
            foreach (var sw in Softwares())
                foreach (var r in sw.Roots) r.Value.Collect(SoftwareFolder + "/" + SimaticML.SafeFileName(sw.Name) + "/" + r.Key, files);
            return files;
        }

        /// <summary>Builds the project from its files: the devices from the project file, each software from its folder.</summary>
        internal void Read(IDictionary<string, ProjectFile> files)
        {
            var projectFile = files[Path.Name];
            XElement root;
            try { root = XElement.Parse(projectFile.Content); }
            catch (System.Xml.XmlException ex) { throw new InvalidDataException(Path.FullName + " is not a project file: " + ex.Message, ex); }
            Devices = new DeviceComposition(this);
            DeviceGroups = new DeviceUserGroupComposition(this);
            UngroupedDevicesGroup = new DeviceSystemGroup(this, "Ungrouped devices");
            LanguageSettings = new LanguageSettings(this, root.Element("Languages"));
            ProjectLibrary = new Library.ProjectLibrary(this, root.Element("Library"));
            foreach (var e in root.Elements())
            {
                if (e.Name == "Device") Devices.Add(Device.Read(e, this));
                else if (e.Name == "Group") DeviceGroups.Add((DeviceUserGroup)DeviceGroup.Read(e, new DeviceUserGroup(this, (string)e.Attribute("Name"))));
                else if (e.Name == "Ungrouped") DeviceGroup.Read(e, UngroupedDevicesGroup);
            }
            foreach (var sw in Softwares())
            {
                sw.Created = projectFile.Modified;
                foreach (var r in sw.Roots)
                {
                    r.Value.Read(SoftwareFolder + "/" + SimaticML.SafeFileName(sw.Name) + "/" + r.Key, files);
                    r.Value.Loaded();
                }
            }
        }
    }

    /// <summary>Sole write access to a portal for a piece of work.</summary>
    public sealed class ExclusiveAccess : IDisposable
    {
        internal ExclusiveAccess(TiaPortal portal, string text) { Portal = portal; Text = text; }
        internal TiaPortal Portal { get; }
        public string Text { get; set; }
        /// <summary>
        /// The undo description is dropped here; in TIA Portal it names the step in the undo list.
        /// </summary>
        public Transaction Transaction(Project project, string undoDescription) => new Transaction(project);
        /// <summary>
        /// Releasing does nothing in this stub; in TIA Portal it ends the exclusive access and
        /// makes the user interface usable again.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Changes made while it is open are undone when it ends, unless it was told to commit.</summary>
    public sealed class Transaction : IDisposable
    {
        readonly Project _project;
        readonly Dictionary<string, ProjectFile> _before;
        bool _commit, _done;

        internal Transaction(Project project)
        {
            _project = project;
            _before = project.Capture();
        }

        public void CommitOnDispose() => _commit = true;

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            if (!_commit) _project.Read(_before);
        }
    }

    public sealed class LanguageSettings : EngineeringObject
    {
        internal LanguageSettings(Project project, XElement e) : base(project)
        {
            Languages = new LanguageComposition(this);
            ActiveLanguages = new LanguageAssociation(this);
            foreach (var name in ((string)e?.Attribute("Active") ?? "en-US").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                ActiveLanguages.Add(Languages.Find(new CultureInfo(name.Trim())) ?? throw new InvalidDataException("'" + name + "' is not a language."));
        }

        public LanguageComposition Languages { get; }
        public LanguageAssociation ActiveLanguages { get; }

        internal XElement Write() => new XElement("Languages", new XAttribute("Active", string.Join(",", ActiveLanguages.Select(l => l.Culture.Name))));
    }

    public sealed class Language : EngineeringObject
    {
        internal Language(IEngineeringObject parent, CultureInfo culture) : base(parent) { Culture = culture; }
        public CultureInfo Culture { get; }
    }

    /// <summary>Every language a project can hold: the specific cultures.</summary>
    public sealed class LanguageComposition : IEnumerable<Language>
    {
        readonly LanguageSettings _settings;
        internal LanguageComposition(LanguageSettings settings) { _settings = settings; }

        /// <summary>
        /// Every specific .NET culture is found and listed here, while Openness offers only the
        /// languages TIA Portal supports for a project.
        /// </summary>
        public Language Find(CultureInfo culture) =>
            culture == null || culture.IsNeutralCulture || string.IsNullOrEmpty(culture.Name) ? null : new Language(_settings, culture);

        public IEnumerator<Language> GetEnumerator() =>
            CultureInfo.GetCultures(CultureTypes.SpecificCultures).Select(c => new Language(_settings, c)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The languages a project is edited and run in.</summary>
    public sealed class LanguageAssociation : EngineeringComposition<Language>
    {
        internal LanguageAssociation(LanguageSettings owner) : base(owner) { }

        public void Add(Language language)
        {
            if (language == null) throw new ArgumentNullException(nameof(language));
            if (Items.Any(l => l.Culture.Name == language.Culture.Name)) throw new InvalidOperationException(language.Culture.Name + " is already active.");
            Items.Add(language);
        }
    }
}
