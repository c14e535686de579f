using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace JalroLin.Services
{
    public class OpennessVersion
    {
        public Version PortalVersion { get; }
        public Version ApiVersion { get; }
        public Dictionary<string, string> AssemblyPaths { get; }

        public string DisplayName => $"V{PortalVersion.Major}";

        public OpennessVersion(Version portalVersion, Version apiVersion,
            Dictionary<string, string> assemblyPaths)
        {
            PortalVersion = portalVersion;
            ApiVersion = apiVersion;
            AssemblyPaths = assemblyPaths;
        }

        public override string ToString() => DisplayName;
    }

    public static class OpennessResolver
    {
        // Openness is resolved per installed version from the registry. The newest
        // PublicAPI per TIA version wins: a side-by-side patch install lists every
        // release, and the oldest one (e.g. V20's 20.0.0.0) would otherwise shadow
        // the newer one in the AssemblyResolve handler.
        static Dictionary<string, string> _assemblyPaths;
        // Populated by SelectVersion() so that OnResolve can side-load any
        // Siemens.* assembly on demand. Critical for runtime construction of
        // v21's monolithic Siemens.Engineering.dll, whose TiaPortal.Attach
        // method eventually triggers JIT compilation of a helper Type that
        // references Siemens.Engineering.Step7.dll. Without this handler the
        // .NET assembly loader throws "Could not load file or assembly
        // 'Siemens.Engineering.Step7, ...'" and the host fails to attach to the
        // engineering session even though TIA Portal itself is up and running.
        static Dictionary<string, Assembly> _loadedAssemblies;

        public static Action<string> Logger { get; set; }

        static void Log(string msg) => Logger?.Invoke("[Resolver] " + msg);

        /// <summary>Where there is no registry: a folder, or a list of dlls, holding Siemens.Engineering*.dll
        /// (the setting the agent's script references read too).</summary>
        public const string ReferencesVariable = "JALROLIN_OPENNESS_REFS";

        public static IReadOnlyList<OpennessVersion> GetInstalledVersions()
        {
            var versions = new List<OpennessVersion>();
            // Off Windows there is no registry: the host is the one JALROLIN_OPENNESS_REFS names, and
            // its portal version is the version of its Siemens.Engineering assembly.
            if (!OperatingSystem.IsWindows())
                return FromReferences();
            // Nothing is reported on a 32-bit Windows.
            if (!Environment.Is64BitOperatingSystem)
                return versions.AsReadOnly();

            var basePath = Path.Combine("SOFTWARE", "Siemens", "Automation", "Openness");
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var opennessRoot = localMachine.OpenSubKey(basePath,
                       RegistryKeyPermissionCheck.ReadSubTree,
                       RegistryRights.ExecuteKey))
            {
                var portalVersions = opennessRoot?.GetSubKeyNames();
                if (portalVersions == null)
                    return versions.AsReadOnly();

                foreach (var portalVersionName in portalVersions)
                {
                    using (var publicApiRoot = opennessRoot.OpenSubKey(
                               Path.Combine(portalVersionName, "PublicAPI"),
                               RegistryKeyPermissionCheck.ReadSubTree,
                               RegistryRights.ExecuteKey))
                    {
                        var apiVersions = publicApiRoot?.GetSubKeyNames();
                        if (apiVersions == null)
                            continue;

                        foreach (var apiVersionName in apiVersions)
                        {
                            using (var key = publicApiRoot.OpenSubKey(apiVersionName,
                                       RegistryKeyPermissionCheck.ReadSubTree,
                                       RegistryRights.ExecuteKey))
                            {
                                if (key == null)
                                    continue;

                                var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                CollectAssemblyPaths(key, paths);

                                using (var net48 = key.OpenSubKey("net48",
                                           RegistryKeyPermissionCheck.ReadSubTree,
                                           RegistryRights.ExecuteKey))
                                {
                                    if (net48 != null)
                                        CollectAssemblyPaths(net48, paths);
                                }

                                if (paths.Count > 0)
                                {
                                    // A registry key name that is not a version string throws here
                                    // and aborts the whole scan.
                                    var portalVer = new Version(portalVersionName);
                                    var apiVer = new Version(apiVersionName);
                                    versions.Add(new OpennessVersion(portalVer, apiVer, paths));
                                }
                            }
                        }
                    }
                }
            }

            // Keeps the highest API version per portal version, sorted oldest portal first.
            return versions
                .GroupBy(v => v.PortalVersion)
                .Select(g => g.OrderByDescending(v => v.ApiVersion).First())
                .OrderBy(v => v.PortalVersion)
                .ToList()
                .AsReadOnly();
        }

        static IReadOnlyList<OpennessVersion> FromReferences()
        {
            var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var setting = Environment.GetEnvironmentVariable(ReferencesVariable) ?? "";
            foreach (var item in setting.Split(new[] { ';', Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()))
            {
                var files = Directory.Exists(item) ? Directory.GetFiles(item, "Siemens.Engineering*.dll")
                    : File.Exists(item) ? new[] { item } : new string[0];
                foreach (var file in files)
                    paths[Path.GetFileNameWithoutExtension(file)] = Path.GetFullPath(file);
            }
            if (paths.Count == 0)
                return new List<OpennessVersion>().AsReadOnly();
            var api = AssemblyName.GetAssemblyName(paths.TryGetValue("Siemens.Engineering", out var main) ? main : paths.Values.First()).Version;
            return new List<OpennessVersion> { new OpennessVersion(new Version(api.Major, api.Minor), api, paths) }.AsReadOnly();
        }

        static void CollectAssemblyPaths(RegistryKey key, Dictionary<string, string> paths)
        {
            foreach (var valueName in key.GetValueNames())
            {
                if (!valueName.StartsWith("Siemens.Engineering", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Only values that are strings and point at an existing file are kept; a later key
                // with the same name overwrites an earlier one, so net48 entries win.
                if (key.GetValue(valueName) is string path && !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    paths[valueName] = path;
            }
        }

        public static void SelectVersion(OpennessVersion version)
        {
            // Each call replaces the previous selection and rebuilds the cache from nothing.
            _assemblyPaths = version.AssemblyPaths;
            Log($"SelectVersion: {version.DisplayName}, {_assemblyPaths.Count} assembly path(s) from registry");
            foreach (var kvp in _assemblyPaths)
                Log($"  Registry: [{kvp.Key}] => {kvp.Value}");

            _loadedAssemblies = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

            // Monolithic means the main assembly is registered while the Base assembly is not.
            var isMonolithic = _assemblyPaths.ContainsKey("Siemens.Engineering")
                               && !_assemblyPaths.ContainsKey("Siemens.Engineering.Base");
            Log($"  IsMonolithic: {isMonolithic}");

            foreach (var kvp in _assemblyPaths)
            {
                var assembly = LoadAssemblyFrom(kvp.Value);
                if (assembly == null)
                {
                    Log($"  FAILED to load: {kvp.Value}");
                    continue;
                }
                Log($"  Loaded: {assembly.FullName} from {kvp.Value}");

                _loadedAssemblies[kvp.Key] = assembly;

                // The monolithic Siemens.Engineering stands in for the split
                // assemblies it implicitly references: register it under each
                // split name so AppDomain.AssemblyResolve can satisfy those
                // references from the already-loaded assembly.
                if (isMonolithic && kvp.Key.Equals("Siemens.Engineering", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var splitName in SplitAssemblyNames)
                        _loadedAssemblies[splitName] = assembly;
                    Log($"  Monolithic: registered under {SplitAssemblyNames.Length} split names");
                }
            }
            Log($"  Resolver cache has {_loadedAssemblies.Count} entries");
        }

        // Assembly names the monolithic Siemens.Engineering.dll implicitly
        // references. Kept as a list so a future Siemens release that adds a
        // namespace can be folded in without code changes elsewhere.
        static readonly string[] SplitAssemblyNames = new[]
        {
            "Siemens.Engineering",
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

        public static Assembly OnResolve(object sender, ResolveEventArgs args)
        {
            if (_loadedAssemblies == null)
            {
                Log($"OnResolve called for '{args.Name}' but SelectVersion not called yet");
                return null;
            }

            var requested = new AssemblyName(args.Name);
            // Only Siemens assemblies are handled here; returning null leaves all others to the
            // normal loader.
            if (!requested.Name.StartsWith("Siemens", StringComparison.OrdinalIgnoreCase))
                return null;

            if (_loadedAssemblies.TryGetValue(requested.Name, out var cached)
                && (cached.GetName().Name.Equals(requested.Name, StringComparison.OrdinalIgnoreCase)
                    || (_loadedAssemblies.TryGetValue("Siemens.Engineering", out var monolithic)
                        && ReferenceEquals(cached, monolithic))))
            {
                Log($"OnResolve: '{requested.Name}' => cache hit '{cached.FullName}'");
                return cached;
            }

            // Dependencies may live under Bin\PublicAPI or under Bin itself;
            // the probe directories cover both.
            foreach (var dir in CandidateProbeDirectories())
            {
                var probe = Path.Combine(dir, requested.Name + ".dll");
                if (File.Exists(probe))
                {
                    var loaded = LoadAssemblyFrom(probe);
                    if (loaded == null) continue;
                    _loadedAssemblies[requested.Name] = loaded;
                    Log($"OnResolve: '{requested.Name}' => side-loaded '{loaded.FullName}' from {probe}");
                    return loaded;
                }
            }

            Log($"OnResolve: '{requested.Name}' NOT FOUND");
            return null;
        }

        // Folder names that hold Siemens assemblies relative to an install
        // root, in PREFERENCE order: Bin\PublicAPI first, then Bin.
        static readonly string[] CompanionProbeDirs =
        {
            Path.Combine("Bin", "PublicAPI"),
            "Bin",
        };

        // Directories Openness assemblies might live in: the folders of the
        // selected assemblies first, then Bin\PublicAPI and Bin under a few
        // ancestors of each, so a path pointing into PublicAPI still resolves
        // Siemens.Engineering.Step7.dll via the Bin fallback.
        static IEnumerable<string> CandidateProbeDirectories()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ancestors = new List<string>();
            foreach (var path in _assemblyPaths.Values)
            {
                // Each directory is yielded at most once, compared ignoring case.
                var dir = Path.GetDirectoryName(path);
                if (dir != null && seen.Add(dir))
                    yield return dir;

                // Walk a few ancestors and probe each for `Bin\PublicAPI` and
                // `Bin` so a path that already points at PublicAPI\V21 still
                // resolves Siemens.Engineering.Step7.dll from the sibling Bin
                // folder.
                var ancestor = Path.GetDirectoryName(dir);
                // Up to four ancestor levels above each assembly folder are collected.
                for (int i = 0; i < 4 && ancestor != null; i++, ancestor = Path.GetDirectoryName(ancestor))
                    ancestors.Add(ancestor);
            }
            foreach (var root in ancestors)
            {
                foreach (var companion in CompanionProbeDirs)
                {
                    var candidate = Path.Combine(root, companion);
                    // Candidate folders are yielded only if they exist, and none is yielded twice.
                    if (seen.Add(candidate) && Directory.Exists(candidate))
                        yield return candidate;
                }
            }
        }

        static Assembly LoadAssemblyFrom(string path)
        {
            try
            {
                // LoadFile loads from that exact path; any failure yields null and is reported by
                // the caller.
                return Assembly.LoadFile(Path.GetFullPath(path));
            }
            catch
            {
                return null;
            }
        }
    }
}
