/*
 * Serves the Openness explorer tools and the script and extension tools. Arguments are checked
 * here, then each operation goes to this CLI's own `openness` or `script` verb, run through
 * RunChildVerb or LiveRunner, which reports back through a temporary JSON result file. Every write
 * first tries to redeem a confirm_token against a pinned plan string; if that fails, it probes the
 * target, issues a fresh token through ConfirmGate and returns a plan without changing anything.
 * RunScriptLive compiles in this process, snapshots protected files around the worker and
 * remembers successful runs; ExtensionSaveTool promotes only code matching such a remembered run
 * unless force_unverified is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Openness;
using JalroLin.Core.Policy;
using JalroLin.Core.Workspace;
using JalroLin.Licensing;
using JalroLin.Scripting;
using JalroLin.Services;

namespace Torvenex.Verbs
{
    /// <summary>
    /// Argument readers, the Openness explorer tools, the live script run and the extension
    /// library's save.
    /// </summary>
    public sealed partial class McpVerb : IVerb
    {
        /// <summary>
        /// The integer argument, tolerating the JSON <c>1.0</c> a schema consumer may hand
        /// back for an <c>"type": "integer"</c> but not a non-number (4.5) or a value out of
        /// Int32's range — those are null, so the tool's own "X must be an integer" answer stands.
        /// </summary>
        internal static int? IntArg(JObject? a, string key)
        {
            // A missing key and a missing argument object both give null, so the caller's own
            // default or its "must be an integer" message applies.
            var t = a?[key];
            if (t == null) return null;
            try
            {
                // A JSON integer too large for Int32 makes this cast throw OverflowException,
                // which the catch below turns into null.
                if (t.Type == JTokenType.Integer) return (int)t;
                // A float is taken only when IsJsonType accepts it as "integer", so 1.0 becomes 1.
                // Convert.ToInt32 throws OverflowException for a double outside Int32's range, and
                // that also ends as null.
                if (t.Type == JTokenType.Float && IsJsonType(t, "integer")) return Convert.ToInt32((double)t, CultureInfo.InvariantCulture);
            }
            catch (OverflowException) { }
            // Reached for strings, booleans, objects, arrays and floats IsJsonType rejects, as
            // well as for overflow.
            return null;
        }

        /// <summary>
        /// A block-name list, given as "BlockA, BlockB" or ["BlockA", "BlockB"]. An array
        /// whose entries are not all strings, or an entry that contains a comma, is refused,
        /// not repaired. Empty items are dropped.
        /// </summary>
        internal static List<string> NameList(JToken? t, string argument)
        {
            // Absent and JSON null both give an empty list rather than an error, so callers can
            // treat "no names" uniformly.
            var names = new List<string>();
            if (t == null || t.Type == JTokenType.Null) return names;
            // String form: "BlockA, ,BlockB " splits on commas, trims each piece and drops the
            // blank one, giving ["BlockA", "BlockB"].
            if (t.Type == JTokenType.String)
                names.AddRange(((string)t!).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));
            else if (t is JArray arr)
            {
                // Array form is checked entry by entry, so the first bad entry throws and no
                // partial list is returned.
                foreach (var item in arr)
                {
                    // Any entry for which Str yields null, for example a number or an object,
                    // stops the whole call with an ArgumentException naming the argument.
                    string s = (Str(item) ?? throw new ArgumentException($"'{argument}' items must be strings.")).Trim();
                    // The array form cannot carry a comma inside a name, because names with commas
                    // would not survive the string form's split.
                    if (s.IndexOf(',') >= 0)
                        throw new ArgumentException($"'{argument}' item '{s}' contains a comma; block names cannot.");
                    // Entries that trim to nothing are skipped, matching the string form's
                    // handling of empty items.
                    if (s.Length > 0) names.Add(s);
                }
            }
            else throw new ArgumentException($"'{argument}' must be a comma-separated string or an array of names.");
            // Order and duplicates are kept exactly as given; nothing here deduplicates.
            return names;
        }

        /// <summary>The Openness explorer: browse any object, read any attribute, set an
        /// attribute or run an action on the live object model.</summary>
        private static JArray ExplorerToolDefinitions()
        {
            // One grammar text is appended to all four tool descriptions, so the path rules stay
            // identical across browse, get, set and invoke.
            const string pathGrammar =
                "PATH: from the Project, segments separated by '/', one ['name'] or [\"name\"] or [0-based position] " +
                "per segment, '@Attribute' last; plc:<name> starts at that PLC's software (plc: alone = the only PLC), " +
                "hmi:<name> at that HMI's. Examples: Devices[\"PLC_1\"]/DeviceItems[0]/DeviceItems[\"PLC_1\"] · " +
                "plc:PLC_1/BlockGroup/Blocks[\"Main\"] · " +
                "plc:PLC_1/TagTableGroup/TagTables[\"Default tag table\"]/Tags[\"Start\"]@LogicalAddress.";
            // Shared schema fragment; each tool below takes a DeepClone so every tool definition
            // holds its own copy.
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
            // Four tools are added: two reads (browse, get) and two writes (set, invoke), which
            // ExplorerCallTool gates.
            var tools = new JArray();
            // The depth schema's maximum comes from ObjectExplorer.MaxDepth, the same bound
            // ExplorerCallTool checks at call time.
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
                        ["maximum"] = ObjectExplorer.MaxDepth,
                        ["description"] = "0 = counts only, 1 = child names (default), 2-3 = nested child summaries.",
                    },
                },
                "project"));
            // The attribute can come from this argument or from a trailing @Attribute in the path;
            // ExplorerAttribute requires the two to agree when both are given.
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
            // value has no "type" in its schema because any JSON value is accepted;
            // ExplorerCallTool serialises it compactly and forwards it as --value-json.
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
            // args is left untyped in the schema; ExplorerCallTool refuses anything other than an
            // array, an object or null.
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
            // The returned array holds only these four explorer tools.
            return tools;
        }

        /// <summary>The keys of the Blocks, Types and TagTables segments the path names —
        /// the objects a write through this path lands on. A path that does not parse
        /// yields nothing.</summary>
        internal static IEnumerable<string> ExplorerVerifyTargets(JObject a)
        {
            // Written out in full, probably to keep it apart from the System.IO Path used
            // elsewhere in this class.
            JalroLin.Core.Openness.ObjectPath path;
            // Absent or null path parses as "", the Project itself, which has no keyed segments
            // and so yields no targets.
            try { path = ObjectPath.Parse((string?)a["path"] ?? ""); }
            catch (ObjectPathException) { yield break; }
            // Example: plc:PLC_1/BlockGroup/Blocks["Main"] yields "Main"; a segment given by
            // position, such as Blocks[0], has no key and yields nothing.
            foreach (var seg in path.Segments)
                if (seg.Key != null && seg.Name is "Blocks" or "Types" or "TagTables")
                    yield return seg.Key;
        }

        /// <summary>
        /// Dispatches the four explorer tools. Reads go straight to RunExplorer. The two writes go
        /// through RefuseDryRun, the approval checks and ConfirmGate before anything runs. Any
        /// other name returns null.
        /// </summary>
        private JObject ExplorerCallTool(string name, JObject a, JToken? id, JToken? progressToken)
        {
            switch (name)
            {
                case "openness_browse":
                {
                    var (project, at) = ExplorerTarget(a);
                    // Depth defaults to 1, child names, when the argument is absent or JSON null.
                    int depth = 1;
                    if (a["depth"] != null && a["depth"]!.Type != JTokenType.Null)
                    {
                        // Only a JSON integer within 0..MaxDepth passes; a float such as 1.0 is
                        // refused here, unlike in IntArg.
                        if (a["depth"]!.Type != JTokenType.Integer || (int)a["depth"]! < 0 || (int)a["depth"]! > ObjectExplorer.MaxDepth)
                            return Text("openness_browse: depth must be an integer 0..3.", isError: true);
                        depth = (int)a["depth"]!;
                    }
                    // Browsing works on objects and compositions, so a path ending in @Attribute
                    // is sent to openness_get instead.
                    if (at.Attribute != null)
                        return Text($"openness_browse: the path ends with '@{at.Attribute}' — use openness_get for attributes.", isError: true);
                    // The path is forwarded as its original text; the child verb parses it again.
                    return Answer(RunExplorer(project, "browse", at.Text, id, progressToken, "--depth=" + depth.ToString(CultureInfo.InvariantCulture)));
                }
                case "openness_get":
                {
                    var (project, at) = ExplorerTarget(a);
                    // ExplorerAttribute throws for a missing, conflicting or non-identifier
                    // attribute before any process starts.
                    string attribute = ExplorerAttribute(a, at);
                    // The attribute is stripped from the path and passed separately as --name, so
                    // both ways of naming it reach the child the same way.
                    return Answer(RunExplorer(project, "get", at.WithoutAttribute().ToString(), id, progressToken, "--name=" + attribute));
                }
                case "openness_set":
                {
                    // A dry_run or what_if argument fails the call before any other check.
                    RefuseDryRun(name, a);
                    var (project, at) = ExplorerTarget(a);
                    string attribute = ExplorerAttribute(a, at);
                    // Property() is used rather than the indexer so that an explicit JSON null
                    // still counts as a value to write; only an absent key is missing.
                    if (a.Property("value") == null) throw new MissingToolArgumentException("value");
                    // Compact serialisation keeps the pinned plan and the --value-json argument
                    // identical between the plan call and the confirming call.
                    string valueJson = a["value"]!.ToString(Formatting.None);
                    var target = at.WithoutAttribute().ToString();
                    // Pinned plan: the lower-cased full project path, object path, attribute and
                    // value, one per line. A token issued for this string is redeemed only when
                    // the second call reproduces it; a different value or a differently spelled
                    // project path would not match.
                    string plan = string.Join("\n",
                        Path.GetFullPath(project).ToLowerInvariant(), target, attribute, valueJson);
                    string? token = (string?)a["confirm_token"];
                    // Without an out-of-model approval and without permission for in-band tokens,
                    // nothing can approve the write, so it is refused outright.
                    if (!ApprovedOutsideTheModel && !InBandAllowed)
                        return Text("openness_set: needs a person's approval and none was given. Nothing was changed.", isError: true);
                    // Redeem is attempted with whatever token was sent, including none; any
                    // failure falls into the plan branch below.
                    if (!ApprovedOutsideTheModel && !ConfirmGate.Redeem(name, plan, token))
                    {
                        // The same read openness_get would make: report the attribute's
                        // kind and access before asking for the confirmation call.
                        var probe = RunExplorer(project, "get", target, id, progressToken, "--name=" + attribute);
                        // Immediate carries RunExplorer's error answer, returned as is, for
                        // example when the path does not resolve.
                        if (probe.Immediate != null) return probe.Immediate;
                        // access is null when the object's attribute infos do not list the
                        // attribute.
                        var access = (string?)probe.Final!["access"];
                        if (access == null)
                            return Text($"openness_set: {probe.Final!["type"]} does not list '{attribute}' in its attribute infos — only listed, writable attributes can be set (see openness_browse).", isError: true);
                        // The write check is a case-insensitive substring test on the access text,
                        // so any access mode containing "Write" passes.
                        if (access.IndexOf("Write", StringComparison.OrdinalIgnoreCase) < 0)
                            return Text($"openness_set: '{attribute}' on {probe.Final!["type"]} is {access} — it cannot be written.", isError: true);
                        // The token is issued only after the probe shows the attribute is
                        // writable, so a plan is never offered for something that cannot be set.
                        string issued = ConfirmGate.Issue(name, plan);
                        // The plan shows the current value read by the probe, or "(not readable)",
                        // next to the new value so a person can compare them.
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
                    // Reached after a redeemed token or an out-of-model approval; InBandRedeemed
                    // is called only in the token case.
                    if (!ApprovedOutsideTheModel) InBandRedeemed();
                    // The write runs with exactly the target, attribute and value the plan pinned.
                    return Answer(RunExplorer(project, "set", target, id, progressToken, "--name=" + attribute, "--value-json=" + valueJson));
                }
                case "openness_invoke":
                {
                    RefuseDryRun(name, a);
                    var (project, at) = ExplorerTarget(a);
                    // Actions run on objects, so an @Attribute path is refused before the action
                    // name is examined.
                    if (at.Attribute != null)
                        return Text($"openness_invoke: the path ends with '@{at.Attribute}' — actions run on objects.", isError: true);
                    string action = Need(a, "action");
                    // The action name must be an identifier, so it cannot carry extra syntax into
                    // the child's --name option.
                    if (!ObjectPath.IsIdentifier(action))
                        return Text($"openness_invoke: '{action}' is not an action name.", isError: true);
                    var argsToken = a["args"];
                    // JSON null counts as no arguments; scalars such as a string or a number are
                    // refused.
                    if (argsToken != null && argsToken.Type != JTokenType.Null
                        && argsToken.Type != JTokenType.Array && argsToken.Type != JTokenType.Object)
                        return Text("openness_invoke: args must be a JSON array (positional) or object (by parameter name).", isError: true);
                    var forwarded = new List<string> { "--name=" + action };
                    // Compact form, so the pinned plan and --args-json match byte for byte between
                    // the plan call and the confirming call.
                    string? argsJson = argsToken == null || argsToken.Type == JTokenType.Null ? null : argsToken.ToString(Formatting.None);
                    if (argsJson != null) forwarded.Add("--args-json=" + argsJson);
                    // ObjectExplorer.IsReadOnlyAction decides which actions skip the whole gate.
                    // Per the tool description, GetAttributes is the read-only one.
                    if (ObjectExplorer.IsReadOnlyAction(action))
                        return Answer(RunExplorer(project, "invoke", at.Text, id, progressToken, [.. forwarded]));
                    // Invoke plan: lower-cased full project path, object path, action and args
                    // text (empty when none), one per line; the confirming call must reproduce all
                    // four.
                    string plan = string.Join("\n",
                        Path.GetFullPath(project).ToLowerInvariant(), at.ToString(), action, argsJson ?? "");
                    string? token = (string?)a["confirm_token"];
                    if (!ApprovedOutsideTheModel && !InBandAllowed)
                        return Text("openness_invoke: needs a person's approval and none was given. Nothing was changed.", isError: true);
                    if (!ApprovedOutsideTheModel && !ConfirmGate.Redeem(name, plan, token))
                    {
                        // Depth 0 is enough to learn the object's kind, type and actions without
                        // listing children.
                        var probe = RunExplorer(project, "browse", at.Text, id, progressToken, "--depth=0");
                        if (probe.Immediate != null) return probe.Immediate;
                        // A path ending in a composition such as .../Blocks names many objects, so
                        // invoking on it is refused with a hint to pick one item.
                        if ((string)probe.Final!["kind"]! == "composition")
                            return Text($"openness_invoke: '{at}' is a composition — actions run on one object: pick an item with [\"name\"] or [index].", isError: true);
                        // Every action entry with this exact, case-sensitive name is kept, so
                        // overloads all appear in the plan.
                        var actions = ((probe.Final!["actions"] as JArray) ?? new JArray())
                            .OfType<JObject>()
                            .Where(ac => matchesAction(ac))
                            .ToList();
                        if (actions.Count == 0)
                        {
                            // For the error message, the offered action names with overloads
                            // collapsed by Distinct.
                            var names = ((probe.Final!["actions"] as JArray) ?? new JArray())
                                .Select(x => (string)x!["name"]!).Distinct().ToList();
                            return Text($"openness_invoke: {probe.Final!["type"]} at '{at}' has no action '{action}'. " +
                                (names.Count == 0 ? "It offers none." : "Actions: " + string.Join(", ", names)), isError: true);
                        }
                        // As with openness_set, a token is issued only once the action is known to
                        // exist on the object.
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
                    // Same rule as openness_set: InBandRedeemed only when the approval came
                    // through a token.
                    if (!ApprovedOutsideTheModel) InBandRedeemed();
                    return Answer(RunExplorer(project, "invoke", at.Text, id, progressToken, [.. forwarded]));

                    // Local function declared after the return statements; C# lets the LINQ filter
                    // above use it.
                    bool matchesAction(JObject ac) => string.Equals((string)ac["name"]!, action, StringComparison.Ordinal);
                }
                default:
                    // Null signals that this family does not handle the name.
                    return null!;
            }
        }

        /// <summary>The writes have no dry_run/what_if: the first call without confirm_token
        /// is the plan and changes nothing, so the switches are refused rather than ignored.</summary>
        private static void RefuseDryRun(string tool, JObject a)
        {
            // Presence alone triggers the refusal: even "dry_run": false is refused, so a caller
            // never believes a preview happened.
            if (a.Property("dry_run") != null || a.Property("what_if") != null)
                throw new ArgumentException(tool + " has no dry_run/what_if: the first call without confirm_token is the plan and changes nothing.");
        }

        /// <summary>project + path from any call of this family: a project or path that
        /// begins with '-' and a path that is not a string are refused; the path grammar
        /// throws its own errors.</summary>
        private static (string Project, ObjectPath Path) ExplorerTarget(JObject a)
        {
            // Need supplies the project argument and handles its absence.
            var project = Need(a, "project");
            // The project goes into the child verb's argv as a positional argument, where a
            // leading '-' (even after spaces) would read as an option.
            if (project.TrimStart().StartsWith("-", StringComparison.Ordinal))
                throw new ArgumentException("'project' must be the path of a .apXX file.");
            JToken? at = a["path"];
            // A number or an object for path is refused rather than turned into text.
            if (at != null && at.Type != JTokenType.Null && at.Type != JTokenType.String)
                throw new ArgumentException("'path' must be a string.");
            string text = (string?)at ?? "";    // JSON null or absent is ""
            // The path is refused with a leading '-' as well, checked after trimming leading
            // whitespace.
            if (text.TrimStart().StartsWith("-", StringComparison.Ordinal))
                throw new ArgumentException("'path' cannot start with '-'.");
            // ObjectPath.Parse may throw for malformed text; that error goes to the caller
            // unchanged.
            return (project, ObjectPath.Parse(text));
        }

        /// <summary>The attribute name a call addresses: path ending @Attribute and the
        /// attribute argument must agree.</summary>
        private static string ExplorerAttribute(JObject a, ObjectPath path)
        {
            // JSON null and an absent key both count as empty, so the path's @Attribute is used.
            string attribute = (string?)a["attribute"] ?? "";
            // When the path has no @Attribute either, attribute is null here and the check below
            // reports it missing.
            if (string.IsNullOrEmpty(attribute))
                attribute = path.Attribute!;
            else if (path.Attribute != null && path.Attribute != attribute)
                throw new ArgumentException($"two attributes given: '@{path.Attribute}' in the path and attribute '{attribute}'. Use one.");
            // Neither source gave a name.
            if (string.IsNullOrEmpty(attribute)) throw new MissingToolArgumentException("attribute");
            // The name goes into the child's --name option, so it must be a plain identifier.
            if (!ObjectPath.IsIdentifier(attribute))
                throw new ArgumentException($"'{attribute}' is not an attribute name.");
            return attribute;
        }

        /// <summary>Run this CLI's own `openness` verb as a child process (or through LiveRunner);
        /// its exit code and JSON result come back. `options` extends the base argv.</summary>
        (JObject Final, JObject Immediate) RunExplorer(string project, string op, string path,
            JToken id, JToken progressToken, params string[] options)
        {
            // The child's own JSON answer comes back through a result file.
            string resultFile = Path.Combine(Path.GetTempPath(), "jalrolin",
                                             "openness-" + Guid.NewGuid().ToString("N") + ".json");
            // Base argv: verb, project, operation and path. The options and the result-file
            // argument follow.
            var argv = new List<string> { "openness", project, op, "--path=" + path };
            argv.AddRange(options);
            // The child writes its JSON answer to this file; stderr is kept for error text.
            argv.Add("--result-file=" + resultFile);
            try
            {
                (int code, string stderr) = LiveRunner != null
                    ? LiveRunner(argv.ToArray(), progressToken)
                    : RunChildVerb(argv.ToArray(), id, progressToken, _protocolOut);

                // The exit code and full argv are kept for the _meta of an error answer, so a
                // failure can be reproduced.
                var meta = new JObject { ["exit"] = code, ["argv"] = new JArray(argv.ToArray()) };
                JObject result = null;
                try
                {
                    // A missing or malformed file leaves result null, and the call then reports
                    // the exit code and stderr instead.
                    if (File.Exists(resultFile))
                        result = JObject.Parse(File.ReadAllText(resultFile));
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("[torvenex mcp] unreadable explorer result: " + e.Message);
                }

                // Success needs all three: a parsed result, ok true and exit code 0. Exit 0 with
                // no result file, for example, still counts as a failure.
                if (result != null && ((bool?)result["ok"] ?? false) && code == 0)
                {
                    // The ok flag is dropped so the output holds only the explorer's own fields.
                    result.Remove("ok");
                    return (result, null);
                }

                JObject err;
                // The child reported an error of its own; a failure without a result file goes to
                // the else branch.
                if (result != null && result["error"] != null)
                {
                    string msg = $"openness {op}: {result["error"]}";
                    // A non-null backup means the write step got as far as taking a backup, so its
                    // location is added to the message.
                    if (result["backup"] != null && result["backup"].Type != JTokenType.Null)
                        msg += $"\nThe project was NOT saved. Pre-write backup: {result["backup"]}";
                    // A refusal is returned as plain text; other errors go through
                    // ErrorWithKnowledge with the child's stderr appended.
                    err = ((bool?)result["refused"] ?? false)
                        ? Text(msg, true)
                        : ErrorWithKnowledge(msg + "\n\n" + stderr, (string)result["error"]);
                }
                else
                {
                    // With empty stderr, a generic line naming the operation and exit code stands
                    // in as the message.
                    string msg = string.IsNullOrWhiteSpace(stderr) ? $"openness {op} failed (exit {code})." : stderr;
                    err = ErrorWithKnowledge(msg, stderr);
                }
                err["_meta"] = meta;
                // Errors come back in the second slot, which callers read as Immediate.
                return (null, err);
            }
            finally
            {
                // The result file is removed even when running the child throws; a failed delete
                // is ignored.
                try { if (File.Exists(resultFile)) File.Delete(resultFile); } catch { }
            }
        }

        static JObject Answer((JObject output, JObject error) r)
        {
            // An error answer from RunExplorer is passed on unchanged, keeping its _meta.
            if (r.error != null) return r.error;
            // Success: the explorer's JSON is returned as indented text, with exit 0 in _meta.
            var text = r.output.ToString(Formatting.Indented);
            var ok = Text(text, false);
            ok["_meta"] = new JObject { ["exit"] = 0 };
            return ok;
        }

        // The plan comes back marked as needing in-band approval; a stale token gets a note
        // that a new one is below.
        static JObject ConfirmPlan(string staleToken, string plan)
        {
            // An empty token gets a bare plan. A non-empty token reaching this point failed
            // Redeem, so a note says a new one follows.
            string note = string.IsNullOrWhiteSpace(staleToken) ? ""
                : "That confirm_token is not valid for these exact arguments (or expired / already "
                  + "used). A new one is below.\n\n";
            var payload = Text(note + plan, false);
            // This _meta marks the answer as a pending in-band approval rather than a finished
            // result.
            payload["_meta"] = new JObject
            {
                ["approval"] = "required",
                ["channel"] = "in_band",
                ["confirm_required"] = true
            };
            return payload;
        }

        /// <summary>
        /// Example: {"name":"Export","parameters":[{"type":"String","name":"path"}]} gives
        /// "Export(String path)"; an action without a parameters array gives "Export()".
        /// </summary>
        static string SignatureText(JObject action)
            => (string)action["name"] + "(" + string.Join(", ",
                   (action["parameters"] as JArray ?? new JArray()).Select(p => $"{p["type"]} {p["name"]}")) + ")";

        /// <summary>Compiler for script_check/script_run. Without it script_check answers that
        /// it needs torvenex-agent.</summary>
        internal static IScriptCompiler ScriptCompiler { get; set; }

        // ───────────────── scripts ─────────────────
        JObject RunScriptLive(string tool, JObject a, string project, string code,
            ScriptMode mode, JObject args, bool noTransaction, string what,
            JToken id, JToken progressToken, string extensionId = null)
        {
            // Compiling needs the compiler the executable injects; a host that
            // drives the verb directly has none.
            if (ScriptCompiler == null)
                return NeedsAgent(tool);

            // Mode decides the licence check, the approval gate and the worker's --mode.
            bool write = mode == ScriptMode.Write;
            string proj = Path.GetFullPath(project);
            // A null version means the project file is not recognised, and nothing else runs.
            string tia = TiaVersionOfProject(proj);
            if (tia == null) return Text(tool + ": project must be a TIA project file (.ap15 … .ap21): " + proj, true);

            if (write)
            {
                // Only write scripts need a licence check; read scripts skip it.
                var denial = LicensePolicy.Denial(tool, LicenseProvider.Invoke(), true);
                if (denial != null) return Text(denial, true);
            }

            // timeout_minutes must be 1..MaxScriptMinutes when given; when absent, the worker gets
            // no --timeout.
            int? minutes = (int?)a["timeout_minutes"];
            if (minutes != null && (minutes < 1 || minutes > MaxScriptMinutes))
                return Text($"{tool}: timeout_minutes must be 1..{MaxScriptMinutes}.", true);

            // The code hash is computed once and used for the compile metadata, the pinned plan,
            // the approval comparison, the journal and the run record.
            string codeSha = CodeSha256(code);

            // Compile + guard rail in THIS process first: a script that fails
            // either never reaches TIA.
            ScriptCompileResult c = ScriptCompiler.Compile(code, tia);
            // A compile or guard-rail failure returns with the findings and metadata; neither the
            // policy check nor the worker is reached.
            if (!c.Ok)
            {
                var fail = new StringBuilder($"{tool}: {what} does not pass the compiler / guard rail (Openness {c.TiaVersion ?? tia}). Nothing ran.\n");
                AppendCompileFindings(fail, c);
                var refused = Text(fail.ToString().TrimEnd(), true);
                refused["_meta"] = CompileMeta(c, codeSha);
                return refused;
            }

            // Policy check on what the compiled script reaches online; an
            // offline-only script is unaffected.
            if (c.OnlineUses.Count > 0)
            {
                // Only scripts the compiler reports as reaching a PLC online consult the policy; a
                // null policy or decision lets the run continue.
                var policy = CurrentPolicy(PolicyRootFor(a));
                var dec = policy?.CheckOnline(tool);
                if (dec != null && !dec.Allowed)
                {
                    // When a current call record exists, the refusal and "not executed" are
                    // written to it before returning.
                    if (CurrentCall != null) { CurrentCall.Refusal = dec; CurrentCall.Executed = false; }
                    var refused = PolicyRefused(dec);
                    // replace the refusal text with one that names the script's online uses
                    refused["content"][0]["text"] = what + " reaches a PLC (" + string.Join("; ", c.OnlineUses.Take(5)) + "). " + dec.Message;
                    ((JObject)refused["_meta"]).Merge(CompileMeta(c, codeSha));
                    return refused;
                }
            }

            // A write script does what an HMI write does: it changes (and
            // saves) a project, so it needs a person's explicit go-ahead. A
            // read script runs on the spot.
            if (write)
            {
                // Pinned write plan: tool, extension id (empty for ad-hoc scripts), lower-cased
                // project path, code hash, canonicalised args and the transaction choice, one per
                // line. A confirming call that changes any of these cannot redeem the token.
                string pinned = string.Join("\n",
                    tool, extensionId ?? "", proj.ToLowerInvariant(), codeSha, Canonical(args).ToString(Newtonsoft.Json.Formatting.None),
                    noTransaction ? "no-transaction" : "transaction");
                string confirm = (string)a["confirm_token"];
                // the UI already got a person's click off the model, which is
                // strictly stronger than echoing a token that the model could relay
                if (!ApprovedOutsideTheModel && !InBandAllowed)
                    return Text(tool + ": a write script needs a person's approval and none was given. Nothing ran.", true);
                // what was actually approved, pinned by its hash
                if (ApprovedOutsideTheModel && ApprovedCodeSha256 != null && ApprovedCodeSha256 != codeSha)
                    return Text($"{tool}: the code changed after it was approved (approved sha256 {ApprovedCodeSha256.Substring(0, 16)}…, now {codeSha.Substring(0, 16)}…). " +
                        "Nothing ran. Call again to ask for approval of the current code.", true);

                // A missing or non-matching token leads to a fresh token and a plan; nothing has
                // run yet.
                if (!ApprovedOutsideTheModel && !ConfirmGate.Redeem(tool, pinned, confirm))
                {
                    var issued = ConfirmGate.Issue(tool, pinned);
                    var plan = new StringBuilder();
                    if (!string.IsNullOrWhiteSpace(confirm))
                        plan.AppendLine("That confirm_token is not valid for these exact arguments (or expired / already used). A new one is below.").AppendLine();
                    plan.AppendLine("WRITE SCRIPT PLAN — nothing has run and the project is untouched.")
                        .AppendLine($"  what        {what}")
                        .AppendLine($"  project     {proj} (Openness {c.TiaVersion})")
                        .AppendLine($"  code        sha256 {codeSha}, {code.Split('\n').Length} line(s); compiled and guard-rail checked");
                    // Extension runs print their code in the plan, since the caller may never have
                    // seen it; ad-hoc scripts show only hash and line count.
                    if (extensionId != null)
                    {
                        plan.AppendLine("  code:");
                        // CRLF is normalised and trailing newlines are dropped, so each source
                        // line appears once with a "| " prefix.
                        foreach (string line in code.Replace("\r\n", "\n").TrimEnd('\n').Split('\n')) plan.AppendLine("    | " + line);
                    }
                    plan.AppendLine($"  args        {(args.Count == 0 ? "(none)" : args.ToString(Newtonsoft.Json.Formatting.None))}")
                        .AppendLine("  steps       1 zip backup of the project folder  2 open the project in the engine")
                       .AppendLine(noTransaction
                            ? "              3 run WITHOUT a transaction (no rollback; a failure is not saved and the session is reset)"
                            : "              3 run inside an Openness transaction  4 commit only if Run returned without an exception")
                        .AppendLine("              then save the project, journal the run (with the code sha256) and run the post-write pipeline");
                    AppendWarnings(plan, c);
                    plan.AppendLine()
                        .Append($"A write script changes the project. Show the script and this plan to the user and get an explicit yes. " +
                                $"To execute, call {tool} again with the SAME arguments and confirm_token=\"{issued}\" (valid 10 min, single use).");

                    var pending = Text(plan.ToString(), false);
                    pending["_meta"] = new JObject { ["approval"] = "required", ["channel"] = "in_band", ["confirm_required"] = true };
                    return pending;
                }

                // As in the explorer writes, InBandRedeemed is reached only for a token-based
                // approval.
                if (!ApprovedOutsideTheModel) InBandRedeemed();
                // The argument object is changed here, so anything that reads `a` after this call
                // sees the write marker and the code hash.
                a["action"] = "write";
                a["code_sha256"] = codeSha;
            }

            // ───────────────── execute in a worker ─────────────────
            string runId = "r" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                           + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Each run gets its own folder under the temp directory, named after the run id: "r",
            // the UTC time as yyyyMMddHHmmss, "-", and six hex characters of a GUID.
            string dir = Path.Combine(Path.GetTempPath(), "jalrolin", "script-runs", runId);
            Directory.CreateDirectory(dir);
            string argsPath = Path.Combine(dir, "args.json");
            string resultPath = Path.Combine(dir, "result.json");
            // UTF-8 WITHOUT a BOM
            File.WriteAllText(argsPath, args.ToString(Formatting.None), new UTF8Encoding(false));

            var argv = new List<string> { "script", proj, "--assembly=" + c.AssemblyPath, "--mode=" + (write ? "write" : "read"),
                "--args-file=" + argsPath, "--result-file=" + resultPath };
            // The timeout is passed only when one was given.
            if (minutes != null) argv.Add("--timeout=" + minutes.Value.ToString(CultureInfo.InvariantCulture));
            if (noTransaction) argv.Add("--no-transaction");

            ScriptResult result = null;
            int exit;
            string output;

            // a script must not change approval decisions or policy files: they
            // are snapshotted first, undone after the run before anything the
            // script RETURNED is used, and the tampering is journaled
            ProtectedFileGuard protectedFiles = ProtectedFileGuard.Take(Approvals.Dir, ProtectedPolicyFiles(a));
            // the temp dir has to go even when the worker fails to launch or
            // the result file is unreadable
            try
            {
                (int ExitCode, string Output) run;
                // Same runner choice as RunExplorer: LiveRunner when one is set, otherwise a child
                // process.
                if (LiveRunner == null)
                    run = RunChildVerb(argv.ToArray(), id, progressToken, _protocolOut);
                else run = LiveRunner(argv.ToArray(), progressToken);
                exit = run.ExitCode;
                output = run.Output;

                // Without a result file, result stays null and the format check below reports the
                // run as having returned nothing.
                if (File.Exists(resultPath))
                {
                    // DateParseHandling.None keeps date-like strings in the script's returned
                    // value as strings rather than turning them into dates.
                    try { result = JsonConvert.DeserializeObject<ScriptResult>(File.ReadAllText(resultPath), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }); }
                    catch (Exception e) { output += "\n(result file unreadable: " + e.Message + ")"; }
                }
            }
            finally { try { Directory.Delete(dir, true); } catch { } }

            // tamper check: a run that changed protected files is undone,
            // journaled and refused
            List<string> tampered = protectedFiles.Changes();
            // The tamper check runs before the result is used, so a run that touched protected
            // files returns none of its output and is never remembered.
            if (tampered.Count > 0)
            {
                var undone = protectedFiles.Undo();
                try
                {
                    // A failure to write the journal entry, IO or access, is swallowed so that the
                    // refusal is still returned.
                    WorkspaceFor(a, true)?.Journal.Append("script_tamper", new JObject
                    {
                        ["tool"] = tool, ["run_id"] = runId, ["code_sha256"] = codeSha, ["extension"] = extensionId,
                        ["changes"] = new JArray(tampered.Cast<object>().ToArray()),
                        ["undone"] = new JArray(undone.Cast<object>().ToArray())
                    });
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
                var t = Text(
                    tool + ": REFUSED — the script run changed files no script may touch " +
                    "(approval decisions or a policy). Whatever it wrote there was undone " +
                    "and nothing it produced is returned or can be promoted.\n  " +
                    string.Join("\n  ", tampered) +
                    "\nUndone:\n  " + string.Join("\n  ", undone) + "\n" +
                    "(If a person answered an approval request while the script ran, that " +
                    "answer was removed too: approve it again.)", true);
                t["_meta"] = new JObject { ["refused"] = "protected_files", ["run_id"] = runId, ["code_sha256"] = codeSha };
                return t;
            }

            var meta = new JObject { ["run_id"] = runId, ["code_sha256"] = codeSha, ["assembly_sha256"] = c.AssemblySha256,
                ["tia_version"] = c.TiaVersion, ["mode"] = write ? "write" : "read", ["exit"] = exit };
            if (extensionId != null) meta["extension"] = extensionId;

            // A missing result or an unexpected Format string is treated as the worker dying
            // without reporting; the combined output becomes the error text.
            if (result == null || result.Format != "jalrolin.script-result/1")
            {
                // the worker died without reporting (crash, killed, the
                // child protocol broke): the combined output is then the
                // whole story
                var noResult = ErrorWithKnowledge(
                    $"{tool}: the engine returned no script result (exit {exit}). " +
                    (write ? "If it got as far as the backup, check the project before retrying; the backup is the restore point.\n\n" : "\n\n") + output,
                    output);
                // Only this failure path puts the worker's argv in _meta, for diagnosis.
                meta["argv"] = new JArray(argv.Cast<object>().ToArray());
                noResult["_meta"] = meta;
                return noResult;
            }

            // committed and transaction go into the metadata once a valid result exists, whatever
            // the outcome.
            meta["committed"] = result.Committed;
            meta["transaction"] = result.Transaction;

            // REMEMBER the run: extension_save may only promote code that ran in
            // this session. A saved extension is a small, parameterised program
            // that a later operator runs without the code being open: if any
            // path could save text the agent composed but never saw execute,
            // this verb would be a write primitive outside the gate.
            if (result.Ok)
                RememberRun(new ScriptRunRecord
                {
                    RunId = runId, CodeSha256 = codeSha, Code = code, TiaVersion = c.TiaVersion,
                    Mode = write ? "write" : "read", AssemblySha256 = c.AssemblySha256, Utc = DateTime.UtcNow
                });

            var sb = new StringBuilder();
            // The outcome phrase depends on mode. Write: committed or not saved. Read: a
            // transaction that was rolled back, or no transaction with the project closed unsaved.
            string fate = write
                ? (result.Committed ? "committed and saved" : "NOT committed — the project was not saved")
                : (result.Transaction ? "rolled back (never committed, never saved)" : "no transaction; project closed unsaved");
            sb.AppendLine((result.Ok ? "SCRIPT OK — " : $"SCRIPT FAILED — {result.ErrorType}: {result.Error}\n") +
                          $"{(write ? "write" : "read")} · {fate} · {result.Seconds:0.0} s · run_id {runId}");
            if (result.Ok)
            {
                sb.AppendLine("value:");
                // A null or missing value prints as "null"; anything else as indented JSON.
                sb.AppendLine(result.Value == null || result.Value.Type == JTokenType.Null
                    ? "null" : result.Value.ToString(Newtonsoft.Json.Formatting.Indented));
            }
            if (result.Log.Count > 0)
            {
                sb.AppendLine($"log ({result.Log.Count} line(s)):");
                foreach (var line in result.Log) sb.AppendLine("  " + line);
            }
            AppendWarnings(sb, c);
            // NEVER call a run "proven" here: the model reads this text and
            // can relay it as authority.
            if (result.Ok && extensionId == null)
                sb.AppendLine($"Promote it with extension_save from_run={runId} once it does what you want.");

            // A failed run goes through ErrorWithKnowledge with the script's error text; a success
            // is plain text.
            JObject outResult = result.Ok ? Text(sb.ToString().TrimEnd()) : ErrorWithKnowledge(sb.ToString().TrimEnd(), result.Error);
            outResult["_meta"] = meta;
            return outResult;
        }

        // Validate a manifest args object against its parameter JSON schema: required
        // parameters, unknown arguments, JSON types, enums. Returns error messages (empty
        // when valid) and writes the schema defaults into the effective argument set.
        internal static List<string> ValidateExtensionArgs(JObject schema, JObject args, out JObject effective)
        {
            // The input args are never changed; defaults and checks apply to a deep copy handed
            // back through `effective`.
            var errors = new List<string>();
            effective = (JObject)(args ?? new JObject()).DeepClone();
            var props = schema?["properties"] as JObject ?? new JObject();
            var required = (schema?["required"] as JArray)?.Select(r => (string)r).ToList() ?? new List<string>();
            var additional = schema?["additionalProperties"] as JValue;
            // Only a literal boolean true for additionalProperties allows unknown arguments; a
            // missing value or a schema object keeps them refused.
            bool open = additional?.Type == JTokenType.Boolean && (bool)additional;

            // Defaults are filled first, and only for absent or null values, so the required check
            // below counts a defaulted parameter as given.
            foreach (var prop in props.Properties())
            {
                var v = effective[prop.Name];
                if ((v == null || v.Type == JTokenType.Null)
                    && prop.Value is JObject pd && pd["default"] != null)
                    effective[prop.Name] = pd["default"].DeepClone();
            }

            foreach (var req in required)
            {
                var v = effective[req];
                // Null, absent and the empty string all count as missing for a required parameter.
                if (v == null || v.Type == JTokenType.Null
                    || (v.Type == JTokenType.String && ((string)v).Length == 0))
                    errors.Add($"'{req}' is required");
            }
            // ToList takes a snapshot of the properties before the checks run.
            foreach (var arg in effective.Properties().ToList())
            {
                if (!(props[arg.Name] is JObject pd))
                {
                    // Example: properties {count}, args {x: 1} gives "unknown argument 'x'
                    // (expected: count)"; with no declared properties the list reads "none".
                    if (!open)
                        errors.Add($"unknown argument '{arg.Name}' (expected: {(props.Count == 0 ? "none" : string.Join(", ", props.Properties().Select(x => x.Name)))})");
                    continue;
                }
                // "type" may be a single name or an array of names, and one match is enough; with
                // no type declared, the type check is skipped.
                var types = pd["type"] is JArray ta ? ta.Select(t => (string)t).ToList()
                    : pd["type"] != null ? new List<string> { (string)pd["type"] } : new List<string>();
                if (types.Count > 0 && !types.Any(t => TypeMatches(t, arg.Value)))
                    errors.Add($"'{arg.Name}' must be {string.Join(" or ", types)} (got {Describe(arg.Value)})");
                else if (pd["enum"] is JArray vals && !vals.Any(v => JToken.DeepEquals(v, arg.Value)))
                    errors.Add($"'{arg.Name}' must be one of {vals.ToString(Formatting.None)} (got {arg.Value.ToString(Formatting.None)})");
            }
            return errors;
        }

        // ───────────────── extensions ─────────────────
        JObject ExtensionSaveTool(JObject a)
        {
            // An unknown-argument answer from UnknownScriptArgs is returned before any other
            // check.
            JObject unknown = UnknownScriptArgs("extension_save", a);
            if (unknown != null) return unknown;
            string id = Need(a, "id");
            string code = (string)a["code"];

            // A saved extension runs later without the agent; from_run promotes
            // the code of a run this server recorded in this session.
            string fromRun = (string)a["from_run"];
            ScriptRunRecord remembered = null;
            // from_run path: the run must be a successful one recorded in this session. Supplied
            // code must hash to that run's code; omitted code is taken from the run.
            if (!string.IsNullOrWhiteSpace(fromRun))
            {
                remembered = FindRun(r => r.RunId == fromRun.Trim());
                if (remembered == null)
                    return Text("extension_save: no successful script_run '" + fromRun + "' in this session (runs are remembered until the server restarts).", true);
                if (string.IsNullOrWhiteSpace(code)) code = remembered.Code;
                else if (CodeSha256(code) != remembered.CodeSha256)
                    return Text("extension_save: code differs from run " + fromRun + ". Omit code to save that run's script, or run the new code first.", true);
            }
            // Code is required when from_run is absent or supplied no code.
            if (string.IsNullOrWhiteSpace(code)) throw new MissingToolArgumentException("code");

            // without from_run, look the code up by its hash among this
            // session's runs
            string codeSha = CodeSha256(code);
            // Without from_run, any remembered run with the same code hash counts as verification.
            remembered = remembered ?? FindRun(r => r.CodeSha256 == codeSha);
            bool forced = IsTrue(a["force_unverified"]);
            ScriptCompileResult c = null;
            // Unverified code is refused unless force_unverified is true, and even then it must
            // compile and pass the guard rail.
            if (remembered == null)
            {
                if (!forced)
                    return Text("extension_save: this code has not run successfully in this session. " +
                                "Run it first with script_run (mode=read never saves), then save with " +
                                "from_run=<run_id>; or pass force_unverified=true.", true);
                if (ScriptCompiler == null) return NeedsAgent("extension_save (force_unverified compiles the code first)");
                // The min_tia argument goes to the compiler as the target version; it may be null.
                c = ScriptCompiler.Compile(code, (string)a["min_tia"]);
                if (!c.Ok)
                {
                    var sb = new StringBuilder("extension_save: force_unverified still requires code that compiles and passes the guard rail.\n");
                    AppendCompileFindings(sb, c);
                    return Text(sb.ToString().TrimEnd(), true);
                }
            }

            // Mode defaults to read and is normalised, so " Write " counts as write.
            string mode = ((string)a["mode"] ?? "read").Trim().ToLowerInvariant();
            if (mode == "write")
            {
                var f = LicenseProvider.Invoke();
                // A write extension needs an active licence and then must pass
                // LicensePolicy.Denial; read extensions skip both.
                if (f == null || !f.IsActive)
                    return Text("extension_save: a write extension can only be saved with an active licence that includes the 'scripts' feature " +
                                $"(running it needs a licence too). {f?.Message} Save it with mode=read, or get a licence at https://vendor.example/#pricing.", true);
                var denial = LicensePolicy.Denial("extension_save", f, false);
                if (denial != null) return Text("extension_save (mode=write): " + denial, true);
            }

            var m = new ExtensionManifest
            {
                Id = id.Trim(), Title = (string)a["title"], Description = (string)a["description"], Category = (string)a["category"],
                Kind = "script", Mode = mode,
                Parameters = (a["parameters"] as JObject) ?? new JObject { ["type"] = "object", ["properties"] = new JObject() },
                MinTia = (string)a["min_tia"] ?? MinTiaOf(remembered?.TiaVersion ?? c?.TiaVersion) ?? "V17",
                Status = "unverified",
                Tags = (a["tags"] as JArray)?.Select(t => (string)t).Where(t => !string.IsNullOrWhiteSpace(t)).ToList() ?? new List<string>(),
                // provenance: which run this code came from
                Provenance = new JObject
                {
                    ["created"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                    ["by"] = "torvenex-agent",
                    ["script_sha256"] = codeSha,
                    ["run_id"] = remembered?.RunId,
                    ["verified_run"] = remembered != null,
                    ["run_mode"] = remembered?.Mode,
                    ["tia_version"] = remembered?.TiaVersion ?? c?.TiaVersion,
                    ["assembly_sha256"] = remembered?.AssemblySha256 ?? c?.AssemblySha256
                }
            };
            // The manifest's own validation runs first; the properties check below catches a
            // non-object that passed it.
            IList<string> problems = m.Validate();
            if (problems.Count > 0) return Text("extension_save: " + string.Join("; ", problems), true);
            if (m.Parameters["properties"] != null && !(m.Parameters["properties"] is JObject))
                return Text("extension_save: parameters.properties must be an object.", true);

            var existing = ExtensionLibrary.Load(Workspace?.Root);
            // An existing id from any origin blocks the save unless overwrite is true; the message
            // names where it lives.
            if (existing.Extensions.TryGetValue(m.Id, out var over) && !IsTrue(a["overwrite"]))
                return Text($"extension_save: '{m.Id}' already exists ({over.Origin}{(over.Folder != null ? " at " + over.Folder : "")}). " +
                            "Pass overwrite=true to replace or override it.", true);

            // Saves go to the workspace's extensions folder when a workspace is open, otherwise to
            // the user directory.
            string root = Workspace != null ? Path.Combine(Workspace.Root, "extensions") : ExtensionLibrary.DefaultUserDir();
            if (string.IsNullOrEmpty(root)) return Text("extension_save: no workspace and no user profile folder to save into (set JALROLIN_EXTENSIONS_DIR).", true);

            string folder;
            // Argument and invalid-operation errors from Save become error answers; any other
            // exception propagates.
            try { folder = ExtensionLibrary.Save(root, m, code, IsTrue(a["overwrite"])); }
            catch (ArgumentException e) { return Text("extension_save: " + e.Message, true); }
            catch (InvalidOperationException e) { return Text("extension_save: " + e.Message, true); }

            string journalNote = "";
            if (Workspace != null)
            {
                // The journal entry comes after the first save, so its sequence number exists only
                // now.
                var entry = Workspace.Journal.Append("extension_save", new JObject { ["id"] = m.Id, ["mode"] = m.Mode,
                    ["folder"] = Workspace.Relative(folder), ["script_sha256"] = codeSha,
                    ["run_id"] = remembered?.RunId, ["verified_run"] = remembered != null,
                    ["overwrote"] = over?.Origin });
                // journal_seq written back afterwards: it was unknowable when the file was committed
                // atomically. A crash between the two leaves a provenance entry that simply lacks
                // journal_seq.
                m.Provenance["journal_seq"] = entry["seq"];
                // Second save with overwrite forced, writing journal_seq into the provenance of
                // the folder just saved.
                ExtensionLibrary.Save(root, m, code, true);
                journalNote = $" (journal #{entry["seq"]})";
            }

            // The reply names the provenance: the source run, or a warning that forced code has
            // compiled but never run.
            return Text($"Saved extension '{m.Id}' ({m.Mode}, status unverified) to {folder}{journalNote}.\n" +
                        (remembered != null
                            ? $"Provenance: run {remembered.RunId} ({remembered.Mode}, Openness {remembered.TiaVersion}), script sha256 {codeSha.Substring(0, 16)}…\n"
                            : "Provenance: force_unverified — it compiled but has NOT run; " +
                              "run it with extension_run before relying on it.\n") +
                        (over != null ? $"It overrides the {over.Origin} extension of the same id.\n" : "") +
                        $"Run it with extension_run id={m.Id}.", false);
        }
    }
}
