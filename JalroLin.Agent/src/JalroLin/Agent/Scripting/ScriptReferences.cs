/*
 * Resolves the files behind the three Roslyn reference sets used for scripts: Newtonsoft.Json, the
 * .NET Framework 4.8 reference assemblies and the Openness PublicAPI assemblies. Each resolver
 * checks its environment override first, then built-in locations, and returns paths or null with a
 * problem sentence naming where it looked. IsNetCoreBuild reads assembly metadata from the file
 * without loading it. For the Openness set, ContractFolders adds a contract assembly found above
 * each folder, and Expand turns folders and paths into one list keyed by file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using Microsoft.CodeAnalysis;
using JalroLin.Core;
using JalroLin.Scripting;
using JalroLin.Services;

namespace JalroLin.Agent.Scripting;

/// <summary>
/// Where the Roslyn references of the <c>torvenex.script_*</c> tools come from. Each set resolves to
/// concrete files; when one cannot be found, the problem text names the places that were looked at.
/// </summary>
internal static class ScriptReferences
{
    /// <summary>
    /// Each override replaces the search for its set, and each is named in that set's problem text.
    /// </summary>
    internal const string Net48Env = "JALROLIN_NET48_REFS";
    internal const string OpennessEnv = "JALROLIN_OPENNESS_REFS";
    internal const string NewtonsoftEnv = "JALROLIN_SCRIPT_NEWTONSOFT";

    /// <summary>
    /// Newtonsoft.Json for scripts. The environment override wins; otherwise the loaded assembly is used
    /// unless it is a .NET Core build, in which case the netstandard2.0 build is taken from the NuGet cache.
    /// </summary>
    internal static string? Newtonsoft(out string? problem)
    {
        // problem stays null on every successful return and is set only just before a null return.
        problem = null;
        var env = Environment.GetEnvironmentVariable(NewtonsoftEnv);
        if (!string.IsNullOrWhiteSpace(env))
        {
            // An override that points at a missing file fails outright instead of falling back to
            // the loaded assembly.
            if (File.Exists(env.Trim())) return env.Trim();
            problem = $"{NewtonsoftEnv} points at {env.Trim()}, which does not exist.";
            return null;
        }

        // An empty Location, as for an assembly not loaded from a file, skips straight to the
        // NuGet cache search.
        var loadedFromDisk = typeof(Newtonsoft.Json.Linq.JObject).Assembly;
        if (!string.IsNullOrEmpty(loadedFromDisk.Location) && !IsNetCoreBuild(loadedFromDisk.Location))
            return loadedFromDisk.Location;

        // The version is only used in the problem text.
        var loadedVersion = loadedFromDisk.GetName().Version;
        // NUGET_PACKAGES replaces the default global packages folder under the user profile.
        var packages = Environment.GetEnvironmentVariable("NUGET_PACKAGES")
                       ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
        var candidates = new List<string>();
        var root = Path.Combine(packages, "newtonsoft.json");
        // Version folders are sorted ordinal-descending, which is not numeric: "9.0.1" is tried
        // before "13.0.3" because '9' sorts after '1'.
        if (Directory.Exists(root))
            candidates.AddRange(Directory.GetDirectories(root)
                .OrderByDescending(d => d, StringComparer.Ordinal)
                .Select(d => Path.Combine(d, "lib", "netstandard2.0", "Newtonsoft.Json.dll")));
        // The first candidate that actually exists wins; missing lib\netstandard2.0 builds are
        // skipped.
        var match = candidates.FirstOrDefault(File.Exists);
        if (match != null) return match;

        problem = $"The loaded Newtonsoft.Json ({loadedFromDisk.Location}, {loadedVersion}) is a .NET Core build; " +
                  $"scripts need the netstandard2.0 build the engine loads. Set {NewtonsoftEnv}.";
        return null;
    }

    /// <summary>True when an assembly was built against .NET Core / .NET 5+ (its TargetFramework attribute says .NETCoreApp).</summary>
    private static bool IsNetCoreBuild(string path)
    {
        // Any failure to open or parse the file returns false, so the assembly is then used as-is.
        try
        {
            using var fs = File.OpenRead(path);
            using var pe = new System.Reflection.PortableExecutable.PEReader(fs);
            var md = pe.GetMetadataReader();
            foreach (var attrHandle in md.GetAssemblyDefinition().GetCustomAttributes())
            {
                var attr = md.GetCustomAttribute(attrHandle);
                // Only constructors referenced from another assembly are checked; an attribute
                // type defined in the assembly itself is skipped.
                if (attr.Constructor.Kind != System.Reflection.Metadata.HandleKind.MemberReference) continue;
                var ctor = md.GetMemberReference((System.Reflection.Metadata.MemberReferenceHandle)attr.Constructor);
                if (ctor.Parent.Kind != System.Reflection.Metadata.HandleKind.TypeReference) continue;
                var t = md.GetTypeReference((System.Reflection.Metadata.TypeReferenceHandle)ctor.Parent);
                // Matches the simple type name only; the namespace is not compared.
                if (md.GetString(t.Name) != "TargetFrameworkAttribute") continue;
                // TargetFrameworkAttribute(string) carries one serialized string: ".NETCoreApp,Version=vN".
                var value = attr.Value;
                var reader = md.GetBlobReader(value);
                // The custom attribute blob starts with a two-byte prolog before the serialized
                // constructor argument.
                reader.ReadUInt16(); // prolog
                var fx = reader.ReadSerializedString() ?? "";
                // The first matching attribute decides: ".NETCoreApp,Version=v6.0" gives true,
                // ".NETStandard,Version=v2.0" gives false.
                return fx.StartsWith(".NETCoreApp", StringComparison.Ordinal);
            }
        }
        catch
        {
            // Unreadable / not a PE: treated as not a .NET Core build.
        }
        // No TargetFrameworkAttribute at all also counts as not a .NET Core build.
        return false;
    }

    /// <summary>The .NET Framework assembly names that must all exist in the same folder.</summary>
    internal static readonly string[] Net48Assemblies =
        { "mscorlib", "System", "System.Core", "System.Xml", "System.Xml.Linq", "System.Data", "Microsoft.CSharp", "System.Runtime.Serialization" };

    /// <summary>
    /// The .NET Framework 4.8 reference assemblies. The first folder holding all of them and netstandard.dll
    /// wins (no mixing across folders).
    /// </summary>
    internal static List<string>? Net48(out string? problem)
    {
        problem = null;
        // The order of roots is the search order.
        var roots = new List<string>();
        var env = Environment.GetEnvironmentVariable(Net48Env);
        // The override is the only root when set; the Windows defaults are not tried after it.
        if (!string.IsNullOrWhiteSpace(env))
            roots.Add(env.Trim());
        else if (OperatingSystem.IsWindows())
        {
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            if (!string.IsNullOrEmpty(programFiles))
                roots.Add(Path.Combine(programFiles, "Reference Assemblies", "Microsoft", "Framework", ".NETFramework", "v4.8"));
            var windir = Environment.GetEnvironmentVariable("WINDIR");
            // The installed runtime folder is the fallback after the reference-assembly folder.
            if (!string.IsNullOrEmpty(windir)) roots.Add(Path.Combine(windir, "Microsoft.NET", "Framework64", "v4.0.30319"));
        }

        foreach (var dir in roots)
        {
            if (!Directory.Exists(dir)) continue;
            var list = Net48Assemblies.Select(n => Path.Combine(dir, n + ".dll")).ToList();
            // The Facades subfolder is checked before the folder itself.
            var netstandard = new[] { Path.Combine(dir, "Facades", "netstandard.dll"), Path.Combine(dir, "netstandard.dll") }
                .FirstOrDefault(File.Exists);
            // All eight names and netstandard.dll must come from the same folder, or the next root
            // is tried.
            if (list.All(File.Exists) && netstandard != null)
            {
                list.Add(netstandard);
                return list;
            }
        }

        // An empty root list means no override and no Windows default, so the message asks for the
        // override.
        problem = roots.Count == 0
            ? $".NET Framework 4.8 assemblies not found (this is not Windows). Set {Net48Env} to a folder holding " +
              "mscorlib.dll, System*.dll and Facades\\netstandard.dll."
            : $".NET Framework 4.8 assemblies not found in {string.Join(" or ", roots)} (need {string.Join(", ", Net48Assemblies)}.dll and netstandard.dll). " +
              $"Install .NET Framework 4.8 or set {Net48Env}.";
        return null;
    }

    /// <summary>
    /// The Openness PublicAPI assemblies. Resolution order: JALROLIN_OPENNESS_REFS (a folder, or ; separated
    /// assembly files), then the installed versions from the registry, then the default install folder.
    /// </summary>
    internal static List<string>? Openness(string? tiaVersion, out string? resolvedVersion, out string? problem)
    {
        problem = null;
        resolvedVersion = tiaVersion;
        var env = Environment.GetEnvironmentVariable(OpennessEnv);
        if (!string.IsNullOrWhiteSpace(env))
        {
            // Splits on ';' and also the platform path separator, so ':' works as well outside
            // Windows.
            var items = Expand(env.Split(new[] { ';', Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
            if (items.Count > 0)
            {
                // With an override the requested version is echoed back, or "custom" when none was
                // asked for.
                resolvedVersion = tiaVersion ?? "custom";
                return items;
            }
            // A set override that yields nothing fails here; the registry and default folders are
            // not tried.
            problem = $"{OpennessEnv} is set but names no Siemens.Engineering*.dll: {env}";
            return null;
        }

        if (OperatingSystem.IsWindows())
        {
            try
            {
                var versions = OpennessResolver.GetInstalledVersions();
                // Without a requested version the last installed entry is taken; with one, the
                // display name must match ignoring case.
                var chosen = tiaVersion == null
                    ? versions.LastOrDefault()
                    : versions.FirstOrDefault(v => string.Equals(v.DisplayName, tiaVersion, StringComparison.OrdinalIgnoreCase));
                if (chosen != null && chosen.AssemblyPaths.Count > 0)
                {
                    resolvedVersion = chosen.DisplayName;
                    // The folders of every listed assembly are added so sibling assemblies come
                    // too; explicit paths are concatenated first, so Expand keeps them on
                    // file-name clashes.
                    var folders = chosen.AssemblyPaths.Values.Select(Path.GetDirectoryName).Where(d => d != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList()!;
                    var refs = Expand(chosen.AssemblyPaths.Values.Concat(folders!).Concat(ContractFolders(folders!)));
                    // An entry that expands to nothing falls through to the default install folder
                    // search.
                    if (refs.Count > 0) return refs;
                }
            }
            catch (Exception ex)
            {
                // A registry failure is written to stderr, and the default folder search below
                // still runs.
                Console.Error.WriteLine("[script] Openness registry lookup failed: " + ex.Message);
            }

            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // A requested version is upper-cased, so "v19" becomes "V19"; without one, the listed
            // versions are tried newest first.
            var versionsToTry = tiaVersion != null ? new[] { tiaVersion.ToUpperInvariant() } : new[] { "V21", "V20", "V19", "V18", "V17" };
            foreach (var v in versionsToTry)
            {
                var root = Path.Combine(pf, "Siemens", "Automation", "Portal " + v, "PublicAPI", v);
                // The net48 subfolder is tried before the version folder itself.
                foreach (var dir in new[] { Path.Combine(root, "net48"), root })
                {
                    // Either file marks a usable folder.
                    if (File.Exists(Path.Combine(dir, "Siemens.Engineering.dll")) ||
                        File.Exists(Path.Combine(dir, "Siemens.Engineering.Base.dll")))
                    {
                        resolvedVersion = v;
                        // resolvedVersion becomes the folder's version label, even if no version
                        // was requested.
                        return Expand(new[] { dir }.Concat(ContractFolders(new[] { dir })));
                    }
                }
            }
        }

        // The wording depends on the platform, since the registry and folder search run only on
        // Windows.
        problem = $"TIA Portal Openness {(tiaVersion ?? "(any version)")} assemblies not found" +
                  (OperatingSystem.IsWindows()
                      ? " (registry HKLM\\SOFTWARE\\Siemens\\Automation\\Openness and the default install folder)."
                      : " (this is not Windows).") +
                  $" Install TIA Portal with the TIA Openness option, or set {OpennessEnv} to the PublicAPI folder.";
        return null;
    }

    /// <summary>For each folder, the first Bin\PublicAPI\Siemens.Engineering.Contract.dll found in up to four folders above it.</summary>
    private static IEnumerable<string> ContractFolders(IEnumerable<string> dirs)
    {
        foreach (var dir in dirs)
        {
            // The search starts at the parent of each folder, so the folder itself is never
            // checked; at most four ancestors are tried.
            var d = Path.GetDirectoryName(dir);
            for (var up = 0; up < 4 && d != null; up++, d = Path.GetDirectoryName(d))
            {
                var candidate = Path.Combine(d, "Bin", "PublicAPI", "Siemens.Engineering.Contract.dll");
                // Only the nearest match per folder is yielded; the same file can come from
                // several folders and Expand drops repeats.
                if (File.Exists(candidate)) { yield return candidate; break; }
            }
        }
    }

    /// <summary>Turns folders and assembly paths into a deduplicated (by file name), existing assembly list.</summary>
    private static List<string> Expand(IEnumerable<string> items)
    {
        // Keys are file names compared ignoring case; the first path seen for a name wins.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in items)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // A folder contributes only files matching the pattern, unlike an explicit path.
            if (Directory.Exists(raw))
            {
                // Files within one folder are taken in case-insensitive name order.
                foreach (var f in Directory.GetFiles(raw, "Siemens.Engineering*.dll").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    if (!map.ContainsKey(Path.GetFileName(f))) map[Path.GetFileName(f)] = f;
            }
            else if (File.Exists(raw) && !map.ContainsKey(Path.GetFileName(raw)))
            {
                // An explicit file path is accepted whatever its name, as long as it exists.
                map[Path.GetFileName(raw)] = raw;
            }
        }
        // Nonexistent items are dropped silently, so a list of only missing paths yields an empty
        // list, which callers treat as failure.
        return map.Values.ToList();
    }
}
