using System.Globalization;
using System.Reflection;
using System.Xml.Linq;

namespace JalroLin.Services;

/// <summary>20 Pro toolchain over Openness providers: CAx, alarm/text libraries,
/// online/offline compare, library typologies with version pinning, and the
/// WinCC Unified software behind the unified_build spec-to-HMI pipeline. All late
/// bound by type name so the same code loads on every supported V17–V21.</summary>
public sealed class OpennessPro(object project, object? portal, Action<string> log) {
    private readonly object _project = project ?? throw new ArgumentNullException(nameof(project));
    private readonly object? _portal = portal;
    private readonly Action<string> _log = log ?? (_ => { });
    internal const string LibrarySelectionType = "Siemens.Engineering.Library.Types.ILibraryTypeOrFolderSelection";
    internal const string UpdateProjectScopeType = "Siemens.Engineering.Library.Types.IUpdateProjectScope";

    internal static Type? FindType(string fullName) {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
            Type? type = null;
            // GetType can throw on assemblies that fail to load. Those are skipped so one broken
            // assembly does not hide the type in the others.
            try { type = assembly.GetType(fullName, throwOnError: false); } catch { /* unloadable */ }
            if (type != null) return type;
        }
        return null;
    }

    internal static Type RequireType(string fullName) =>
        FindType(fullName) ?? throw new InvalidOperationException(
            $"Openness type '{fullName}' is not loaded in this TIA Portal version, so this operation is not available here.");

    // ---------------------------------------------------------------- reflection

    internal static object? Get(object? o, string prop) {
        if (o == null) return null;
        var p = o.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance);
        if (p != null) return p.GetValue(o);
        // A property that is not found falls back to the object's GetAttribute(string), so
        // attributes that are not CLR properties are still readable. With neither, the result is
        // null rather than an error.
        var ga = o.GetType().GetMethod("GetAttribute", new[] { typeof(string) });
        return ga?.Invoke(o, new object[] { prop });
    }

    internal static void Set(object o, string prop, object? value) {
        var p = o.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance);
        // Only a writable CLR property is coerced. The SetAttribute path passes the value
        // unchanged, so it must already have the type the attribute expects.
        if (p is { CanWrite: true }) { p.SetValue(o, Coerce(value, p.PropertyType)); return; }
        var sa = o.GetType().GetMethod("SetAttribute", new[] { typeof(string), typeof(object) })
            ?? throw new MissingMemberException(o.GetType().FullName, prop);
        sa.Invoke(o, new object[] { prop, value! });
    }

    /// <summary>Invokes <paramref name="method"/>, resolving overloads by name with a
    /// scalar conversion pass (string "PN/IE" → ConnectionMode, int 1 → 16-bit, ...).</summary>
    internal static object? Call(object o, string method, params object?[] args) {
        var type = o as Type ?? o.GetType();
        var instance = o is Type ? null : o;
        var candidates = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
            .Where(m => m.Name == method && !m.IsGenericMethodDefinition
                     && m.GetParameters().Length == args.Length)
            .ToList();
        // Picks the first overload whose parameter count matches and whose every argument is null,
        // already of the parameter type, or convertible. Declaration order decides between several
        // fitting overloads, so a null argument can select an unintended one.
        var mi = candidates.FirstOrDefault(m => m.GetParameters().Select((p, i) =>
                     args[i] == null || p.ParameterType.IsInstanceOfType(args[i]) || Convertible(args[i], p.ParameterType))
                     .All(x => x))
                 ?? throw new MissingMethodException(type.FullName, $"{method}/{args.Length}");
        var ps = mi.GetParameters();
        // Conversion happens only after the overload is fixed. A string becomes an enum through a
        // case-insensitive parse, and an int becomes an enum by value. Other IConvertible values
        // go through Convert.ChangeType with the invariant culture, so "1.5" parses the same on
        // every machine locale.
        var converted = args.Select((a, i) => Coerce(a, ps[i].ParameterType)).ToArray();
        // The reflection wrapper is unwrapped so callers see the real Openness exception. The
        // catch filters in OpenLibrary and UseLibraryType match on that type and message.
        try { return mi.Invoke(instance, converted); }
        catch (TargetInvocationException tie) when (tie.InnerException != null) { throw tie.InnerException; }
    }

    /// <summary>
    /// Enums accept only a string or an int. Other targets need both sides to be IConvertible, so a
    /// conversion can still fail inside Coerce, for example "abc" to int, and throw there instead
    /// of moving to the next overload.
    /// </summary>
    private static bool Convertible(object v, Type t) =>
        t.IsEnum && (v is string || v is int) || (v is IConvertible && typeof(IConvertible).IsAssignableFrom(t));

    private static object? Coerce(object? v, Type t) {
        if (v == null || t.IsInstanceOfType(v)) return v;
        if (t.IsEnum) {
            return v is string s ? System.Enum.Parse(t, s, ignoreCase: true) : System.Enum.ToObject(t, v);
        }
        return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
    }

    internal static object? Svc(object? o, string serviceTypeFullName) {
        if (o == null) return null;
        var svcType = FindType(serviceTypeFullName);
        if (svcType == null) return null;
        // The generic GetService<T>() on the object itself; fall back to the one
        // declared on IEngineeringServiceProvider if the object has none.
        var generic = o.GetType().GetMethods()
            .FirstOrDefault(m => m.Name == "GetService" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0)
            ?? FindType("Siemens.Engineering.IEngineeringServiceProvider")?.GetMethod("GetService");
        // Returns null when the service type is not loaded or no GetService exists. Callers turn
        // that null into their own "not available" error.
        return generic?.MakeGenericMethod(svcType).Invoke(o, null);
    }

    internal static IEnumerable<object> Items(object? composition) {
        // Anything not enumerable, null included, reads as an empty sequence, so walking an absent
        // composition yields nothing instead of throwing.
        if (composition is not System.Collections.IEnumerable e) return [];
        return e.Cast<object>();
    }

    internal static object Enum(string enumFullName, string value) {
        var t = FindType(enumFullName) ?? throw new InvalidOperationException($"Type {enumFullName} not found in this TIA Portal version");
        return System.Enum.Parse(t, value, ignoreCase: true);
    }

    private static string? NameOf(object? o) => Get(o, "Name") as string;

    // ------------------------------------------------------------------- CAx

    private IEnumerable<object> AllDeviceItems() {
        foreach (var device in DeviceEnumerator.All(_project)) {
            foreach (var item in Walk(Get(device, "DeviceItems"))) yield return item;
        }
    }

    private IEnumerable<object> GroupedDevices() {
        // Depth-first over nested device groups with an explicit stack, so deep nesting does not
        // recurse. Sibling order comes out reversed.
        var stack = new Stack<object>(Items(Get(_project, "DeviceGroups")));
        while (stack.Count > 0) {
            var g = stack.Pop();
            foreach (var d in Items(Get(g, "Devices"))) yield return d;
            foreach (var child in Items(Get(g, "Groups"))) stack.Push(child);
        }
    }

    private static IEnumerable<object> Walk(object? items) {
        // Yields each item before its children, depth-first, so a CPU is listed ahead of its
        // submodules.
        foreach (var i in Items(items)) { yield return i; foreach (var c in Walk(Get(i, "DeviceItems"))) yield return c; }
    }

    private IEnumerable<(object DeviceItem, object Software)> Software(Func<object, bool> kind) {
        foreach (var item in AllDeviceItems()) {
            object? sc = null;
            // Items without a software container, or whose service throws, are skipped silently.
            // Only items that carry software of the wanted kind are yielded.
            try { sc = Get(Svc(item, "Siemens.Engineering.HW.Features.SoftwareContainer"), "Software"); } catch { }
            if (sc != null && kind(sc)) yield return (item, sc);
        }
    }

    // Decided on the concrete TYPE NAME, never the namespace string: HMI runtime
    // software and HMI safety software also live under Siemens.Engineering.Hmi*.
    private static bool IsPlc(object sw) =>
        sw.GetType().FullName == "Siemens.Engineering.SW.PlcSoftware";

    private static bool IsUnified(object sw) =>
        sw.GetType().FullName?.StartsWith("Siemens.Engineering.HmiUnified", StringComparison.Ordinal) == true;

    private (object DeviceItem, object Software) Plc(string? name) =>
        TargetResolver.Pick(Software(IsPlc).ToList(), p => NameOf(p.Software), p => [NameOf(p.DeviceItem)!], name, "PLC");

    /// <summary>CaxProvider.Import — a CAx file becomes devices the same way it does
    /// through Team Engineering: new ones in a parking lot, existing ones per mode.
    /// Mode: retain (keep the configured devices), overwrite (replace them) or
    /// park-new-only (never touch existing ones — the conservative default).</summary>
    public List<string> CaxImport(string amlPath, string mode) {
        var file = new FileInfo(Path.GetFullPath(amlPath));
        if (!file.Exists) throw new FileNotFoundException("AML file not found", file.FullName);
        var provider = Svc(_project, "Siemens.Engineering.Cax.CaxProvider")
            ?? throw new InvalidOperationException("CaxProvider is not available in this TIA Portal version.");
        // Any mode other than overwrite or retain, empty or misspelled included, falls to the
        // parking lot. The unknown-value case is therefore the one that leaves existing devices
        // untouched.
        var options = Enum("Siemens.Engineering.Cax.CaxImportOptions",
            string.Equals(mode, "overwrite", StringComparison.OrdinalIgnoreCase) ? "OverwriteTiaDevice"
            : string.Equals(mode, "retain", StringComparison.OrdinalIgnoreCase) ? "RetainTiaDevice"
            : "MoveToParkingLot");
        // The log lands beside the AML file as name.import-log.xml. For example, plant.aml writes
        // plant.import-log.xml in the same folder, overwriting any earlier log.
        var log = new FileInfo(Path.Combine(file.DirectoryName!, Path.GetFileNameWithoutExtension(file.Name) + ".import-log.xml"));
        _log($"CAx import {file.Name} ({options})");
        var lines = new List<string>();
        var result = Call(provider, "Import", file, log, options);
        if (result != null) {
            lines.Add($"State: {Get(result, "State")}  errors {Get(result, "ErrorCount")}  warnings {Get(result, "WarningCount")}");
            Messages(Get(result, "Messages"), lines, 0);
        }
        if (log.Exists) {
            lines.Add($"Import log: {log.FullName}");
            try {
                var xmlDoc = XDocument.Load(log.FullName);
                // Only the first 60 message-like elements are copied, to keep the output bounded.
                // A log that is not valid XML is ignored, while the path line above is still
                // reported.
                foreach (var msg in xmlDoc.Descendants().Where(e => e.Name.LocalName == "Message" || e.Name.LocalName == "LogEntry").Take(60))
                    lines.Add("  " + msg.Value.Trim());
            } catch { }
        }
        return lines;
    }

    private static void Messages(object? messages, List<string> into, int depth) {
        foreach (var m in Items(messages)) {
            // Stops once more than 400 lines are collected, which also cuts recursion into deep
            // message trees.
            if (into.Count > 400) return;
            var text = Get(m, "Message") ?? Get(m, "Description");
            var state = Get(m, "State");
            if (text != null) into.Add($"{new string(' ', depth * 2)}- [{state}] {text}");
            Messages(Get(m, "Messages"), into, depth + 1);
        }
    }

    // --------------------------------------------------------------- libraries

    /// <summary>The library an operation works against: the PROJECT library themselves
    /// (empty path) or a GLOBAL library opened from the portal.</summary>
    private object OpenLibrary(string? globalPath, bool allowUpgrade = false) {
        // An empty or whitespace path means the project library. The portal is never touched on
        // this path, so it may be null here.
        if (string.IsNullOrWhiteSpace(globalPath)) return Get(_project, "ProjectLibrary")!;
        var libs = Get(_portal, "GlobalLibraries")!;
        var file = new FileInfo(Path.GetFullPath(globalPath));
        // An already opened global library is reused, matched by full path without regard to case,
        // so the same file is not opened twice.
        foreach (var l in Items(libs))
            if (string.Equals(Get(l, "Path")?.ToString(), file.FullName, StringComparison.OrdinalIgnoreCase)) return l;
        // Opened read-only. Writing happens only through UpdateLibrary into the project library.
        var mode = Enum("Siemens.Engineering.OpenMode", "ReadOnly");
        try { return Call(libs, "Open", file, mode)!; }
        catch (Exception ex) when (ex.Message.IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) >= 0) {
            // A library from an older TIA version: opening it is itself versioned, and
            // upgrading is a write. library_list never upgrades; library_use does, because
            // adopting types into a project of the current version is exactly what it is FOR.
            if (!allowUpgrade) throw new InvalidOperationException(
                $"Library '{file.Name}' is from an older TIA version and would need an upgrade to open. library_list never upgrades a library; upgrade a COPY in TIA Portal (or use library_use, which may).");
            _log("Library is from an older TIA version — opening with upgrade (library_use).");
            return Call(libs, "OpenWithUpgrade", file)!;
        }
    }

    public sealed class LibType {
        public string Path = ""; public string Kind = "";
        public List<string> Versions = [];
        public string? Default;
        public object? Type;
    }

    public List<LibType> LibraryTypes(string? globalPath, bool allowUpgrade = false) {
        var library = OpenLibrary(globalPath, allowUpgrade);
        var list = new List<LibType>();
        void Walk(object folder, string prefix) {
            foreach (var t in Items(Get(folder, "Types"))) {
                // Kind is the concrete type name with "LibraryType" removed. For example,
                // CodeBlockLibraryType becomes CodeBlock.
                var lt = new LibType { Path = prefix + NameOf(t), Kind = t.GetType().Name.Replace("LibraryType", ""), Type = t };
                foreach (var v in Items(Get(t, "Versions"))) {
                    var vn = Get(v, "VersionNumber")?.ToString();
                    var state = Get(v, "State")?.ToString();
                    lt.Versions.Add($"{vn} {state}".Trim());
                    // If several versions claim IsDefault, the last one seen wins.
                    if (Get(v, "IsDefault") is bool d && d) lt.Default = vn;
                }
                list.Add(lt);
            }
            // Folder paths are joined with "/". For example, type T in folder A/B gets the path
            // A/B/T, which UseLibraryType matches on.
            foreach (var f in Items(Get(folder, "Folders"))) Walk(f, prefix + NameOf(f) + "/");
        }
        Walk(Get(library, "TypeFolder")!, "");
        return list;
    }

    /// <summary>Pulls a library type into a project: optionally syncs the project
    /// library first (copy), then creates an instance from the wanted version —
    /// latest released by default, the exact one when pinned.</summary>
    public List<string> UseLibraryType(string typePath, string? plcName, string? globalPath, string? version, bool update) {
        var lines = new List<string>();
        var types = LibraryTypes(globalPath, allowUpgrade: true);
        // Resolution order: exact path first, then a path ending in "/name", then a bare last
        // segment. The first hit wins, so two types with the same name in different folders
        // resolve to whichever is listed first.
        var t = types.FirstOrDefault(x => string.Equals(x.Path, typePath, StringComparison.OrdinalIgnoreCase))
             ?? types.FirstOrDefault(x => x.Path.EndsWith("/" + typePath, StringComparison.OrdinalIgnoreCase)
                                       || string.Equals(x.Path.Split('/').Last(), typePath, StringComparison.OrdinalIgnoreCase))
             ?? throw new InvalidOperationException($"Library type '{typePath}' not found. Types: " + string.Join(", ", types.Take(40).Select(x => x.Path)));
        var plc = Plc(plcName).Software;
        // A type from a global library is first copied into the project library.
        var projectLibrary = OpenLibrary(globalPath, allowUpgrade: true);
        if (!string.IsNullOrWhiteSpace(globalPath)) {
            _log($"Copying type '{t.Path}' into the project library");
            var projLib = Get(_project, "ProjectLibrary")!;
            // UpdateLibrary takes an ILibraryTypeOrFolderSelection — a plain object
            // array is rejected at runtime, so the typed array is the correct call.
            var selectionType = RequireType(LibrarySelectionType);
            // Array.CreateInstance builds a runtime array of the selection interface type, which
            // the method signature demands. For example, element type
            // ILibraryTypeOrFolderSelection with length 1.
            var selection = Array.CreateInstance(selectionType, 1);
            selection.SetValue(t.Type, 0);
            Call(projectLibrary, "UpdateLibrary", selection, projLib);
            lines.Add($"Type '{t.Path}' synchronised into the project library.");
            // Re-read, to address the project-library copy of the type.
            t = LibraryTypes(null) .FirstOrDefault(x => x.Path.Split('/').Last() == t.Path.Split('/').Last()) ?? t;
            projectLibrary = projLib;
        }
        // Update mode returns right after updating existing instances and creates no new instance.
        if (update) {
            var scopeType = RequireType(UpdateProjectScopeType);
            var selectionType = RequireType(LibrarySelectionType);
            var selection = Array.CreateInstance(selectionType, 1);
            selection.SetValue(t.Type, 0);
            var scopes = Array.CreateInstance(scopeType, 1);
            // The PLC software serves as the update scope. It must be assignable to
            // IUpdateProjectScope or SetValue throws.
            scopes.SetValue(plc, 0);
            Call(projectLibrary, "UpdateProject", selection, scopes);
            lines.Add($"Instances of '{t.Path}' in {NameOf(plc)} updated to the latest released version.");
            return lines;
        }
        object? chosen = null;
        foreach (var v in Items(Get(t.Type, "Versions"))) {
            var vn = Get(v, "VersionNumber")?.ToString();
            var released = Get(v, "State")?.ToString() == "Released";
            // A pinned version must equal VersionNumber as text, in any state. Without a pin, the
            // highest released version wins by System.Version order: 1.10.0 beats 1.9.0, where
            // plain string order would not.
            if (!string.IsNullOrWhiteSpace(version) ? vn == version
                : released && (chosen == null || new Version(vn!) > new Version(Get(chosen, "VersionNumber")!.ToString()!))) chosen = v;
        }
        if (chosen == null) throw new InvalidOperationException($"No {(string.IsNullOrWhiteSpace(version) ? "released" : version)} version of '{t.Path}'. Versions: {string.Join(", ", t.Versions)}");
        // Where an instance of a library type goes depends on what the type is: PLC
        // data types belong to the PLC's type group, functions and data blocks to its
        // program group.
        var isPlcType = t.Type!.GetType().Name.IndexOf("PlcType", StringComparison.Ordinal) >= 0;
        var target = isPlcType ? Get(Get(plc, "TypeGroup"), "Types") : Get(Get(plc, "BlockGroup"), "Blocks");
        object instance;
        try {
            var port = Enum("Siemens.Engineering.Library.Types.UpdatePathsMode", "UpdatePathsInTarget");
            instance = Call(target!, "CreateFrom", chosen, port)!;
        } catch (Exception ex) when (ex is MissingMethodException or InvalidOperationException) {
            instance = Call(target!, "CreateFrom", chosen)!;
        }
        lines.Add($"Created {(isPlcType ? "PLC data type" : "block")} '{NameOf(instance)}' from {t.Path} V{Get(chosen, "VersionNumber")} in {NameOf(plc)}.");
        return lines;
    }

    // ------------------------------------------------------------ alarm/text

    public string AlarmTexts(string? plcName, string action, string xlsx) {
        var plc = Plc(plcName).Software;
        // The provider's namespace differs between versions; try each known one.
        var provider = Svc(plc, "Siemens.Engineering.SW.Alarm.PlcAlarmTextListProvider")
            ?? Svc(plc, "Siemens.Engineering.SW.TextLists.PlcAlarmTextListProvider")
            ?? Svc(plc, "Siemens.Engineering.SW.PlcAlarmTextListProvider")
            ?? throw new InvalidOperationException("PlcAlarmTextListProvider is not available (needs V16+).");
        var file = new FileInfo(Path.GetFullPath(xlsx));
        if (action == "export") {
            Call(provider, "ExportToXlsx", file);
            return $"Exported the PLC alarm text lists of {NameOf(plc)} to {file.FullName}. Edit the entries sheet, then import.";
        }
        // Export creates the file, so only import requires it to exist. Any action other than
        // "export" is treated as import.
        if (!file.Exists) throw new FileNotFoundException("XLSX not found", file.FullName);
        // Override replaces existing entries with the ones from the sheet.
        var result = Call(provider, "ImportFromXlsx", file, Enum("Siemens.Engineering.ImportOptions", "Override"));
        return $"Imported {file.Name} into {NameOf(plc)}: state {Get(result, "State")}; log {Get(result, "LogFilePath")}";
    }

    // --------------------------------------------------------------- online

    public List<string> OnlineState(string? plcName) {
        var (di, plc) = Plc(plcName);
        var online = Svc(di, "Siemens.Engineering.Online.OnlineProvider")
            ?? throw new InvalidOperationException("No OnlineProvider on this device item.");
        var lines = new List<string> { $"PLC {NameOf(plc)}: online state {Get(online, "State")}" };
        var cfg = Get(online, "Configuration");
        foreach (var mode in Items(Get(cfg, "Modes"))) {
            foreach (var pc in Items(Get(mode, "PcInterfaces"))) {
                lines.Add($"  mode {NameOf(mode)} · PC interface \"{NameOf(pc)}\" #{Get(pc, "Number")}");
                foreach (var ti in Items(Get(pc, "TargetInterfaces"))) lines.Add($"    target interface \"{NameOf(ti)}\"");
            }
        }
        return lines;
    }

    /// <summary>The target interface of a PC interface, by name when it reaches
    /// several ones. Logic split out of TargetInterfaceOf so it can be tested without
    /// a live provider.</summary>
    internal static (int Index, string? Error) PickTargetInterface(IList<string> names, string? requested) {
        // Returns an index into names or an error, never both. An empty list is always an error,
        // even when a name was requested.
        if (names.Count == 0) return (-1, "No target interface for this PC interface.");
        var available = string.Join(", ", names.Select(n => $"\"{n}\""));
        if (!string.IsNullOrWhiteSpace(requested)) {
            for (var i = 0; i < names.Count; i++)
                if (string.Equals(names[i], requested.Trim(), StringComparison.OrdinalIgnoreCase)) return (i, null);
            return (-1, $"Target interface \"{requested}\" not found. This PC interface reaches: {available}.");
        }
        if (names.Count == 1) return (0, null);
        // With several target interfaces we never guess: the caller must name one.
        return (-1, $"This PC interface reaches {names.Count} target interfaces ({available}); pass target_interface to name one. Nothing was done.");
    }

    private object TargetInterfaceOf(object pc, string? requested) {
        var tis = Items(Get(pc, "TargetInterfaces")).ToList();
        // A target without a name is passed as "", so it can be chosen only when it is the only
        // one.
        var (index, error) = PickTargetInterface(tis.Select(t => NameOf(t) ?? "").ToList(), requested);
        if (error != null) throw new InvalidOperationException(error);
        return tis[index];
    }

    public List<string> CompareOnline(string? plcName, string? pcInterface = null, int pcInterfaceNumber = 1, string? mode = "PN/IE", string? targetInterface = null) {
        var (di, plc) = Plc(plcName);
        var online = Svc(di, "Siemens.Engineering.Online.OnlineProvider")
            ?? throw new InvalidOperationException("No OnlineProvider on this device item.");
        var lines = new List<string>();
        var weWentOnline = false;
        // GoOnline needs a usable connection configuration, so we configure one first
        // whenever a PC interface was given — never through a dialog. Nothing is
        // downloaded: ApplyConfiguration only records the connection to use.
        // Already online: the connection is left as it is.
        if (!string.Equals(Get(online, "State")?.ToString(), "Online", StringComparison.OrdinalIgnoreCase)) {
            var cfg = Get(online, "Configuration")!;
            if (!string.IsNullOrWhiteSpace(pcInterface)) {
                var modeObj = Call(Get(cfg, "Modes")!, "Find", mode) ?? throw new InvalidOperationException($"Connection mode '{mode}' not available.");
                var pcObj = Call(Get(modeObj, "PcInterfaces")!, "Find", pcInterface, pcInterfaceNumber)
                    ?? throw new InvalidOperationException($"PC interface '{pcInterface}' #{pcInterfaceNumber} not found. Run plc_online first to list them.");
                // Several target interfaces per PC interface is normal (one per subnet);
                // never guess between them and never hang on a dialog.
                var chosen = TargetInterfaceOf(pcObj, targetInterface);
                _log($"Target interface \"{NameOf(chosen)}\"");
                Call(cfg, "ApplyConfiguration", chosen);
            } else if (Get(cfg, "IsConfigured") is not true) {
                throw new InvalidOperationException(
                    $"The online connection of PLC {NameOf(plc)} is not configured. Pass pc_interface (plc_online lists them).");
            }
            _log($"Going online with {NameOf(plc)} (read-only compare)");
            Call(online, "GoOnline");
            weWentOnline = true;
        }
        try {
            var cmp = Call(plc, "CompareToOnline")!;
            var root = Get(cmp, "RootElement");
            var rootState = Get(root, "ComparisonResult")?.ToString() ?? "";
            lines.Add($"Offline/online comparison of PLC {NameOf(plc)} (left = project, right = PLC): {rootState}");
            // Count the leaves, not every branch: a differing branch is listed, but
            // only the differing elements without children of their own are counted.
            var differences = 0;
            CompareElements(Get(root, "Elements"), lines, 1, ref differences);
            lines.Add(CompareVerdict(rootState, differences));
        } finally {
            // Errors from going offline are logged, not thrown, so they never mask the result of
            // the compare or its exception.
            if (weWentOnline) { try { Call(online, "GoOffline"); _log("Offline again."); } catch (Exception ex) { _log($"Going offline failed: {ex.Message}"); } }
        }
        return lines;
    }

    /// <summary>Appends each element of the compare tree that is not identical and
    /// walks into it; identical subtrees are skipped. A node with no elements of its
    /// own is a leaf; only leaves are counted as differences.</summary>
    internal static void CompareElements(object? elements, List<string> into, int depth, ref int differences) {
        foreach (var e in Items(elements)) {
            // The marker is added once per recursion level that hits the cap, so the output can
            // hold a few over 400 lines.
            if (into.Count > 400) { into.Add("  … (more differences not listed)"); return; }
            var state = Get(e, "ComparisonResult")?.ToString() ?? "";
            if (!IsIdenticalState(state)) {
                var name = Get(e, "LeftName") as string;
                // Items that exist only on the PLC have no left name, so the right name is used.
                if (string.IsNullOrEmpty(name)) name = Get(e, "RightName") as string;
                var detail = Get(e, "DetailedInformation") as string;
                // Indented two spaces per level, as the compare tree itself reads.
                into.Add($"{new string(' ', depth * 2)}{name}: {state}{(string.IsNullOrWhiteSpace(detail) ? "" : " — " + detail.Trim())}");
                // Counted before the descent. A differing branch whose children are all identical
                // still counts as one, because it has no children only when Elements is empty.
                if (!Items(Get(e, "Elements")).Any()) differences++;
                CompareElements(Get(e, "Elements"), into, depth + 1, ref differences);
            }
        }
    }

    /// <summary>A NODE can report a difference while none of its children do. The
    /// summary then says what happened instead of claiming identity.</summary>
    internal static bool IsIdenticalState(string? state) =>
        string.Equals(state, "ObjectsIdentical", StringComparison.OrdinalIgnoreCase)
        || string.Equals(state, "FolderContentsIdentical", StringComparison.OrdinalIgnoreCase);

    internal static string CompareVerdict(string rootState, int differences) {
        // A nonzero count wins over the root state. Identity is claimed only with zero leaves and
        // an identical root; any other root state yields the cautious verdict.
        if (differences > 0) return $"  {differences} element(s) differ. Nothing was downloaded; plc_download is the way to change the PLC.";
        if (IsIdenticalState(rootState)) return "  No differences: the PLC runs what the project holds.";
        return $"  The comparison reports '{rootState}' but listed no differing element: treat the PLC as DIFFERENT from the project and check it in TIA Portal (Compare editor). Nothing was downloaded.";
    }

    // ----------------------------------------------------------- download

    /// <summary>How the unit wants an asynchronous TIA prompt answered.
    ///
    /// TIA delivers these through DownloadConfigurationDelegate while the transfer
    /// is running. Every prompt gets an answer or a refusal; which answer may be
    /// given without asking comes from the plan, passed in explicitly. The mapping
    /// is testable without a PLC.</summary>
    public static (string? Answer, string? Error) PreDownloadAnswer(string configuration, DownloadPlan plan) =>
        configuration switch {
            "OverwriteSystemData" => plan.Hardware ? ("Overwrite", null) : ((string?)null,
                "TIA wants to overwrite the PLC's system data, which comes with the hardware configuration — call again with hardware=true. Download cancelled, nothing changed."),
            "StopModules" => plan.AllowStop ? ("StopAll", null) : ((string?)null,
                "The PLC must go to STOP for this download and allow_stop was not set — download cancelled, nothing changed."),
            // Re-initialisation STOPS the PLC too, so it needs allow_stop as well.
            "DataBlockReinitialization" => !plan.AllowReinit
                ? ((string?)null, "TIA must RE-INITIALISE data blocks for this download (their actual values, retained ones included, are reset to the start values) and allow_reinit was not set — download cancelled, nothing changed. Back up the actual values (snapshot) first if they matter.")
                : !plan.AllowStop ? ((string?)null, "Re-initialising data blocks stops the PLC and allow_stop was not set — download cancelled, nothing changed.")
                : ("StopPlcAndReinitialize", null),
            "AllBlocksDownload" => plan.AllowReinit ? ("DownloadAllBlocks", null) : ((string?)null,
                "TIA can only download ALL blocks, which reloads every data block with its start values, and allow_reinit was not set — download cancelled, nothing changed."),
            "ConsistentBlocksDownload" or "AlarmTextLibrariesDownload" => ("ConsistentDownload", null),
            _ => ((string?)null, $"TIA asked '{configuration}', which JalroLin does not answer automatically (passwords, target mismatch, firmware change, reset). Download cancelled; do it in TIA Portal."),
        };

    public static string? PostDownloadAnswer(string configuration, DownloadPlan plan) =>
        configuration switch {
            "StartModules" => plan.StartAfter ? "StartModule" : "NoAction",
            "OverwriteSystemData" => plan.Hardware ? "Overwrite" : null,
            _ => null,
        };

    /// <summary>PLC download to the CURRENT offline state, with every asynchronous
    /// TIA prompt answered per <see cref="PreDownloadAnswer"/>. Nothing runs
    /// silently; an answer is chosen only from a decision the unit gave.</summary>
    public sealed class DownloadPlan {
        public string? Plc;
        public string Mode = "PN/IE";
        public string? PcInterface;               // required: plc_online lists them
        public int PcInterfaceNumber = 1;
        public string? TargetIp;                  // null = the configured online address of the device item
        public string? TargetInterface;           // several target interfaces behind a PC interface: name one
        public bool Hardware;
        public bool Software = true;
        /// <summary>Answers the "Start the modules?" prompt. True is the
        /// default; false answers it with NoAction.</summary>
        public bool StartAfter = true;
        public bool AllowStop;
        public bool AllowReinit;
    }

    /// <summary>
    /// Answers are recorded in order into the shared list, including refusals, so the report shows
    /// what was answered before a cancel.
    /// </summary>
    private sealed class DownloadAnswers(DownloadPlan plan, List<string> answers) {
        private void Select(object cfg, string selection) {
            var p = cfg.GetType().GetProperty("CurrentSelection")!;
            // Parsed with matching case. The answer strings must spell enum members exactly,
            // unlike Coerce's case-insensitive parse.
            p.SetValue(cfg, System.Enum.Parse(p.PropertyType, selection));
            answers.Add($"{cfg.GetType().Name} → {selection}");
        }

        public void Pre(object cfg) {
            var n = cfg.GetType().Name;
            // This dialog has no selection to choose. Setting Checked is the only way through, and
            // it is skipped if the property is missing.
            if (n == "CheckBeforeDownload") { // consistency dialog: silence it, TIA offers no "no action" here
                var chk = cfg.GetType().GetProperty("Checked");
                if (chk != null) { chk.SetValue(cfg, true); answers.Add("CheckBeforeDownload → checked"); }
                return;
            }
            var (answer, refusal) = PreDownloadAnswer(n, plan);
            if (refusal != null) { answers.Add($"{n} → REFUSED (download cancelled)"); throw new NotSupportedException(refusal); }
            Select(cfg, answer!);
        }

        public void Post(object cfg) {
            var n = cfg.GetType().Name;
            var answer = PostDownloadAnswer(n, plan);
            if (answer != null) Select(cfg, answer);
            else answers.Add($"{n} (after the download) → left at TIA's default");
        }
    }

    public List<string> Download(DownloadPlan plan) {
        var (di, plc) = Plc(plan.Plc);
        var dl = Svc(di, "Siemens.Engineering.Download.DownloadProvider")
            ?? throw new InvalidOperationException("No DownloadProvider on this device item.");
        var cfg = Get(dl, "Configuration")!;
        var modeObj = Call(Get(cfg, "Modes")!, "Find", plan.Mode) ?? throw new InvalidOperationException($"Connection mode '{plan.Mode}' not available.");
        var pcObj = Call(Get(modeObj, "PcInterfaces")!, "Find", plan.PcInterface, plan.PcInterfaceNumber)
            ?? throw new InvalidOperationException($"PC interface '{plan.PcInterface}' #{plan.PcInterfaceNumber} not found. Run plc_online first to list them.");
        // Several target interfaces per PC interface is normal (one per subnet); never
        // guess between them.
        var chosen = TargetInterfaceOf(pcObj, plan.TargetInterface);
        var lines = new List<string> { $"Target interface \"{NameOf(chosen)}\"" };
        var answers = new List<string>();
        // The bang operator assumes the download types are loaded whenever a DownloadProvider
        // exists, since the provider was found just above.
        var delegateType = FindType("Siemens.Engineering.Download.DownloadConfigurationDelegate")!;
        var h = new DownloadAnswers(plan, answers);
        // Pre and Post must have the delegate's signature, one config object and void, or
        // CreateDelegate throws before anything is downloaded.
        var pre = Delegate.CreateDelegate(delegateType, h, typeof(DownloadAnswers).GetMethod("Pre")!);
        var post = Delegate.CreateDelegate(delegateType, h, typeof(DownloadAnswers).GetMethod("Post")!);
        var optType = FindType("Siemens.Engineering.Download.DownloadOptions")!;
        // The options are a flags enum built as an int. With both Hardware and Software false the
        // value is 0, and what that downloads is up to TIA.
        int flags = 0;
        if (plan.Hardware) flags |= (int)System.Enum.Parse(optType, "Hardware");
        if (plan.Software) flags |= (int)System.Enum.Parse(optType, "Software");
        var options = System.Enum.ToObject(optType, flags);
        _log($"Downloading {(plan.Hardware ? "HW " : "")}{(plan.Software ? "SW " : "")}to {NameOf(plc)} via {plan.PcInterface}{(plan.TargetIp != null ? " @ " + plan.TargetIp : "")}");
        object result;
        if (!string.IsNullOrWhiteSpace(plan.TargetIp)) {
            // An explicit IP creates an address on the chosen target interface, and the overload
            // that takes the address is used.
            var address = Call(Get(chosen, "Addresses")!, "Create", plan.TargetIp);
            result = Call(dl, "Download", chosen, address, pre, post, options)!;
        } else {
            result = Call(dl, "Download", chosen, pre, post, options)!;
        }
        lines.Add($"Download {Get(result, "State")}: errors {Get(result, "ErrorCount")}, warnings {Get(result, "WarningCount")}");
        lines.AddRange(answers.Select(a => $"  answered: {a}"));
        Messages(Get(result, "Messages"), lines, 1);
        return lines;
    }

    // ------------------------------------------------------- unified system

    /// <summary>unified_build — applies a SPEC to a WinCC Unified HMI, headless.
    /// HmiUnifiedSoftware exposes Screens / DiscreteAlarms / TagTables /
    /// AlarmClasses. Screens are found or created by name; items carrying the
    /// build's prefix are replaced, all others preserved. Alarms are
    /// DiscreteAlarms resolved by tag name, checked against the panel's own
    /// alarm classes. The device is compiled afterwards and its messages
    /// reported. Nothing is saved here.</summary>
    public List<string> UnifiedBuild(Newtonsoft.Json.Linq.JObject spec, bool whatIf) {
        var lines = new List<string>();
        var hmis = Software(IsUnified).ToList();
        if (hmis.Count == 0) throw new InvalidOperationException("No WinCC Unified device in the project.");
        var (di, hmi) = TargetResolver.Pick(hmis, h => NameOf(h.Software), h => [NameOf(h.DeviceItem)!],
            (string?)spec["device"], "WinCC Unified HMI", "\"device\" in the spec");
        // The prefix marks generated items. Only names starting with it, compared with case, are
        // deleted on a rebuild. The default is "gen_".
        var prefix = (string?)spec["prefix"] ?? "gen_";
        var asm = hmi.GetType().Assembly;
        // Looked up by short name in the HMI's own assembly first, so a spec "type" like
        // "HmiIOField" works without a namespace.
        Type? UType(string name) => asm.GetTypes().FirstOrDefault(t => t.Name == name)
                                   ?? FindType("Siemens.Engineering.HmiUnified.UI.Controls." + name);
        // The tag catalogue doubles as the pre-flight check for every tag named in
        // the spec: binding a dynamization to a tag that does not exist builds
        // cleanly and fails only at runtime. An IO field's process value connects
        // with Dynamizations["ProcessValue"] unless a property is named.
        var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tt in Items(Get(hmi, "TagTables")))
            foreach (var t in Items(Get(tt, "Tags"))) tags.Add(NameOf(t)!);
        // An empty class set switches the class check below off, so a panel without readable
        // classes accepts any class.
        var classes = new HashSet<string>(Items(Get(hmi, "AlarmClasses")).Select(NameOf).Where(n => n != null)!,
            StringComparer.OrdinalIgnoreCase);
        int created = 0, skipped = 0, preserved = 0;
        foreach (var sp in (spec["screens"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>()) {
            var screens = Get(hmi, "Screens")!;
            var name = (string?)sp["name"]!;
            // Existing screens are reused by name and only created when absent. Their size changes
            // only when the spec gives one.
            var sc = Call(screens, "Find", name) ?? Call(screens, "Create", name)!;
            if (sp["width"] != null) Set(sc, "Width", (int)sp["width"]!);
            if (sp["height"] != null) Set(sc, "Height", (int)sp["height"]!);
            // Replace semantics: only items carrying THIS build's prefix are
            // removed and re-added. Everything else on the page — hand-made items
            // and the screen the Unified system generates when the device is added
            // — is the engineer's content and is preserved.
            var screenItems = Get(sc, "ScreenItems")!;
            // ToList takes a snapshot first, because deleting while enumerating the live
            // composition would break the iteration.
            foreach (var old in Items(screenItems).ToList()) {
                if ((NameOf(old) ?? "").StartsWith(prefix, StringComparison.Ordinal)) Call(old, "Delete");
                else preserved++;
            }
            var createGeneric = screenItems.GetType().GetMethods().First(m =>
                m.Name == "Create" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);
            foreach (var io in (sp["items"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>()) {
                var type = (string?)io["type"] ?? "HmiButton";
                Type? T = UType(type);
                if (T == null) { lines.Add($"  ! {name}: unknown item type {type}"); skipped++; continue; }
                // Without a name, the running total across all screens forms the suffix. For
                // example, the third unnamed button overall becomes gen_HmiButton_2.
                var itemName = prefix + ((string?)io["name"] ?? $"{type}_{created}");
                var item = createGeneric.MakeGenericMethod(T).Invoke(screenItems, [itemName])!;
                foreach (var p in new[] { "Left", "Top", "Width", "Height" })
                    if (io[p.ToLowerInvariant()] != null) Set(item, p, (int)io[p.ToLowerInvariant()]!);
                if (io["text"] != null) SetTexts(Get(item, "Text"), io["text"]!);
                // The main tag binds to "property" when given. An HmiIOField defaults to
                // ProcessValue; other types bind nothing without a property.
                BindIfTag(item, io, "tag", (string?)io["property"] ?? (type == "HmiIOField" ? "ProcessValue" : null), tags, lines, ref skipped);
                BindIfTag(item, io, "visible_tag", "Visible", tags, lines, ref skipped);
                if (io["navigate"] != null) {
                    var et = asm.GetTypes().First(t => t.Name == "HmiButtonEventType");
                    var handler = Call(Get(item, "EventHandlers")!, "Create", System.Enum.Parse(et, "Up"))!;
                    var script = Get(handler, "Script")!;
                    // The screen name is escaped into a single-quoted JavaScript literal so a
                    // quote in the name cannot end the string early.
                    Set(script, "ScriptCode", $"HMIRuntime.UI.SysFct.ChangeScreen('{Js((string)io["navigate"]!)}', '~');");
                    Set(script, "Async", true);
                }
                if (io["set_bit"] != null) {
                    // Pressing the button writes true to the named tag.
                    var et = asm.GetTypes().First(t => t.Name == "HmiButtonEventType");
                    var handler = Call(Get(item, "EventHandlers")!, "Create", System.Enum.Parse(et, "Down"))!;
                    var script = Get(handler, "Script")!;
                    Set(script, "ScriptCode", $"Tags('{Js((string)io["set_bit"]!)}').Write(true);");
                }
                created++;
            }
            // The counts are running totals over all screens so far, not counts for this screen
            // alone.
            lines.Add($"Screen {name}: {created} item(s) generated so far, {preserved} hand-made item(s) preserved.");
        }
        var alarms = Get(hmi, "DiscreteAlarms")!;
        foreach (var bit in (spec["alarms"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>()) {
            var aname = (string?)bit["name"]!;
            var alarmTag = (string?)bit["tag"]!;       // resolved by PATH
            // Alarms whose tag is unknown are skipped, because the binding would only fail at
            // runtime.
            if (!tags.Contains(alarmTag)) {
                lines.Add($"  ! alarm {aname}: HMI tag '{alarmTag}' does not exist — skipped");
                skipped++; continue;
            }
            var cls = (string?)bit["class"] ?? "Alarm";
            if (classes.Count > 0 && !classes.Contains(cls)) {
                lines.Add($"  ! alarm {aname}: class '{cls}' not on this panel ({string.Join(", ", classes)}) — skipped");
                skipped++; continue;
            }
            var alarm = Call(alarms, "Find", aname) ?? Call(alarms, "Create", aname)!;
            Set(alarm, "RaisedStateTag", alarmTag);
            // A missing bit defaults to bit 0.
            Set(alarm, "RaisedStateTagBitNumber", ((int?)bit["bit"]).GetValueOrDefault());
            Set(alarm, "AlarmClass", cls);
            // Setting the Id may be rejected by the panel. That failure is ignored and the alarm
            // is kept without the requested id.
            if (bit["id"] != null) { try { Set(alarm, "Id", (int)bit["id"]!); } catch { } }
            if (bit["origin"] != null) Set(alarm, "Origin", (string)bit["origin"]!);
            SetTexts(Get(alarm, "EventText")!, bit["text"] ?? aname);
        }
        lines.Add($"Unified build on {NameOf(hmi)}: {created} item(s), {((spec["alarms"] as Newtonsoft.Json.Linq.JArray)?.Count ?? 0)} alarm(s) requested, {skipped} skipped, {preserved} hand-made item(s) preserved.");
        // The compiler service sits on the parent Siemens.Engineering.HW.Device, not
        // on the software's device item: walk up to the Device, falling back to the
        // device item itself.
        object? compileTarget = di;
        // Walks up through Parent until a type named Device is found. If none is found the loop
        // ends on null and the device item is used.
        while (compileTarget != null && compileTarget.GetType().Name != "Device")
            compileTarget = Get(compileTarget, "Parent");
        // Compiling is skipped silently when no compiler service is found.
        var compilable = Svc(compileTarget ?? di, "Siemens.Engineering.Compiler.ICompilable");
        if (compilable != null) {
            var r = Call(compilable, "Compile")!;
            lines.Add($"HMI compile: {Get(r, "State")} — errors {Get(r, "ErrorCount")}, warnings {Get(r, "WarningCount")}");
            Messages(Get(r, "Messages"), lines, 1);
        }
        // The what-if flag changes only this line. All edits above are applied to the open project
        // in both modes; they are just not saved here.
        if (whatIf) lines.Add("WHAT-IF: nothing saved. The project file is unchanged.");
        return lines;
    }

    private static void BindIfTag(object obj, Newtonsoft.Json.Linq.JObject it, string key, string? property,
        HashSet<string> tags, List<string> lines, ref int skipped) {
        var t = (string?)it[key];
        // A missing key or a null property does nothing and counts nothing as skipped.
        if (string.IsNullOrWhiteSpace(t) || property == null) return;
        if (!tags.Contains(t)) { lines.Add($"  ! {NameOf(obj)}: HMI tag '{t}' does not exist — binding skipped"); skipped++; return; }
        var dyns = Get(obj, "Dynamizations")!;
        var dt = dyns.GetType().Assembly.GetTypes().FirstOrDefault(x => x.Name == "TagDynamization")
                 ?? AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
                        .First(x => x.Name == "TagDynamization");
        var create = dyns.GetType().GetMethods().First(m =>
            m.Name == "Create" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);
        var dyn = create.MakeGenericMethod(dt).Invoke(dyns, [property])!;
        Set(dyn, "Tag", t);
        // A null DataType after setting the tag is taken as an unresolved binding and reported,
        // without undoing it.
        if (Get(dyn, "DataType") == null) lines.Add($"  ? {NameOf(obj)}.{property} → {t}: binding did not resolve");
    }

    private static void SetText(object? multilingual, string? text) {
        // Writes the text to the first language of the multilingual text.
        var items = Items(Get(multilingual, "Items")).ToList();
        if (items.Count == 0) return;
        // The text is XML-escaped before being wrapped in the body markup. For example, "A<B"
        // becomes "A&lt;B".
        Set(items[0], "Text", $"<body><p>{System.Security.SecurityElement.Escape(text ?? "")}</p></body>");
    }

    private static void SetTexts(object multilingual, Newtonsoft.Json.Linq.JToken text) {
        if (text is not Newtonsoft.Json.Linq.JObject map) { SetText(multilingual, (string)text!); return; }
        var written = false;
        foreach (var item in Items(Get(multilingual, "Items")).ToList()) {
            var culture = (Get(Get(item, "Language"), "Culture") as CultureInfo)?.Name;
            // Keys of the map are culture names like "en-US". Languages without a key keep their
            // current text.
            var value = culture == null ? null : (string?)map[culture];
            if (value == null) continue;
            Set(item, "Text", $"<body><p>{System.Security.SecurityElement.Escape(value)}</p></body>");
            written = true;
        }
        // No culture of the map exists in the project: the map's first value goes
        // to the first language rather than writing nothing at all.
        if (!written) SetText(multilingual, (string?)map.Properties().FirstOrDefault()?.Value);
    }

    /// <summary>JavaScript string literal body — page scripts are JavaScript.</summary>
    private static string Js(string s) => (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
}
