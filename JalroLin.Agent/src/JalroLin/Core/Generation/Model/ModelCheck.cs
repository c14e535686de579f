using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Generation.Templates;

namespace JalroLin.Core.Generation.Model;

/// <summary>One model instance, resolved against its template.</summary>
public sealed class ModelInstance
{
    public string Tag, Template, Area, Description;
    public bool IsComms, Deprecated;
    public JArray Requests;                       // comms tags only — the hand-authored cross-device request UDTs
    /// <summary>
    /// The resolved template for Template; Params and Io are read against it.
    /// </summary>
    public EquipmentTemplate T;
    public Dictionary<string, string> Io = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the merged values, so instance overrides have already replaced template defaults here.
    /// </summary>
    public JObject Params = new();                // effective values (template defaults ∪ instance overrides)
    public List<string> Interlocks = new();       // safety-signal device tags
    public JObject AlarmOverrides = new();
    public JObject Hmi = new();
}

public sealed class ModelArea
{
    public string Id, Name;
}
