// MCP server: exposes TorveNex as a toolbox to external agents (Claude Code,
// Copilot, Codex) without any LLM of its own in the loop: we serve tools, the
// agent brings the intelligence.
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Agent;
using JalroLin.Core.Analysis;
using JalroLin.Core.Artifacts;
using JalroLin.Core.Assets;
using JalroLin.Core.Assets.Aml;
using JalroLin.Core.Blocks;
using JalroLin.Core.Blocks.Source;
using JalroLin.Core.Config;
using JalroLin.Core.Db;
using JalroLin.Core.Db.Source;
using JalroLin.Core.Deployment;
using JalroLin.Core.Extensions;
using JalroLin.Core.Hmi;
using JalroLin.Core.Hmi.Model;
using JalroLin.Core.Knowledge;
using JalroLin.Core.Plc.Live;
using JalroLin.Core.Per;
using JalroLin.Core.Policy;
using JalroLin.Core.Query;
using JalroLin.Core.Runtime;
using JalroLin.Core.Scripting;
using JalroLin.Core.Safety;
using JalroLin.Core.Tia;
using JalroLin.Core.Verify;
using JalroLin.Core.Workspace;
using JalroLin.Licensing;
using JalroLin.Scripting;
using JalroLin.Workspace;
using ScriptingRunner = JalroLin.Scripting.ScriptingRunner;

namespace Torvenex.Verbs;

public sealed partial class McpVerb : IVerb
{
    /// <summary>
    /// Runs one tool call from start to finish and always hands back a result object, except for an
    /// unknown tool name. A continue_id is served from the stored answer without running anything,
    /// and offset paging is refused for tools outside the "cache" lane. Otherwise CallToolCore does
    /// the work, and a write is recorded when the gate allowed it. The call is then journaled and
    /// PostWrite runs. Errors are turned into error text, and any long answer is paginated with
    /// _results so that later pages come from memory.
    /// </summary>
    private JObject CallTool(string name, JObject? args, JToken? id = null, JToken? progressToken = null,
        Func<ApprovalPrompt, ApprovalAnswer>? approver = null)
    {
        // A missing args object becomes empty, so the indexer lookups below and in CallToolCore
        // never run against null.
        args ??= new JObject();
        // Stored in _call before the core runs, because after CallToolCore returns, Executed on
        // this same object decides whether RecordWrite is called.
        var state = new CallState { Approver = approver };
        _call.Value = state;
        if (_clientInfo != null)
            JournalActor.McpClient = _clientInfo;

        // Paging through a stored answer comes first, so the tool is never run again for a later
        // page.
        string? continueId = (string?)args["continue_id"];
        if (!string.IsNullOrWhiteSpace(continueId))
        {
            // The text of the error lists the store's limits (60 minutes, 32 answers) and warns
            // against repeating a write tool just to get its output back.
            if (!_results.TryGet(continueId, out var storedTool, out var storedText))
                return Text("continue_id '" + continueId + "' is unknown or expired (answers are kept 60 min, 32 at most). Re-run the query; for a write tool check the result/journal first instead of repeating it.", true);
            // The stored text is paginated with no store and with the same continueId, so no new
            // entry is created and the hint keeps pointing at the same id.
            return Paginate(Text(storedText, false), args, null, storedTool, continueId);
        }

        // An offset without a continue_id would mean running the tool again. Only tools in the
        // "cache" lane may do that, because for any other tool a second run is refused rather than
        // repeated.
        int offset = IntArg(args, "offset") ?? 0;
        if (offset > 0 && LaneFor(name) != "cache")
            return Text("'" + name + "' is not re-run for paging. Use the continue_id from the previous answer's hint.", true);

        // The start time is passed to JournalWrite together with the result.
        DateTime started = DateTime.UtcNow;
        JObject result;
        try
        {
            result = CallToolCore(name, args, id, progressToken);
            // All three conditions must hold. The approval gate let the call run, the tool writes
            // the project for these arguments, and the result is not an approval-pending answer. A
            // call held at approval is therefore not recorded as a write.
            if (state.Executed && IsProjectWrite(name, args) && !ApprovalPending(result))
                RecordWrite();
            // The journal gets the result from the core, before PostWrite has a chance to replace
            // it.
            JournalWrite(name, args, result, started);
            result = PostWrite(name, args, result, id, progressToken);
        }
        catch (UnknownToolException)
        {
            // An unknown tool is rethrown as is, instead of being turned into an error text like
            // other failures.
            throw;
        }
        catch (MissingToolArgumentException ex)
        {
            // A missing argument gets a pointer to the inputSchema. No knowledge lookup is done,
            // because the lookup key is null.
            result = ErrorWithKnowledge(name + ": " + ex.Message + " See the tool's inputSchema.", null);
        }
        catch (Exception ex)
        {
            // The full exception, with its stack, goes to stderr. The client only sees the
            // innermost message.
            Console.Error.WriteLine($"[torvenex mcp] tool {name} threw: {ex}");
            // The innermost message is used both in the reply and as the knowledge-base query, so
            // known causes match the real failure and not a wrapper exception.
            result = ErrorWithKnowledge(name + " failed: " + ex.GetBaseException().Message, ex.GetBaseException().Message);
        }
        // Errors pass through pagination as well, and any text longer than the limit is stored in
        // _results under this tool's name.
        return Paginate(result, args, _results, name, null);
    }

    /// <summary>
    /// Returns the message as an error result. When a lookup key is given, up to 3 matching
    /// knowledge-base entries are appended after a blank line and a heading.
    /// </summary>
    internal static JObject ErrorWithKnowledge(string message, string? lookup)
    {
        var sb = new StringBuilder(message);
        if (!string.IsNullOrWhiteSpace(lookup))
        {
            // Any failure in the knowledge index is swallowed, so the original error message still
            // reaches the client.
            try
            {
                var hits = KnowledgeIndex.Default()?.Explain(lookup, 3);
                if (hits != null && hits.Count > 0)
                {
                    sb.AppendLine().AppendLine().AppendLine("Known causes (knowledge base):");
                    sb.Append(KnowledgeIndex.Render(hits, true));
                }
            }
            catch
            {
            }
        }
        return Text(sb.ToString(), true);
    }

    /// <summary>
    /// Cuts a one-part text result into pages of whole lines. Results with more or fewer content
    /// parts, or with no text, are returned unchanged. The offset counts lines, not characters. The
    /// character limit is never below 500 and defaults to DefaultMaxChars.
    /// </summary>
    internal static JObject Paginate(JObject result, JObject? args, ToolResultStore? store = null, string? tool = null, string? continueId = null)
    {
        if (result?["content"] is not JArray content || content.Count != 1)
            return result!;
        string? text = (string?)content[0]?["text"];
        if (text == null)
            return result;

        int offset = Math.Max(0, IntArg(args, "offset") ?? 0);
        int maxChars = Math.Max(500, IntArg(args, "max_chars") ?? DefaultMaxChars);
        // At offset 0, a text that fits is returned as is, without a hint and without being
        // stored.
        if (offset == 0 && text.Length <= maxChars)
            return result;

        // CRLF is first turned into LF so the split leaves no stray '\r', and each line on the
        // page is then written back with a single '\n'.
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        if (offset >= lines.Length)
            return Text($"(offset {offset} is past the end: the answer has {lines.Length} line(s))", false);

        var page = new StringBuilder();
        int next = offset;
        for (; next < lines.Length; next++)
        {
            // Each line costs its length plus one for the newline. With maxChars 500 and 100-char
            // lines, four lines make 404 characters, and the fifth would reach 505, so the page
            // stops with next = offset + 4. The next > offset test always lets the first line
            // through, even an overlong one, so every call moves forward.
            if (page.Length + lines[next].Length + 1 > maxChars && next > offset)
                break;
            page.Append(lines[next]).Append('\n');
        }
        if (next < lines.Length)
        {
            // An existing continue id is reused. Otherwise the full text is stored once, and only
            // when a store is given. With neither, the hint only gives the offset, and using it
            // means running the tool again.
            string? resumeId = continueId ?? store?.Put(tool ?? "?", text);
            page.Append(resumeId != null
                ? $"[… {lines.Length - next} more line(s). Call again with continue_id={resumeId} offset={next} to continue (served from memory, not re-run).]"
                : $"[… {lines.Length - next} more line(s). Call again with offset={next} to continue.]");
        }
        // The page goes into a deep copy, so the result that was passed in keeps its full text.
        var paged = (JObject)result.DeepClone();
        paged["content"]![0]!["text"] = page.ToString();
        return paged;
    }

    /// <summary>
    /// Checks a call against the gates in a fixed order, then dispatches it. The order is argument
    /// validation, policy, an active license, the license check for writes, and the approval gate.
    /// Only catalog tools go through these checks. Executed is set only after the approval gate
    /// passes with a policy in force, so with no policy CallTool records no write.
    /// </summary>
    private JObject CallToolCore(string name, JObject? args, JToken? id, JToken? progressToken)
    {
        args ??= new JObject();

        if (IsCatalogTool(name))
        {
            string? problem = ArgumentProblem(name, args, out var hint);
            if (problem != null)
                return InvalidArguments(name, problem, hint);
        }

        // The policy is resolved from the root named in the arguments. For tools outside the
        // catalog it stays null, and both the policy check and the approval gate are skipped.
        EffectivePolicy? policy = IsCatalogTool(name) ? CurrentPolicy(PolicyRootFor(args)) : null;
        if (policy != null)
        {
            PolicyCall call = PolicyCallFor(name, args);
            // The hourly write count is computed only when the call writes the project and the
            // policy sets a per-hour cap.
            if (call.WritesProject && policy.MaxWritesPerHour.HasValue)
                call.WritesLastHour = WritesLastHour(args);
            PolicyDecision decision = policy.Check(call);
            if (!decision.Allowed)
            {
                // The refusal is kept on the call state when there is one, so it is available
                // after this method returns.
                if (CurrentCall != null)
                    CurrentCall.Refusal = decision;
                return PolicyRefused(decision);
            }
        }

        if (IsCatalogTool(name))
        {
            LicenseStatus? license = LicenseProvider();
            if (license == null || !license.IsActive)
                return Text(LicensePolicy.NoLicenseMessage(name, license), true);
        }

        // Writes, including extension tools in "write" mode, get a second license check through
        // LicensePolicy.Denial on top of the active-license check above.
        if (IsCatalogTool(name) && (IsProjectWrite(name, args) || ExtensionModeOf(name, args) == "write"))
        {
            string? denial = LicensePolicy.Denial(name, LicenseProvider(), true);
            if (denial != null)
                return Text(denial, true);
        }

        if (policy != null)
        {
            // Without a current call state, a fresh one is used. The gate still runs, but setting
            // Executed then has no effect on what CallTool records.
            CallState state = CurrentCall ?? new CallState();
            JObject? gated = ApprovalGate(name, args, policy, state);
            if (gated != null)
                return gated;
            state.Executed = true;
        }

        // Cache query tools need the index. With no index loaded they get guidance text instead of
        // an error.
        if (_index == null && IsCacheQueryTool(name))
            return Text(NoCacheGuidance(), false);

        string? stale = _index?.StalenessWarning();
        string? truth = _index?.CacheTruthWarning();
        // Staleness and cache-truth warnings go in front of every answer from the switch cases
        // below. The default branch does not use them.
        string prefix = (stale != null ? stale + "\n\n" : "") + (truth != null ? truth + "\n\n" : "");

        switch (name)
        {
            case "project_stats":
                return Text(prefix + (_index!.Project?.ToString(Newtonsoft.Json.Formatting.Indented) ?? "No project.json in cache."), false);

            case "list_blocks":
            {
                // The filters are chained, so all given filters must match. Type, language and plc
                // must match exactly, ignoring case, while name_contains is a substring match.
                // Nothing is evaluated until ToList.
                IEnumerable<JObject> blocks = _index!.Manifest.AsEnumerable();
                string? type = (string?)args["type"];
                string? lang = (string?)args["language"];
                string? plc = (string?)args["plc"];
                string? frag = (string?)args["name_contains"];
                if (type != null)
                    blocks = blocks.Where(b => string.Equals((string?)b["type"], type, StringComparison.OrdinalIgnoreCase));
                if (lang != null)
                    blocks = blocks.Where(b => string.Equals((string?)b["lang"], lang, StringComparison.OrdinalIgnoreCase));
                if (plc != null)
                    blocks = blocks.Where(b => string.Equals((string?)b["plc"], plc, StringComparison.OrdinalIgnoreCase));
                if (frag != null)
                    blocks = blocks.Where(b => ((string?)b["name"])?.Contains(frag, StringComparison.OrdinalIgnoreCase) == true);
                var list = blocks.ToList();
                if (list.Count == 0)
                    return Text(prefix + "No blocks match that filter.", false);
                var sb = new StringBuilder();
                foreach (var b in list)
                    sb.AppendLine($"{b["type"],-12} {b["name"],-44} {b["lang"],-5} {b["fidelity"],-12} {b["title"]}");
                return Text(prefix + $"{list.Count} block(s):\n" + Untrusted(sb.ToString()), false);
            }

            case "get_block":
            {
                string? blockName = (string?)args["name"];
                JObject? block = _index!.GetBlock(blockName);
                if (block == null)
                {
                    // Up to 8 similar names are offered. A null name is searched as an empty
                    // string.
                    var similar = _index.FindBlocksByName(blockName ?? "").Take(8).Select(n => (string?)n["name"]).ToList();
                    return Text(prefix + "No block '" + blockName + "'." + (similar.Count > 0 ? "\nDid you mean: " + string.Join(", ", similar) : ""), false);
                }
                return Text(prefix + Untrusted(block.ToString(Newtonsoft.Json.Formatting.Indented)), false);
            }

            case "who_writes_tag":
                return TagAnswer(prefix, (string?)args["symbol"], "write", (bool?)args["exact"] ?? false);

            case "who_reads_tag":
                return TagAnswer(prefix, (string?)args["symbol"], "read", (bool?)args["exact"] ?? false);

            case "who_calls":
            {
                string? target = (string?)args["block"];
                // WhoCalls and Calls below return entries with field names of their own: caller
                // and instance here, block_type and target below.
                var callers = _index!.WhoCalls(target);
                if (callers.Count == 0)
                    return Text(prefix + "Nothing calls '" + target + "'. (Source: CallInfo — authoritative.)", false);
                var sb = new StringBuilder();
                sb.AppendLine($"{callers.Count} caller(s) of '{target}':");
                foreach (var c in callers)
                    sb.AppendLine($"  {c["caller"]}" + (c["instance"] != null ? $"   instance: {c["instance"]}" : ""));
                return Text(prefix + sb, false);
            }

            case "what_block_calls":
            {
                string? caller = (string?)args["block"];
                var callees = _index!.Calls(caller);
                if (callees.Count == 0)
                    return Text(prefix + "'" + caller + "' calls nothing.", false);
                var sb = new StringBuilder();
                sb.AppendLine($"'{caller}' calls {callees.Count} block(s):");
                foreach (var c in callees)
                    sb.AppendLine($"  {c["block_type"],-6} {c["target"]}");
                return Text(prefix + sb, false);
            }

            case "unreachable_blocks":
            {
                var unreachable = _index!.UnreachableBlocks();
                if (unreachable.Count == 0)
                    return Text(prefix + "Every code block is reachable from an OB.", false);
                return Text(prefix + $"{unreachable.Count} unreachable code block(s):\n  " + string.Join("\n  ", unreachable), false);
            }

            case "search_project":
            {
                string? text = (string?)args["text"];
                // The limit defaults to 30. When SearchProvider is set, it replaces the index
                // search.
                int limit = (int?)args["limit"] ?? 30;
                IReadOnlyList<JObject> hits = SearchProvider != null ? SearchProvider(text!, limit) : _index!.Search(text, limit);
                if (hits.Count == 0)
                    return Text(prefix + "No match for '" + text + "'.", false);
                var sb = new StringBuilder();
                foreach (var h in hits)
                    sb.AppendLine($"  {h["type"],-12} {h["name"],-44} {h["title"]}");
                return Text(prefix + $"{hits.Count} match(es) for '{text}':\n" + Untrusted(sb.ToString()), false);
            }

            case "list_screens":
            {
                // Every HMI tool first asks for a format warning and, if one comes back, returns
                // it in place of any data.
                string? warning = _index!.HmiFormatWarning();
                if (warning != null)
                    return Text(prefix + warning, false);
                var screens = _index.ListScreens((string?)args["device"], (string?)args["name_contains"]);
                if (screens.Count == 0)
                    return Text(prefix + "No HMI screens match.", false);
                var sb = new StringBuilder();
                sb.AppendLine($"{screens.Count} screen(s):");
                foreach (var s in screens)
                    sb.AppendLine($"  {s["type"],-15} {s["name"],-32} device {s["plc"],-12} objects {((int?)s["objects"] ?? 0),4}  {s["fidelity"]}");
                return Text(prefix + sb, false);
            }

            case "get_screen":
            {
                string? warning = _index!.HmiFormatWarning();
                if (warning != null)
                    return Text(prefix + warning, false);
                string? screenName = (string?)args["name"];
                JObject? screen = _index.GetScreen(screenName);
                if (screen == null)
                {
                    var similar = _index.FindScreensByName(screenName ?? "").Take(8).Select(n => (string?)n["name"]).ToList();
                    return Text(prefix + "No screen '" + screenName + "'." + (similar.Count > 0 ? "\nDid you mean: " + string.Join(", ", similar) : ""), false);
                }
                return Text(prefix + Untrusted(screen.ToString(Newtonsoft.Json.Formatting.Indented)), false);
            }

            case "hmi_tag_map":
            {
                string? warning = _index!.HmiFormatWarning();
                if (warning != null)
                    return Text(prefix + warning, false);
                var tags = _index.HmiTagMap((string?)args["filter"]);
                if (tags.Count == 0)
                    return Text(prefix + "No HMI tags match.", false);
                var sb = new StringBuilder();
                sb.AppendLine($"{tags.Count} HMI tag(s). plc_tag is null by design — the export does not carry the HMI-to-PLC link.");
                foreach (var t in tags)
                {
                    // Tags that no screen uses are shown as "unused on screens". A null connection
                    // is shown as "internal".
                    string screensUsing = string.Join(", ", ((JArray)t["screens_using"]!).Select(v => (string?)v));
                    sb.AppendLine($"  {t["hmi_tag"],-36} {t["table"],-24} {((string?)t["connection"] ?? "internal"),-18} "
                        + (screensUsing.Length > 0 ? "screens: " + screensUsing : "unused on screens"));
                }
                return Text(prefix + sb, false);
            }

            case "where_is_tag_used_on_hmi":
            {
                string? warning = _index!.HmiFormatWarning();
                if (warning != null)
                    return Text(prefix + warning, false);
                string? symbol = (string?)args["symbol"];
                // The lookup defaults to name matching that is not exact. The note from the index
                // is always printed first, even when nothing is found.
                JObject usage = _index.WhereIsTagUsedOnHmi(symbol, (bool?)args["exact"] ?? false);
                var screens = (JArray)usage["screens"]!;
                var hmiTags = (JArray)usage["hmi_tags"]!;
                var sb = new StringBuilder();
                sb.AppendLine((string?)usage["note"]);
                sb.AppendLine();
                if (screens.Count == 0 && hmiTags.Count == 0)
                {
                    sb.AppendLine($"No HMI usage found for '{symbol}' (by name).");
                    return Text(prefix + sb, false);
                }
                if (screens.Count > 0)
                {
                    sb.AppendLine($"Screens ({screens.Count}):");
                    foreach (var s in screens.OfType<JObject>())
                        sb.AppendLine($"  {s["screen"],-32} device {s["device"],-12} tags: "
                            + string.Join(", ", ((JArray)s["tags"]!).Select(v => (string?)v)));
                    sb.AppendLine();
                }
                if (hmiTags.Count > 0)
                {
                    sb.AppendLine($"HMI tag tables ({hmiTags.Count}):");
                    foreach (var t in hmiTags.OfType<JObject>())
                        sb.AppendLine($"  {t["tag"],-36} {t["table"],-24} {(string?)t["connection"] ?? "internal"}");
                }
                return Text(prefix + sb, false);
            }

            default:
            {
                // Each handler returns null for names it does not own, and the first non-null
                // result wins. If two handlers claimed the same name, the earlier one in this
                // chain would take it.
                JObject? result = LiveCallTool(name, args, id, progressToken)
                    ?? ProCallTool(name, args, id, progressToken)
                    ?? VerifyCallTool(name, args, id, progressToken)
                    ?? WorkspaceCallTool(name, args, id, progressToken)
                    ?? RestoreCallTool(name, args, id, progressToken)
                    ?? ModelCallTool(name, args, id, progressToken)
                    ?? ExplorerCallTool(name, args, id, progressToken)
                    ?? DiscoveryCallTool(name, args)
                    ?? ScriptingCallTool(name, args, id, progressToken)
                    ?? ExtensionsCallTool(name, args, id, progressToken)
                    ?? OpennessCallTool(name, args, id, progressToken);
                // tia_status also gets the current policy status appended to whatever its handler
                // returned.
                if (result != null && name == "tia_status")
                    result = Append(result, "\n" + PolicyStatusText());
                if (result != null)
                    return AddStructured(name, result, policy);
                // No handler claimed the name, so the exception goes out through CallTool
                // unchanged.
                throw new UnknownToolException(name);
            }
        }
    }

    /// <summary>
    /// Builds the reader or writer answer for a tag from the index's tag sites and blind spots. The
    /// blind-spot description is appended whether or not sites were found. Both outcomes carry the
    /// same structured data from TagStructured.
    /// </summary>
    private JObject TagAnswer(string prefix, string? symbol, string direction, bool exact)
    {
        var sites = _index!.FindTagSites(symbol, direction, exact);
        var blindSpots = _index.BlindSpots(symbol);
        string blindText = blindSpots.Describe(symbol);
        if (sites.Count == 0)
            return WithStructured(Text(prefix + $"No {direction} sites for '{symbol}'.\n\n"
                + "Direction is recorded for LAD/FBD (exact, from wire topology) and SCL (from token order). STL and GRAPH report no edges at all rather than guessing, so a tag used only there will not appear here.\n\n"
                + blindText, false), TagStructured(symbol, direction, exact, sites, blindSpots));

        string verb = direction == "write" ? "written" : "read";
        var sb = new StringBuilder();
        sb.AppendLine($"'{symbol}' is {verb} in {sites.Count} place(s):");
        sb.AppendLine();
        var body = new StringBuilder();
        foreach (var site in sites)
        {
            body.AppendLine($"── {site.BlockName} · network {site.Network}: {site.NetworkTitle}");
            body.AppendLine($"   confidence: {site.Confidence ?? "unknown"}");
            // SCL excerpts spanning several lines are indented line by line to stay under their
            // site heading.
            if (!string.IsNullOrEmpty(site.Scl))
                body.AppendLine("   " + site.Scl.Replace("\n", "\n   "));
            body.AppendLine();
        }
        sb.AppendLine(Untrusted(body.ToString()));
        // The warning about more than one writer is given only for writes with more than one site.
        // Several readers are not flagged.
        if (sites.Count > 1 && direction == "write")
            sb.AppendLine("NOTE: more than one writer. In PLC code the last write in scan order wins, so execution order matters here — check the calling OB.");
        sb.AppendLine(blindText);
        return WithStructured(Text(prefix + sb, false), TagStructured(symbol, direction, exact, sites, blindSpots));
    }

    internal Func<string, string[]>? ToolsetsOf { get; set; }

    internal Func<string, bool>? IsListed { get; set; }

    internal string? ActiveToolset { get; set; }

    /// <summary>
    /// Defines the one discovery tool, find_tool. Its required list is empty, so query, toolset and
    /// limit are all optional.
    /// </summary>
    private static JArray DiscoveryToolDefinitions()
    {
        return new JArray
        {
            Tool("find_tool",
                "Search the FULL tool catalog by name and description — including tools this session does not list (torvenex-agent --toolset). Returns each match with a one-line usage. Every catalog tool can be called directly, listed or not.",
                new JObject
                {
                    ["query"] = new JObject
                    {
                        ["type"] = "string",
                        ["description"] = "What you want to do, or a tool name, e.g. 'download to PLC', 'who writes', 'restore backup'."
                    },
                    ["toolset"] = new JObject
                    {
                        ["type"] = "string",
                        ["description"] = "Only tools of this toolset (torvenex-agent): explore, generate, commission or admin. Without query: list the toolset."
                    },
                    ["limit"] = new JObject
                    {
                        ["type"] = "integer",
                        ["description"] = "Maximum matches. Default 8."
                    }
                },
                Array.Empty<string>())
        };
    }

    /// <summary>The complete catalog, built once: the discovery tool searches it.</summary>
    private static JArray DiscoveryCatalog()
    {
        // The catalog comes from a new McpVerb, not from this instance, with null passed to
        // AllToolDefinitions. The static field holds it for every later search.
        return _discoveryCatalog ??= new McpVerb().AllToolDefinitions(null);
    }
}
