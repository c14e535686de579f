using System;
using System.Linq;

namespace JalroLin.Agent.Toolsets;

/// <summary>
/// Tool → toolset membership: the tier boundaries are these lists, not new annotations. `tools/list`
/// advertises a tool only when one of its toolsets was selected. `find_tool` is never mapped — it is the
/// ticket out of a trimmed list.
/// </summary>
internal static class ToolsetMap
{
    /// <summary>
    /// These are the values accepted by --toolsets; "all" is a selector, not a toolset, and is left
    /// out of Names.
    /// </summary>
    public const string Explore = "explore", Generate = "generate", Commission = "commission",
                        Admin = "admin", Extend = "extend", All = "all";

    public const string FindTool = "find_tool";

    public static readonly string[] Names = { Explore, Generate, Commission, Admin, Extend };

    /// <summary>
    /// One-letter aliases keep the map entries below to one line each.
    /// </summary>
    private const string E = Explore, G = Generate, C = Commission, A = Admin, X = Extend;

    // The x_* pinned extensions are not listed here (see IsPinnedExtension).
    private static readonly System.Collections.Generic.Dictionary<string, string[]> Map = new(StringComparer.Ordinal)
    {
        // --- read / analysis ---
        ["project_stats"] = new[] { E, G, C },
        ["list_blocks"] = new[] { E, G, C },
        ["get_block"] = new[] { E, G, C },
        ["who_writes_tag"] = new[] { E, G, C },
        ["who_reads_tag"] = new[] { E, C },
        ["who_calls"] = new[] { E },
        ["what_block_calls"] = new[] { E },
        ["unreachable_blocks"] = new[] { E },
        ["search_project"] = new[] { E, G, C },
        ["list_screens"] = new[] { E, G },
        ["get_screen"] = new[] { E, G },
        ["hmi_tag_map"] = new[] { E, G, C },
        ["where_is_tag_used_on_hmi"] = new[] { E, C },
        ["explain_error"] = new[] { E, G, C, A },
        ["project_diff"] = new[] { E, C },
        ["export_docs"] = new[] { E },
        ["audit_project"] = new[] { E },
        ["finding_verdict"] = new[] { E },
        ["verify_change"] = new[] { G, C },
        ["tia_status"] = new[] { E, G, C, A },
        ["refresh_scan"] = new[] { E, G, C },
        ["export_project"] = new[] { E, G, C },
        ["list_devices"] = new[] { E, C },
        ["library_list"] = new[] { G },
        ["plc_online"] = new[] { C },
        // --- generate: engines and the programming loop ---
        ["generate_equipment"] = new[] { G },
        ["io_list_import"] = new[] { G },
        ["generate_alarms"] = new[] { G },
        ["template_list"] = new[] { G },
        ["template_show"] = new[] { G },
        ["template_extract"] = new[] { G },
        ["model_validate"] = new[] { G },
        ["model_generate"] = new[] { G },
        ["model_from_io_list"] = new[] { G },
        ["build_from_source"] = new[] { G },
        ["import_block"] = new[] { G },
        ["hmi_import_screens"] = new[] { G },
        ["hmi_import_tags"] = new[] { G },
        ["unified_build"] = new[] { G },
        ["library_use"] = new[] { G },
        ["alarm_texts"] = new[] { G },
        ["hardware_import"] = new[] { G },
        ["add_project_languages"] = new[] { A },
        ["clean_sources"] = new[] { A },
        ["compile_project"] = new[] { G, C },
        ["plc_download"] = new[] { C },
        ["plcsim"] = new[] { C },
        ["plcsim_test"] = new[] { C },
        // --- admin: workspaces, projects ---
        ["workspace_init"] = new[] { G, A },
        ["workspace_status"] = new[] { E, G, C, A },
        // task / assumption are written in generate and commission too, not only in admin.
        ["task"] = new[] { G, C, A },
        ["assumption"] = new[] { G, C, A },
        ["decision_add"] = new[] { C, A },
        ["baseline_set"] = new[] { C, A },
        ["backup_project"] = new[] { G, C, A },
        ["restore_backup"] = new[] { C, A },
        // --- extend: dynamic Openness, scripts, chat extensions, bounded knowledge ---
        ["openness_browse"] = new[] { E, X },
        ["openness_get"] = new[] { E, X },
        ["openness_set"] = new[] { X },
        ["openness_invoke"] = new[] { X },
        ["script_check"] = new[] { X },
        ["script_run"] = new[] { X },
        ["extension_run"] = new[] { X },
        ["extension_save"] = new[] { X },
        ["extension_list"] = new[] { E, X },
        ["extension_show"] = new[] { X },
        ["cache_query"] = new[] { E, X },
        ["knowledge_add"] = new[] { X },
        ["project_create"] = new[] { A },
        ["project_archive"] = new[] { A, C },
        ["project_retrieve"] = new[] { A },
        // --- smaller additions: lint and surgical source edits / compare online ---
        ["scl_lint"] = new[] { G, X },
        ["scl_apply"] = new[] { G },
        ["plc_compare_online"] = new[] { C },
    };

    /// <summary>Whether a tool belongs to at least one toolset.</summary>
    public static bool IsMapped(string? tool) =>
        tool == FindTool || (tool != null && Map.ContainsKey(tool)) || IsPinnedExtension(tool);

    /// <summary>Per-extension tools (names starting with x_): listed under every toolset instead of a map entry.</summary>
    public static bool IsPinnedExtension(string? tool) =>
        tool != null && tool.StartsWith("x_", StringComparison.Ordinal);

    /// <summary>The toolsets a tool is listed under. find_tool and pinned extensions are listed everywhere; unknown yields none.</summary>
    public static string[] ToolsetsOf(string? tool)
    {
        // A clone is returned so callers cannot change Names or a map entry through the result.
        if (tool == FindTool || IsPinnedExtension(tool)) return (string[])Names.Clone();
        // An unmapped or null tool yields an empty array, so a selection that is not "all" never
        // lists it.
        return tool != null && Map.TryGetValue(tool, out var sets) ? (string[])sets.Clone() : Array.Empty<string>();
    }

    public static System.Collections.Generic.IEnumerable<string> MappedTools => Map.Keys;
}

/// <summary>The toolset selection parsed from `--toolsets`: a set of toolset names, or everything.</summary>
internal sealed class ToolsetSelection
{
    public static readonly ToolsetSelection AllTools = new(null);

    private readonly System.Collections.Generic.HashSet<string>? _sets;

    private ToolsetSelection(System.Collections.Generic.HashSet<string>? sets) => _sets = sets;

    public bool IsAll => _sets == null;

    /// <summary>Comma-separated toolset names. Empty input: no restriction. Unknown names: an error.</summary>
    public static ToolsetSelection Parse(string? spec)
    {
        // Null or blank input means no restriction.
        if (string.IsNullOrWhiteSpace(spec)) return AllTools;
        var set = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in spec.Split(','))
        {
            var name = raw.Trim().ToLowerInvariant();
            if (name.Length == 0) continue;
            // "all" anywhere in the list wins over the other names, even ones after it that would
            // be unknown.
            if (name == ToolsetMap.All) return AllTools;
            // Names are lower-cased first, so "Explore" is accepted while the error quotes the
            // name as written.
            if (Array.IndexOf(ToolsetMap.Names, name) < 0)
                throw new ArgumentException($"unknown toolset '{raw.Trim()}' (explore, generate, commission, admin, extend, all)");
            set.Add(name);
        }
        // Input made only of commas or blanks, such as ",,", also means no restriction.
        return set.Count == 0 ? AllTools : new ToolsetSelection(set);
    }

    /// <summary>
    /// With a selection, a tool is listed when any of its toolsets was chosen; find_tool and x_*
    /// tools map to every toolset, so they are always listed.
    /// </summary>
    public bool Lists(string tool) => _sets == null || ToolsetMap.ToolsetsOf(tool).Any(_sets.Contains);
    public override string ToString() => _sets == null
        ? ToolsetMap.All
        : string.Join(",", ToolsetMap.Names.Where(_sets.Contains));
}
