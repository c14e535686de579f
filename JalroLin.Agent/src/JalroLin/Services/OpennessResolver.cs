using Microsoft.Win32;

namespace JalroLin.Services;

/// <summary>
/// Enumerates installed TIA Portal Openness versions from the Windows registry.
/// Each version has a PublicAPI version (e.g. 16.0.0.0) and one or more
/// Siemens.Engineering assembly paths directly from the registry value entries.
/// </summary>
public class OpennessVersion
{
    public Version           PortalVersion  { get; }
    public Version           ApiVersion     { get; }
    /// <summary>
    /// Assembly path for each Siemens.Engineering* value name:
    ///   value name  = "Siemens.Engineering.Base"
    ///   value data  = "C:\Program Files\Siemens\Automation\Portal V21\PublicAPI\21.0\Siemens.Engineering.Base.dll"
    /// </summary>
    public Dictionary<string, string> AssemblyPaths { get; }

    /// <summary>
    /// Only the major portal version is shown, e.g. 21.0 becomes "V21".
    /// </summary>
    public string DisplayName => $"V{PortalVersion.Major}";

    public OpennessVersion(Version portalVersion, Version apiVersion, Dictionary<string, string> assemblyPaths)
    {
        PortalVersion = portalVersion;
        ApiVersion    = apiVersion;
        AssemblyPaths = assemblyPaths;
    }

    public override string ToString() => DisplayName;
}

public static class OpennessResolver
{
    // All Siemens.Engineering split DLL names that appear in the registry.
    // The 'Siemens.Engineering' entry is the monolithic bundle (alternative distribution;
    // present in some OEM/deployment installs instead of or alongside the split DLLs).
    // All split names are registered from the monolithic path so any cross-assembly
    // type resolution that needs the original split name also succeeds.
    private static readonly string[] SplitAssemblyNames =
    {
        "Siemens.Engineering",           // monolithic bundle
        "Siemens.Engineering.Base",
        "Siemens.Engineering.Step7",
        "Siemens.Engineering.Contract",
        "Siemens.Engineering.WinCC",
        "Siemens.Engineering.WinCC.Extension",
        "Siemens.Engineering.WinCCUnified",
        "Siemens.Engineering.HmiUnified",
        "Siemens.Engineering.Umac",
        "Siemens.Engineering.Storage",
        "Siemens.Engineering.Startdrive",
    };

    /// <summary>
    /// Assembly paths from the currently selected version's registry entry.
    /// </summary>
    private static Dictionary<string, string> _assemblyPaths;

    /// <summary>
    /// Manual assembly cache: name -> Assembly.
    /// Populated by SelectVersion from registry paths; used by OnResolve.
    /// </summary>
    private static Dictionary<string, System.Reflection.Assembly> _loadedAssemblies;

    /// <summary>
    /// Diagnostic logging sink. Set by the Agent host to forward debug output
    /// to its log writer. Called with a single-line message like "[Resolver] ...".
    /// </summary>
    public static Action<string> Logger { get; set; }
    private static void Log(string msg) => Logger?.Invoke("[Resolver] " + msg);

    /// <summary>
    /// Returns all TIA Portal Openness versions registered on this machine.
    /// For each PublicAPI version, collects ALL Siemens.Engineering value entries
    /// directly. Entries in the 'net48' subkey override those at the API key root.
    /// </summary>
    public static IReadOnlyList<OpennessVersion> GetInstalledVersions()
    {
        var results = new List<OpennessVersion>();

        // Only the 64-bit registry view is read below, so a 32-bit OS reports no versions at all.
        if (!Environment.Is64BitOperatingSystem)
            return results.AsReadOnly();

        const string opennessRoot = @"SOFTWARE\Siemens\Automation\Openness";

        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var openness = hklm.OpenSubKey(opennessRoot, RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);

        var profileVersions = openness?.GetSubKeyNames();
        if (profileVersions == null)
            return results.AsReadOnly();

        foreach (var portalVer in profileVersions)
        {
            // Subkey names under the Openness root are taken as portal versions and must parse as
            // System.Version later, or the Version constructor throws out of this method.
            using var portalKey = openness.OpenSubKey(System.IO.Path.Combine(portalVer, "PublicAPI"), RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
            var apiVersions = portalKey?.GetSubKeyNames();
            if (apiVersions == null)
                continue;

            foreach (var apiVer in apiVersions)
            {
                using var apiKey = portalKey.OpenSubKey(apiVer, RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                if (apiKey == null)
                    continue;

                // Value names compare case-insensitively so a net48 entry replaces a root entry
                // even if its casing differs.
                var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // Collect from AnyCPU root entries first
                CollectAssemblyPaths(apiKey, paths);

                // Then let registry 'net48' subkey entries override (x64-specific)
                using var net48Key = apiKey.OpenSubKey("net48", RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                if (net48Key != null)
                    CollectAssemblyPaths(net48Key, paths);

                // A version is listed only when at least one Siemens.Engineering value points to
                // an existing file.
                if (paths.Count > 0)
                {
                    var portalVersion = new Version(portalVer);
                    var apiVersion    = new Version(apiVer);
                    results.Add(new OpennessVersion(portalVersion, apiVersion, paths));
                }
            }
        }

        // Dedupe to one entry per portal version, keeping the highest API version.
        var baseDeduped = results
            .GroupBy(v => v.PortalVersion)
            .Select(g => g.OrderByDescending(v => v.ApiVersion).First())
            .OrderBy(v => v.PortalVersion)
            .ToList();
        return baseDeduped.AsReadOnly();
    }

    private static void CollectAssemblyPaths(RegistryKey key, Dictionary<string, string> paths)
    {
        var valueNames = key.GetValueNames();
        foreach (var name in valueNames)
        {
            // The prefix test also accepts any future Siemens.Engineering.* value, not just the
            // names in the split list.
            if (!name.StartsWith("Siemens.Engineering", StringComparison.OrdinalIgnoreCase))
                continue;

            var path = key.GetValue(name) as string;
            // Paths to files that do not exist are dropped here, so a stale registry value cannot
            // override a working root entry with net48.
            if (!string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path))
            {
                paths[name] = path;
            }
        }
    }

    public static void SelectVersion(OpennessVersion version)
    {
        _assemblyPaths = version.AssemblyPaths;
        Log($"SelectVersion: {version.DisplayName}, {_assemblyPaths.Count} assembly path(s) from registry");
        foreach (var kv in _assemblyPaths)
            Log("  Registry: [" + kv.Key + "] => " + kv.Value);
        // Selecting a version discards everything cached for a previous version; assemblies
        // already loaded stay loaded in the process.
        _loadedAssemblies = new Dictionary<string, System.Reflection.Assembly>(StringComparer.OrdinalIgnoreCase);

        // Detect monolithic assembly: 'Siemens.Engineering' is present while the split
        // 'Siemens.Engineering.Base' is missing. In that case every split name is mapped
        // to the monolithic assembly instance.
        bool isMonolithic = _assemblyPaths.ContainsKey("Siemens.Engineering")
                             && !_assemblyPaths.ContainsKey("Siemens.Engineering.Base");
        Log($"  IsMonolithic: {isMonolithic}");

        foreach (var kv in _assemblyPaths)
        {
            var asm = LoadAssemblyFrom(kv.Value);
            if (asm == null) { Log("  FAILED to load: " + kv.Value); continue; }
            Log("  Loaded: " + asm.FullName + " from " + kv.Value);
            // Assemblies that fail to load are skipped, so the cache can hold fewer entries than
            // the registry listed.
            _loadedAssemblies[kv.Key] = asm;

            // If we found the monolithic bundle, ALSO register it under every
            // split DLL name.
            if (isMonolithic && kv.Key.Equals("Siemens.Engineering", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var splitName in SplitAssemblyNames)
                    _loadedAssemblies[splitName] = asm;
                Log($"  Monolithic: registered under {SplitAssemblyNames.Length} split names");
            }
        }

        Log($"  Resolver cache has {_loadedAssemblies.Count} entries");
    }

    /// <summary>
    /// Candidate directories for Siemens assemblies beyond the registry-listed paths:
    /// the directories of the registered DLLs, then the companion subdirectories of up
    /// to four ancestor directories of each.
    /// </summary>
    private static IEnumerable<string> CandidateProbeDirectories()
    {
        // AssemblyPaths: value name = assembly, data = file path
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Collect ancestor directories for walking down
        var ancestors = new List<string>();

        foreach (var dll in _assemblyPaths.Values)
        {
            var dir = System.IO.Path.GetDirectoryName(dll);
            if (dir == null) continue;
            // The registered DLL directories come first, each once, before any companion
            // subdirectory.
            if (seen.Add(dir)) yield return dir;
            var up = System.IO.Path.GetDirectoryName(dir);
            // Up to four ancestors per DLL, e.g. ...\PublicAPI\21.0 gives PublicAPI, Portal V21,
            // Automation, Siemens.
            for (int i = 0; i < 4 && up != null; i++, up = System.IO.Path.GetDirectoryName(up))
                ancestors.Add(up);
        }

        // Walk down companion subdirectories from each ancestor
        foreach (var up in ancestors)
        {
            foreach (var sub in CompanionProbeDirs)
            {
                var candidate = System.IO.Path.Combine(up, sub);
                // Candidates are deduplicated even when missing, so each path is checked for
                // existence at most once.
                if (seen.Add(candidate) && System.IO.Directory.Exists(candidate))
                    yield return candidate;
            }
        }
    }

    /// <summary>
    /// Companion subdirectories probed under each ancestor directory:
    /// <c>Bin\PublicAPI</c> and <c>Bin</c>.
    /// </summary>
    private static readonly string[] CompanionProbeDirs =
    {
        System.IO.Path.Combine("Bin", "PublicAPI"),
        "Bin"
    };

    private static System.Reflection.Assembly LoadAssemblyFrom(string path)
    {
        // LoadFile needs an absolute path; any failure, including a missing or invalid file,
        // becomes null.
        try { return System.Reflection.Assembly.LoadFile(System.IO.Path.GetFullPath(path)); }
        catch
        {
            // File may not exist at the resolved path — the caller will try other probing
            return null;
        }
    }

    /// <summary>
    /// AssemblyResolve handler: returns the cached assembly for the requested name,
    /// or side-loads it from a candidate probe directory.
    /// </summary>
    public static System.Reflection.Assembly OnResolve(object sender, ResolveEventArgs args)
    {
        // Before SelectVersion there are no paths to probe, so every request is declined.
        if (_loadedAssemblies == null) { Log($"OnResolve called for '{args.Name}' but SelectVersion not called yet"); return null; }

        var name = new System.Reflection.AssemblyName(args.Name);
        // Non-Siemens names fall through to the default runtime resolution.
        if (!name.Name.StartsWith("Siemens", StringComparison.OrdinalIgnoreCase))
            return null;

        // 1) Exact name match in cache
        if (_loadedAssemblies.TryGetValue(name.Name, out var asm))
        {
            // A monolithic bundle cached under a split name fails this check, so that request goes
            // on to probing for a real split DLL.
            if (asm.GetName().Name.Equals(name.Name, StringComparison.OrdinalIgnoreCase))
            {
                Log($"OnResolve: '{name.Name}' => cache hit '{asm.FullName}'");
                return asm;
            }
        }

        // 2) Side-load: probe every candidate directory for a file matching the requested name.
        foreach (var dir in CandidateProbeDirectories())
        {
            var candidate = System.IO.Path.Combine(dir, name.Name + ".dll");
            if (System.IO.File.Exists(candidate))
            {
                asm = LoadAssemblyFrom(candidate);
                if (asm != null)
                {
                    // Side-loaded assemblies are cached under the requested simple name, replacing
                    // any bundle alias stored for it.
                    _loadedAssemblies[name.Name] = asm; // cache for subsequent calls
                    Log($"OnResolve: '{name.Name}' => side-loaded '{asm.FullName}' from {candidate}");
                    return asm;
                }
            }
        }

        // No split DLL found on disk: fall back to the bundle alias cached under this name.
        if (_loadedAssemblies.TryGetValue(name.Name, out asm))
        {
            Log($"OnResolve: '{name.Name}' => bundle alias '{asm.FullName}'");
            return asm;
        }

        // Returning null lets the runtime raise its usual load failure.
        Log("OnResolve: '" + name.Name + "' NOT FOUND");
        return null;
    }
}
