using System.IO;
using System.IO.Compression;
using JalroLin.Agent;
using JalroLin.Core.Policy;
using JalroLin.Core.Serialization;
using JalroLin.Core.Setup;
using JalroLin.Core.Workspace;
using JalroLin.Licensing;
using JalroLin.Tests.Host;
using JalroLin.Tests.Scripting;
using Newtonsoft.Json.Linq;
using Torvenex;

namespace JalroLin.Tests.Agent;

/// <summary>
/// torvenex-agent's commands through Program's own entry points (Main, and the internal methods
/// Main calls), with everything they read from the user's profile in a temp folder and no licence.
/// </summary>
[Collection("Process")]
public sealed class AgentCommandTests : IDisposable
{
    readonly AgentEnv _env = new();
    string Tmp => _env.Dir.Path;

    public void Dispose() => _env.Dispose();

    int Main(params string[] argv) => JalroLin.Agent.Program.Main(argv);

    [Fact]
    public void Usage_errors_give_64_and_the_licence_and_policy_commands_run()
    {
        Assert.Equal(64, Main());
        Assert.Contains("torvenex-agent mcp [--torvenex <cache>]", _env.Out.ToString());
        Assert.Equal(64, Main("frobnicate"));
        Assert.Equal(64, Main("approve"));
        Assert.Contains("approve needs a request id", _env.Err.ToString());
        // Status exits 2 while nothing can be written.
        Assert.Equal(2, Main("license", "status"));
        Assert.Contains("No license activated", _env.Out.ToString());
        Assert.Equal(0, Main("policy", "show"));
    }

    [Fact]
    public void Catalog_lists_every_tool_with_its_lane_and_licence_class_the_same_bytes_each_time()
    {
        var file = Path.Combine(Tmp, "catalog.json");
        Assert.Equal(0, Main("catalog", "--out", file));
        var text = File.ReadAllText(file);
        Assert.Equal(text, JalroLin.Agent.Program.CatalogJson());
        var doc = JObject.Parse(text);
        Assert.Equal(75, (int)doc["tool_count"]!);
        var stats = doc["tools"]!.Single(t => (string)t["name"]! == "project_stats");
        Assert.Equal("cache", (string)stats["lane"]!);
        Assert.Equal("read", (string)stats["license"]!);
        Assert.Equal("write", (string)doc["tools"]!.Single(t => (string)t["name"]! == "compile_project")["license"]!);
    }

    [Fact]
    public void Privacy_names_the_licence_server_the_setting_points_at()
    {
        _env.Set("JALROLIN_LICENSE_SERVER", "http://127.0.0.1:5081");
        Assert.Equal(0, Main("privacy"));
        Assert.Contains("NO TELEMETRY", _env.Out.ToString());
        Assert.Contains("overridden now by JALROLIN_LICENSE_SERVER=http://127.0.0.1:5081", _env.Out.ToString());
    }

    [Fact]
    public void Doctor_fails_off_Windows_and_still_reports_the_licence()
    {
        var o = new StringWriter();
        Assert.Equal(1, JalroLin.Agent.Program.Doctor(o, checkUpdates: false));
        Assert.Contains("[FAIL] Operating system", o.ToString());
        Assert.Contains("License: No license activated", o.ToString());
    }

    [Fact]
    public void Setup_dry_run_writes_nothing_and_setup_writes_the_client_entry()
    {
        var paths = new ClientPaths { UserProfile = Path.Combine(Tmp, "home"), AppData = Path.Combine(Tmp, "appdata") };
        var cursor = Path.Combine(Tmp, "home", ".cursor", "mcp.json");
        var args = new[] { "--client", "cursor", "--torvenex", Path.Combine(Tmp, "cache"), "--toolset", "explore" };
        var o = new StringWriter();
        Assert.Equal(0, JalroLin.Agent.Program.Setup(VerbArgs.Parse(args.Append("--dry-run").ToArray(), 0), o, paths));
        Assert.Contains("would update: " + cursor, o.ToString());
        Assert.False(File.Exists(cursor));

        Assert.Equal(0, JalroLin.Agent.Program.Setup(VerbArgs.Parse(args, 0), o, paths));
        var entry = JObject.Parse(File.ReadAllText(cursor))["mcpServers"]!["jalrolin"]!;
        Assert.Equal(new[] { "mcp", "--torvenex", Path.Combine(Tmp, "cache"), "--toolset", "explore" }, entry["args"]!.Select(x => (string)x!));
    }

    [Fact]
    public async Task Init_saves_the_export_cache_and_says_the_tools_need_a_licence()
    {
        var cache = Path.Combine(Tmp, "exports");
        var config = Path.Combine(Tmp, "agent.json");
        var o = new StringWriter();
        var code = await JalroLin.Agent.Program.Init(VerbArgs.Parse(new[] { "--non-interactive", "--skip-setup", "--torvenex", cache }, 0),
            TextReader.Null, o, new LicenseManager(Path.Combine(Tmp, "license.json")), config);
        Assert.Equal(0, code);
        Assert.Contains("No license yet: the tools refuse until one is active", o.ToString());
        Assert.Contains("Doctor found errors above", o.ToString());
        Assert.Equal(cache, AgentConfig.Load(config).CacheDir);
        Assert.True(Directory.Exists(cache));
    }

    [Fact]
    public void Init_demo_builds_the_scanned_sample_workspace()
    {
        var dir = Path.Combine(Tmp, "demo");
        Assert.Equal(0, Main("init", "--demo", "--dir", dir, "--skip-setup"));
        Assert.Contains("PLC artifact(s) on PLC_1", _env.Out.ToString());
        Assert.True(File.Exists(Path.Combine(dir, "exports", ".torvenex", "index.jsonl")));
        Assert.True(File.Exists(Path.Combine(dir, DemoWorkspace.Marker)));
    }

    [Fact]
    public void Analyze_refuses_without_a_licence_and_audits_behind_the_gate()
    {
        var exports = Exports.Write(Tmp);
        Assert.Equal(1, Main("analyze", "audit", "--torvenex", exports));
        Assert.Contains("'analyze' needs an active JalroLin license", _env.Err.ToString());

        // Behind the gate: the command itself, as Main calls it.
        var outDir = Path.Combine(Tmp, "report");
        var code = JalroLin.Agent.Analyze.AnalyzeCommand.Run(
            VerbArgs.Parse(new[] { "audit", "--torvenex", exports, "--format", "sarif,md", "--out", outDir }, 0), new StringWriter(), new StringWriter());
        Assert.Equal(0, code);
        var sarif = JObject.Parse(File.ReadAllText(Directory.GetFiles(outDir, "*.sarif").Single()));
        Assert.NotEmpty((JArray)sarif["runs"]![0]!["tool"]!["driver"]!["rules"]!);
        Assert.StartsWith("### JalroLin audit (base): passed", File.ReadAllText(Directory.GetFiles(outDir, "*.md").Single()));
    }

    [Fact]
    public void Token_is_kept_until_rotated_and_the_support_bundle_masks_it()
    {
        Assert.Equal(0, Main("token"));
        Assert.Equal(0, Main("token"));
        Assert.Equal(0, Main("token", "--rotate"));
        var tokens = _env.Out.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(tokens[0], tokens[1]);
        Assert.NotEqual(tokens[1], tokens[2]);
        Assert.Equal(tokens[2], AgentConfig.Load().HttpToken);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(_env.AgentJson));

        var zip = Path.Combine(Tmp, "bundle.zip");
        Assert.Equal(0, JalroLin.Agent.Program.SupportBundleCommand(VerbArgs.Parse(new[] { "--out", zip }, 0), new StringWriter()));
        using (var archive = ZipFile.OpenRead(zip))
        {
            var names = archive.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("doctor.txt", names);
            Assert.Contains("versions.txt", names);
            var config = new StreamReader(archive.GetEntry("config/agent.json")!.Open()).ReadToEnd();
            Assert.Contains("httpToken", config);
            Assert.DoesNotContain(tokens[2], config);
        }
        // An existing bundle is not overwritten.
        Assert.Equal(1, Main("support-bundle", "--out", zip));
    }

    [Fact]
    public void Approve_lists_pending_requests_denies_and_approves_only_from_a_terminal()
    {
        var store = new ApprovalStore();
        var o = new StringWriter();
        Assert.Equal(0, JalroLin.Agent.Program.Approve(VerbArgs.Parse(new[] { "--list" }, 0), TextReader.Null, o, interactive: false));
        Assert.Contains("No approval requests are waiting.", o.ToString());

        var first = store.Create("plc_download", ApprovalStore.Hash("plc_download", "{}"), "downloads to PLC_1", "1 download PLC_1");
        var second = store.Create("script_run", ApprovalStore.Hash("script_run", "{}"), "a write script", "1 run");
        Assert.Equal(0, JalroLin.Agent.Program.Approve(VerbArgs.Parse(new[] { "--list" }, 0), TextReader.Null, o, interactive: false));
        Assert.Contains(first.Id + "  plc_download", o.ToString());

        // Redirected input may refuse, never approve.
        Assert.Equal(64, JalroLin.Agent.Program.Approve(VerbArgs.Parse(new[] { first.Id }, 0), new StringReader("yes\n"), o, interactive: false));
        Assert.Null(store.DecisionFor(first));
        Assert.Equal(0, JalroLin.Agent.Program.Approve(VerbArgs.Parse(new[] { first.Id, "--deny" }, 0), TextReader.Null, o, interactive: false));
        Assert.False(store.DecisionFor(first)!.Approved);
        Assert.Equal(1, JalroLin.Agent.Program.Approve(VerbArgs.Parse(new[] { first.Id }, 0), new StringReader("yes\n"), o, interactive: true));

        Assert.Equal(1, JalroLin.Agent.Program.Approve(VerbArgs.Parse(new[] { second.Id.ToLowerInvariant() }, 0), new StringReader("no\n"), o, interactive: true));
        Assert.Null(store.DecisionFor(second));
        Assert.Equal(0, JalroLin.Agent.Program.Approve(VerbArgs.Parse(new[] { second.Id }, 0), new StringReader(" YES \n"), o, interactive: true));
        Assert.True(store.DecisionFor(second)!.Approved);
    }

    [Fact]
    public void Journal_verify_passes_an_intact_chain_and_finds_an_edited_line()
    {
        var file = Path.Combine(Tmp, "journal.jsonl");
        var journal = new Journal(file);
        journal.Append("write", new JObject { ["tool"] = "compile_project" });
        journal.Append("write", new JObject { ["tool"] = "export_project" });
        Assert.Equal(0, Main("journal", "verify", "--journal", file));
        File.WriteAllText(file, File.ReadAllText(file).Replace("compile_project", "import_block"));
        Assert.Equal(2, Main("journal", "verify", "--journal", file));
    }

    [Fact]
    public void Selftest_scripts_compiles_its_probe_and_reports_what_torvenex_answered()
    {
        StandIn.Install();
        ScriptRefs.Install();
        _env.Set(JalroLin.Agent.Scripting.RoslynScriptCompiler.CacheEnv, Path.Combine(Tmp, "scripts"));
        var project = StandIn.Project(Tmp);
        var report = Path.Combine(Tmp, "agent-scripts.json");

        // The probe compiles; `torvenex script` then stops at its licence gate, and the report says so.
        Assert.Equal(1, Main("selftest-scripts", "--part=scripts", "--project=" + project, "--out=" + report));
        var r = JObject.Parse(File.ReadAllText(report));
        Assert.Equal("jalrolin.agent-selftest/1", (string)r["schema"]!);
        Assert.Equal("fail", (string)r["status"]!);
        Assert.Contains("'script' needs an active JalroLin license", (string)r["detail"]!);

        // The built-in extension compiles and stops there too.
        Assert.Equal(1, Main("selftest-scripts", "--part=extensions", "--project=" + project, "--out=" + report));
        Assert.Contains("'script' needs an active JalroLin license", (string)JObject.Parse(File.ReadAllText(report))["detail"]!);
        Assert.Equal(64, Main("selftest-scripts", "--part=scripts"));
    }
}
