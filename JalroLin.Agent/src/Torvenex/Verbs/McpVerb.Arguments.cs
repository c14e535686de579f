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

    /// <summary>The result's own shape of a pending plan — the <c>_meta.confirm_required</c>
    /// marker — never the words inside text (a result can carry a block's source code).
    /// Null reads false.</summary>
    internal static bool IsPendingConfirmation(JObject? result) =>
        result?["_meta"]?["confirm_required"]?.Value<bool?>() == true;

}
