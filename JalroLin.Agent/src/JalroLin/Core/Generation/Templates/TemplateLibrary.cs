using System.Reflection;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Knowledge;

namespace JalroLin.Core.Generation.Templates;

/// <summary>
/// Loads equipment templates. Three layers, later wins by id (the same user-over-workspace-over-builtin
/// tiering as <see cref="JalroLin.Core.Knowledge.KnowledgeStore"/> and <c>library/</c>'s operator packs):
/// <list type="number">
///   <item>builtin — embedded in the compiled component under <c>JalroLin.templates/</c> (the read-only published floor:
///         nothing user-writable, so a compromised agent cannot make trusted code out of it);</item>
///   <item>user — <c>%APPDATA%\JalroLin\templates\&lt;id&gt;\</c> (<c>JALROLIN_TEMPLATES_DIR</c> overrides the root);</item>
///   <item>workspace — <c>&lt;workspaceRoot&gt;\templates\&lt;id&gt;\</c>.</item>
/// </list>
/// A folder with no <c>template.json</c> is a curated example/doc folder (e.g. <c>templates/examples/</c>) and is
/// never treated as a template. A malformed folder is skipped with a recorded problem — one bad user template never
/// hides the rest.
/// </summary>
public static class TemplateLibrary
{
    public const string ResourcePrefix = "JalroLin.templates/";
    private static readonly object Gate = new();
    private static Dictionary<string, EquipmentTemplate> _builtin;   // id → template, lazily loaded from the embedded resources

    public static string DefaultUserDir()
    {
        var env = Environment.GetEnvironmentVariable("JALROLIN_TEMPLATES_DIR");
        if (!string.IsNullOrEmpty(env)) return env;
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // With neither the variable nor an application-data folder there is no user layer; Overlay
        // treats null as absent.
        return string.IsNullOrEmpty(appData) ? null : System.IO.Path.Combine(appData, "JalroLin", "templates");
    }

    /// <summary>The templates embedded in the compiled component (<c>JalroLin.templates/&lt;id&gt;/{template.json,fb.scl,udt.scl}</c>).</summary>
    public static IReadOnlyDictionary<string, EquipmentTemplate> Builtin
    {
        get
        {
            lock (Gate)
            {
                if (_builtin != null) return _builtin;
                var asm = typeof(TemplateLibrary).Assembly;
                var byFolder = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var name in asm.GetManifestResourceNames())
                {
                    if (!name.StartsWith(ResourcePrefix, StringComparison.Ordinal)) continue;
                    // Resource names may carry backslashes depending on how they were embedded;
                    // normalizing to '/' lets one split find the template folder.
                    var rel = name.Substring(ResourcePrefix.Length).Replace('\\', '/');
                    int slash = rel.IndexOf('/');
                    // A resource directly under the prefix with no folder segment (slash at 0 or
                    // missing) belongs to no template and is ignored.
                    if (slash <= 0) continue;
                    using (var stream = asm.GetManifestResourceStream(name))
                    using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        var folder = rel.Substring(0, slash);
                        if (!byFolder.TryGetValue(folder, out var files)) byFolder[folder] = files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        files[rel.Substring(slash + 1)] = reader.ReadToEnd();
                    }
                }
                var res = new Dictionary<string, EquipmentTemplate>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in byFolder)
                {
                    // A folder without template.json is an example or doc folder, matching the
                    // rule Overlay applies on disk.
                    if (!kv.Value.TryGetValue("template.json", out var json)) continue;
                    kv.Value.TryGetValue("fb.scl", out var fbText);
                    kv.Value.TryGetValue("udt.scl", out var udtText);
                    var t = EquipmentTemplate.Parse(JObject.Parse(json), Norm(fbText), Norm(udtText), "builtin", null);
                    // A template with no id of its own falls back to its folder name; a later
                    // folder with the same id silently replaces an earlier one.
                    res[t.Id ?? kv.Key] = t;
                }
                // The dictionary is built once under the lock and reused, so callers share one
                // instance for the process lifetime.
                return _builtin = res;
            }
        }
    }

    /// <summary>Embedded resources are newline-normalized to LF; user files keep whatever the user wrote.</summary>
    private static string Norm(string s) => s?.Replace("\r\n", "\n");

    /// <summary>Load one template folder (template.json + fb.scl [+ udt.scl]). Throws on an unreadable/malformed folder.</summary>
    public static EquipmentTemplate LoadFolder(string dir, string origin)
    {
        var json = JObject.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "template.json")));
        var fb = System.IO.File.Exists(System.IO.Path.Combine(dir, "fb.scl")) ? Norm(System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "fb.scl"))) : null;
        var udt = System.IO.File.Exists(System.IO.Path.Combine(dir, "udt.scl")) ? Norm(System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "udt.scl"))) : null;
        var t = EquipmentTemplate.Parse(json, fb, udt, origin, dir);
        // An empty or missing id in template.json defaults to the folder name, e.g.
        // templates\valve → "valve".
        if (string.IsNullOrEmpty(t.Id)) t.Id = System.IO.Path.GetFileName(dir);
        return t;
    }

    public sealed class LoadResult
    {
        public Dictionary<string, EquipmentTemplate> Templates = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Problems = new();        // skipped folders / validation problems
        public List<string> Overrides = new();       // ids the user/workspace layer replaced
    }

    /// <summary>All templates visible from a workspace root (user dir and workspace dir override-by-id over builtin).</summary>
    public static LoadResult Load(string workspaceRoot = null, string userDir = null)
    {
        var res = new LoadResult();
        foreach (var kv in Builtin) res.Templates[kv.Key] = kv.Value;
        userDir = userDir ?? DefaultUserDir();
        // User layer goes on before workspace so a workspace template wins over a user one with
        // the same id.
        Overlay(res, userDir, "user");
        if (!string.IsNullOrEmpty(workspaceRoot)) Overlay(res, System.IO.Path.Combine(workspaceRoot, "templates"), "workspace");
        return res;
    }

    private static void Overlay(LoadResult res, string root, string origin)
    {
        if (string.IsNullOrEmpty(root) || !System.IO.Directory.Exists(root)) return;
        // Folders are visited in case-insensitive name order so Problems and Overrides lists come
        // out the same on every run.
        foreach (var dir in System.IO.Directory.GetDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            if (!System.IO.File.Exists(System.IO.Path.Combine(dir, "template.json"))) continue;   // an examples/ or doc folder, not a template
            try
            {
                var t = LoadFolder(dir, origin);
                var problems = t.Validate();
                // A template that fails validation is reported and skipped, leaving any
                // lower-layer template with the same id in place.
                if (problems.Count > 0) { res.Problems.Add($"{origin} template '{t.Id}' ({dir}) ignored: {string.Join("; ", problems)}"); continue; }
                // Recorded before the assignment, because afterwards ContainsKey would always be
                // true.
                if (res.Templates.ContainsKey(t.Id)) res.Overrides.Add($"{t.Id}: {origin} override from {dir}");
                res.Templates[t.Id] = t;
            }
            catch (Exception e) { res.Problems.Add($"{origin} template at {dir} unreadable: {e.Message}"); }
        }
    }
}
