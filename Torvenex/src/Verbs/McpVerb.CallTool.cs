/*
 * Answers MCP tool calls. CallTool installs a fresh per-call state, serves continue_id pages
 * straight from the result store, and otherwise runs CallToolCore, journals the call,
 * post-processes it and windows oversized answers through Paginate. For catalog tools,
 * CallToolCore checks arguments, then the policy (quota and refusals), the license, the write
 * license and the approval gate, in that order, before anything runs. Cache query tools are
 * answered from the in-memory index behind a staleness banner. Every other name goes through a
 * chain of lane handlers, and a name no handler takes ends in UnknownToolException.
 * ErrorWithKnowledge and TagAnswer format error texts and tag-site answers.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;
using JalroLin.Core.Capabilities;
using JalroLin.Core.Knowledge;
using JalroLin.Core.Policy;
using JalroLin.Core.Runtime;
using JalroLin.Core.Verification;
using JalroLin.Core.Workspace;
using JalroLin.Licensing;

namespace Torvenex.Verbs
{
    /// <summary>
    /// Runs every query tool from memory and answers the few live ones.
    /// </summary>
    public sealed partial class McpVerb : IVerb
    {
        /// <summary>Set by torvenex-agent: which catalog this Bridge has left to the Agent. Null on `torvenex mcp`.</summary>
        internal Func<string, string[]> ToolsetsOf { get; set; }
        internal Func<string, bool>     IsListed   { get; set; }
        internal string                 ActiveToolset { get; set; }

        /// <summary>
        /// Each call builds a new array holding only the find_tool definition; its schema lists
        /// query, toolset and limit, and its description states that limit defaults to 8.
        /// </summary>
        private static JArray DiscoveryToolDefinitions() => new JArray
        {
            Tool("find_tool", "Search the FULL tool catalog by name and description — including tools this session does "
                + "not list (torvenex-agent --toolset). Returns each match with a one-line usage. Every catalog tool can be "
                + "called directly, listed or not.", new JObject
            {
                ["query"]   = new JObject { ["type"] = "string", ["description"] = "What you want to do, or a tool name, e.g. 'download to PLC', 'who writes', 'restore backup'." },
                ["toolset"] = new JObject { ["type"] = "string", ["description"] = "Only tools of this toolset (torvenex-agent): explore, generate, commission or admin. Without query: list the toolset." },
                ["limit"]   = new JObject { ["type"] = "integer", ["description"] = "Maximum matches. Default 8." },
            }),
        };

        /// <summary>
        /// The catalog is built once from a new McpVerb rather than from this instance, then kept
        /// in the static field so later calls reuse the same array.
        /// </summary>
        private static JArray DiscoveryCatalog()
            => _discoveryCatalog ?? (_discoveryCatalog = new McpVerb().AllToolDefinitions());

        private JObject CallTool(string name, JObject a, JToken id = null,
                                 JToken progressToken = null, Func<ApprovalPrompt, ApprovalAnswer> approver = null)
        {
            // Null arguments become an empty object, so the continue_id, offset and tool-argument
            // lookups below can index it without null checks.
            a = a ?? new JObject();
            var call = new CallState { Approver = approver };
            _call.Value = call;

            // The journal actor is only overwritten when the client identified itself; otherwise
            // the previous value stays.
            if (_clientInfo != null) JournalActor.McpClient = _clientInfo;

            // A continue_id request never runs the tool. The full text stored by an earlier answer
            // is fetched and windowed again, whatever the name argument says.
            var cont = (string)a["continue_id"];
            if (!string.IsNullOrWhiteSpace(cont))
            {
                // TryGet returns the tool name and full text that were stored. A missing key
                // yields an error telling the client to re-run reads, but to check the journal
                // before repeating a write.
                if (!_results.TryGet(cont, out var tool, out var full))
                    return Text($"continue_id '{cont}' is unknown or expired (answers are kept "
                              + "60 min, 32 at most). "
                              + "Re-run the query; for a write tool check the result/journal first instead of repeating it.", true);
                // The store is passed as null and the existing key is reused, so serving a page
                // never adds a new entry to the store.
                return Paginate(Text(full, false), a, null, tool, cont);
            }
            // An offset without continue_id is only honoured for tools on the "cache" lane. Any
            // other tool would have to run again to page, so offset=40 on a write tool is refused
            // here instead.
            if (IntArg(a, "offset") > 0 && LaneFor(name) != "cache")
                return Text($"'{name}' is not re-run for paging. Use the continue_id from the previous "
                          + "answer's hint.", true);

            // The start time is taken before the tool runs, so the journal entry covers the whole
            // call.
            var started = DateTime.UtcNow;
            JObject result;
            try
            {
                result = CallToolCore(name, a, id, progressToken);
                // A write is only counted when the gates let the tool run (Executed), the tool
                // writes the project, and the answer is not still waiting for approval; refused,
                // pending and read-only calls do not feed the hourly write count.
                if (call.Executed && IsProjectWrite(name, a) && !ApprovalPending(result))
                    RecordWrite();
                JournalWrite(name, a, result, started);            // For every tool, not only catalog tools
                result = PostWrite(name, a, result, id, progressToken);
            }
            catch (UnknownToolException) { throw; }   // Deliberate, handled by the caller.
            catch (MissingToolArgumentException exArg)
            {
                // Missing arguments get a null lookup, so no knowledge-base search is made for
                // what is a client mistake.
                result = ErrorWithKnowledge($"{name}: {exArg.Message} See the tool's inputSchema.", null);
            }
            catch (Exception ex)
            {
                // The full exception, with stack, goes to stderr; the client only sees the
                // innermost message, which also serves as the knowledge-base query.
                Console.Error.WriteLine($"[torvenex mcp] tool {name} threw: {ex}");
                result = ErrorWithKnowledge($"{name} failed: {ex.GetBaseException().Message}",
                                            ex.GetBaseException().Message);
            }

            // Every outcome, errors included, passes through Paginate with the live store, so an
            // oversized answer is cut and its full text kept under a new continue_id.
            return Paginate(result, a, _results, name, null);
        }

        /// <summary>
        /// Errors crossing this Verb are matched against the knowledge base: a known cause is a faster
        /// answer than "failed". The hit is attached, never substituted — the client still sees
        /// what actually happened.
        /// </summary>
        internal static JObject ErrorWithKnowledge(string message, string lookup)
        {
            // The original message always comes first; knowledge hits can only be appended after
            // it.
            var text = new StringBuilder(message);
            if (!string.IsNullOrWhiteSpace(lookup))
            {
                try
                {
                    // Default() may return null, in which case nothing is added; at most 3 hits
                    // are asked for.
                    var hits = KnowledgeIndex.Default()?.Explain(lookup, 3);
                    if (hits != null && hits.Count > 0)
                    {
                        // Two blank lines separate the error from the heading so the hits read as
                        // a separate block.
                        text.AppendLine().AppendLine().AppendLine("Known causes (knowledge base):");
                        text.Append(KnowledgeIndex.Render(hits, true));
                    }
                }
                catch { /* the knowledge base must never mask the actual error */ }
            }
            // The result is always flagged as an error, with or without hits.
            return Text(text.ToString(), true);
        }

        /// <summary>
        /// Windows an OVERSIZED successful answer — and only an oversized, successful, single-text
        /// one. The tool did all its work before this, so paginating the RESULT afterwards never
        /// repeats a side effect — which is the whole point of paging rather than re-running.
        /// Structured content is left alone: it is typed and only some clients read it.
        /// </summary>
        internal static JObject Paginate(JObject result, JObject a, ToolResultStore store = null,
                                         string tool = null, string continueId = null)
        {
            var content = result?["content"] as JArray;
            // Only an answer with exactly one content item is windowed; multi-part or missing
            // content is returned as is.
            if (content == null || content.Count != 1) return result;
            var text = (string)content[0]?["text"];
            if (text == null) return result;

            // A negative offset clamps to 0, and max_chars has a floor of 500: max_chars=100 is
            // treated as 500, and an absent value uses DefaultMaxChars.
            var offset   = Math.Max(0, IntArg(a, "offset") ?? 0);
            var maxChars = Math.Max(500, IntArg(a, "max_chars") ?? DefaultMaxChars);
            // A first request that already fits is returned untouched, so short answers never get
            // a hint line.
            if (offset == 0 && text.Length <= maxChars) return result;

            // CRLF is folded to LF before splitting, so offset counts lines, not characters, and
            // is the same on both line-ending styles.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            if (offset >= lines.Length)
                return Text($"(offset {offset} is past the end: the answer has {lines.Length} line(s))", false);

            var sb = new StringBuilder();
            int i = offset;
            for (; i < lines.Length; i++)
            {
                // The line plus its newline must fit in the budget, except for the first line of
                // the page, which is always taken. With maxChars 500 and 200-character lines:
                // after two lines the length is 402, the third would reach 603, so the loop stops
                // with i = offset + 2.
                if (sb.Length + lines[i].Length + 1 > maxChars && i > offset) break;
                sb.Append(lines[i]).Append('\n');        // Even a single line longer than the budget gives its head
            }
            // Lines remain, so a hint is appended whose offset is i, the index into the whole text
            // of the first line not shown.
            if (i < lines.Length)
            {
                // When the call WAS a page, the same key is served back — never a stored page
                // of the remainder.
                var key = continueId ?? store?.Put(tool ?? "?", text);
                sb.Append(key != null
                    ? $"[… {lines.Length - i} more line(s). Call again with continue_id={key} "
                      + $"offset={i} to continue (served from memory, not re-run).]"
                    : $"[… {lines.Length - i} more line(s). Call again with offset={i} to continue.]");
            }

            // The result is cloned before the text is replaced, so the caller's object is not
            // modified, and other fields such as the error flag carry over to the page.
            var paged = (JObject)result.DeepClone();
            paged["content"][0]["text"] = sb.ToString();
            return paged;
        }

        private JObject CallToolCore(string name, JObject a, JToken id, JToken progressToken)
        {
        // Null arguments become an empty object here too, since CallToolCore may also be reached
        // with a null object.
        a = a ?? new JObject();

        // Catalog tools only: the query tools below never name a PLC or a project.
        if (IsCatalogTool(name))
        {
            var bad = ArgumentProblem(name, a, out var need);      // Bad arguments → neither quota nor license
            if (bad != null) return InvalidArguments(name, bad, need);
        }

        // The quota goes BEFORE the license check and the scope: it is cheap and it is the wheel that
        // turns however much AI traffic comes at us.
        var policy = IsCatalogTool(name) ? CurrentPolicy(PolicyRootFor(a)) : null;
        if (policy != null)
        {
            var call = PolicyCallFor(name, a);
            if (call.WritesProject)
            {
                var quota = policy.MaxWritesPerHour;
                // The hourly write count is only computed when the call writes and the policy sets
                // a quota, because a read or a quota-free policy never needs it.
                if (quota.HasValue) call.WritesLastHour = WritesLastHour(a);
            }
            var refused = policy.Check(call);
            if (!refused.Allowed)
            {
                // The refusal is kept on the current call state, besides being returned as the
                // answer.
                if (CurrentCall != null) CurrentCall.Refusal = refused;
                return PolicyRefused(refused);
            }
        }

        if (IsCatalogTool(name))
        {
            var status = LicenseProvider.Invoke();
            // IsActive must be exactly true: a null status or a null flag counts as no license.
            if (status?.IsActive != true) return Text(LicensePolicy.NoLicenseMessage(name, status), true);
        }
        // Writes need a second check on top of the active license: project writes and extension
        // calls in "write" mode ask Denial with its write flag set.
        if (IsCatalogTool(name)
            && (IsProjectWrite(name, a) || ExtensionModeOf(name, a) == "write"))
        {
            var refused = LicensePolicy.Denial(name, LicenseProvider.Invoke(), true);
            if (refused != null) return Text(refused, true);
        }

        // Catalog-wide, not per-executor: apply_edit, excel_export and every SIMATIC Unit Test
        // write tool run on the Openness lane, so scoping in here is what finally makes the allow-list
        // real. Non-catalog tools pass through untouched.
        if (policy != null)
        {
            // A missing call state is replaced by a throwaway one, so the gate still runs, but
            // Executed is then not seen by CallTool.
            var call = CurrentCall ?? new CallState();
            var pending = ApprovalGate(name, a, policy, call);
            // While an approval is pending the tool does not run and Executed stays false, which
            // keeps CallTool from counting the write.
            if (pending != null) return pending;
            call.Executed = true;
        }

        // With no index loaded, only cache query tools are answered with guidance; everything else
        // continues to the router, which may not need the cache.
        if (_index == null && IsCacheQueryTool(name))
            return Text(NoCacheGuidance(), false);
        var stale = _index?.StalenessWarning();
        var cacheTruth = _index?.CacheTruthWarning();
        // The banner is empty when both warnings are null. It prefixes the cached answers below;
        // tools routed through the default case do not get it.
        var banner = (stale != null ? stale + "\n\n" : "")
            + (cacheTruth != null ? cacheTruth + "\n\n" : "");

        switch (name)
        {
            case "project_stats":
                // A cache without project data answers with a message instead of null.
                return Text(banner + (_index.Project?.ToString(Formatting.Indented) ?? "No project.json in cache."), false);

            case "list_blocks":
            {
                string type = (string)a["type"], lang = (string)a["language"],
                       plc = (string)a["plc"], frag = (string)a["name_contains"];
                // Each filter that is given narrows the rows further, so filters combine with AND.
                // Type, language and PLC match case-insensitively in full; name_contains is a
                // case-insensitive substring, and a row without a name never matches it.
                var rows = _index.Manifest.AsEnumerable();
                if (type   != null) rows = rows.Where(r => string.Equals((string)r["type"], type, StringComparison.OrdinalIgnoreCase));
                if (lang   != null) rows = rows.Where(r => string.Equals((string)r["lang"], lang, StringComparison.OrdinalIgnoreCase));
                if (plc    != null) rows = rows.Where(r => string.Equals((string)r["plc"],  plc,  StringComparison.OrdinalIgnoreCase));
                if (frag   != null) rows = rows.Where(r => ((string)r["name"])?.ToLowerInvariant().Contains(frag.ToLowerInvariant()) == true);
                var list = rows.ToList();
                if (list.Count == 0) return Text(banner + "No blocks match that filter.", false);
                var sb = new StringBuilder();
                // Fixed column widths keep the table aligned; values longer than a column push the
                // rest of the row out.
                foreach (var r in list) sb.AppendLine($"{r["type"],-12} {r["name"],-44} {r["lang"],-5} {r["fidelity"],-12} {r["title"]}");
                // Block titles come from the project, so the table passes through Untrusted before
                // it reaches the client.
                return Text(banner + $"{list.Count} block(s):\n{Untrusted(sb.ToString())}", false);
            }
            case "get_block":
            {
                var n = (string)a["name"];
                var found = _index.GetBlock(n);
                if (found == null)
                {
                    // A miss offers up to 8 blocks found by the same name, or no suggestion line
                    // when none are found.
                    var near = _index.FindBlocksByName(n ?? "").Take(8).Select(x => (string)x["name"]).ToList();
                    return Text(banner + $"No block '{n}'." + (near.Count > 0 ? "\nDid you mean: " + string.Join(", ", near) : ""), false);
                }
                return Text(banner + Untrusted(found.ToString(Formatting.Indented)), false);
            }
            case "who_writes_tag":
                // exact defaults to false, so a leaf name also matches every instance that carries
                // it unless the client asks otherwise.
                return TagAnswer(banner, (string)a["symbol"], "write", (bool?)a["exact"] ?? false);
            case "who_reads_tag":
                return TagAnswer(banner, (string)a["symbol"], "read", (bool?)a["exact"] ?? false);

            case "who_calls":
            {
                var block = (string)a["block"];
                var callers = _index.WhoCalls(block);
                // An empty caller list is stated as definite, because it comes from the call data
                // rather than a text search.
                if (callers.Count == 0) return Text(banner + $"Nothing calls '{block}'. (Source: CallInfo — authoritative.)", false);
                var sb = new StringBuilder();
                sb.AppendLine($"{callers.Count} caller(s) of '{block}':");
                foreach (var c in callers)
                    sb.AppendLine($"  {c["caller"]}" + (c["instance"] != null ? $"   instance: {c["instance"]}" : ""));
                return Text(banner + sb, false);
            }
            case "what_block_calls":
            {
                var block = (string)a["block"];
                var calls = _index.Calls(block);
                if (calls.Count == 0) return Text(banner + $"'{block}' calls nothing.", false);
                var sb = new StringBuilder();
                sb.AppendLine($"'{block}' calls {calls.Count} block(s):");
                foreach (var c in calls) sb.AppendLine($"  {c["block_type"],-6} {c["target"]}" + (c["instance"] != null ? $"   instance: {c["instance"]}" : ""));
                return Text(banner + sb, false);
            }
            case "unreachable_blocks":
            {
                var un = _index.UnreachableBlocks();
                if (un.Count == 0) return Text(banner + "Every code block is reachable from an OB.", false);
                return Text(banner + $"{un.Count} unreachable code block(s):\n  " + string.Join("\n  ", un), false);
            }
            case "search_project":
            {
                var text = (string)a["text"];
                // A configured SearchProvider replaces the index search entirely. Both default to
                // 30 hits.
                var hits = SearchProvider != null
                    ? SearchProvider(text, (int?)a["limit"] ?? 30)
                    : _index.Search(text, (int?)a["limit"] ?? 30);
                if (hits.Count == 0) return Text(banner + $"No match for '{text}'.", false);
                var sb = new StringBuilder();
                foreach (var h in hits) sb.AppendLine($"  {h["type"],-12} {h["name"],-44} {h["title"]}");
                return Text(banner + $"{hits.Count} match(es) for '{text}':\n{Untrusted(sb.ToString())}", false);
            }

            // ---- HMI --------------------------------------------------------
            case "list_screens":
            {
                // Each HMI tool returns the format warning first and stops, so it never lists from
                // a cache whose HMI export it flags.
                var fmt = _index.HmiFormatWarning();
                if (fmt != null) return Text(banner + fmt, false);
                var screens = _index.ListScreens((string)a["device"], (string)a["name_contains"]);
                if (screens.Count == 0) return Text(banner + "No HMI screens match.", false);
                var sb = new StringBuilder();
                sb.AppendLine($"{screens.Count} screen(s):");
                foreach (var s in screens)
                    sb.AppendLine($"  {s["type"],-15} {s["name"],-32} device {s["plc"],-12} "
                                + $"objects {((int?)s["objects"] ?? 0),4}  {s["fidelity"]}");
                return Text(banner + sb, false);
            }
            case "get_screen":
            {
                var fmt = _index.HmiFormatWarning();
                if (fmt != null) return Text(banner + fmt, false);
                var n = (string)a["name"];
                var scr = _index.GetScreen(n);
                if (scr == null)
                {
                    var near = _index.FindScreensByName(n ?? "").Take(8).Select(x => (string)x["name"]).ToList();
                    return Text(banner + $"No screen '{n}'." + (near.Count > 0 ? "\nDid you mean: " + string.Join(", ", near) : ""), false);
                }
                return Text(banner + Untrusted(scr.ToString(Formatting.Indented)), false);
            }
            case "hmi_tag_map":
            {
                var fmt = _index.HmiFormatWarning();
                if (fmt != null) return Text(banner + fmt, false);
                var rows = _index.HmiTagMap((string)a["filter"]);
                if (rows.Count == 0) return Text(banner + "No HMI tags match.", false);
                var sb = new StringBuilder();
                sb.AppendLine($"{rows.Count} HMI tag(s). plc_tag is null by design — the export "
                            + "does not carry the HMI-to-PLC link.");
                foreach (var r in rows)
                {
                    // screens_using is expected as an array of names; an empty join means the tag
                    // appears on no screen.
                    var used = string.Join(", ", ((JArray)r["screens_using"]).Select(v => (string)v));
                    sb.AppendLine($"  {r["hmi_tag"],-36} {r["table"],-24} "
                                + $"{(string)r["connection"] ?? "internal",-18} "
                                + (used.Length > 0 ? "screens: " + used : "unused on screens"));
                }
                return Text(banner + sb, false);
            }
            case "where_is_tag_used_on_hmi":
            {
                var fmt = _index.HmiFormatWarning();
                if (fmt != null) return Text(banner + fmt, false);
                var sym = (string)a["symbol"];
                // Matching is by name, with exact defaulting to false as in the PLC tag tools.
                var use = _index.WhereIsTagUsedOnHmi(sym, (bool?)a["exact"] ?? false);
                var screens = (JArray)use["screens"];
                var tags = (JArray)use["hmi_tags"];
                var sb = new StringBuilder();
                sb.AppendLine((string)use["note"]);
                sb.AppendLine();
                // Nothing found on either side still returns the index's note first, then a
                // by-name negative.
                if (screens.Count == 0 && tags.Count == 0)
                {
                    sb.AppendLine($"No HMI usage found for '{sym}' (by name).");
                    return Text(banner + sb, false);
                }
                if (screens.Count > 0)
                {
                    sb.AppendLine($"Screens ({screens.Count}):");
                    foreach (var s in screens.OfType<JObject>())
                        sb.AppendLine($"  {s["screen"],-32} device {s["device"],-12} tags: "
                                    + string.Join(", ", ((JArray)s["tags"]).Select(v => (string)v)));
                    sb.AppendLine();
                }
                if (tags.Count > 0)
                {
                    sb.AppendLine($"HMI tag tables ({tags.Count}):");
                    foreach (var t in tags.OfType<JObject>())
                        sb.AppendLine($"  {t["tag"],-36} {t["table"],-24} "
                                    + $"{(string)t["connection"] ?? "internal"}");
                }
                return Text(banner + sb, false);
            }

            default:
            {
                // The dispatch is a router, not the place where a tool's behaviour is decided.
                var r = LiveCallTool(name, a, id, progressToken)
                     ?? ProCallTool(name, a, id, progressToken)
                     ?? VerifyCallTool(name, a, id, progressToken)
                     ?? WorkspaceCallTool(name, a, id, progressToken)
                     ?? RestoreCallTool(name, a, id, progressToken)
                     ?? ModelCallTool(name, a, id, progressToken)
                     ?? ExplorerCallTool(name, a, id, progressToken)
                     ?? DiscoveryCallTool(name, a)
                     ?? ScriptingCallTool(name, a, id, progressToken)
                     ?? ExtensionsCallTool(name, a, id, progressToken)
                     ?? OpennessCallTool(name, a, id, progressToken);
                // The Quota is part of the capability report: a client that holds
                // tia_status and finds a tool missing must be able to tell WHY, and "the license
                // runs out tomorrow morning" reads very differently from "the license is missing".
                if (r != null && name == "tia_status") r = Append(r, "\n" + PolicyStatusText());
                // Structured content is attached with the policy, which is null for non-catalog
                // tools.
                if (r != null) return AddStructured(name, r, policy);
                throw new UnknownToolException(name);   // Truly unknown: only here
            }
        }
    }

    /// <summary>
    /// <paramref name="exact"/> restricts the question to the tag THAT was asked about.
    /// In a real project many UDT instances share a leaf symbol. Without the switch a question
    /// about the UDT template answered with the instances too.
    /// </summary>
    private JObject TagAnswer(string prefix, string symbol, string direction, bool exact)
    {
        // Sites, blind spots and their description are always fetched together, so both the empty
        // and the found answers can carry the same scope.
        var sites = _index.FindTagSites(symbol, direction, exact);
        var blind = _index.BlindSpots(symbol);
        var scope = blind.Describe(symbol);

        if (sites.Count == 0)
        {
            // Zero sites come with the blind spots: a cache the exporter could not read
            // must not read as a plain negative answer.
            return WithStructured(Text(prefix + $"No {direction} sites for '{symbol}'.\n\n"
                + "Direction is recorded for LAD/FBD (exact, from wire topology) and SCL "
                + "(from token order). STL and GRAPH report no edges at all rather than "
                + "guessing, so a tag used only there will not appear here.\n\n" + scope, false), TagStructured(symbol, direction, exact, sites, blind));
        }

        // The direction string picks the wording: anything other than "write" reads as "read".
        var verb = direction == "write" ? "written" : "read";
        var body = new StringBuilder();
        body.AppendLine($"'{symbol}' is {verb} in {sites.Count} place(s):");
        body.AppendLine();
        // Source text, negations and comments are data from the project. A tag
        // or network comment that tries to "abort" or "ignore safety" stays a
        // string for the client; it does not get to steer the agent.
        var evidence = new StringBuilder();
        foreach (var s in sites)
        {
            evidence.AppendLine($"── {s.BlockName} · network {s.Network}: {s.NetworkTitle}");
            // A site without a confidence value shows "unknown" rather than leaving the field
            // blank.
            evidence.AppendLine($"   confidence: {s.Confidence ?? "unknown"}");
            if (!string.IsNullOrEmpty(s.Scl))
                evidence.AppendLine("   " + s.Scl.Replace("\n", "\n   "));
            evidence.AppendLine();
        }
        body.AppendLine(Untrusted(evidence.ToString()));
        // The scan-order warning appears only for writes with two or more sites; readers cannot
        // conflict.
        if (sites.Count > 1 && direction == "write")
            body.AppendLine("NOTE: more than one writer. In PLC code the last write in scan order wins, so "
                          + "execution order matters here — check the calling OB.");
        // The blind-spot scope closes the found answer too, so a partial list is not read as
        // complete.
        body.AppendLine(scope);
        return WithStructured(Text(prefix + body, false), TagStructured(symbol, direction, exact, sites, blind));
    }
    }
}
