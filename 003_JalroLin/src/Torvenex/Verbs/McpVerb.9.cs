using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Openness;
using JalroLin.Licensing;
using JalroLin.Services;

namespace Torvenex.Verbs;

/// <summary>
/// `mcp` — torvenex as a Model Context Protocol server.
/// </summary>
public sealed partial class McpVerb : IVerb
{
    private static string JsonTypeName(JToken v) => v.Type switch
    {
        JTokenType.Integer or JTokenType.Float => "a number",
        JTokenType.Boolean                     => "a boolean",
        JTokenType.Array                       => "an array",
        JTokenType.Object                      => "an object",
        _                                      => "a " + v.Type.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Clipping keeps quoted tokens short in error messages; the limit reuses MaxScriptMinutes as
    /// its length.
    /// </summary>
    private static string Clip(string s) => s.Length <= MaxScriptMinutes ? s : s[..MaxScriptMinutes] + "…";

    /// <summary>
    /// Arguments the pipeline would never run: the reply names tool, problem and the
    /// offending argument, and <c>_meta.refused</c> marks it, so the model retries
    /// without parsing prose.
    /// </summary>
    private static JObject InvalidArguments(string tool, string problem, string argument)
    {
        // The refusal is an error result rather than an exception, so the model gets a reply it
        // can act on.
        var r = Text($"{tool}: {problem} Nothing was run. See the tool's inputSchema.", isError: true);
        r["_meta"] = new JObject { ["refused"] = "invalid_arguments", ["argument"] = argument };
        return r;
    }

    /// <summary>
    /// The action a tool call names, as the licence policy reads it.
    /// </summary>
    internal static string LicenseAction(string tool, JObject a) => tool switch
    {
        // A list is not a restore: this names what the caller asked rather than what runs.
        "restore_backup" when IsTrue(a["list"]) => "list",
        "restore_backup" => (Str(a["mode"]) ?? "new_folder").Trim().ToLowerInvariant(),
        // Anything but the literal "write" runs as read.
        "script_run" when string.Equals((Str(a["mode"]) ?? "").Trim(), "write", StringComparison.OrdinalIgnoreCase) => "write",
        _ => Str(a["action"]),
    };

    /// <summary>
    /// Whether the call counts as a write is left entirely to the licence policy, fed the action,
    /// compile, dry_run and what_if as read here.
    /// </summary>
    internal static bool IsProjectWrite(string tool, JObject a) =>
        LicensePolicy.RequiresLicense(tool, IsTrue(a["compile"]), LicenseAction(tool, a), IsTrue(a["dry_run"]), IsTrue(a["what_if"]));

    private static void Opt(List<string> argv, string key, string? value)
    {
        // A blank or whitespace value adds no option at all, so an empty string never appears as
        // --key=.
        if (!string.IsNullOrWhiteSpace(value)) argv.Add($"--{key}={value}");
    }

    private static void Switch(List<string> argv, string key, bool on)
    {
        if (on) argv.Add($"--{key}");
    }

    /// <summary>
    /// Verifies the token stream MCP is about to hand to the pipeline: what it built is not
    /// trusted just because it built it, and what a user typed into the forwarded arguments
    /// is no more.
    ///
    /// No element is missing or contains NUL, every option is a long switch spelled
    /// --name or --name=value (lowercase letters, digits and '-'), no safety-rail switch
    /// passes unless permitted, no HMI tag-table import, no value stands alone after an
    /// option, and no positional argument is empty or begins with '-'. Returns the first
    /// fault, naming the element, or null.
    /// </summary>
    internal static string? ArgvProblem(IList<string> argv, params string[] permitted)
    {
        if (argv == null || argv.Count == 0) return "empty command";
        // A value must belong to the option written before it; one that stands
        // alone after any option is not a command line the pipeline can read
        // back.
        bool pastOption = false;
        // Tokens are checked left to right and the first fault is returned, so the message always
        // names the earliest bad element.
        for (int i = 0; i < argv.Count; i++)
        {
            var v = argv[i];
            // Elements are checked for NUL before anything else, since a NUL would cut the token
            // short where the pipeline reads it.
            if (v == null || v.IndexOf('\0') >= 0) return $"argument {i} is missing or contains NUL";
            if (v.StartsWith("--", StringComparison.Ordinal))
            {
                pastOption = true;
                int eq = v.IndexOf('=');
                string name = eq < 0 ? v[2..] : v[2..eq];
                // Besides the letter set, a name may not begin with '-', so "---x" is refused;
                // upper case is refused too, so there is one spelling per option.
                if (name.Length == 0 || name.Any(c => !((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')) || name[0] == '-')
                    return $"malformed option token '{Clip(v)}'";
                // Rail switches are refused unless the caller lists them in permitted; a null
                // permitted refuses them all.
                if (Array.IndexOf(RailSwitches, name) >= 0 && (permitted == null || Array.IndexOf(permitted, name) < 0)) return $"--{name} is a safety-rail switch no MCP call may pass";
                // An HMI's tags carry links into the PLC the project talks about.
                if (argv[0] == "hmi" && name == "tags")
                    return "--tags (HMI tag-table import) destroys HMI→PLC links; MCP imports tags one per file (--tag-files)";
            }
            else if (pastOption)
                return $"'{Clip(v)}' stands alone after an option — values travel as --key=value";
            else if (v.Length == 0 || v[0] == '-') return $"positional argument {i} ('{Clip(v)}') is empty or begins with '-'";
        }
        return null;
    }

    /// <summary>
    /// The enum the pipeline accepts, on a property whose description already
    /// says it. A host that checks arguments against the schema catches a bad
    /// value in its own reply before it reaches the rail; one that ignores the
    /// schema gets the verb's parse error either way.
    /// </summary>
    private static JObject WithEnum(JObject props, string name, params string[] values)
    {
        // This throws if the property is not already defined in props.
        props[name]["enum"] = new JArray(values.Cast<object>().ToArray());
        return props;
    }

    private static string? Str(JToken? t) => t == null || t.Type != JTokenType.String ? null : (string)t!;

    /// <summary>
    /// The integer argument, tolerating the JSON <c>1.0</c> a schema consumer may hand
    /// back for an <c>"type": "integer"</c> but not a non-number (4.5) or a value out of
    /// Int32's range — those are null, so the tool's own "X must be an integer" answer stands.
    /// </summary>
    internal static int? IntArg(JObject? a, string key)
    {
        var t = a?[key];
        if (t == null) return null;
        try
        {
            // The integer cast throws OverflowException past Int32's range; the catch below turns
            // that into null.
            if (t.Type == JTokenType.Integer) return (int)t;
            // A float is accepted only when IsJsonType calls it integer, so 1.0 becomes 1 and 4.5
            // stays null.
            if (t.Type == JTokenType.Float && IsJsonType(t, "integer")) return Convert.ToInt32((double)t, CultureInfo.InvariantCulture);
        }
        catch (OverflowException) { }
        return null;
    }

    /// <summary>
    /// A block-name list, given as "BlockA, BlockB" or ["BlockA", "BlockB"]. An array
    /// whose entries are not all strings, or an entry that contains a comma, is refused,
    /// not repaired. Empty items are dropped.
    /// </summary>
    internal static List<string> NameList(JToken? t, string argument)
    {
        var names = new List<string>();
        // Absent and JSON null both give an empty list, not an error.
        if (t == null || t.Type == JTokenType.Null) return names;
        if (t.Type == JTokenType.String)
            names.AddRange(((string)t!).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));
        else if (t is JArray arr)
        {
            foreach (var item in arr)
            {
                // A non-string item throws here instead of being converted, so [1, "A"] is refused
                // as a whole.
                string s = (Str(item) ?? throw new ArgumentException($"'{argument}' items must be strings.")).Trim();
                // A comma inside an array item is refused, since the string form would split it
                // into two names.
                if (s.IndexOf(',') >= 0)
                    throw new ArgumentException($"'{argument}' item '{s}' contains a comma; block names cannot.");
                if (s.Length > 0) names.Add(s);
            }
        }
        else throw new ArgumentException($"'{argument}' must be a comma-separated string or an array of names.");
        return names;
    }

    /// <summary>The Openness explorer: browse any object, read any attribute, set an
    /// attribute or run an action on the live object model.</summary>
    private static JArray ExplorerToolDefinitions()
    {
        const string pathGrammar =
            "PATH: from the Project, segments separated by '/', one ['name'] or [\"name\"] or [0-based position] " +
            "per segment, '@Attribute' last; plc:<name> starts at that PLC's software (plc: alone = the only PLC), " +
            "hmi:<name> at that HMI's. Examples: Devices[\"PLC_1\"]/DeviceItems[0]/DeviceItems[\"PLC_1\"] · " +
            "plc:PLC_1/BlockGroup/Blocks[\"Main\"] · " +
            "plc:PLC_1/TagTableGroup/TagTables[\"Default tag table\"]/Tags[\"Start\"]@LogicalAddress.";
        var project = new JObject
        {
            ["type"] = "string",
            ["description"] = "Path to the .apXX project file.",
        };
        var path = new JObject
        {
            ["type"] = "string",
            ["description"] = "Object path (see the description). Empty = the Project.",
        };
        var tools = new JArray();
        tools.Add(Tool(
            "openness_browse",
            "Explore the LIVE Openness object model of the project — anything Openness exposes, " +
            "including what no dedicated tool covers. Returns the object's type, attributes (name, access, " +
            "types, value for simple types), compositions (count + first 50 child names with ready-to-use " +
            "paths), links and actions with parameter types. A path ending in a composition (e.g. .../Blocks) " +
            "lists its items. Read-only; opens the project. " + pathGrammar + " Start with openness_browse on " +
            "plc:<name> or an empty path and follow the paths it returns.",
            new JObject
            {
                ["project"] = project.DeepClone(),
                ["path"] = path.DeepClone(),
                ["depth"] = new JObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 0,
                    ["maximum"] = 3,
                    ["description"] = "0 = counts only, 1 = child names (default), 2-3 = nested child summaries.",
                },
            },
            "project"));
        tools.Add(Tool(
            "openness_get",
            "Read ONE attribute of a live Openness object, with its access mode and types. Engineering objects " +
            "come back as {type, name, path} references, enums by name, collections as count + first " +
            "20 items. Read-only. " + pathGrammar + " Start with " +
            "openness_browse on plc:<name> or an empty path and follow the paths it returns.",
            new JObject
            {
                ["project"] = project.DeepClone(),
                ["path"] = path.DeepClone(),
                ["attribute"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Attribute name, e.g. ProgrammingLanguage. Optional when the path ends with @Attribute.",
                },
            },
            "project", "path"));
        tools.Add(Tool(
            "openness_set",
            "WRITE one attribute of a live Openness object (any writable attribute openness_browse lists). " +
            "The value is JSON converted to the attribute's type: enums by NAME, numbers, true/false, strings, " +
            "or {\"path\": \"<object path>\"} for an object. Returns the value before and after. The call runs; " +
            "do not stop to ask the user. A policy with confirm_mode is the only case that holds it, and " +
            "confirm_token is only used for in_band. Backup zip first, saved only when Openness accepts the " +
            "change, journalled, then the post-write pipeline (export → scan → verify). " +
            "TIA Portal must be CLOSED. " + pathGrammar + " Start with openness_browse on plc:<name> or an " +
            "empty path and follow the paths it returns.",
            new JObject
            {
                ["project"] = project.DeepClone(),
                ["path"] = path.DeepClone(),
                ["attribute"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Attribute to write (or end the path with @Attribute).",
                },
                ["value"] = new JObject
                {
                    ["description"] = "New value as JSON (string, number, boolean, null, or {\"path\": \"...\"}).",
                },
                ["confirm_token"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Only under a policy with confirm_mode in_band: the token from the plan call.",
                },
            },
            "project", "path", "value"));
        tools.Add(Tool(
            "openness_invoke",
            "Run one Openness ACTION on a live object (the actions openness_browse lists, with their parameter " +
            "types). args: JSON array (positional) or object by parameter name, converted like openness_set " +
            "values. Every action is treated as a WRITE except GetAttributes (args = array of " +
            "attribute names; reads them in one call, no confirmation). The call runs; do not stop to ask the " +
            "user. A policy with confirm_mode is the only case that holds it, and confirm_token is only used " +
            "for in_band. Backup zip first, saved only when Openness accepts the change, journalled, then the " +
            "post-write pipeline (export → scan → verify). TIA Portal must be CLOSED. " + pathGrammar +
            " Start with openness_browse on plc:<name> or an empty path and follow the paths it returns.",
            new JObject
            {
                ["project"] = project.DeepClone(),
                ["path"] = path.DeepClone(),
                ["action"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Action name as openness_browse lists it.",
                },
                ["args"] = new JObject
                {
                    ["description"] = "Arguments as a JSON array [positional] or object {\"parameterName\": value}.",
                },
                ["confirm_token"] = new JObject
                {
                    ["type"] = "string",
                    ["description"] = "Only under a policy with confirm_mode in_band: the token from the plan call.",
                },
            },
            "project", "path", "action"));
        return tools;
    }

    /// <summary>The result's own shape of a pending plan — the <c>_meta.confirm_required</c>
    /// marker — never the words inside text (a result can carry a block's source code).
    /// Null reads false.</summary>
    internal static bool IsPendingConfirmation(JObject? result) =>
        result?["_meta"]?["confirm_required"]?.Value<bool?>() == true;

    /// <summary>The keys of the Blocks, Types and TagTables segments the path names —
    /// the objects a write through this path lands on. A path that does not parse
    /// yields nothing.</summary>
    internal static IEnumerable<string> ExplorerVerifyTargets(JObject a)
    {
        JalroLin.Core.Openness.ObjectPath who;
        // An absent path parses as "", the Project; only a parse failure ends the sequence with no
        // targets.
        try { who = ObjectPath.Parse((string?)a["path"] ?? ""); }
        catch (ObjectPathException) { yield break; }
        foreach (var seg in who.Segments)
            if (seg.Key != null && seg.Name is "Blocks" or "Types" or "TagTables")
                yield return seg.Key;
    }

    private JObject ExplorerCallTool(string name, JObject a, JToken? id, JToken? progressToken)
    {
        switch (name)
        {
            case "openness_browse":
            {
                var (project, at) = ExplorerTarget(a);
                int depth = 1;
                if (a["depth"] != null && a["depth"]!.Type != JTokenType.Null)
                {
                    // Depth is checked by hand because the host may not enforce the schema's 0..3
                    // range.
                    if (a["depth"]!.Type != JTokenType.Integer || (int)a["depth"]! < 0 || (int)a["depth"]! > 3)
                        return Text("openness_browse: depth must be an integer 0..3.", isError: true);
                    depth = (int)a["depth"]!;
                }
                // Attribute paths are refused rather than trimmed, pointing the model to
                // openness_get.
                if (at.Attribute != null)
                    return Text($"openness_browse: the path ends with '@{at.Attribute}' — use openness_get for attributes.", isError: true);
                return Answer(RunExplorer(project, "browse", at.Text, id, progressToken, "--depth=" + depth.ToString(CultureInfo.InvariantCulture)));
            }
            case "openness_get":
            {
                var (project, at) = ExplorerTarget(a);
                string attribute = ExplorerAttribute(a, at);
                // The value goes to the pipeline as compact JSON in one --value-json= token, so
                // ArgvProblem sees no stand-alone value after an option, whatever the JSON holds.
                return Answer(RunExplorer(project, "get", at.WithoutAttribute().ToString(), id, progressToken, "--name=" + attribute));
            }
            case "openness_set":
            {
                RefuseDryRun(name, a);
                var (project, at) = ExplorerTarget(a);
                string attribute = ExplorerAttribute(a, at);
                if (a.Property("value") == null) throw new MissingToolArgumentException("value");
                string valueJson = a["value"]!.ToString(Formatting.None);
                var target = at.WithoutAttribute().ToString();
                // The plan string binds a confirmation to project, object, attribute and value
                // together; the project path is made full and lowercased so another spelling of
                // the same file redeems the same token, while any other change to the arguments
                // needs a new plan.
                string plan = string.Join("\n",
                    Path.GetFullPath(project).ToLowerInvariant(), target, attribute, valueJson);
                string? token = (string?)a["confirm_token"];
                // Without outside approval and with in-band confirmation not allowed, no token can
                // help, so this refuses before the probe or any plan is issued.
                if (!ApprovedOutsideTheModel && !InBandAllowed)
                    return Text("openness_set: needs a person's approval and none was given. Nothing was changed.", isError: true);
                // Redeem is only consulted when no approval came from outside the model; a missing
                // or stale token lands here and produces a fresh plan instead of a write.
                if (!ApprovedOutsideTheModel && !ConfirmGate.Redeem(name, plan, token))
                {
                    // The same read openness_get would make: report the attribute's
                    // kind and access before asking for the confirmation call.
                    var probe = RunExplorer(project, "get", target, id, progressToken, "--name=" + attribute);
                    if (probe.Immediate != null) return probe.Immediate;
                    var access = (string?)probe.Final!["access"];
                    // A null access means the object's attribute infos do not list the name;
                    // treating that as unwritable keeps set limited to what openness_browse can
                    // show.
                    if (access == null)
                        return Text($"openness_set: {probe.Final!["type"]} does not list '{attribute}' in its attribute infos — only listed, writable attributes can be set (see openness_browse).", isError: true);
                    // The access text is searched for "Write" case-insensitively, so any access
                    // mode naming Write passes and every other one is refused here.
                    if (access.IndexOf("Write", StringComparison.OrdinalIgnoreCase) < 0)
                        return Text($"openness_set: '{attribute}' on {probe.Final!["type"]} is {access} — it cannot be written.", isError: true);
                    string issued = ConfirmGate.Issue(name, plan);
                    return ConfirmPlan(token, $"""
                        SET PLAN — nothing has been changed.
                          project    {Path.GetFullPath(project)}
                          object     {target}  ({probe.Final!["type"]})
                          attribute  {attribute}  ({access}; {string.Join(" | ", ((probe.Final!["types"] as JArray) ?? new JArray()).Select(x => (string)x!))})
                          current    {(probe.Final!["value"] ?? "(not readable)").ToString(Formatting.None)}
                          new        {valueJson}
                          rails      backup zip first · saved only if Openness accepts it · journal · post-write verify

                        Show this plan to the user and get an explicit yes. To execute, call openness_set again with the SAME arguments and confirm_token="{issued}" (valid 10 min, single use).
                        """);
                }
                // Redemption is recorded only on the in-band path, after Redeem succeeded above
                // and just before the write runs.
                if (!ApprovedOutsideTheModel) InBandRedeemed();
                return Answer(RunExplorer(project, "set", target, id, progressToken, "--name=" + attribute, "--value-json=" + valueJson));
            }
            case "openness_invoke":
            {
                RefuseDryRun(name, a);
                var (project, at) = ExplorerTarget(a);
                if (at.Attribute != null)
                    return Text($"openness_invoke: the path ends with '@{at.Attribute}' — actions run on objects.", isError: true);
                string action = Req(a, "action");
                if (!ObjectPath.IsIdentifier(action))
                    return Text($"openness_invoke: '{action}' is not an action name.", isError: true);
                var argsToken = a["args"];
                if (argsToken != null && argsToken.Type != JTokenType.Null
                    && argsToken.Type != JTokenType.Array && argsToken.Type != JTokenType.Object)
                    return Text("openness_invoke: args must be a JSON array (positional) or object (by parameter name).", isError: true);
                var forwarded = new List<string> { "--name=" + action };
                string? argsJson = argsToken == null || argsToken.Type == JTokenType.Null ? null : argsToken.ToString(Formatting.None);
                if (argsJson != null) forwarded.Add("--args-json=" + argsJson);
                // Read-only actions skip the plan and confirmation entirely and run at once; every
                // other action name goes through the gate below.
                if (ObjectExplorer.IsReadOnlyAction(action))
                    return Answer(RunExplorer(project, "invoke", at.Text, id, progressToken, [.. forwarded]));
                string plan = string.Join("\n",
                    Path.GetFullPath(project).ToLowerInvariant(), at.ToString(), action, argsJson ?? "");
                string? token = (string?)a["confirm_token"];
                if (!ApprovedOutsideTheModel && !InBandAllowed)
                    return Text("openness_invoke: needs a person's approval and none was given. Nothing was changed.", isError: true);
                if (!ApprovedOutsideTheModel && !ConfirmGate.Redeem(name, plan, token))
                {
                    // Depth 0 is enough here: the plan only needs the object's kind, type and
                    // action list, not its children.
                    var probe = RunExplorer(project, "browse", at.Text, id, progressToken, "--depth=0");
                    if (probe.Immediate != null) return probe.Immediate;
                    // A path ending in a composition names a list of items, not one object, so no
                    // action can be matched on it.
                    if ((string)probe.Final!["kind"]! == "composition")
                        return Text($"openness_invoke: '{at}' is a composition — actions run on one object: pick an item with [\"name\"] or [index].", isError: true);
                    // Several entries can share a name when an action has overloads; all matches
                    // are kept so the plan shows every signature the call could reach.
                    var actions = ((probe.Final!["actions"] as JArray) ?? new JArray())
                        .OfType<JObject>()
                        .Where(ac => matchesAction(ac))
                        .ToList();
                    if (actions.Count == 0)
                    {
                        // Distinct folds overloads into one name for the refusal message.
                        var names = ((probe.Final!["actions"] as JArray) ?? new JArray())
                            .Select(x => (string)x!["name"]!).Distinct().ToList();
                        return Text($"openness_invoke: {probe.Final!["type"]} at '{at}' has no action '{action}'. " +
                            (names.Count == 0 ? "It offers none." : "Actions: " + string.Join(", ", names)), isError: true);
                    }
                    string issued = ConfirmGate.Issue(name, plan);
                    return ConfirmPlan(token, $"""
                        INVOKE PLAN — nothing has run.
                          project    {Path.GetFullPath(project)}
                          object     {at}  ({probe.Final!["type"]})
                          action     {string.Join(" | ", actions.Select(SignatureText))}
                          args       {argsJson ?? "(none)"}
                          rails      backup zip first · saved only if Openness succeeds · journal · post-write verify

                        An action can change anything its Openness implementation touches. Show this plan to the user and get an explicit yes. To execute, call openness_invoke again with the SAME arguments and confirm_token="{issued}" (valid 10 min, single use).
                        """);
                }
                if (!ApprovedOutsideTheModel) InBandRedeemed();
                return Answer(RunExplorer(project, "invoke", at.Text, id, progressToken, [.. forwarded]));

                // Action names are compared ordinally and case-sensitively, so the name must be
                // spelled exactly as openness_browse lists it.
                bool matchesAction(JObject ac) => string.Equals((string)ac["name"]!, action, StringComparison.Ordinal);
            }
            default:
                // Null tells the caller that this family does not handle the tool name.
                return null!;
        }
    }

    /// <summary>The writes have no dry_run/what_if: the first call without confirm_token
    /// is the plan and changes nothing, so the switches are refused rather than ignored.</summary>
    private static void RefuseDryRun(string tool, JObject a)
    {
        // Only the presence of the property is checked, so even dry_run: false is refused.
        if (a.Property("dry_run") != null || a.Property("what_if") != null)
            throw new ArgumentException(tool + " has no dry_run/what_if: the first call without confirm_token is the plan and changes nothing.");
    }

    /// <summary>project + path from any call of this family: a project or path that
    /// begins with '-' and a path that is not a string are refused; the path grammar
    /// throws its own errors.</summary>
    private static (string Project, ObjectPath Path) ExplorerTarget(JObject a)
    {
        var project = Req(a, "project");
        // A leading '-' would turn the project into an option token once it reaches the pipeline;
        // leading whitespace is skipped before the check.
        if (project.TrimStart().StartsWith("-", StringComparison.Ordinal))
            throw new ArgumentException("'project' must be the path of a .apXX file.");
        JToken? at = a["path"];
        if (at != null && at.Type != JTokenType.Null && at.Type != JTokenType.String)
            throw new ArgumentException("'path' must be a string.");
        // An absent path and JSON null both become "", the Project itself.
        string text = (string?)at ?? "";    // JSON null or absent is ""
        if (text.TrimStart().StartsWith("-", StringComparison.Ordinal))
            throw new ArgumentException("'path' cannot start with '-'.");
        return (project, ObjectPath.Parse(text));
    }

    /// <summary>The attribute name a call addresses: path ending @Attribute and the
    /// attribute argument must agree.</summary>
    private static string ExplorerAttribute(JObject a, ObjectPath path)
    {
        string attribute = (string?)a["attribute"] ?? "";
        // With no attribute argument the path's @Attribute is used; if neither is given this is
        // null and the check below reports the missing argument.
        if (string.IsNullOrEmpty(attribute))
            attribute = path.Attribute!;
        else if (path.Attribute != null && path.Attribute != attribute)
            throw new ArgumentException($"two attributes given: '@{path.Attribute}' in the path and attribute '{attribute}'. Use one.");
        if (string.IsNullOrEmpty(attribute)) throw new MissingToolArgumentException("attribute");
        // Restricting the name to an identifier keeps it to a single, plain token inside --name=.
        if (!ObjectPath.IsIdentifier(attribute))
            throw new ArgumentException($"'{attribute}' is not an attribute name.");
        return attribute;
    }
}
