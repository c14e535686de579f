/*
 * Runs the extension tools through McpVerb.InvokeTool, as an MCP session calls them, with the
 * policy, workspaces and user-extensions settings pointed into a temp folder. The constructor
 * replaces McpVerb's static licence and compiler hooks, and Dispose clears them and puts back the
 * saved environment values, because statics and environment outlive the test. The single test
 * initialises a workspace, saves an extension into it, then lists it, shows it and tries a
 * near-miss id.
 */
using System.IO;
using JalroLin.Agent.Scripting;
using JalroLin.Licensing;
using Newtonsoft.Json.Linq;
using Torvenex.Verbs;

namespace JalroLin.Tests.Scripting;

/// <summary>The extension tools as an MCP session uses them: saved into the workspace, then
/// listed, found and shown.</summary>
[Collection("Process")]
public sealed class ExtensionTests : IDisposable
{
    readonly TempDir _dir = new();
    /// <summary>
    /// Earlier value of each environment variable the constructor overwrites, null where it was
    /// unset, restored in Dispose.
    /// </summary>
    readonly Dictionary<string, string?> _saved = new();

    public ExtensionTests()
    {
        ScriptRefs.Install();
        // Each setting is resolved inside the temp folder; no-policy.json is never created there.
        foreach (var (name, value) in new[] { ("JALROLIN_POLICY", "no-policy.json"), ("JALROLIN_WORKSPACES", "workspaces"), ("JALROLIN_EXTENSIONS_DIR", "user-extensions") })
        {
            _saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, Path.Combine(_dir.Path, value));
        }
        McpVerb.DefaultLicenseOverride = () => new LicenseStatus { Mode = LicenseMode.Licensed, Message = "test" };
        McpVerb.ScriptCompiler = new RoslynScriptCompiler(Path.Combine(_dir.Path, "cache"));
    }

    public void Dispose()
    {
        McpVerb.DefaultLicenseOverride = null;
        McpVerb.ScriptCompiler = null;
        foreach (var kv in _saved) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
        _dir.Dispose();
    }

    /// <summary>
    /// Pulls the text of the first content item out of a tool result.
    /// </summary>
    static string Text(JObject r) => (string)r["content"]![0]!["text"]!;

    [Fact]
    public void An_extension_saved_to_the_workspace_is_listed_and_found()
    {
        var verb = McpVerb.ForCache(Path.Combine(_dir.Path, "no-cache"));
        var ws = Path.Combine(_dir.Path, "ws");
        // A null isError means success. The workspace is created first so the later save lands
        // under ws.
        Assert.Null(verb.InvokeTool("workspace_init", new JObject { ["folder"] = ws })["isError"]);

        var saved = verb.InvokeTool("extension_save", new JObject
        {
            ["id"] = "block_names", ["title"] = "Block names", ["category"] = "blocks",
            ["description"] = "Lists the names of every block of the PLC, sorted.",
            ["code"] = ScriptCompilerTests.BlockNames, ["force_unverified"] = true,
        });
        // On failure the tool's own text becomes the assertion message.
        Assert.True(saved["isError"] == null, Text(saved));
        Assert.True(File.Exists(Path.Combine(ws, "extensions", "block_names", "script.cs")));

        var list = Text(verb.InvokeTool("extension_list", new JObject { ["query"] = "block names" }));
        Assert.Contains("block_names", list);
        Assert.Contains("workspace", list);
        // The built-in one names no origin after its category.
        Assert.Matches(@"- watch_tables_list  \[script/read\] unverified  watch_tables\r?\n", Text(verb.InvokeTool("extension_list", new JObject { ["query"] = "watch tables" })));

        // Showing the saved id returns its source, which contains the Tia.Blocks call from
        // BlockNames.
        var show = Text(verb.InvokeTool("extension_show", new JObject { ["id"] = "block_names" }));
        Assert.Contains("Tia.Blocks", show);
        // A near miss names the extension it probably meant.
        Assert.Contains("block_names", Text(verb.InvokeTool("extension_show", new JObject { ["id"] = "block_name" })));
    }
}
