using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;

namespace JalroLin.Agent.Analyze;

/// <summary>
/// Best-effort location of an analysis finding from the names analyzers already
/// produce: a subject such as "PlantTags/GlobalDB", a bare name, or a message id
/// ("mod-…") / failure key ("net-…-9"). SARIF needs a physicalLocation for GitHub
/// code scanning, so the export-relative XML path is derived from the index too;
/// the name still travels along as the logical location.
/// </summary>
internal sealed class Locator
{
    private readonly TorvenexIndex _ix;
    private readonly string? _root;
    private readonly Dictionary<string, JObject> _byName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, JObject> _byId = new(StringComparer.OrdinalIgnoreCase);
    private List<string>? _idsLongestFirst;

    public Locator(TorvenexIndex ix)
    {
        _ix = ix;
        // Index paths use '/'; converting them gives an ExportRoot native to the host OS.
        _root = ((string?)ix.Project?["source"])?.Replace('/', Path.DirectorySeparatorChar);
        foreach (var e in ix.Manifest)
        {
            // When ids repeat, the first manifest entry wins.
            if ((string?)e["id"] is { } id && !_byId.ContainsKey(id)) _byId[id] = e;
            if ((string?)e["name"] is { } name)
            {
                // device folder: prefer the PLC over a same-named HMI (classification-first
                // tables would otherwise hide it)
                if (!_byName.ContainsKey(name) || (string)_byName[name]["kind"]! == "hmi" && (string)e["kind"]! != "hmi")
                    _byName[name] = e;
            }
        }
    }

    public string? Root => _root;

    /// <summary>Locate by name: "Folder/Name", or a single segment ("Plant.Var" → "Plant").</summary>
    public bool Locate(AnalysisFinding f, string? subject)
    {
        if (string.IsNullOrEmpty(subject)) return false;
        // Quotes are stripped so that a subject like "\"DB\".Var" looks up DB.
        var name = subject!.Replace("\"", "");
        if (_byName.TryGetValue(name, out var e) ||
            (name.IndexOf('.') > 0 && _byName.TryGetValue(name[..name.IndexOf('.')], out e)))
        {
            Apply(f, e);
            return true;
        }
        return false;
    }

    /// <summary>Locate by exact message id (diff findings carry the id directly).</summary>
    public bool LocateId(AnalysisFinding f, string? id)
    {
        if (id == null || !_byId.TryGetValue(id, out var e)) return false;
        Apply(f, e);
        return true;
    }

    /// <summary>
    /// Locate a verify finding from message ids mentioned in its free text, preferring
    /// the longest match ("mod-FB_Motor" over "mod-FB_Moto"... both resolve by exact
    /// key, so this only matters when one id is a prefix of another).
    /// </summary>
    public bool LocateMentionedId(AnalysisFinding f, string text)
    {
        // The sorted list is built once per locator and reused for every verify finding.
        _idsLongestFirst ??= _byId.Keys.OrderByDescending(k => k.Length).ToList();
        foreach (var id in _idsLongestFirst)
        {
            var hit = text.IndexOf(id, StringComparison.OrdinalIgnoreCase);
            if (hit < 0) continue;
            var end = hit + id.Length;
            // The match must end at a word boundary, so "mod-FB_Moto" is not taken from
            // "mod-FB_Motor2"; the start of the match is not checked.
            if (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) continue;
            return LocateId(f, id);
        }
        return false;
    }

    /// <summary>hmi-tag-no-plc-match: point at the HMI tag table of the device that holds the tag.</summary>
    public bool LocateHmiTag(AnalysisFinding f, string? device, string? tag)
    {
        foreach (var e in _ix.Manifest.Where(e => (string)e["type"]! == "HmiTagTable"
                                                  && string.Equals((string)e["plc"]!, device, StringComparison.OrdinalIgnoreCase)))
        {
            var rec = _ix.LoadRecord(e);
            // Tag names are compared without regard to case; the first table that holds the tag
            // wins.
            if (rec?["tags"] is JArray tags && tags.OfType<JObject>().Any(t => string.Equals((string)t["name"]!, tag, StringComparison.OrdinalIgnoreCase)))
            {
                Apply(f, e, rec);
                f.LogicalName = tag;
                f.LogicalKind = "variable";
                return true;
            }
        }
        return false;
    }

    private void Apply(AnalysisFinding f, JObject entry, JObject? record = null)
    {
        record ??= _ix.LoadRecord(entry);
        f.LogicalName = (string)entry["name"]!;
        f.LogicalId = (string)entry["id"]!;
        f.LogicalKind = KindOf((string)entry["type"]!);
        var file = (string?)record?["file"];
        // File and ExportRoot are set only together, so a relative File is never written without
        // the root it is relative to.
        if (!string.IsNullOrEmpty(file) && _root != null)
        {
            f.File = file!.Replace('\\', '/');
            f.ExportRoot = _root;
        }
    }

    /// <summary>Logical-location bucket given by the SARIF vocabulary proposal: function|type|variable|resource|module.</summary>
    internal static string KindOf(string type) => type switch
    {
        "FB" or "FC" or "OB" => "function",
        "GlobalDB" or "InstanceDB" => "variable",
        "PlcStruct" or "UDT" => "type",
        "PlcTagTable" or "HmiTagTable" => "resource",
        _ => "module",
    };
}
