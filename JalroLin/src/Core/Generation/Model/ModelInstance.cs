/*
 * Holds one equipment instance's data together with its resolved template; HmiGenerator reads Tag,
 * Description, Deprecated and T.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Generation.Templates;

namespace JalroLin.Core.Generation.Model;

/// <summary>One equipment instance resolved against its template.</summary>
public sealed class ModelInstance {
    public string Tag, Template, Area;
    public string Description;
    /// <summary>
    /// Signal keys match case-insensitively.
    /// </summary>
    public Dictionary<string, string> Io = new(StringComparer.OrdinalIgnoreCase);
    public JArray Requests;
    public List<string> Interlocks = new();
    public JObject AlarmOverrides = new();
    public bool IsComms;
    /// <summary>
    /// Deprecated instances are left off HMI screens but still get HMI tags.
    /// </summary>
    public bool Deprecated;
    public JObject Params = new(), Hmi = new();
    public EquipmentTemplate T;
}

/// <summary>Display area: groups instances.</summary>
public sealed class ModelArea { public string Id, Name; }
