/*
 * Runs the agent's command line: the first argument picks a verb, the rest go to VerbArgs, and
 * each verb maps to a handler and an exit code. Main fixes the culture and turns exceptions into
 * exit codes, while MainAsync starts the rolling log for some verbs before it dispatches. For
 * 'mcp', the code resolves the workspace, cache and toolsets, and BuildHost wires one McpVerb to
 * an EngineRouter, search, script compiler and licence provider. The host then serves over stdio
 * or HTTP until it stops, and the router is disposed afterwards. Init runs Doctor, licence
 * activation and Setup in turn, passing client flags through SetupPassThrough, and InitDemo does
 * the same for a sample workspace.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using JalroLin.Agent.Scripting;
using JalroLin.Core;
using JalroLin.Core.Analysis;
using JalroLin.Core.Knowledge;
using JalroLin.Core.Policy;
using JalroLin.Core.Runtime;
using JalroLin.Core.Setup;
using JalroLin.Core.Workspace;
using JalroLin.Core.Capabilities;
using JalroLin.Agent.CacheQuery;
using JalroLin.Agent.Logging;
using JalroLin.Agent.Toolsets;
using JalroLin.Licensing;
using Torvenex;
using Torvenex.Verbs;

namespace JalroLin.Agent;

/// <summary>
/// torvenex-agent: the MCP server (official MCP SDK, stdio or local HTTP) that lets an AI talk to
/// JalroLin. Live tools run in a persistent per-version engine (EngineRouter/EngineClient);
/// --no-engine restores one torvenex.exe per call.
/// </summary>
public static class Program
{
    public static int Main(string[] argv)
    {
        // Sets the default culture for threads created later. The next line is still needed
        // because setting the default does not change the thread that is already running.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        // With the invariant culture, formats such as the "0.0" seconds in the live-call log and
        // the catalog JSON come out the same whatever the user's regional settings.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        // Blocks on the async body. An ArgumentException is a usage error and maps to 64, the
        // documented usage code. LicenseException and any other exception both print one line and
        // return 1.
        try { return MainAsync(argv).GetAwaiter().GetResult(); }
        catch (ArgumentException e) { Console.Error.WriteLine("torvenex-agent: " + e.Message); return 64; }
        catch (JalroLin.Licensing.LicenseException e) { Console.Error.WriteLine("torvenex-agent: " + e.Message); return 1; }
        catch (Exception e) { Console.Error.WriteLine("torvenex-agent: " + e.Message); return 1; }
    }

    /// <summary>
    /// Interpolated raw string, so the version is filled in each time the property is read. It is
    /// printed for no arguments and for -h, --help or help.
    /// </summary>
    private static string Help => $"""
        torvenex-agent {ProductInfo.Version} — JalroLin MCP server (official MCP SDK) + persistent TIA engines

        USAGE
          torvenex-agent mcp [--torvenex <cache>] [--workspace <dir>] [--toolset explore|generate|commission|admin|extend|all]
                         [--http] [--port 8765] [--no-engine] [--idle-minutes 15]
          torvenex-agent doctor
          torvenex-agent init [--license-key K] [--torvenex <cache>] [--non-interactive]
          torvenex-agent init --demo [--dir <folder>] [--client <list> | --all] [--skip-setup]
          torvenex-agent setup [--torvenex <cache>] [--client <list> | --all] [--toolset <set>] [--http] [--remove] [--dry-run]
          torvenex-agent license activate <LICENSE-KEY> | status | refresh | deactivate
          torvenex-agent license trial --email <you@company.com> [--name <your name>]
          torvenex-agent license request-offline --key <LICENSE-KEY> [--out <file>]
          torvenex-agent license import <licence-file>
          torvenex-agent update --check [--channel stable|beta]
          torvenex-agent analyze audit|diff|verify --torvenex <cache|exports> [--baseline …] [--format sarif,junit,md,json]
          torvenex-agent support-bundle [--out <zip>]
          torvenex-agent privacy
          torvenex-agent approve <request-id> [--deny] | --list
          torvenex-agent policy show [--workspace <dir> | --project <file.apXX>] [--json]
          torvenex-agent policy init [--workspace <dir> | --machine] [--allow-online]
                                 [--confirm-mode elicitation|out_of_band|in_band] [--force]
          torvenex-agent journal verify|export [--workspace <dir> | --project <file.apXX> | --journal <file>] [--csv] [--out <file>]
          torvenex-agent token [--rotate]
          torvenex-agent selftest-scripts --part=scripts|extensions --project=<scratch .apXX> --out=<json>
          torvenex-agent catalog [--out docs/torvenex/mcp-catalog.json]

        mcp       Serve over stdio (default) or local HTTP at http://127.0.0.1:<port>/mcp
                  (bearer token from 'torvenex-agent token'). Live tools run in a persistent
                  'torvenex engine' per TIA version (Portal + project stay open between calls);
                  --no-engine runs every live call as a one-shot torvenex.exe child instead.
                  --toolset lists only part of the catalog (comma list; default all; read-only
                  users: explore). Every tool stays callable; find_tool searches all of them.
        doctor    Check TIA Portal / Openness / user group / versions / license (plan, features,
                  expiry, grace) / MCP clients and, when the website answers within a few seconds, updates.
        init      First-run wizard: doctor, license key, client registration.
                  --demo builds a sample workspace (no TIA Portal needed) and registers it as
                  the 'jalrolin-demo' server.
        setup     Register JalroLin in AI clients: claude (Desktop), cursor, vscode, claude-code,
                  windsurf (Devin Desktop), cline, codex, gemini, opencode, copilot (CLI). Default
                  claude,cursor,vscode; --all = every client installed for this user. Where the
                  client has a file rule for one server, setup also lets JalroLin's tools run
                  without asking (claude-code, windsurf, codex, gemini, opencode; cursor only into
                  an allowlist you already keep); otherwise it prints what to choose once.
                  --remove deletes the entry and that rule (--name).
        analyze   CI front-end: audit / diff / verify on caches or export folders, as SARIF,
                  JUnit, Markdown or JSON. Exit 0 ok, 1 findings at/above --fail-on, 2 usage.
        support-bundle  Zip doctor output, versions, redacted config, logs and policy for support.
        privacy   Every network endpoint JalroLin can contact (there is no telemetry).
        catalog   Write the MCP tool catalog (name, description, lane, licence class, capability
                  status, input schema) as deterministic JSON; tools/capabilities.py renders the docs.
        license   JalroLin needs an active license (EUR 99.99/month or EUR 999.99/year): without
                  one every tool refuses with an "activate or buy" message; doctor, init, license
                  and setup still work.
                  trial            starts a time-limited trial licence for this PC (one per email domain and PC).
                  request-offline  air-gapped PC: writes a request file to upload on the website
                                   from any PC with internet; 'import' installs the licence file
                                   you get back (verified offline, bound to this PC, no refresh).
                  A running 'mcp' session refreshes the licence in the background (daily;
                  offline it keeps working until the token expires).
        update    --check compares this version with the latest release on the channel and
                  prints the download link and SHA-256. It never downloads or installs.
        approve   Answers an approval request an MCP call is waiting on (plc_download, in-place
                  restore, write scripts, anything a policy lists in require_confirmation) when
                  the client cannot ask you itself. Shows the plan and asks you to type 'yes';
                  refuses input that is not a terminal. --deny refuses it; --list shows pending ones.
                  Then let the assistant repeat the call with the same arguments.
        policy    show prints the effective policy (machine policy over workspace policy) with the
                  file behind every value; exit 2 when a policy file is invalid. init writes a
                  commented example policy.json into the workspace or, with --machine (elevated
                  prompt; folder restricted to administrators), %ProgramData%\JalroLin. Online tools
                  (plc_download / plc_online / plc_compare_online) run unless a policy sets
                  "allow_online": false; --allow-online writes it true.
                  An existing file is replaced only with --force (a timestamped copy is kept).
        journal   verify checks the hash chain of a workspace journal (who did what, approved by
                  whom); export writes it as JSON lines or --csv. Same as 'torvenex journal'.
        selftest-scripts  The agent half of 'torvenex selftest --live' (C# scripts and the extension
                  pack on the selftest's scratch copy); torvenex runs it, you do not:
                  --part=scripts|extensions --project=<scratch .apXX> --out=<report.json>.

        Long tool calls: Claude Code reads MCP_TOOL_TIMEOUT (ms) from its own environment
        (MCP_TIMEOUT is only the server start-up timeout); Cline, Codex and Gemini CLI get a
        per-server timeout from setup. Logs: %LOCALAPPDATA%\JalroLin\logs (JALROLIN_NO_LOG=1 = off).

        EXIT CODES  0 ok · 1 fatal · 2 warnings/partial · 64 usage (analyze: see above)
        """;

    private static async Task<int> MainAsync(string[] argv)
    {
        // Both cases print the same text, but only an explicit help request counts as success. A
        // bare call returns 64, so a script that calls the agent without a verb sees a usage
        // failure.
        if (argv.Length == 0 || argv[0] is "-h" or "--help" or "help") { Console.WriteLine(Help); return argv.Length == 0 ? 64 : 0; }
        var cmd = argv[0];
        // Parsing starts at index 1 so the verb itself is not taken as a positional argument.
        var args = VerbArgs.Parse(argv, 1);
        // The MCP server and setup/doctor keep a rolling log (BOUNDARIES.md §agent).
        if (cmd is "mcp" or "doctor" or "setup" or "init" or "license" or "support-bundle") AgentLog.Start(cmd);
        // Every case returns, so the verb alone decides the exit code. Unknown verbs fall through
        // to the default and get 64.
        switch (cmd)
        {
            case "mcp": return await Mcp(args);
            case "doctor": return Doctor(Console.Out);
            case "setup": return Setup(args, Console.Out);
            case "init": return await Init(args, Console.In, Console.Out);
            case "license": return await LicenseCommands.License(args, Console.Out);
            case "update": return await LicenseCommands.Update(args, Console.Out);
            // Of the verbs dispatched here, only analyze is gated on the licence. The tool-level
            // refusal for mcp happens later, through the LicenseProvider set in BuildHost.
            case "analyze":
                // Licence gate before reading any input.
                var analyzeLicence = new LicenseManager().Evaluate();
                // An inactive licence stops the command with exit 1 before Analyze reads any cache
                // or export folder.
                if (!analyzeLicence.IsActive)
                {
                    Console.Error.WriteLine("torvenex-agent: " + LicensePolicy.NoLicenseMessage("analyze", analyzeLicence));
                    return 1;
                }
                return Analyze.AnalyzeCommand.Run(args, Console.Out, Console.Error);
            case "support-bundle":
                return SupportBundleCommand(args, Console.Out);
            case "privacy":
                Console.Out.Write(PrivacyReport.Render());
                return 0;
            case "catalog":
                return Catalog(args);
            case "approve":
                // stdin being redirected marks the call as non-interactive. Approve then refuses
                // to approve, so a process that pipes input cannot answer 'yes' on a person's
                // behalf.
                return Approve(args, Console.In, Console.Out, interactive: !Console.IsInputRedirected);
            case "journal":
                return new Torvenex.Verbs.JournalVerb().Run(args, Console.Out);
            case "policy":
                return PolicyCommands.Run(args, Console.Out);
            case "selftest-scripts":
                return AgentSelftest.Command(args, Console.Out);
            case "token":
                // Prints the bearer token used by HTTP mode. With --rotate, EnsureToken gets true;
                // without it, the same call is made with false, as the HTTP paths do, to reuse the
                // existing token.
                Console.WriteLine(AgentConfig.EnsureToken(args.HasFlag("rotate")));
                return 0;
            case "version": case "--version": Console.WriteLine("torvenex-agent " + ProductInfo.Version); return 0;
            default: Console.Error.WriteLine($"torvenex-agent: unknown command '{cmd}'. Try --help."); return 64;
        }
    }

    private static int Catalog(VerbArgs a)
    {
        var json = CatalogJson();
        var @out = a.GetString("out");
        // An empty --out value is treated like no --out, and the catalog goes to stdout.
        if (string.IsNullOrEmpty(@out)) Console.Out.Write(json);
        else File.WriteAllText(@out, json, new System.Text.UTF8Encoding(false));
        return 0;
    }

    /// <summary>Licence class of a tool as the catalog shows it: "free" as read, "paid" as
    /// write, any other class as LicensePolicy names it.</summary>
    internal static string CatalogLicenceClass(string tool)
    {
        // The catalog renames LicensePolicy's two main classes. For example, a tool classified
        // "free" is listed with license "read", and "paid" becomes "write". Any other class string
        // passes through unchanged.
        var cls = LicensePolicy.Classify(tool);
        return cls switch { "free" => "read", "paid" => "write", _ => cls };
    }

    /// <summary>Deterministic JSON catalog of the MCP tools: name, description, inputSchema,
    /// annotations and each tool's lane / licence class / capability status. Same input, same bytes.</summary>
    internal static string CatalogJson()
    {
        // The registry may be null, in which case every tool's "status" field is written as null
        // instead of failing.
        var registry = CapabilityRegistry.LoadEmbedded();
        var tools = new JArray();
        // One JSON object per tool definition, in the order AllToolDefinitions returns them.
        // Nothing here sorts them, so byte-for-byte determinism depends on that order staying
        // fixed.
        foreach (var def in new McpVerb().AllToolDefinitions(registry))
        {
            // The name is cast with the null-forgiving operator, so a definition without a name
            // would give a null name and a null lane and licence lookup.
            var name = (string)def["name"]!;
            tools.Add(new JObject
            {
                ["name"] = name,
                ["title"] = def["annotations"]?["title"],
                ["description"] = def["description"],
                ["lane"] = McpVerb.LaneFor(name),
                ["license"] = CatalogLicenceClass(name),
                ["status"] = registry?.StatusForTool(name),
                ["annotations"] = def["annotations"],
                ["inputSchema"] = def["inputSchema"]
            });
        }
        // tool_count is taken from the built array, so it always matches the number of entries in
        // "tools".
        var doc = new JObject { ["schema"] = "jalrolin.mcp-catalog/1", ["tool_count"] = tools.Count, ["tools"] = tools };
        // Replacing CRLF with LF and adding one trailing newline makes the output independent of
        // the platform's line ending. The same definitions therefore give the same bytes
        // everywhere.
        return doc.ToString(Newtonsoft.Json.Formatting.Indented).Replace("\r\n", "\n") + "\n";
    }

    // ---- MCP ----

    internal static string ToolDir => AppContext.BaseDirectory;

    /// <summary>Build an McpHost for the server (also reused by tests without starting one).</summary>
    /// <param name="useEngine">False restores the one-shot torvenex.exe child per live call.</param>
    internal static (McpHost host, EngineRouter router) BuildHost(string cachePath, bool useEngine, int idleMinutes, string? torvenexDir = null, ToolsetSelection? toolsets = null)
    {
        // Defaults to the folder the agent runs from, where the torvenex executable is expected to
        // sit.
        torvenexDir ??= ToolDir;
        var verb = McpVerb.ForCache(cachePath);
        // A single launcher is shared by every EngineClient the router creates, so all engines get
        // the same folder and idle timeout in minutes.
        var launcher = new ProcessEngineLauncher(torvenexDir, idleMinutes);
        var oneShotExe = Path.Combine(torvenexDir, EngineRouter.ProgramFile("torvenex.exe"));
        // The first delegate builds one EngineClient per flavour through the shared launcher. The
        // second is the one-shot torvenex.exe path, used when UseEngine is false.
        var router = new EngineRouter(flavour => new EngineClient(flavour, launcher),
            (a, l) => EngineRouter.RunOneShot(oneShotExe, a, l))
        { UseEngine = useEngine };
        // Wraps each live call to time it and log the verb, the first tuple item as the exit
        // value, and the elapsed seconds. The result is passed through unchanged.
        verb.LiveRunner = (argv, token) =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var result = router.Run(argv, token);
            AgentLog.Info($"live {argv.FirstOrDefault()} exit {result.Item1} in {sw.Elapsed.TotalSeconds:0.0} s");
            return result;
        };
        // ??= keeps a compiler that was already assigned, for example by tests. Only an unset
        // static gets the Roslyn compiler.
        McpVerb.ScriptCompiler ??= new RoslynScriptCompiler();
        // This and the other static assignments in this method are process-wide. Building a second
        // host in the same process points them at the newest router and verb.
        SessionCoordinator.ReleaseProject = router.ReleaseProject;
        // Search queries run on the SQLite index via FTS5; any failure falls back to the substring scan.
        var fts = new FtsSearch();
        // verb.Index is read when each search runs, not when the delegate is created, so an index
        // built after startup is searched too.
        verb.SearchProvider = (text, limit) =>
        {
            try { return fts.Search(verb.Index, text, limit); }
            catch (Exception e) { Console.Error.WriteLine("[search] FTS unavailable, substring scan: " + e.Message); return verb.Index.Search(text, limit); }
        };
        // Static hook: cache queries use CacheQueryRunner.RunJson for every McpVerb in the
        // process.
        McpVerb.CacheQueryRunner = CacheQueryRunner.RunJson;
        // The active workspace is the source for knowledge note discovery. Paths are resolved
        // per call: the workspace a session switches to later must be immediately visible.
        KnowledgePaths.ActiveWorkspace = () => verb.Workspace?.Root;
        var lic = new LicenseManager();
        verb.LicenseProvider = () => lic.Evaluate();      // re-read the token every call (background refresh)
        // The router is returned beside the host because the caller owns it and must dispose it to
        // shut the engines down.
        return (new McpHost(verb, toolsets), router);
    }

    private static async Task<int> Mcp(VerbArgs a)
    {
        // Loaded once here for the workspace and cache fallbacks. The HTTP branch and the warm-up
        // lookup load the config again.
        var config = AgentConfig.Load();
        // The workspace is resolved from --workspace, then --torvenex, then the current folder, then
        // the configured workspace. "how" records which of these won, for the startup line.
        var ws = WorkspaceLocator.Resolve(a.GetString("workspace"), a.GetString("torvenex"), Directory.GetCurrentDirectory(), config.Workspace, out var how);
        // Cache precedence: an explicit --torvenex, then the workspace's cache folder, then the
        // configured cache, then the current folder. The result is never null.
        var cachePath = a.GetString("torvenex") ?? ws?.PathOf("cache") ?? config.CacheDir ?? Directory.GetCurrentDirectory();
        // --toolset wins over JALROLIN_TOOLSET. When both are absent, Parse receives null, which
        // the help documents as "all".
        var toolsets = ToolsetSelection.Parse(a.GetString("toolset") ?? Environment.GetEnvironmentVariable("JALROLIN_TOOLSET"));
        // --no-engine turns off the persistent engines, and --idle-minutes defaults to 15 when
        // absent.
        var (host, router) = BuildHost(cachePath, useEngine: !a.HasFlag("no-engine"), a.GetInt("idle-minutes", 15), toolsets: toolsets);
        // Assigned after BuildHost, which still works because the KnowledgePaths delegate reads
        // verb.Workspace on every call.
        host.Verb.Workspace = ws;
        // Startup lines go to stderr because in stdio mode stdout carries the protocol stream.
        Console.Error.WriteLine(ws == null ? "[torvenex-agent] no workspace (workspace_init creates one)"
            : $"[torvenex-agent] workspace {ws.Root} (via {how})");
        // A separate LicenseManager is evaluated here only to print the licence message. The
        // host's provider evaluates on every call.
        Console.Error.WriteLine($"[torvenex-agent] serving {cachePath}{(host.Verb.Index is null ? " (no cache yet — refresh_scan creates it)" : "")}; " +
            $"{host.ListedTools.Count} of {host.Tools.Count} tools listed (toolset {toolsets}); license: {new LicenseManager().Evaluate().Message}");
        // Warm-up precedence: --warm, then JALROLIN_WARM_PROJECT, then the config. A blank value
        // skips pre-warming.
        var toWarm = a.GetString("warm") ?? Environment.GetEnvironmentVariable("JALROLIN_WARM_PROJECT") ?? AgentConfig.Load().WarmProject;
        // Warm-up is started before serving begins, so the first tool call can find a project
        // already open.
        if (!string.IsNullOrWhiteSpace(toWarm)) router.Prewarm(toWarm);
        // Background licence refresh: a long-running assistant session picks up new features,
        // products and limits without restarting (checks daily; offline keeps working).
        using var refresher = new LicenseRefresher(new LicenseManager(), null, m => Console.Error.WriteLine("[license] " + m)).Start();
        // Disposing the router when serving ends shuts down its engines. The refresher is a using
        // declaration earlier in the method, so it is disposed after this block.
        using (router)
        {
            if (a.HasFlag("http"))
            {
                var cfg = AgentConfig.Load();
                // --port wins; otherwise the configured HTTP port is used. Setup builds the same
                // URL from the same two sources.
                var port = a.GetInt("port", cfg.HttpPort);
                // false means an existing token is reused, so clients registered with it keep
                // working across restarts.
                var token = AgentConfig.EnsureToken(false);
                var web = host.BuildHttp(port, token);
                Console.Error.WriteLine($"[torvenex-agent] HTTP MCP on http://127.0.0.1:{port}/mcp (Authorization: Bearer <torvenex-agent token>)");
                await web.RunAsync();
            }
            else
            {
                await host.RunStdioAsync();
            }
        }
        // Reached only when serving ends without an exception, so a normal shutdown exits 0.
        return 0;
    }

    /// <summary>'torvenex-agent approve &lt;id&gt;' — the out-of-band confirm channel for MCP clients
    /// that cannot answer an elicitation. Shows the pending request's plan plainly, and writes
    /// the decision that lets the caller's next equal call through. Refuses input that is not a
    /// terminal.</summary>
    internal static int Approve(VerbArgs a, TextReader input, TextWriter o, bool interactive, ApprovalStore? store = null)
    {
        // The default store is created only when none is passed, which lets tests supply their
        // own.
        store ??= new ApprovalStore();
        if (a.HasFlag("list"))
        {
            // Pending means the store has no decision recorded for the request yet, whether
            // approve or deny.
            var pending = store.All().Where(r => store.DecisionFor(r) == null).ToList();
            if (pending.Count == 0) { o.WriteLine("No approval requests are waiting."); return 0; }
            // Every line is passed through ApprovalPrompt.Printable because tool names and reasons
            // come from the requesting call, not from this terminal.
            foreach (var r in pending)
                o.WriteLine(ApprovalPrompt.Printable(
                    $"{r.Id}  {r.Tool,-20} requested {r.CreatedUtc.ToLocalTime():HH:mm}, expires {r.ExpiresUtc.ToLocalTime():HH:mm}  {r.Reason}"));
            return 0;
        }
        // Thrown as ArgumentException, so Main prints it and exits 64.
        if (a.Positional.Count == 0) throw new ArgumentException("approve needs a request id, e.g. torvenex-agent approve APR-7K3QX9PM (or --list)");
        // Trimmed and upper-cased before validation, so " apr-7k3qx9pm " is accepted as
        // APR-7K3QX9PM.
        var id = a.Positional[0].Trim().ToUpperInvariant();
        if (!ApprovalStore.IsValidId(id)) throw new ArgumentException($"'{a.Positional[0]}' is not a request id (APR- and 8 letters/digits)");
        // Find returning null covers unknown, used and expired requests alike, so the message
        // names all three.
        if (store.Find(id) is not { } req) { o.WriteLine($"No pending request {id}: unknown, already used, or expired after {ApprovalStore.Lifetime.TotalMinutes:0} min."); return 1; }
        if (store.DecisionFor(req) != null) { o.WriteLine($"Request {id} has already been answered."); return 1; }
        // The header, reason and plan are all requester text, so each goes through Printable
        // before it reaches the terminal.
        o.WriteLine(ApprovalPrompt.Printable($"Approval request {id} — {req.Tool}, requested {req.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm}{FormatRequester(req.RequestedBy)}"));
        o.WriteLine(ApprovalPrompt.Printable(req.Reason));
        o.WriteLine();
        o.WriteLine(ApprovalPrompt.Printable((req.Plan ?? "").TrimEnd()));
        o.WriteLine();
        // The OS user and machine name are recorded with the decision as the approver.
        var who = Environment.UserName; var host = Environment.MachineName;
        // --deny is handled before the interactive check, so a request can be refused even with
        // redirected input. Only approving needs a person at a terminal.
        if (a.HasFlag("deny")) { store.Decide(id, approve: false, who, host); o.WriteLine("Denied. The assistant's next call with these arguments is refused."); return 0; }
        // Exits 64 so the caller sees a usage-level refusal, not a failure of the store.
        if (!interactive) { o.WriteLine("Not approved: 'approve' must be answered by a person at a terminal (input is redirected). Run it yourself in a console window; an assistant must not run it for you."); return 64; }
        o.Write("Type 'yes' to approve exactly this (anything else cancels): ");
        // EOF gives null, which fails the comparison below and cancels.
        var typed = input.ReadLine()?.Trim();
        // Only "yes", ignoring case and surrounding spaces, approves. Cancelling writes nothing,
        // so the request stays pending until it expires.
        if (!string.Equals(typed, "yes", StringComparison.OrdinalIgnoreCase)) { o.WriteLine("Cancelled — nothing approved. (The request stays open until it expires; --deny refuses it.)"); return 1; }
        store.Decide(id, approve: true, who, host);
        // CoversSession picks the message: a session-wide approval points back to the plan for its
        // scope, and otherwise the approval is for one repeat of the same call.
        if (req.CoversSession) o.WriteLine($"Approved by {who}@{host}. The assistant may repeat this call. " +
            $"What else this yes covers is in the plan above, until {req.ExpiresUtc.ToLocalTime():HH:mm}.");
        else o.WriteLine($"Approved by {who}@{host}. The assistant may now repeat the call with the same arguments " +
            $"(single use, until {req.ExpiresUtc.ToLocalTime():HH:mm}).");
        return 0;
    }

    /// <summary>
    /// Example: {"os_user":"u","host":"h","mcp_client":{"name":"c"}} gives " by u@h through c".
    /// Without mcp_client.name the "through" part is dropped, and a null object gives an empty
    /// string.
    /// </summary>
    private static string FormatRequester(JObject? by) => by == null ? ""
        : $" by {by["os_user"]}@{by["host"]}" + (by["mcp_client"]?["name"] is { } c ? $" through {c}" : "");

    // ---- doctor ----

    internal static int Doctor(TextWriter o, bool checkUpdates = true)
    {
        // Checks run in a fixed order: machine checks first, then licence, an optional update
        // check that may contact the network, then client registrations for the "jalrolin" server.
        var checks = JalroLin.Core.Setup.Doctor.Run(new SystemDoctorEnvironment(ToolDir));
        checks.Add(LicenseCommands.LicenseDoctorCheck(new LicenseManager().Evaluate(), DateTimeOffset.UtcNow));
        if (checkUpdates) checks.Add(LicenseCommands.UpdateDoctorCheck(ProductInfo.Version));
        checks.AddRange(JalroLin.Core.Setup.Doctor.ClientChecks(McpClientConfig.Inspect("jalrolin"), "jalrolin"));
        o.Write(JalroLin.Core.Setup.Doctor.Format(checks));
        // The exit code comes from all the checks together. Init reads 2 as warnings and any other
        // non-zero value as errors.
        return JalroLin.Core.Setup.Doctor.ExitCodeFor(checks);
    }

    // ---- setup: register the MCP server in every supported client ----

    internal static int Setup(VerbArgs a, TextWriter o, ClientPaths? paths = null)
    {
        // --name picks the server entry name, so a second registration such as the demo can sit
        // beside the default one.
        var name = a.GetString("name") ?? "jalrolin";
        var dry = a.HasFlag("dry-run");
        // With --all, SelectClients prints a line for each client it skips before any change is
        // made.
        var targets = SelectClients(a, paths, o);

        // Removal returns before any server spec is built, so cache, workspace, toolset and HTTP
        // options have no effect here.
        if (a.HasFlag("remove"))
        {
            foreach (var client in targets)
            {
                // A --config-<client> file given on the command line is used as is.
                var configOverride = a.GetString("config-" + McpClientConfig.Id(client));
                var r = McpClientConfig.Remove(client, name, configOverride, dry, paths);
                // Status word: a change shows as removed or, with --dry-run, "would remove". No
                // change with a note shows as "left unchanged", and no change without a note shows
                // as "not registered".
                o.WriteLine($"{McpClientConfig.DisplayName(client),-14} {(r.Changed ? (dry ? "would remove" : "removed") : r.Note != null ? "left unchanged" : "not registered")} '{name}': {r.Path}");
                if (r.Backup is not null) o.WriteLine($"{"",-14} backup: {r.Backup}");
                if (r.Note is not null) o.WriteLine($"{"",-14} note: {r.Note}");
                // The approval rule is withdrawn even when the entry was not registered. Guarded
                // turns an I/O, access or invalid-operation error into a note for this client
                // only.
                WriteApprovals(Guarded(() => McpClientConfig.DisallowTools(client, name, dry, paths, r.Path)), o, dry, removing: true);
                // Legacy cleanup runs only for the client's default config location, not for a
                // file given with --config-<id>.
                if (configOverride == null) WriteLegacy(Guarded(() => McpClientConfig.CleanLegacy(client, name, dry, paths, r.Path)), o, dry, removed: true);
            }
            return 0;
        }

        var cache = a.GetString("torvenex");
        // Computed even without --torvenex because the HTTP hint at the end prints it. It is only
        // written into the spec when the user chose a cache.
        var path = Path.GetFullPath(cache ?? AgentConfig.Load().CacheDir ?? AgentConfig.DefaultCacheDir());
        // ProcessPath can be null, so the fallback points at the agent's exe in its own folder.
        var exe = Environment.ProcessPath ?? Path.Combine(ToolDir, "torvenex-agent.exe");

        var spec = new McpServerSpec { Name = name, Command = exe };
        spec.Args.Add("mcp");
        // Without --torvenex the server gets no cache argument and picks the workspace by folder when
        // it starts. A full path is written only when the user chose a cache.
        if (cache != null) spec.Args.AddRange(new[] { "--torvenex", path });   // else: per-folder workspace (BOUNDARIES.md §8.2)
        var ws = a.GetString("workspace");
        // Made absolute because the client later launches the server from a folder of its own
        // choosing.
        if (ws != null) spec.Args.AddRange(new[] { "--workspace", Path.GetFullPath(ws) });
        var toolset = a.GetString("toolset");
        // A selection equal to all writes no --toolset argument, since the server already defaults
        // to all.
        if (toolset != null) { var t = ToolsetSelection.Parse(toolset); if (!t.IsAll) spec.Args.AddRange(new[] { "--toolset", t.ToString() }); }
        // For HTTP, the spec carries the URL and the bearer token on top of the command and
        // arguments. The port comes from --port, else the config, as in Mcp.
        if (a.HasFlag("http"))
        {
            var cfg = AgentConfig.Load();
            spec.HttpUrl = $"http://127.0.0.1:{a.GetInt("port", cfg.HttpPort)}/mcp";
            spec.BearerToken = AgentConfig.EnsureToken(false);
        }

        foreach (var client in targets)
        {
            var configOverride = a.GetString("config-" + McpClientConfig.Id(client));
            var r = McpClientConfig.Apply(client, spec, configOverride, dry, paths);
            // Apply reports whether the file changed. A registration that already matches is left
            // as is and reported "already up to date".
            o.WriteLine($"{McpClientConfig.DisplayName(client),-14} {(r.Changed ? (dry ? "would update" : "updated") : "already up to date")}: {r.Path}");
            if (r.Backup is not null) o.WriteLine($"{"",-14} backup: {r.Backup}");
            if (r.Note is not null) o.WriteLine($"{"",-14} note: {r.Note}");
            // Only one client gets the extra line of timeout advice.
            if (client == McpClient.ClaudeCode) o.WriteLine($"{"",-14} long calls: {McpClientConfig.TimeoutAdvice(client)}");
            WriteApprovals(Guarded(() => McpClientConfig.AllowTools(client, name, dry, paths, r.Path)), o, dry, removing: false);
            // For one client the legacy step is reported as a removal of the old entry, not as an
            // update.
            if (configOverride == null) WriteLegacy(Guarded(() => McpClientConfig.SyncLegacy(client, spec, dry, paths, r.Path)), o, dry, removed: client == McpClient.Windsurf);
        }
        // The HTTP hint reuses the absolute cache path so the printed command matches what was
        // registered.
        if (spec.HttpUrl != null)
            o.WriteLine($"\nHTTP clients need the agent running: torvenex-agent mcp --http --torvenex \"{path}\"");
        // An empty target list skips the restart hint, since nothing was written.
        if (targets.Count > 0) o.WriteLine("Restart the client(s) to load the server.");
        return 0;
    }

    /// <summary>Tells what the client's own approval rule did — it is what lets JalroLin's
    /// tools run without asking every time. Clients without such a rule leave the
    /// Note message in its place.</summary>
    private static void WriteApprovals(SetupResult r, TextWriter o, bool dry, bool removing)
    {
        // A null result is ignored.
        if (r == null) return;
        // Example: with --dry-run while removing, the line reads "approvals: would remove the rule
        // from <path>". Without --dry-run while adding, it reads "approvals: updated <path>".
        if (r.Path != null && r.Changed)
            o.WriteLine($"{"",-14} approvals: {(dry ? "would " : "")}{(removing ? (dry ? "remove the rule from" : "rule removed from") : (dry ? "update" : "updated"))} {r.Path}");
        else if (r.Path != null && !removing && r.Note == null)
            o.WriteLine($"{"",-14} approvals: already set in {r.Path}");
        if (r.Backup is not null) o.WriteLine($"{"",-14} backup: {r.Backup}");
        if (r.Note is not null) o.WriteLine($"{"",-14} approvals: {r.Note}");
    }

    /// <summary>One client's approval steps must not abort setup or Init.</summary>
    private static SetupResult Guarded(Func<SetupResult> step)
    {
        // Only IOException, UnauthorizedAccessException and InvalidOperationException are turned
        // into a note. Any other exception still reaches the caller.
        try { return step(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        { return new SetupResult { Note = e.Message }; }
    }

    private static void WriteLegacy(SetupResult r, TextWriter o, bool dry, bool removed)
    {
        if (r == null) return;
        // removed picks the wording: removal text for --remove and for the one client whose legacy
        // sync removes, update text otherwise, each with a dry-run form.
        if (r.Changed) o.WriteLine($"{"",-14} {(removed ? (dry ? "would remove the old entry from" : "removed the old entry from") : (dry ? "would update the old entry in" : "updated the old entry in"))} {r.Path}");
        if (r.Backup is not null) o.WriteLine($"{"",-14} backup: {r.Backup}");
        if (r.Note is not null) o.WriteLine($"{"",-14} note: {r.Note}");
    }

    internal static List<McpClient> SelectClients(VerbArgs a, ClientPaths? paths, TextWriter o)
    {
        // The literal value "true" is treated like no list, so the choice falls through to --all
        // or the defaults.
        var list = a.GetString("client");
        if (list is not null && list != "true")
            return list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                       .Select(McpClientConfig.Parse).Distinct().ToList();
        // Without --client or --all, the fixed default client list is used whether or not those
        // clients are installed.
        if (!a.HasFlag("all")) return McpClientConfig.DefaultClients.ToList();
        var found = new List<McpClient>();
        foreach (var c in McpClientConfig.AllClients)
        {
            // A --config-<id> override counts as installed, so an explicit file is written even
            // where the client is not detected.
            if (McpClientConfig.IsInstalled(c, paths) || a.GetString("config-" + McpClientConfig.Id(c)) != null) found.Add(c);
            else o.WriteLine($"{McpClientConfig.DisplayName(c),-14} not found for this user (skipped; --client {McpClientConfig.Id(c)} writes it anyway)");
        }
        // An empty list is still returned. Setup then writes nothing and exits 0 after printing
        // this hint.
        if (found.Count == 0)
            o.WriteLine("No supported AI client found. Name one: --client " + string.Join(",", McpClientConfig.AllClients.Select(McpClientConfig.Id)));
        return found;
    }

    // ---- init: first-run wizard ----

    internal static async Task<int> Init(VerbArgs a, TextReader input, TextWriter o, LicenseManager? m = null, string? configPath = null)
    {
        // --demo takes its own path and skips the doctor and licence steps entirely.
        if (a.HasFlag("demo")) return InitDemo(a, o);
        // Prompts are shown only when stdin is a terminal and --non-interactive is absent.
        var interactive = !a.HasFlag("non-interactive") && !Console.IsInputRedirected;
        o.WriteLine("JalroLin first-run setup");
        o.WriteLine("=======================");

        o.WriteLine();
        o.WriteLine("1/3  Checking this PC");
        int doctorCode;
        // A crash in the doctor is reported and counted as code 1, so the wizard still goes on to
        // the licence and client steps.
        try { doctorCode = Doctor(o, checkUpdates: false); }
        catch (Exception e) { o.WriteLine("  doctor failed: " + e.Message); doctorCode = 1; }

        o.WriteLine();
        o.WriteLine("2/3  License");
        m ??= new LicenseManager();
        var key = a.GetString("license-key");
        // A key given on the command line skips the check. Without one, the prompt appears only
        // when the licence is inactive and the session is interactive.
        if (key is null)
        {
            var state = m.Evaluate();
            if (state.IsActive) o.WriteLine("  Already licensed: " + state.Message);
            else if (interactive)
            {
                o.Write("  Paste your license key (or press Enter to skip): ");
                key = input.ReadLine()?.Trim();
            }
        }
        // --dry-run never activates, even with a key. Pressing Enter at the prompt gives an empty
        // key and also ends up in the else branch.
        if (!string.IsNullOrWhiteSpace(key) && !a.HasFlag("dry-run"))
        {
            // Activation errors are printed, not thrown, so init still registers clients when the
            // server cannot be reached.
            try { var st = await m.ActivateAsync(key!.Trim(), a.GetString("server")); o.WriteLine("  " + st.Message); }
            catch (Exception e) { o.WriteLine($"  Activation failed ({e.Message}). The tools refuse until a license is active; retry with: torvenex-agent license activate <KEY>"); }
        }
        else
        {
            var state = m.Evaluate();
            // An active licence is only reported again here under --dry-run, because the non-dry
            // path already printed "Already licensed" above.
            if (state.IsActive) { if (a.HasFlag("dry-run")) o.WriteLine("  Licensed: " + state.Message); }
            else o.WriteLine("  No license yet: the tools refuse until one is active. Activate a key with: torvenex-agent license activate <key> — or buy a license (EUR 99.99/month or EUR 999.99/year) at https://shop.example/#pricing.");
        }

        o.WriteLine();
        o.WriteLine("3/3  AI clients");
        // Precedence: --torvenex, then the configured cache, then the default folder. The result
        // is made absolute before it is saved.
        var cache = Path.GetFullPath(a.GetString("torvenex") ?? AgentConfig.Load(configPath).CacheDir ?? AgentConfig.DefaultCacheDir());
        // --dry-run neither creates the folder nor saves the config, but the path is still
        // printed.
        if (!a.HasFlag("dry-run"))
        {
            Directory.CreateDirectory(cache);
            var cfg = AgentConfig.Load(configPath); cfg.CacheDir = cache; cfg.Save(configPath);
        }
        o.WriteLine("  Export cache: " + cache);
        if (a.HasFlag("skip-setup")) o.WriteLine("  Skipped client registration (--skip-setup).");
        else Setup(VerbArgs.Parse(SetupPassThrough(a).ToArray(), 0), o);

        o.WriteLine();
        o.WriteLine("Done. Ask your assistant: \"export my TIA project and list its blocks\".");
        // init returns 0 whatever the doctor said. Code 2 is reported as warnings and any other
        // non-zero code as errors.
        if (doctorCode == 2)
            o.WriteLine("Doctor reported warnings above (marked WARN). JalroLin runs; review them, then re-check with: torvenex-agent doctor");
        else if (doctorCode != 0)
            o.WriteLine("Doctor found errors above (marked FAIL) that stop JalroLin from reaching TIA Portal. Fix them, then run: torvenex-agent doctor");
        return 0;
    }

    /// <summary>Re-serialises the client-selection flags init received, for setup's parser.</summary>
    private static List<string> SetupPassThrough(VerbArgs a)
    {
        // Example: init --client a --all --dry-run gives ["--client=a", "--all", "--dry-run"].
        // --name, --workspace and --torvenex are not passed on.
        var args = new List<string>();
        foreach (var key in new[] { "client", "toolset" })
        {
            var value = a.GetString(key);
            // Values of "true" are dropped so a bare flag is not passed on as a client or toolset
            // name.
            if (value != null && value != "true") args.Add($"--{key}={value}");
        }
        foreach (var c in McpClientConfig.AllClients)
        {
            var p = a.GetString("config-" + McpClientConfig.Id(c));
            if (p != null) args.Add($"--config-{McpClientConfig.Id(c)}={p}");
        }
        if (a.HasFlag("all")) args.Add("--all");
        if (a.HasFlag("dry-run")) args.Add("--dry-run");
        return args;
    }

    /// <summary>'torvenex-agent init --demo': no TIA Portal needed. Builds a sample workspace from
    /// bundled TIA Export samples and (when a client is found) registers it as 'jalrolin-demo'.</summary>
    internal static int InitDemo(VerbArgs a, TextWriter o, ClientPaths? paths = null)
    {
        o.WriteLine("JalroLin demo (no TIA Portal needed)");
        o.WriteLine("===================================");
        o.WriteLine();
        o.WriteLine("1/2  Demo workspace");
        // --samples overrides the location next to the agent. Null means neither place had the
        // bundled samples, and the demo stops with 1.
        var samples = DemoWorkspace.FindSamples(ToolDir, a.GetString("samples"));
        if (samples is null)
        {
            o.WriteLine("  The bundled sample was not found beside torvenex-agent (samples folder). Reinstall JalroLin or pass --samples <folder>.");
            return 1;
        }
        // --dir overrides DemoWorkspace's default folder, and the result is made absolute because
        // it is also passed to Setup as --workspace.
        var root = Path.GetFullPath(a.GetString("dir") ?? DemoWorkspace.DefaultRoot());
        if (a.HasFlag("dry-run")) o.WriteLine("  would build " + root + " from " + Path.GetDirectoryName(samples.Exports));
        else
        {
            DemoWorkspace.Result built;
            // Only IOException is caught, reported as a folder still in use. Other errors from
            // Build go up to Main.
            try { built = DemoWorkspace.Build(root, samples); }
            catch (IOException e)
            {
                o.WriteLine("  Could not rebuild " + root + " (" + e.Message + "). Close the AI client that uses 'jalrolin-demo', then run this again.");
                return 1;
            }
            o.WriteLine("  workspace " + built.Workspace.Root);
            // The PLC count sums every artifact type the scan found.
            o.WriteLine($"  cache     {built.Cache}: {built.Scan.CountsByType.Values.Sum()} PLC artifact(s) on {string.Join(", ", built.Scan.Plcs)}, {built.Scan.HmiArtifactCount} HMI artifact(s), {built.Scan.Failures.Count} scan failure(s)");
            o.WriteLine("  model     " + Path.Combine(built.Workspace.PathOf("model")!, "equipment.json"));
        }

        o.WriteLine();
        o.WriteLine("2/2  AI clients");
        var name = a.GetString("name") ?? "jalrolin-demo";
        if (a.HasFlag("skip-setup")) o.WriteLine("  Skipped client registration (--skip-setup).");
        else
        {
            // Any passed-through toolset is dropped and re-added below, so the demo defaults to
            // explore unless --toolset is given.
            var args = SetupPassThrough(a).Where(x => !x.StartsWith("--toolset=", StringComparison.Ordinal)).ToList();
            args.Add("--name=" + name);
            args.Add("--workspace=" + root);
            args.Add("--toolset=" + (a.GetString("toolset") ?? "explore"));
            // Unlike plain setup, the demo registers in every detected client when no --client is
            // named.
            if (a.GetString("client") == null && !args.Contains("--all")) args.Add("--all");
            Setup(VerbArgs.Parse(args.ToArray(), 0), o, paths);
        }
        o.WriteLine();
        o.WriteLine("Done. Restart your AI client, then ask (server '" + name + "'):");
        foreach (var s in DemoWorkspace.TryAsking) o.WriteLine("  - " + s);
        o.WriteLine("Remove it later: torvenex-agent setup --remove --name " + name + " --all");
        return 0;
    }

    /// <summary>'torvenex-agent support-bundle [--out &lt;zip&gt;]': doctor output, versions, redacted
    /// config+state, recent agent logs and the applied policy in one zip to attach to a support
    /// e-mail. Writes nothing else; licence keys, tokens, e-mails and user names are masked.</summary>
    internal static int SupportBundleCommand(VerbArgs a, TextWriter o)
    {
        // The default file name uses local time to the second, for example
        // jalrolin-support-20250101-093000.zip, in the current folder.
        var path = a.GetString("out") ?? Path.Combine(Directory.GetCurrentDirectory(), $"jalrolin-support-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        // Two delegates supply the bundle's text: the full doctor output, including the update
        // check, and a licence summary.
        var bundle = SupportBundle.ForThisMachine(
            () => { var doctorOut = new StringWriter(); Doctor(doctorOut, checkUpdates: true); return doctorOut.ToString(); },
            () => { var m = new LicenseManager(); var s = m.Evaluate();
                // The plan, seats and paid-until date appear only when claims exist. PeriodEnd is
                // read as Unix seconds and printed as a UTC date.
                return $"Mode:       {s.Mode}\nStatus:     {s.Message}\n" + (s.Claims is { } c ? $"Plan:       {c.Plan}, {c.Seats} seat(s)\nPaid until: {DateTimeOffset.FromUnixTimeSeconds(s.Claims.PeriodEnd):yyyy-MM-dd}\n" : "")
                    + $"Machine:    {m.MachineIdValue}\nFile:       {m.FilePath}\n"; });
        // Write returns the list of files it included, and its count is reported to the user.
        var included = bundle.Write(path);
        o.WriteLine($"Support bundle: {Path.GetFullPath(path)} ({included.Count} files; licence keys, tokens, e-mails and user names masked).");
        o.WriteLine("Nothing was sent. Look inside, then attach it to your support request.");
        return 0;
    }
}
