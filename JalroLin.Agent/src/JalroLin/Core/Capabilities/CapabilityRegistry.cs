using System.Reflection;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Capabilities;

/// <summary>
/// The machine-readable answer to "what does this tool actually do?": every capability
/// with its status, so an agent can read and trust it at runtime.
///
/// A selftest PASS promotes a capability to selftest_verified for THIS machine (unless it is
/// already proven or impossible). A selftest FAILURE on this machine marks the capability as a
/// regression in the report (failures are surfaced, never hidden behind green).
/// </summary>
public sealed class CapabilityRegistry
{
    public const string Schema = "jalrolin.capabilities/1";
    public const string ResourceName = "JalroLin.capabilities.json";

    /// <summary>
    /// Ordered from most to least confident; Rank uses the position as its confidence scale.
    /// </summary>
    public static readonly string[] Statuses =
    {
        "proven", "selftest_verified", "unit_tested", "unverified",
        "not_implemented", "impossible",
    };

    private static readonly object Gate = new();
    private static CapabilityRegistry? _current;

    public JObject Document { get; }
    /// <summary>Ids of the capabilities whose selftest failed on this machine.</summary>
    public List<string> Regressions { get; } = new();
    public string? SelftestSource { get; private set; }

    public CapabilityRegistry(JObject doc)
    {
        Document = doc ?? throw new ArgumentNullException(nameof(doc));
        // Only one exact schema string is accepted. Any other value, including a missing one,
        // fails construction.
        if ((string?)doc["schema"] != Schema)
            throw new InvalidDataException($"Unknown capability schema '{(string?)doc["schema"]}'.");
    }

    public IEnumerable<JObject> Capabilities =>
        (Document["capabilities"] as JArray ?? new JArray()).OfType<JObject>();

    public JObject? Find(string id) =>
        Capabilities.FirstOrDefault(c => (string?)c["id"] == id);

    public static CapabilityRegistry Parse(string json) => new(JObject.Parse(json));

    public static CapabilityRegistry? LoadEmbedded()
    {
        var asm = typeof(CapabilityRegistry).Assembly;
        using var s = asm.GetManifestResourceStream(ResourceName);
        if (s == null) return null;
        using var r = new StreamReader(s);
        return Parse(r.ReadToEnd());
    }

    /// <summary>The registry this build ships, with every selftest report found at load time
    /// already applied. Null only if the embedded resource is missing (a build defect).</summary>
    public static CapabilityRegistry? Current
    {
        get
        {
            lock (Gate)
            {
                // The registry is built once per process under the lock. Reset is the only way to
                // rebuild it, for example to pick up new reports.
                if (_current != null) return _current;
                var reg = LoadEmbedded();
                if (reg != null)
                    foreach (var f in LatestReports())
                        try { reg.ApplySelftest(JObject.Parse(File.ReadAllText(f)), f); }
                        catch { /* a corrupt report must not break status serving */ }
                return _current = reg;
            }
        }
    }

    public static void Reset() { lock (Gate) _current = null; }

    public static string? SelftestDir =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) is {Length:>0} localApplicationData
            ? Path.Combine(localApplicationData, "JalroLin", "selftest")
            : null;   // no local application data folder on this environment

    /// <summary>latest-&lt;flavour&gt;.json reports, in ordinal file-name order.</summary>
    private static IEnumerable<string> LatestReports()
    {
        var dir = SelftestDir;
        if (dir == null || !Directory.Exists(dir)) return Enumerable.Empty<string>();
        // Ordinal ordering keeps the application order identical on every machine and culture.
        return Directory.GetFiles(dir, "latest-*.json")
            .OrderBy(f => f, StringComparer.Ordinal);
    }

    /// <summary>A selftest report is evidence for THIS machine. Each step's pass or fail maps
    /// onto the capabilities the step lists.</summary>
    public void ApplySelftest(JObject report, string? source = null)
    {
        if (report == null) return;
        var passed = new HashSet<string>(StringComparer.Ordinal);
        var failed = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var step in (report["steps"] as JArray ?? new JArray()).OfType<JObject>())
        {
            var st = (string?)step["status"];
            foreach (var cid in (step["capabilities"] as JArray ?? new JArray()).Select(x => (string?)x)!)
            {
                // A capability can land in both sets. When it does, the failure wins below,
                // because it is checked first.
                if (st == "pass") passed.Add(cid!);
                else if (st == "fail" && !failed.ContainsKey(cid!))
                    failed[cid!] = (string?)step["name"] + ": " + (string?)step["detail"];
            }
        }
        var flavour = (string?)report["flavour"] ?? "?";
        foreach (var c in Capabilities)
        {
            // Every capability entry must carry an id; this cast does not tolerate a missing one.
            string id = (string)c["id"]!;
            if (failed.TryGetValue(id, out var why))
            {
                // Applying the same report twice adds the id and the caveat a second time.
                Regressions.Add(id);
                c["regression"] = true;
                (c["caveats"] as JArray ?? (JArray)(c["caveats"] = new JArray()))
                    .Add($"Selftest {flavour} FAILED on this machine — {why}");
            }
            else if (passed.Contains(id) && (string?)c["status"] != "proven"
                     && (string?)c["status"] != "impossible")
            {
                c["status"] = "selftest_verified";
                // The evidence text is appended to, not replaced. The Trim drops the leading space
                // when there was no evidence before.
                c["evidence"] = ((string?)c["evidence"] + $" Selftest {flavour} passed on this machine ({(string?)report["finished"]}).").Trim();
            }
        }
        // A call without a source keeps the previous source.
        SelftestSource = source ?? SelftestSource;
    }

    public static int Rank(string status)
    {
        int i = Array.IndexOf(Statuses, status);
        // An unknown status ranks as least confident of all, so it wins in StatusForTool.
        return i < 0 ? Statuses.Length : i;   // unknown behind every known status
    }

    /// <summary>The least confident status across a tool's capabilities ("regression" wins
    /// outright). Null when the registry has no opinion on the tool.</summary>
    public string? StatusForTool(string tool)
    {
        string? best = null;
        foreach (var c in Capabilities)
        {
            if (!(c["tools"] as JArray ?? new JArray()).Any(t => (string?)t == tool)) continue;
            // A regression flag outranks any status and ends the search immediately.
            string s = ((bool?)c["regression"] == true) ? "regression" : (string)c["status"]!;
            if (s == "regression") return s;
            // Keeps the highest rank, which is the least confident status among the tool's
            // capabilities.
            if (best == null || Rank(s) > Rank(best)) best = s;
        }
        return best;
    }

    /// <summary>A trailing status note for one MCP tool's description — what an agent reads at
    /// tool-listing time instead of a prose guide. Empty for proven tools (no caveat).</summary>
    public string StatusLine(string tool)
    {
        string? s = StatusForTool(tool);
        return s switch
        {
            null or "proven" => "",
            "regression" => " [Status: REGRESSION — the last live selftest failed this; see jalrolin://capabilities.]",
            "selftest_verified" => " [Status: selftest-verified on this machine.]",
            "unit_tested" => " [Status: unit-tested; not yet proven on a live TIA project.]",
            "unverified" => " [Status: UNVERIFIED — never run against TIA Portal; prefer a dry run and confirm results.]",
            _ => $" [Status: {s}.]",
        };
    }
}
