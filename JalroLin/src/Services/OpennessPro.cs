/*
 * Drives a TIA Portal project through reflection over the Openness assemblies that are already
 * loaded, so nothing here references them at compile time; a missing type or member shows up at
 * run time as an error that names it. Get, Set, Call and Svc handle property reads, writes, method
 * calls and service lookups, and coerce argument values to whatever parameter types the running
 * version declares. On top of them, device items are walked to find PLC and Unified HMI software.
 * Those targets serve CAx import, library type listing and instantiation, alarm text XLSX
 * exchange, offline/online comparison, download with scripted answers to TIA's questions, and
 * generation of Unified screens and alarms from a JSON spec. Results come back as text lines or a
 * single string, while a missing target, service or type throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace JalroLin.Services
{
    /// <summary>
    /// Resolves the Openness namespaces and method shapes by reflection and raises a clear error
    /// naming what is missing when the running TIA Portal does not offer it.
    /// </summary>
    public sealed class OpennessPro
    {
        /// <summary>
        /// Root of all project navigation; the constructor rejects null, so every helper below may
        /// assume it is set.
        /// </summary>
        private readonly object _project;
        /// <summary>
        /// May be null: only OpenLibrary reads it, and only when a global library path is passed.
        /// </summary>
        private readonly object _portal;
        /// <summary>
        /// Progress sink; a null argument is replaced by a no-op, so calls to it never need a
        /// guard.
        /// </summary>
        private readonly Action<string> _log;

        /// <summary>
        /// Element type of the one-element selection arrays given to UpdateLibrary and
        /// UpdateProject; Call matches arguments by IsInstanceOfType, so the array must be of
        /// exactly this type rather than object[].
        /// </summary>
        internal const string LibrarySelectionType = "Siemens.Engineering.Library.Types.ILibraryTypeOrFolderSelection";
        internal const string UpdateProjectScopeType = "Siemens.Engineering.Library.Types.IUpdateProjectScope";

        public OpennessPro(object project, object portal, Action<string> log)
        {
            // The project is mandatory, while the portal is accepted as null and only matters for
            // global libraries.
            _project = project ?? throw new ArgumentNullException(nameof(project));
            _portal = portal;
            _log = log ?? (_ => { });
        }

        // ---------------------------------------------------------------- reflection helpers

        internal static Type FindType(string fullName)
        {
            // Asks every assembly already loaded in the app domain and returns the first hit; an
            // assembly whose GetType throws is skipped. Nothing is loaded on demand, so null means
            // no loaded assembly defines the name.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                try { t = asm.GetType(fullName, false); } catch { }
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>
        /// Same lookup as FindType, but a miss becomes an InvalidOperationException naming the
        /// type, for steps that cannot go on without it.
        /// </summary>
        internal static Type RequireType(string fullName) =>
            FindType(fullName) ?? throw new InvalidOperationException(
                $"Openness type '{fullName}' is not loaded in this TIA Portal version, so this operation is not available here.");

        internal static object Get(object o, string prop)
        {
            // Null in gives null out, and a name known neither as a property nor through
            // GetAttribute also gives null, so callers can chain Get(Get(x, "A"), "B") and test
            // only the end.
            if (o == null) return null;
            var p = o.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance);
            if (p != null) return p.GetValue(o);
            // Fallback for values exposed only as generic attributes: GetAttribute(string) on the
            // object's type, if it has one.
            var m = o.GetType().GetMethod("GetAttribute", new[] { typeof(string) });
            return m?.Invoke(o, new object[] { prop });
        }

        internal static void Set(object o, string prop, object value)
        {
            // A writable public property wins and the value is coerced to its type, e.g. an int
            // spec value into a property of another numeric or enum type.
            var p = o.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance);
            if (p != null && p.CanWrite) { p.SetValue(o, Coerce(value, p.PropertyType)); return; }
            // A read-only or absent property falls through to SetAttribute(string, object) with
            // the value passed unconverted; with neither, MissingMemberException names the type
            // and property.
            var m = o.GetType().GetMethod("SetAttribute", new[] { typeof(string), typeof(object) })
                    ?? throw new MissingMemberException(o.GetType().FullName, prop);
            m.Invoke(o, new[] { prop, value });
        }

        /// <summary>
        /// Invokes an instance (or, when <paramref name="o"/> is a <see cref="Type"/>, a static)
        /// method, converting each argument where the parameter type is an enum or numeric type.
        /// </summary>
        internal static object Call(object o, string method, params object[] args)
        {
            // A Type passed as the target means a static call: its methods are searched and Invoke
            // gets a null instance.
            var t = (o as Type) ?? o.GetType();
            object target = o is Type ? null : o;
            // Candidates share the name and the exact argument count; generic method definitions
            // are left out because they cannot be invoked without type arguments.
            var methods = t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Where(m => m.Name == method && !m.IsGenericMethodDefinition && m.GetParameters().Length == args.Length)
                .ToList();
            // The first candidate in reflection order where each argument is null, already fits,
            // or is Convertible wins. For example, a string "ReadOnly" passes for an enum
            // parameter. With no match, MissingMethodException reports name and count, e.g.
            // "Find/2".
            var chosen = methods
                .FirstOrDefault(m => m.GetParameters().Select((p, i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i])
                                                            || Convertible(args[i], p.ParameterType)).All(x => x))
                ?? throw new MissingMethodException(t.FullName, $"{method}/{args.Length}");
            var ps = chosen.GetParameters();
            // Coercion runs only after the overload is fixed, so the same rules decide both the
            // pick and the values passed.
            var converted = args.Select((a, i) => Coerce(a, ps[i].ParameterType)).ToArray();
            // The TargetInvocationException wrapper is removed so callers see the Openness
            // exception itself; OpenLibrary's "upgrade" message test and the CreateFrom fallback
            // depend on that inner exception.
            try { return chosen.Invoke(target, converted); }
            catch (TargetInvocationException ex) when (ex.InnerException != null) { throw ex.InnerException; }
        }

        private static bool Convertible(object v, Type t)
        {
            // Enums accept a member name or an int; other targets need both the value and the
            // parameter type to be IConvertible. This only admits a candidate, and the conversion
            // in Coerce can still fail.
            if (t.IsEnum && (v is string || v is int)) return true;
            return v is IConvertible && typeof(IConvertible).IsAssignableFrom(t);
        }

        private static object Coerce(object v, Type t)
        {
            // Null and values already of the target type pass through untouched.
            if (v == null || t.IsInstanceOfType(v)) return v;
            // Enum names parse case-insensitively ("stopall" finds StopAll if that member exists);
            // any other value is taken as the member's number.
            if (t.IsEnum) return v is string s ? System.Enum.Parse(t, s, true) : System.Enum.ToObject(t, v);
            // Invariant culture keeps numeric text parsing the same whatever the machine locale,
            // so "1.5" never depends on a decimal comma.
            return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Typed Openness service lookup. Device-item services are asked of the item itself;
        /// project-side ones (e.g. CaxProvider) of the project object.
        /// </summary>
        internal static object Svc(object o, string serviceTypeFullName)
        {
            // Returns null rather than throwing for a null object, an unloaded service type or no
            // usable GetService, so callers choose their own error with ??.
            if (o == null) return null;
            var t = FindType(serviceTypeFullName);
            if (t == null) return null;
            // Prefers a parameterless generic GetService<T>() found on the object's own type;
            // otherwise uses the method of that name on the IEngineeringServiceProvider interface,
            // when that interface is loaded.
            var m = o.GetType().GetMethods()
                       .FirstOrDefault(x => x.Name == "GetService" && x.IsGenericMethodDefinition && x.GetParameters().Length == 0)
                   ?? FindType("Siemens.Engineering.IEngineeringServiceProvider")
                        ?.GetMethod("GetService");
            // The method is closed over the service type and invoked with no arguments; the
            // service's own result, which may be null, is returned.
            return m?.MakeGenericMethod(t).Invoke(o, null);
        }

        internal static IEnumerable<object> Items(object composition)
        {
            // Anything not IEnumerable, null included, becomes an empty sequence, so loops over
            // optional compositions need no null checks.
            if (!(composition is System.Collections.IEnumerable e)) return Enumerable.Empty<object>();
            return e.Cast<object>();
        }

        /// <summary>
        /// A missing enum type throws InvalidOperationException naming it; an unknown member name
        /// throws the ArgumentException from Enum.Parse.
        /// </summary>
        internal static object Enum(string enumFullName, string value) =>
            System.Enum.Parse(FindType(enumFullName) ?? throw new InvalidOperationException($"Type {enumFullName} not found in this TIA Portal version"), value, true);

        /// <summary>
        /// Name via property or GetAttribute; null when absent or not a string.
        /// </summary>
        private static string NameOf(object o) => Get(o, "Name") as string;

        // ------------------------------------------------------------- navigation helpers

        private IEnumerable<object> AllDeviceItems()
        {
            // Each device the project yields through DeviceEnumerator.All, with its nested device
            // items flattened by Walk.
            foreach (var dev in DeviceEnumerator.All(_project))
                foreach (var it in Walk(Get(dev, "DeviceItems")))
                    yield return it;
        }

        private IEnumerable<object> GroupedDevices()
        {
            // Iterative group walk: a popped group yields its own devices before its subgroups are
            // pushed, so sibling subgroups come out in reverse of their listed order.
            var stack = new Stack<object>(Items(Get(_project, "DeviceGroups")));
            while (stack.Count > 0)
            {
                var g = stack.Pop();
                foreach (var d in Items(Get(g, "Devices"))) yield return d;
                foreach (var sub in Items(Get(g, "Groups"))) stack.Push(sub);
            }
        }

        private static IEnumerable<object> Walk(object items)
        {
            // Pre-order to any depth: an item is yielded before its own DeviceItems, and an item
            // without that composition ends its branch through Items.
            foreach (var it in Items(items))
            {
                yield return it;
                foreach (var s in Walk(Get(it, "DeviceItems"))) yield return s;
            }
        }

        private IEnumerable<(object Item, object Software)> Software(Func<object, bool> kind)
        {
            // Each device item is asked for its SoftwareContainer and that container's Software.
            // An item whose lookup throws, or that has none, is passed over. Each hit keeps its
            // device item because online, download and compile services are requested from the
            // item.
            foreach (var item in AllDeviceItems())
            {
                object sc = null;
                try { sc = Get(Svc(item, "Siemens.Engineering.HW.Features.SoftwareContainer"), "Software"); }
                catch { }
                // The predicate picks the kind of software, e.g. IsPlc or IsUnified.
                if (sc != null && kind(sc)) yield return (item, sc);
            }
        }

        /// <summary>
        /// Exact full type name, so only the PLC software class itself matches.
        /// </summary>
        private static bool IsPlc(object sw) =>
            sw.GetType().FullName == "Siemens.Engineering.SW.PlcSoftware";

        /// <summary>
        /// Ordinal prefix on the namespace, so any Unified software type counts; a null FullName is
        /// treated as empty.
        /// </summary>
        private static bool IsUnified(object sw) =>
            (sw.GetType().FullName ?? "").StartsWith("Siemens.Engineering.HmiUnified", StringComparison.Ordinal);

        /// <summary>
        /// TargetResolver.Pick chooses among every PLC in the project, given the software name as
        /// name, the device item name as an alias, the requested name and "PLC" as the label.
        /// </summary>
        private (object Item, object Software) Plc(string name) =>
            TargetResolver.Pick(Software(IsPlc).ToList(), p => NameOf(p.Software), p => new[] { NameOf(p.Item) }, name, "PLC");

        // ------------------------------------------------------------------------ CAx import

        public List<string> CaxImport(string amlPath, string mode)
        {
            // Made absolute first, so the log path built below and the not-found message both
            // carry a full path.
            var aml = new FileInfo(Path.GetFullPath(amlPath));
            if (!aml.Exists) throw new FileNotFoundException("AML file not found", aml.FullName);

            // CaxProvider is a project-level service, hence it is asked of the project rather than
            // a device item.
            var provider = Svc(_project, "Siemens.Engineering.Cax.CaxProvider");
            if (provider == null)
                throw new InvalidOperationException("CaxProvider is not available in this TIA Portal version.");

            // Case-insensitive mode mapping: "overwrite" gives OverwriteTiaDevice, "retain" gives
            // RetainTiaDevice, and anything else, null included, gives MoveToParkingLot.
            var options = Enum("Siemens.Engineering.Cax.CaxImportOptions",
                string.Equals(mode, "overwrite", StringComparison.OrdinalIgnoreCase) ? "OverwriteTiaDevice"
                : string.Equals(mode, "retain", StringComparison.OrdinalIgnoreCase) ? "RetainTiaDevice"
                : "MoveToParkingLot");

            // Log beside the AML file: plant.aml in some folder gets plant.import-log.xml in the
            // same folder.
            var log = new FileInfo(Path.Combine(aml.DirectoryName, Path.GetFileNameWithoutExtension(aml.Name) + ".import-log.xml"));
            _log($"CAx import {aml.Name} ({options})");

            var lines = new List<string>();
            // Arguments are the AML file, the log file and the options enum, matched by Call to an
            // Import overload of that shape.
            var result = Call(provider, "Import", aml, log, options);
            if (result != null)
            {
                // Summary line first, then the message tree indented from depth 0.
                lines.Add($"State: {Get(result, "State")}  errors {Get(result, "ErrorCount")}  warnings {Get(result, "WarningCount")}");
                Messages(Get(result, "Messages"), lines, 0);
            }

            // This is the first read of log's file state, taken after Import; FileInfo caches
            // state once read, so querying it earlier would not see a log the import just wrote.
            if (log.Exists)
            {
                lines.Add("Import log: " + log.FullName);
                try
                {
                    var doc = XDocument.Load(log.FullName);
                    // Up to 60 Message or LogEntry elements at any depth, matched by local name so
                    // the log's XML namespace does not matter.
                    foreach (var m in doc.Descendants().Where(e => e.Name.LocalName == "Message" || e.Name.LocalName == "LogEntry").Take(60))
                        lines.Add("  " + m.Value.Trim());
                }
                catch { }
            }
            return lines;
        }

        private static void Messages(object messages, List<string> into, int depth)
        {
            foreach (var m in Items(messages))
            {
                // The cap is checked before each message, so the list stops growing once it passes
                // 400 lines, at 401 at most, however deep the tree.
                if (into.Count > 400) return;
                // Text comes from Message, or Description when Message is null; a message with
                // neither adds no line, but its children are still visited.
                var text = Get(m, "Message") ?? Get(m, "Description");
                var state = Get(m, "State");
                // Two spaces of indent per nesting level, with the message state in brackets.
                if (text != null) into.Add($"{new string(' ', depth * 2)}- [{state}] {text}");
                Messages(Get(m, "Messages"), into, depth + 1);
            }
        }

        // ---------------------------------------------------------------- library type reading

        /// <summary>
        /// Opens a global library read-only, or returns the project library when no path is given.
        /// A library from an older TIA version needs an upgrade to open; that is only done when
        /// <paramref name="allowUpgrade"/> is set.
        /// </summary>
        private object OpenLibrary(string globalPath, bool allowUpgrade = false)
        {
            // No path selects the project's own library, and nothing is opened.
            if (string.IsNullOrWhiteSpace(globalPath)) return Get(_project, "ProjectLibrary");
            var libs = Get(_portal, "GlobalLibraries");
            var fi = new FileInfo(Path.GetFullPath(globalPath));
            // A global library already open in the portal is reused when its path equals the
            // requested full path, ignoring case, which avoids opening it a second time.
            foreach (var lib in Items(libs))
            {
                var p = Get(lib, "Path")?.ToString();
                if (string.Equals(p, fi.FullName, StringComparison.OrdinalIgnoreCase)) return lib;
            }
            // Global libraries are opened read-only through this path.
            var mode = Enum("Siemens.Engineering.OpenMode", "ReadOnly");
            try { return Call(libs, "Open", fi, mode); }
            catch (Exception ex) when (ex.Message.IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Listing never upgrades: without allowUpgrade the caller gets an error explaining
                // the upgrade need instead.
                if (!allowUpgrade)
                    throw new InvalidOperationException(
                        $"Library '{fi.Name}' is from an older TIA version and would need an upgrade to open. "
                        + "library_list never upgrades a library; upgrade a COPY in TIA Portal (or use library_use, which may).");
                _log("Library is from an older TIA version — opening with upgrade (library_use).");
                // Upgrade is only reached from UseLibraryType, which passes allowUpgrade true.
                return Call(libs, "OpenWithUpgrade", fi);
            }
        }

        public sealed class LibType
        {
            /// <summary>
            /// Folder path joined with "/", ending in the type name; the top type folder itself is
            /// not part of it.
            /// </summary>
            public string Path;
            /// <summary>
            /// CLR class name with "LibraryType" removed, e.g. a class named CodeBlockLibraryType
            /// gives "CodeBlock".
            /// </summary>
            public string Kind;
            /// <summary>
            /// Version number of the version flagged IsDefault; stays null when none is.
            /// </summary>
            public string Default;
            /// <summary>
            /// One "number state" entry per version, trimmed when either part is missing.
            /// </summary>
            public List<string> Versions = new List<string>();
            /// <summary>
            /// The raw Openness type object, kept for selection arrays and version lookup.
            /// </summary>
            public object Type;
        }

        public List<LibType> LibraryTypes(string globalPath, bool allowUpgrade = false)
        {
            var library = OpenLibrary(globalPath, allowUpgrade);
            var folder = Get(library, "TypeFolder");
            var list = new List<LibType>();

            // Local Walk shadows the static one: types of a folder are added before its subfolders
            // are descended, so parents list before children.
            void Walk(object f, string prefix)
            {
                foreach (var t in Items(Get(f, "Types")))
                {
                    var lt = new LibType { Path = prefix + NameOf(t), Kind = t.GetType().Name.Replace("LibraryType", ""), Type = t };
                    foreach (var v in Items(Get(t, "Versions")))
                    {
                        var ver = Get(v, "VersionNumber")?.ToString();
                        var state = Get(v, "State")?.ToString();
                        lt.Versions.Add($"{ver} {state}".Trim());
                        // Only a boxed true counts; a missing or non-bool IsDefault leaves Default
                        // unset.
                        if (Get(v, "IsDefault") is bool def && def) lt.Default = ver;
                    }
                    list.Add(lt);
                }
                // Prefix grows per level: type FB_Axis in subfolder Drives of folder Motors gets
                // "Motors/Drives/FB_Axis".
                foreach (var sub in Items(Get(f, "Folders"))) Walk(sub, prefix + NameOf(sub) + "/");
            }
            Walk(folder, "");
            return list;
        }

        // ----------------------------------------------------------------- create from / update

        public List<string> UseLibraryType(string typePath, string plcName, string globalPath, string version, bool update)
        {
            var lines = new List<string>();
            // allowUpgrade is true here, so an old global library is upgraded rather than refused.
            var types = LibraryTypes(globalPath, allowUpgrade: true);
            // An exact path, ignoring case, wins first.
            var lt = types.FirstOrDefault(t => string.Equals(t.Path, typePath, StringComparison.OrdinalIgnoreCase));
            if (lt == null)
                lt = types.FirstOrDefault(t => t.Path.EndsWith("/" + typePath, StringComparison.OrdinalIgnoreCase)
                                            || string.Equals(t.Path.Split('/').Last(), typePath, StringComparison.OrdinalIgnoreCase));
            if (lt == null)
                throw new InvalidOperationException($"Library type '{typePath}' not found. Types: " + string.Join(", ", types.Take(40).Select(t => t.Path)));

            // The PLC is resolved before any library change, so a bad PLC name fails with nothing
            // copied.
            var plc = Plc(plcName).Software;
            var projectLibrary = Get(_project, "ProjectLibrary");
            var source = OpenLibrary(globalPath, allowUpgrade: true);

            // Copying the type into the project library is what makes it instantiable in this PLC.
            if (!string.IsNullOrWhiteSpace(globalPath))
            {
                _log($"Copying type '{lt.Path}' into the project library");
                // One-element array of the selection interface type, holding the chosen type.
                var selection = Array.CreateInstance(RequireType(LibrarySelectionType), 1);
                selection.SetValue(lt.Type, 0);
                // Copies the selected type from the global library into the project library.
                Call(source, "UpdateLibrary", selection, projectLibrary);
                lines.Add($"Type '{lt.Path}' synchronised into the project library.");

                // Look the project-library counterpart up again.
                lt = LibraryTypes(null).FirstOrDefault(t => t.Path.Split('/').Last() == lt.Path.Split('/').Last()) ?? lt;
                // From here on, updating and versions use the project library.
                source = projectLibrary;
            }

            if (update)
            {
                var scopeType = RequireType(UpdateProjectScopeType);
                var selection = Array.CreateInstance(RequireType(LibrarySelectionType), 1);
                selection.SetValue(lt.Type, 0);
                // The scope array holds the PLC software alone, so only that PLC's instances are
                // updated.
                var scopes = Array.CreateInstance(scopeType, 1);
                scopes.SetValue(plc, 0);
                Call(source, "UpdateProject", selection, scopes);
                lines.Add($"Instances of '{lt.Path}' in {NameOf(plc)} updated to the latest released version.");
                // Updating ends here: no new block or data type is created.
                return lines;
            }

            // Pick the version asked for (or the newest released one), then instantiate.
            object pickedVersion = null;
            foreach (var v in Items(Get(lt.Type, "Versions")))
            {
                var num = Get(v, "VersionNumber")?.ToString();
                var released = Get(v, "State")?.ToString() == "Released";
                // With a version given, an exact string match on VersionNumber is taken. Without
                // one, the highest released version wins by System.Version order: "1.2.0" beats
                // "1.0.3", and "1.10.0" beats "1.9.0", which a string comparison would get wrong.
                if (!string.IsNullOrWhiteSpace(version) ? num == version
                    : released && (pickedVersion == null || new Version(num) > new Version(Get(pickedVersion, "VersionNumber").ToString())))
                    pickedVersion = v;
            }
            // The message names the requested or "released" version and lists every version seen,
            // each with its state.
            if (pickedVersion == null)
                throw new InvalidOperationException($"No {(string.IsNullOrWhiteSpace(version) ? "released" : version)} version of '{lt.Path}'. Versions: " + string.Join(", ", lt.Versions));

            // A PLC data type instantiates into the PLC's TypeGroup, a block into its BlockGroup.
            var isPlcType = lt.Type.GetType().Name.IndexOf("PlcType", StringComparison.Ordinal) >= 0;
            var group = isPlcType ? Get(Get(plc, "TypeGroup"), "Types") : Get(Get(plc, "BlockGroup"), "Blocks");
            object created;
            try
            {
                // A missing UpdatePathsMode type throws InvalidOperationException from Enum, and a
                // missing two-argument overload throws MissingMethodException; both lead to the
                // fallback below.
                var mode = Enum("Siemens.Engineering.Library.Types.UpdatePathsMode", "UpdatePathsInTarget");
                // An InvalidOperationException raised by the Openness call itself also falls back
                // to the single-argument overload.
                created = Call(group, "CreateFrom", pickedVersion, mode);
            }
            catch (Exception ex) when (ex is MissingMethodException || ex is InvalidOperationException)
            {
                // Fall back to the overload that takes only the version.
                created = Call(group, "CreateFrom", pickedVersion);
            }
            // The report names the created object as TIA returned it, with the version actually
            // used.
            lines.Add($"Created {(isPlcType ? "PLC data type" : "block")} '{NameOf(created)}' from {lt.Path} V{Get(pickedVersion, "VersionNumber")} in {NameOf(plc)}.");
            return lines;
        }

        // -------------------------------------------------------------------- alarm texts (XLSX)

        public string AlarmTexts(string plcName, string action, string xlsx)
        {
            var plc = Plc(plcName).Software;
            // The provider's namespace differs between TIA Portal versions.
            var provider = Svc(plc, "Siemens.Engineering.SW.Alarm.PlcAlarmTextListProvider")
                        ?? Svc(plc, "Siemens.Engineering.SW.TextLists.PlcAlarmTextListProvider")
                        ?? Svc(plc, "Siemens.Engineering.SW.PlcAlarmTextListProvider")
                        ?? throw new InvalidOperationException("PlcAlarmTextListProvider is not available (needs V16+).");
            // Absolute path, so messages and the export target are unambiguous.
            var file = new FileInfo(Path.GetFullPath(xlsx));

            // Exact, case-sensitive "export"; any other action string imports.
            if (action == "export")
            {
                // Export does not check whether the file exists.
                Call(provider, "ExportToXlsx", file);
                return $"Exported the PLC alarm text lists of {NameOf(plc)} to {file.FullName}. Edit the entries sheet, then import.";
            }

            // Import needs the workbook to exist before the provider is called.
            if (!file.Exists) throw new FileNotFoundException("XLSX not found", file.FullName);
            // Override is the import mode used here.
            var opts = Enum("Siemens.Engineering.ImportOptions", "Override");
            var log = Call(provider, "ImportFromXlsx", file, opts);
            return $"Imported {file.Name} into {NameOf(plc)}: State: {Get(log, "State")}; log {Get(log, "LogFilePath")}";
        }

        // ----------------------------------------------------------------------------- download

        public sealed class DownloadPlan
        {
            /// <summary>
            /// PLC name passed to TargetResolver.Pick.
            /// </summary>
            public string Plc;
            /// <summary>
            /// Hardware adds the hardware download option and lets TIA overwrite system data.
            /// </summary>
            public bool Hardware;
            /// <summary>
            /// Software download is on unless turned off.
            /// </summary>
            public bool Software = true;
            /// <summary>
            /// Answers the post-download start question; the default starts the PLC.
            /// </summary>
            public bool StartAfter = true;
            /// <summary>
            /// Required for any answer that puts the PLC into STOP.
            /// </summary>
            public bool AllowStop;
            /// <summary>
            /// Required for any answer that resets data block values to start values.
            /// </summary>
            public bool AllowReinit;
            /// <summary>
            /// Connection mode looked up by name among the download configuration modes.
            /// </summary>
            public string Mode = "PN/IE";
            /// <summary>
            /// PC interface name, found together with its number.
            /// </summary>
            public string PcInterface;
            public int PcInterfaceNumber = 1;
            /// <summary>
            /// Needed only when the PC interface reaches more than one target interface.
            /// </summary>
            public string TargetInterface;
            /// <summary>
            /// When set, the download goes to an address created from it on the chosen target
            /// interface.
            /// </summary>
            public string TargetIp;
        }

        public List<string> OnlineState(string plcName)
        {
            var (item, plc) = Plc(plcName);
            // Online services are asked of the device item, not the PLC software.
            var online = Svc(item, "Siemens.Engineering.Online.OnlineProvider")
                         ?? throw new InvalidOperationException("No OnlineProvider on this device item.");
            // The state is read as is; this method never connects.
            var lines = new List<string> { $"PLC {NameOf(plc)}: online state {Get(online, "State")}" };
            // Lists every mode, its PC interfaces with numbers, and what each reaches: the names
            // Download and CompareOnline expect.
            foreach (var mode in Items(Get(Get(online, "Configuration"), "Modes")))
                foreach (var pc in Items(Get(mode, "PcInterfaces")))
                {
                    lines.Add($"  mode {NameOf(mode)} · PC interface \"{NameOf(pc)}\" #{Get(pc, "Number")}");
                    foreach (var ti in Items(Get(pc, "TargetInterfaces")))
                        lines.Add($"    target interface \"{NameOf(ti)}\"");
                }
            return lines;
        }

        /// <summary>
        /// A PC interface can reach more than one target interface. An ambiguous pick is refused
        /// and the candidates are named; "requested" picks one by name.
        /// </summary>
        internal static (int Index, string Refused) PickTargetInterface(System.Collections.Generic.IList<string> names, string requested)
        {
            // No candidates is refused even when a name was requested.
            if (names.Count == 0) return (-1, "No target interface for this PC interface.");
            string all = string.Join(", ", names.Select(n => "\"" + n + "\""));
            // A requested name is trimmed and compared ignoring case: " B " picks "b" at index 1.
            // The refusal echoes the name as given.
            if (!string.IsNullOrWhiteSpace(requested))
            {
                for (int i = 0; i < names.Count; i++)
                    if (string.Equals(names[i], requested.Trim(), StringComparison.OrdinalIgnoreCase)) return (i, null);
                return (-1, "Target interface \"" + requested + "\" not found. This PC interface reaches: " + all + ".");
            }
            // Without a request, a single candidate is taken; two or more are refused with all
            // names listed, so nothing is chosen by guess.
            if (names.Count == 1) return (0, null);
            return (-1, "This PC interface reaches " + names.Count + " target interfaces (" + all + "); pass target_interface to name one. Nothing was done.");
        }

        private object TargetInterfaceOf(object pc, string requested)
        {
            var targets = Items(Get(pc, "TargetInterfaces")).ToList();
            // Null names become "", so a requested name can never match an unnamed interface.
            var (i, refused) = PickTargetInterface(targets.Select(t => NameOf(t) ?? "").ToList(), requested);
            if (refused != null) throw new InvalidOperationException(refused);
            return targets[i];
        }

        /// <summary>
        /// Compares the project to the PLC without downloading anything. Read-only in the sense that
        /// matters: nothing is written. It does go online briefly when the PLC is offline, and goes
        /// offline again afterwards.
        /// </summary>
        public List<string> CompareOnline(string plcName, string pcInterface = null, int pcInterfaceNumber = 1, string mode = "PN/IE", string targetInterface = null)
        {
            var (item, plc) = Plc(plcName);
            var online = Svc(item, "Siemens.Engineering.Online.OnlineProvider")
                         ?? throw new InvalidOperationException("No OnlineProvider on this device item.");
            var lines = new List<string>();
            bool onlineHere = false;

            // Only a state that is not "Online", ignoring case, needs a connection set up here.
            if (!string.Equals(Get(online, "State")?.ToString(), "Online", StringComparison.OrdinalIgnoreCase))
            {
                var config = Get(online, "Configuration");
                if (!string.IsNullOrWhiteSpace(pcInterface))
                {
                    // Mode found by name, then the PC interface by name and number; each miss
                    // names what was asked for.
                    var m = Call(Get(config, "Modes"), "Find", mode) ?? throw new InvalidOperationException($"Connection mode '{mode}' not available.");
                    var pc = Call(Get(m, "PcInterfaces"), "Find", pcInterface, pcInterfaceNumber)
                             ?? throw new InvalidOperationException($"PC interface '{pcInterface}' #{pcInterfaceNumber} not found. Run plc_online first to list them.");
                    var ti = TargetInterfaceOf(pc, targetInterface);
                    _log($"Target interface \"{NameOf(ti)}\"");
                    // The chosen target interface becomes the online configuration used by
                    // GoOnline.
                    Call(config, "ApplyConfiguration", ti);
                }
                else if (!(Get(config, "IsConfigured") is bool b && b))
                    throw new InvalidOperationException($"The online connection of PLC {NameOf(plc)} is not configured. Pass pc_interface (plc_online lists them).");

                _log($"Going online with {NameOf(plc)} (read-only compare)");
                Call(online, "GoOnline");
                // Set only after GoOnline returns, so the finally block disconnects only a
                // connection this call opened; a PLC found online stays online.
                onlineHere = true;
            }
            try
            {
                // Compares the PLC software with the device, reading the root element of the
                // result tree.
                var result = Get(Call(plc, "CompareToOnline"), "RootElement");
                string root = Get(result, "ComparisonResult")?.ToString() ?? "";
                lines.Add($"Offline/online comparison of PLC {NameOf(plc)} (left = project, right = PLC): {root}");
                int differences = 0;
                // Differences are counted during the same walk that prints the lines, so the
                // verdict below matches them.
                CompareElements(Get(result, "Elements"), lines, 1, ref differences);
                lines.Add(CompareVerdict(root, differences));
            }
            finally
            {
                if (onlineHere)
                {
                    // A failed disconnect is logged, not thrown, so it does not replace the
                    // comparison result or the exception already in flight.
                    try { Call(online, "GoOffline"); _log("Offline again."); }
                    catch (Exception ex) { _log("Going offline failed: " + ex.Message); }
                }
            }
            return lines;
        }

        internal static void CompareElements(object elements, List<string> into, int depth, ref int differences)
        {
            foreach (var e in Items(elements))
            {
                // Past 400 lines a marker is added and this level stops.
                if (into.Count > 400) { into.Add("  … (more differences not listed)"); return; }
                var state = Get(e, "ComparisonResult")?.ToString() ?? "";
                // Identical elements are skipped along with their whole subtree.
                if (IsIdenticalState(state)) continue;
                // The left name is the project side; the right name is used when the project side
                // has none.
                var name = Get(e, "LeftName") as string;
                if (string.IsNullOrEmpty(name)) name = Get(e, "RightName") as string;
                var info = Get(e, "DetailedInformation") as string;
                into.Add(new string(' ', depth * 2) + name + ": " + state + (string.IsNullOrWhiteSpace(info) ? "" : " — " + info.Trim()));
                // Only leaves are counted: a differing folder holding two differing blocks prints
                // three lines and adds 2. A differing element whose children are all identical
                // adds nothing.
                if (!Items(Get(e, "Elements")).Any()) differences++;
                CompareElements(Get(e, "Elements"), into, depth + 1, ref differences);
            }
        }

        /// <summary>
        /// Both "objects identical" and "folder contents identical" states, ignoring case, count as
        /// no difference.
        /// </summary>
        internal static bool IsIdenticalState(string state) =>
            string.Equals(state, "ObjectsIdentical", StringComparison.OrdinalIgnoreCase)
            || string.Equals(state, "FolderContentsIdentical", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The verdict line, classified from the same comparison the per-element lines come from,
        /// so it does not contradict the lines printed above it.
        /// </summary>
        internal static string CompareVerdict(string rootState, int differences)
        {
            // Any counted leaf difference decides the verdict, whatever the root says.
            if (differences > 0)
                return $"  {differences} element(s) differ. Nothing was downloaded; plc_download is the way to change the PLC.";
            // Zero differences and an identical root state: the PLC matches the project.
            if (IsIdenticalState(rootState))
                return "  No differences: the PLC runs what the project holds.";
            // Any other root state with nothing counted, e.g. the differing folder with only
            // identical children above, is reported as different rather than trusted.
            return $"  The comparison reports '{rootState}' but listed no differing element: treat the PLC as DIFFERENT from the project and check it in TIA Portal (Compare editor). Nothing was downloaded.";
        }

        // The configurations TIA can ask about before a download, each answered from the plan.
        // Any other question (passwords, target mismatch, firmware change, reset) cancels the
        // download.
        public static (string Sel, string Refused) PreDownloadAnswer(string configuration, DownloadPlan plan)
        {
            // Configuration names are compared case-sensitively; each known case returns a
            // selection name or a refusal, never both.
            switch (configuration)
            {
                case "OverwriteSystemData":
                    // System data overwrite is accepted only along with a hardware download.
                    return plan.Hardware ? ("Overwrite", null)
                        : (null, "TIA wants to overwrite the PLC's system data, which comes with the hardware configuration — call again with hardware=true. Download cancelled, nothing changed.");
                case "StopModules":
                    return plan.AllowStop ? ("StopAll", null)
                        : (null, "The PLC must go to STOP for this download and allow_stop was not set — download cancelled, nothing changed.");
                case "DataBlockReinitialization":
                    // Re-initialising needs both flags: AllowReinit with AllowStop gives
                    // StopPlcAndReinitialize, AllowReinit alone is refused for the stop, and no
                    // AllowReinit is refused for the value reset.
                    return plan.AllowReinit ? (plan.AllowStop ? "StopPlcAndReinitialize" : null, plan.AllowStop ? null
                            : "Re-initialising data blocks stops the PLC and allow_stop was not set — download cancelled, nothing changed.")
                        : (null, "TIA must RE-INITIALISE data blocks for this download (their actual values, retained ones included, are reset to the start values) and allow_reinit was not set — download cancelled, nothing changed. Back up the actual values (snapshot) first if they matter.");
                case "AllBlocksDownload":
                    // A full block download reloads start values, so it is gated by AllowReinit
                    // alone.
                    return plan.AllowReinit ? ("DownloadAllBlocks", null)
                        : (null, "TIA can only download ALL blocks, which reloads every data block with its start values, and allow_reinit was not set — download cancelled, nothing changed.");
                case "ConsistentBlocksDownload":
                case "AlarmTextLibrariesDownload":
                    // Consistent block and alarm text library downloads are always answered with a
                    // consistent download.
                    return ("ConsistentDownload", null);
                default:
                    return (null, "TIA asked '" + configuration + "', which JalroLin does not answer automatically (passwords, target mismatch, firmware change, reset). Download cancelled; do it in TIA Portal.");
            }
        }

        // What to do AFTER a download. Returns the selection, or null to leave it.
        public static string PostDownloadAnswer(string configuration, DownloadPlan plan)
        {
            switch (configuration)
            {
                // StartAfter true starts the module, false answers NoAction.
                case "StartModules": return plan.StartAfter ? "StartModule" : "NoAction";
                // System data overwrite after the download follows the hardware flag; null leaves
                // TIA's default.
                case "OverwriteSystemData": return plan.Hardware ? "Overwrite" : null;
            }
            return null;
        }

        public List<string> Download(DownloadPlan plan)
        {
            var (item, plc) = Plc(plan.Plc);
            // The download service is asked of the device item that holds the PLC.
            var download = Svc(item, "Siemens.Engineering.Download.DownloadProvider")
                           ?? throw new InvalidOperationException("No DownloadProvider on this device item.");

            // Locate the PC interface the caller named — exactly as TIA exposes it, or not at all.
            var cfgModes = Get(Get(download, "Configuration"), "Modes");
            // Mode, PC interface and target interface are all resolved before anything is
            // downloaded; each miss throws with the name asked for.
            var mode = Call(cfgModes, "Find", plan.Mode) ?? throw new InvalidOperationException($"Connection mode '{plan.Mode}' not available.");
            var pcInterfaces = Get(mode, "PcInterfaces");
            var pc = Call(pcInterfaces, "Find", plan.PcInterface, plan.PcInterfaceNumber)
                     ?? throw new InvalidOperationException($"PC interface '{plan.PcInterface}' #{plan.PcInterfaceNumber} not found. Run plc_online first to list them.");
            // A PC interface that reaches several target interfaces needs target_interface to name one.
            var target = TargetInterfaceOf(pc, plan.TargetInterface);

            // Report starts with the target interface actually used.
            var lines = new List<string> { $"Target interface \"{NameOf(target)}\"" };

            // Answers given to TIA's configuration questions, reported with the result.
            var answers = new List<string>();

            // The delegate type is only known at run time, so the handlers are bound to the
            // methods of a DownloadAnswers instance.
            var cfgType = FindType("Siemens.Engineering.Download.DownloadConfigurationDelegate");
            // One answerer shares the answers list with this method, so each of its decisions
            // appears in the report.
            var answerer = new DownloadAnswers(plan, answers);
            // Delegate.CreateDelegate binds instance methods taking object to the runtime delegate
            // type, which is legal since its parameter is a reference type.
            var preHandler = System.Delegate.CreateDelegate(cfgType, answerer, typeof(DownloadAnswers).GetMethod(nameof(DownloadAnswers.Pre)));
            var postHandler = System.Delegate.CreateDelegate(cfgType, answerer, typeof(DownloadAnswers).GetMethod(nameof(DownloadAnswers.Post)));
            var optionsType = FindType("Siemens.Engineering.Download.DownloadOptions");
            // Option flags are ORed as ints and converted back to the enum; with both flags off
            // the value is 0.
            int options = 0;
            if (plan.Hardware) options |= (int)System.Enum.Parse(optionsType, "Hardware");
            if (plan.Software) options |= (int)System.Enum.Parse(optionsType, "Software");
            var optionsValue = System.Enum.ToObject(optionsType, options);

            _log($"Downloading {(plan.Hardware ? "HW " : "")}{(plan.Software ? "SW " : "")}to {NameOf(plc)} via {plan.PcInterface}" + (plan.TargetIp != null ? " @ " + plan.TargetIp : ""));
            object result;
            // With a target IP an address is created on the target interface and the address
            // overload is used; otherwise the overload without an address.
            if (!string.IsNullOrWhiteSpace(plan.TargetIp))
            {
                var address = Call(Get(target, "Addresses"), "Create", plan.TargetIp);
                result = Call(download, "Download", target, address, preHandler, postHandler, optionsValue);
            }
            else result = Call(download, "Download", target, preHandler, postHandler, optionsValue);
            // State and counts, then every answer given to TIA, then the message tree indented one
            // level.
            lines.Add($"Download {Get(result, "State")}: errors {Get(result, "ErrorCount")}, warnings {Get(result, "WarningCount")}");
            lines.AddRange(answers.Select(a => "  answered: " + a));
            Messages(Get(result, "Messages"), lines, 1);
            return lines;
        }

        // Answers TIA's download configuration questions from a plan and records each answer.
        private sealed class DownloadAnswers
        {
            /// <summary>
            /// Plan whose flags decide each answer.
            /// </summary>
            private readonly DownloadPlan _plan;
            /// <summary>
            /// List owned by Download; appended to here and printed after the download returns.
            /// </summary>
            private readonly List<string> _answers;
            public DownloadAnswers(DownloadPlan plan, List<string> answers) { _plan = plan; _answers = answers; }
            private void Select(object cfg, string selection)
            {
                // The configuration's CurrentSelection enum is set by parsing the selection name
                // case-sensitively.
                var prop = cfg.GetType().GetProperty("CurrentSelection");
                prop.SetValue(cfg, System.Enum.Parse(prop.PropertyType, selection));
                // Each answer is recorded as "configuration type → selection".
                _answers.Add(cfg.GetType().Name + " → " + selection);
            }
            public void Pre(object cfg)
            {
                var name = cfg.GetType().Name;
                // The pre-download check is ticked when the object has a Checked property; only
                // then is it recorded.
                if (name == "CheckBeforeDownload")
                {
                    var prop = cfg.GetType().GetProperty("Checked");
                    if (prop != null) { prop.SetValue(cfg, true); _answers.Add("CheckBeforeDownload → checked"); }
                    return;
                }
                var (sel, refused) = PreDownloadAnswer(name, _plan);
                // A refusal is recorded first, then thrown from the handler with the plan-specific
                // reason.
                if (refused != null) { _answers.Add(name + " → REFUSED (download cancelled)"); throw new NotSupportedException(refused); }
                Select(cfg, sel);
            }
            public void Post(object cfg)
            {
                var name = cfg.GetType().Name;
                var sel = PostDownloadAnswer(name, _plan);
                // A null answer leaves TIA's default and is recorded as such.
                if (sel != null) Select(cfg, sel);
                else _answers.Add(name + " (after the download) → left at TIA's default");
            }
        }

        // --------------------------------------------------------------------- Unified HMI build

        /// <summary>
        /// A Unified panel's screens and alarms from a spec. Generated items carry the spec's prefix
        /// and are replaced; every other item on a screen is hand-made and is counted, not touched.
        /// </summary>
        public List<string> UnifiedBuild(JObject spec, bool whatIf)
        {
            var lines = new List<string>();
            // Unified software across the whole project; none at all is an error before the spec
            // is read further.
            var devices = Software(IsUnified).ToList();
            if (devices.Count == 0) throw new InvalidOperationException("No WinCC Unified device in the project.");
            // The spec's "device" value picks the panel, software name first, device item name as
            // alias.
            var (deviceItem, panel) = TargetResolver.Pick(devices, h => NameOf(h.Software), h => new[] { NameOf(h.Item) }, (string)spec["device"], "WinCC Unified HMI", "\"device\" in the spec");

            // Generated items carry this prefix; the default is "gen_".
            string prefix = (string)spec["prefix"] ?? "gen_";
            var asm = panel.GetType().Assembly;
            // Control types are looked up by simple name in the panel's own assembly, then by full
            // name in the controls namespace.
            Type UType(string name) => asm.GetTypes().FirstOrDefault(t => t.Name == name)
                                       ?? FindType("Siemens.Engineering.HmiUnified.UI.Controls." + name);

            // The HMI tags the spec may bind to. A tag the panel does not have is refused, not created.
            var hmiTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Tag names from every tag table, ignoring case; bindings and alarms are checked
            // against this set.
            foreach (var table in Items(Get(panel, "TagTables")))
                foreach (var tag in Items(Get(table, "Tags"))) hmiTags.Add(NameOf(tag));
            // Alarm class names, ignoring case; unnamed classes are dropped.
            var classes = new HashSet<string>(Items(Get(panel, "AlarmClasses")).Select(NameOf).Where(n => n != null), StringComparer.OrdinalIgnoreCase);

            // made and preserved run across all screens, which is why each screen line reports
            // totals so far.
            int made = 0, skipped = 0, preserved = 0;
            foreach (var scr in (spec["screens"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var screens = Get(panel, "Screens");
                string name = (string)scr["name"];
                // An existing screen is reused; otherwise one is created with that name.
                var screen = Call(screens, "Find", name) ?? Call(screens, "Create", name);
                if (scr["width"] != null) Set(screen, "Width", (int)scr["width"]);
                if (scr["height"] != null) Set(screen, "Height", (int)scr["height"]);

                var composition = Get(screen, "ScreenItems");
                // Snapshot before deleting, since Delete changes the composition being iterated.
                // Prefix match is ordinal and case-sensitive; every other item is counted, not
                // touched.
                foreach (var existing in Items(composition).ToList())
                    if ((NameOf(existing) ?? "").StartsWith(prefix, StringComparison.Ordinal)) Call(existing, "Delete");
                    else preserved++;

                // The generic Create<T>(string) of the screen item composition, closed per item
                // type below.
                var create = composition.GetType().GetMethods()
                    .First(m => m.Name == "Create" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);
                foreach (var it in (scr["items"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    string typeName = (string)it["type"] ?? "HmiButton";
                    var clr = UType(typeName);
                    // An unknown type name is reported and skipped; nothing is created for it.
                    if (clr == null) { lines.Add($"  ! {name}: unknown item type {typeName}"); skipped++; continue; }
                    // An unnamed item gets type and running count, e.g. the third generated item
                    // overall, an HmiButton, becomes "gen_HmiButton_2".
                    string itemName = prefix + ((string)it["name"] ?? $"{typeName}_{made}");
                    object io = create.MakeGenericMethod(clr).Invoke(composition, new object[] { itemName });

                    // Geometry comes from lowercase spec keys: left, top, width, height.
                    foreach (var geo in new[] { "Left", "Top", "Width", "Height" })
                        if (it[geo.ToLowerInvariant()] != null) Set(io, geo, (int)it[geo.ToLowerInvariant()]);
                    if (it["text"] != null) SetTexts(Get(io, "Text"), it["text"]);
                    // The bound property is the spec's "property", or ProcessValue for an IO
                    // field; any other type without "property" gets no binding.
                    BindIfTag(io, it, "tag", (string)it["property"] ?? (typeName == "HmiIOField" ? "ProcessValue" : null), hmiTags, lines, ref skipped);
                    BindIfTag(io, it, "visible_tag", "Visible", hmiTags, lines, ref skipped);
                    if (it["navigate"] != null)
                    {
                        var evt = asm.GetTypes().First(x => x.Name == "HmiButtonEventType");
                        // Navigation runs on the button's Up event as an async script changing to
                        // the named screen.
                        var handler = Call(Get(io, "EventHandlers"), "Create", System.Enum.Parse(evt, "Up"));
                        var script = Get(handler, "Script");
                        Set(script, "ScriptCode", "HMIRuntime.UI.SysFct.ChangeScreen('" + Js((string)it["navigate"]) + "', '~');");
                        Set(script, "Async", true);
                    }
                    if (it["set_bit"] != null)
                    {
                        var evt = asm.GetTypes().First(x => x.Name == "HmiButtonEventType");
                        // set_bit runs on the Down event and writes true to the named tag.
                        var handler = Call(Get(io, "EventHandlers"), "Create", System.Enum.Parse(evt, "Down"));
                        Set(Get(handler, "Script"), "ScriptCode", $"Tags('{Js((string)it["set_bit"])}').Write(true);");
                    }
                    made++;
                }
                lines.Add($"Screen {name}: {made} item(s) generated so far, {preserved} hand-made item(s) preserved.");
            }

            // Discrete alarms on a raised-state tag. An alarm class the panel does not have is
            // refused (an empty class list refuses nothing).
            var discrete = Get(panel, "DiscreteAlarms");
            foreach (var al in (spec["alarms"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string n = (string)al["name"];
                string tag = (string)al["tag"];
                // An alarm on an unknown tag is skipped and counted.
                if (!hmiTags.Contains(tag)) { lines.Add($"  ! alarm {n}: HMI tag '{tag}' does not exist — skipped"); skipped++; continue; }
                string cls = (string)al["class"] ?? "Alarm";
                // The class defaults to "Alarm"; an empty class list accepts any class.
                if (classes.Count > 0 && !classes.Contains(cls)) { lines.Add($"  ! alarm {n}: class '{cls}' not on this panel ({string.Join(", ", classes)}) — skipped"); skipped++; continue; }

                // An existing alarm of that name is updated rather than duplicated.
                var alarm = Call(discrete, "Find", n) ?? Call(discrete, "Create", n);
                Set(alarm, "RaisedStateTag", tag);
                // The bit defaults to 0 when the spec gives none.
                Set(alarm, "RaisedStateTagBitNumber", (int?)al["bit"] ?? 0);
                Set(alarm, "AlarmClass", cls);
                // A failure setting Id is ignored; the alarm keeps its other settings.
                if (al["id"] != null) { try { Set(alarm, "Id", (int)al["id"]); } catch { } }
                if (al["origin"] != null) Set(alarm, "Origin", (string)al["origin"]);
                // The event text defaults to the alarm name.
                SetTexts(Get(alarm, "EventText"), al["text"] ?? (JToken)n);
            }

            // The alarm figure counts alarms in the spec, skipped ones included.
            lines.Add($"Unified build on {NameOf(panel)}: {made} item(s), {(spec["alarms"] as JArray)?.Count ?? 0} alarm(s) requested, {skipped} skipped, {preserved} hand-made item(s) preserved.");

            // Compile the HMI software so an invalid binding fails here. The compile service is
            // asked of the Device that owns the item.
            object ownerDevice = deviceItem;
            while (ownerDevice != null && ownerDevice.GetType().Name != "Device") ownerDevice = Get(ownerDevice, "Parent");
            // Walks up Parent until an object whose class is named Device; with none found, the
            // device item itself is asked.
            var compilable = Svc(ownerDevice ?? deviceItem, "Siemens.Engineering.Compiler.ICompilable");
            if (compilable != null)
            {
                // Compiling reports invalid bindings in the returned lines; without the compile
                // service this step is left out.
                var cr = Call(compilable, "Compile");
                lines.Add($"HMI compile: {Get(cr, "State")} — errors {Get(cr, "ErrorCount")}, warnings {Get(cr, "WarningCount")}");
                Messages(Get(cr, "Messages"), lines, 1);
            }
            // whatIf only adds this line to the report.
            if (whatIf) lines.Add("WHAT-IF: nothing saved. The project file is unchanged.");
            return lines;
        }

        private static void BindIfTag(object obj, JObject it, string key, string property, HashSet<string> tags, List<string> lines, ref int skipped)
        {
            string tag = (string)it[key];
            // No tag, or no property to bind, is a silent no-op.
            if (string.IsNullOrWhiteSpace(tag) || property == null) return;
            // An unknown tag is reported and counted in skipped.
            if (!tags.Contains(tag)) { lines.Add($"  ! {Get(obj, "Name")}: HMI tag '{tag}' does not exist — binding skipped"); skipped++; return; }
            var dyns = Get(obj, "Dynamizations");
            // TagDynamization is sought in the dynamizations' assembly, then in every loaded
            // assembly, skipping any whose types cannot be read.
            var tagDynType = dyns.GetType().Assembly.GetTypes().FirstOrDefault(x => x.Name == "TagDynamization")
                             ?? AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } }).First(x => x.Name == "TagDynamization");
            var create = dyns.GetType().GetMethods().First(m => m.Name == "Create" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1).MakeGenericMethod(tagDynType);
            // One tag dynamization is created for the named property, then given the tag.
            var dyn = create.Invoke(dyns, new object[] { property });
            Set(dyn, "Tag", tag);
            // A null DataType after binding is reported as unresolved but not counted as skipped.
            if (Get(dyn, "DataType") == null) lines.Add($"  ? {Get(obj, "Name")}.{property} → {tag}: binding did not resolve");
        }

        private static void SetText(object multilingual, string text)
        {
            var items = Items(Get(multilingual, "Items")).ToList();
            // No language entries means nothing is written.
            if (items.Count == 0) return;
            // Only the first language entry is set. SecurityElement.Escape protects the markup:
            // "A&B" becomes "<body><p>A&amp;B</p></body>".
            Set(items[0], "Text", "<body><p>" + System.Security.SecurityElement.Escape(text ?? "") + "</p></body>");
        }

        // Multilingual text is HTML: "<body><p>…</p></body>". A JSON object gives one text per TIA
        // language; a plain string, or an unmatched one, is used for the default language.
        private static void SetTexts(object multilingual, JToken text)
        {
            // A plain string, or any non-object token cast to string, goes to the first language
            // entry.
            if (!(text is JObject per))
            {
                SetText(multilingual, (string)text);
                return;
            }
            bool any = false;
            foreach (var item in Items(Get(multilingual, "Items")).ToList())
            {
                // Each entry's culture name, e.g. "en-US", is looked up as a key in the object.
                var culture = (Get(Get(item, "Language"), "Culture") as CultureInfo)?.Name;
                string value = culture == null ? null : (string)per[culture];
                if (value != null) { Set(item, "Text", "<body><p>" + System.Security.SecurityElement.Escape(value) + "</p></body>"); any = true; }
            }
            // When no key matched any entry, the first property's value goes to the first entry.
            if (!any) SetText(multilingual, (string)per.Properties().FirstOrDefault()?.Value);
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so a quote's added backslash is not
        /// doubled again: a'b becomes a\'b for a single-quoted script string.
        /// </summary>
        private static string Js(string s) => (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
    }
}
