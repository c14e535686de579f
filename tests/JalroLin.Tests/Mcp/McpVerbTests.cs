/*
 * Sends JSON-RPC requests straight to McpVerb.Handle and checks what comes back. The tests cover
 * tool listing, cache answers, paging, live tools whose child verb is replaced through LiveRunner,
 * licence gating, argument errors and the generators. Served scans the Exports fixture into a
 * cache under the temp folder and serves that cache. Rpc numbers each request from _id, and Call
 * wraps a tools/call and returns its result. The licence each call sees is read from _licence
 * through DefaultLicenseOverride at call time; Dispose clears the override and restores the
 * variables changed by Set.
 */
using System.IO;
using JalroLin.Core.Serialization;
using JalroLin.Licensing;
using Newtonsoft.Json.Linq;
using Torvenex.Verbs;

namespace JalroLin.Tests.Mcp;

/// <summary>
/// `torvenex mcp` as the program joins it: JSON-RPC messages through McpVerb.Handle, on a cache
/// the test scanned, with the test's own licence status through DefaultLicenseOverride.
/// </summary>
[Collection("Process")]
public sealed class McpVerbTests : IDisposable
{
    readonly TempDir _dir = new();
    /// <summary>
    /// Values the environment variables had before Set changed them, null when unset, so Dispose
    /// can write them back.
    /// </summary>
    readonly Dictionary<string, string?> _saved = new();
    /// <summary>
    /// The default licence has both features. Tests reassign this field, and the override lambda
    /// picks up the new value on the next call.
    /// </summary>
    LicenseStatus _licence = Licensed("write", "scripts");
    /// <summary>
    /// Request ids count up from 1 within one test, since xUnit creates a new instance for each
    /// test.
    /// </summary>
    int _id;

    public McpVerbTests()
    {
        // No machine policy, no implicit workspace under the user's profile.
        Set("JALROLIN_POLICY", Path.Combine(_dir.Path, "no-policy.json"));
        Set("JALROLIN_WORKSPACES", Path.Combine(_dir.Path, "workspaces"));
        Set("JALROLIN_APPROVALS", Path.Combine(_dir.Path, "approvals"));
        // The lambda reads the field each time rather than capturing its current value.
        McpVerb.DefaultLicenseOverride = () => _licence;
    }

    public void Dispose()
    {
        McpVerb.DefaultLicenseOverride = null;
        foreach (var kv in _saved) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
        _dir.Dispose();
    }

    void Set(string name, string value)
    {
        _saved[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    static LicenseStatus Licensed(params string[] features) => new()
    {
        Mode = LicenseMode.Licensed, Message = "licensed for the test",
        Claims = new LicenseClaims { Plan = "pro", Features = features },
    };

    McpVerb Served()
    {
        var cache = Path.Combine(_dir.Path, ".torvenex");
        ProjectScanner.Scan(Exports.Write(_dir.Path), cache);
        return McpVerb.ForCache(cache);
    }

    /// <summary>
    /// params defaults to an empty object, so every request carries a params member.
    /// </summary>
    JObject Rpc(McpVerb verb, string method, JObject? @params = null)
        => verb.Handle(new JObject { ["jsonrpc"] = "2.0", ["id"] = ++_id, ["method"] = method, ["params"] = @params ?? new JObject() })!;

    /// <summary>
    /// Returns only the result member. For that reason the unknown-tool test reads the error member
    /// through Rpc instead.
    /// </summary>
    JObject Call(McpVerb verb, string tool, JObject arguments)
        => (JObject)Rpc(verb, "tools/call", new JObject { ["name"] = tool, ["arguments"] = arguments })["result"]!;

    /// <summary>
    /// The text of the first content item of a tool result.
    /// </summary>
    static string TextOf(JObject result) => (string)result["content"]![0]!["text"]!;

    [Fact]
    public void Initialize_and_tools_list_name_every_tool_once()
    {
        var verb = Served();
        Assert.Equal("torvenex", (string)Rpc(verb, "initialize")["result"]!["serverInfo"]!["name"]!);
        var names = ((JArray)Rpc(verb, "tools/list")["result"]!["tools"]!).Select(t => (string)t["name"]!).ToList();
        // There are 75 names and as many distinct ones, so no tool is listed twice.
        Assert.Equal(75, names.Count);
        Assert.Equal(names.Count, names.Distinct().Count());
        Assert.Contains("openness_browse", names);
        Assert.Contains("export_project", names);
    }

    [Fact]
    public void A_cache_tool_answers_from_the_scanned_cache()
    {
        var verb = Served();
        var writes = Call(verb, "who_writes_tag", new JObject { ["symbol"] = "TankLevel" });
        // On success the result has no isError member at all.
        Assert.Null(writes["isError"]);
        Assert.Contains("FC_Fill", TextOf(writes));
        Assert.Contains("FC_Orphan", TextOf(Call(verb, "unreachable_blocks", new JObject())));
    }

    [Fact]
    public void Export_docs_writes_one_document_without_links_to_report_pages()
    {
        var exports = Exports.Write(_dir.Path);
        // Adds FB_Tank with a UDT-typed member and a Struct containing Speed, so the docs must
        // render a quoted type and one nested level.
        File.WriteAllText(Path.Combine(exports, "PLC_1", "Blocks", "FB_Tank.xml"), """
<Document><SW.Blocks.FB ID="0"><AttributeList><Interface><Sections xmlns="http://www.siemens.com/automation/Openness/SW/Interface/v5">
<Section Name="Static"><Member Name="Motor" Datatype="&quot;UDT_Motor&quot;" /><Member Name="Setup" Datatype="Struct"><Member Name="Speed" Datatype="Real" /></Member></Section>
</Sections></Interface><Name>FB_Tank</Name><Number>1</Number><ProgrammingLanguage>SCL</ProgrammingLanguage></AttributeList></SW.Blocks.FB></Document>
""");
        var cache = Path.Combine(_dir.Path, ".torvenex");
        ProjectScanner.Scan(exports, cache);
        var file = Path.Combine(_dir.Path, "docs", "plant.md");
        Assert.Null(Call(McpVerb.ForCache(cache), "export_docs", new JObject { ["output_file"] = file })["isError"]);
        var md = File.ReadAllText(file);
        Assert.Contains("| Motor | \"UDT_Motor\" |", md);
        // No link starts with ./, so the single document points at no separate report pages.
        // Nested members are indented with two non-breaking spaces.
        Assert.DoesNotContain("](./", md);
        Assert.Contains("| \u00a0\u00a0Speed | Real |", md);
    }

    [Fact]
    public void A_long_answer_pages_with_continue_id()
    {
        var verb = Served();
        // A 500-character limit cuts the answer short. The first page ends with a continue_id and
        // offset hint, which the second call passes back together with a large max_chars.
        var first = TextOf(Call(verb, "get_block", new JObject { ["name"] = "FC_Fill", ["max_chars"] = 500 }));
        var hint = System.Text.RegularExpressions.Regex.Match(first, @"continue_id=(\S+) offset=(\d+)");
        Assert.True(hint.Success, first);
        var rest = TextOf(Call(verb, "get_block", new JObject
        {
            ["continue_id"] = hint.Groups[1].Value, ["offset"] = int.Parse(hint.Groups[2].Value), ["max_chars"] = 100000,
        }));
        // The closing project-data marker appears only in the last page, which shows that the
        // pages split one answer.
        Assert.Contains("END UNTRUSTED PROJECT DATA", rest);
        Assert.DoesNotContain("END UNTRUSTED PROJECT DATA", first);
    }

    [Fact]
    public void A_live_tool_runs_its_child_verb()
    {
        var verb = Served();
        string[]? ran = null;
        // LiveRunner replaces running the child verb. It records argv and returns a fixed exit
        // code and text.
        verb.LiveRunner = (argv, token) => { ran = argv; return (0, "Exported 3 block(s)."); };
        var project = Path.Combine(_dir.Path, "Line1", "Line1.ap21");
        var result = Call(verb, "export_project", new JObject
        {
            ["project"] = project, ["output_folder"] = Path.Combine(_dir.Path, "out"), ["incremental"] = true,
        });
        Assert.Null(result["isError"]);
        Assert.Contains("Exported 3 block(s).", TextOf(result));
        // incremental true becomes the --incremental flag after the positional project and output
        // folder.
        Assert.Equal(new[] { "export", project, Path.Combine(_dir.Path, "out"), "--incremental" }, ran);

        // A child that fails makes the call an error, with its exit code.
        verb.LiveRunner = (argv, token) => (1, "torvenex compile: the project is locked");
        var failed = Call(verb, "compile_project", new JObject { ["project"] = project });
        Assert.True((bool)failed["isError"]!);
        Assert.Contains("exit 1", TextOf(failed));
    }

    [Fact]
    public void A_write_tool_is_refused_without_the_write_feature_and_without_a_licence()
    {
        var verb = Served();
        var ran = false;
        verb.LiveRunner = (argv, token) => { ran = true; return (0, ""); };
        var args = new JObject { ["project"] = Path.Combine(_dir.Path, "Line1", "Line1.ap21") };

        // A licence without the write feature is enough to make compile_project an error.
        _licence = Licensed("scripts");
        var noWrite = Call(verb, "compile_project", args);
        Assert.True((bool)noWrite["isError"]!);

        _licence = new LicenseStatus { Mode = LicenseMode.Unlicensed, Message = "No license activated." };
        var none = Call(verb, "compile_project", args);
        Assert.True((bool)none["isError"]!);
        Assert.Contains(LicensePolicy.NoLicenseMessage("compile_project", _licence), TextOf(none));
        // Without a licence even a cache tool refuses.
        Assert.True((bool)Call(verb, "project_stats", new JObject())["isError"]!);
        // The runner never ran, so every refusal happened before the child verb.
        Assert.False(ran);
    }

    [Fact]
    public void An_unknown_tool_and_a_missing_argument_give_their_errors()
    {
        var verb = Served();
        // An unknown tool comes back as a JSON-RPC error member. A missing argument instead comes
        // back as a tool result with isError, and that result names the argument.
        var unknown = Rpc(verb, "tools/call", new JObject { ["name"] = "no_such_tool", ["arguments"] = new JObject() });
        Assert.Contains("no_such_tool", (string)unknown["error"]!["message"]!);

        var missing = Call(verb, "get_block", new JObject());
        Assert.True((bool)missing["isError"]!);
        Assert.Contains("name", TextOf(missing));
    }

    [Fact]
    public void The_generators_write_files_from_their_input()
    {
        var verb = Served();
        var equipment = Path.Combine(_dir.Path, "equipment");
        // One pump with three I/O addresses. The generated files must hold FB_Pump and tag names
        // prefixed I_P101_.
        var r = Call(verb, "generate_equipment", new JObject
        {
            ["output_folder"] = equipment,
            ["equipment"] = new JArray(new JObject
            {
                ["kind"] = "pump", ["tag"] = "P101",
                ["io"] = new JObject { ["running"] = "%I0.0", ["thermal"] = "%I0.1", ["run"] = "%Q0.0" },
            }),
        });
        Assert.True(r["isError"] == null, TextOf(r));
        Assert.Contains("FB_Pump", File.ReadAllText(Path.Combine(equipment, "10_FB_Pump.scl")));
        Assert.Contains("I_P101_", string.Concat(Directory.GetFiles(equipment, "*.xml", SearchOption.AllDirectories).Select(File.ReadAllText)));

        var alarms = Path.Combine(_dir.Path, "alarms");
        var a = Call(verb, "generate_alarms", new JObject
        {
            ["output_folder"] = alarms,
            ["alarms"] = new JArray(new JObject { ["name"] = "TankHigh", ["trigger"] = "\"TankLevel\" > 90", ["text"] = new JObject { ["en-US"] = "Tank level high" } }),
        });
        Assert.Null(a["isError"]);
        Assert.Contains("TankHigh", string.Concat(Directory.GetFiles(alarms, "*", SearchOption.AllDirectories).Select(File.ReadAllText)));
    }

    [Fact]
    public void Model_generate_writes_a_relative_out_folder_inside_the_workspace()
    {
        var verb = Served();
        var ws = Path.Combine(_dir.Path, "ws");
        // The workspace made here is where model_generate later resolves its relative out folder.
        Assert.Null(Call(verb, "workspace_init", new JObject { ["folder"] = ws })["isError"]);
        // FindSamples searches from the test binaries' folder, and the sample model's
        // equipment.json becomes the generator's input.
        var samples = JalroLin.Core.Setup.DemoWorkspace.FindSamples(AppContext.BaseDirectory)!;
        Directory.CreateDirectory(Path.Combine(ws, "model"));
        File.Copy(Path.Combine(samples.Model, "equipment.json"), Path.Combine(ws, "model", "equipment.json"));
        // A relative folder named after this temp folder, so it cannot clash with one left under
        // the working directory.
        var outFolder = Path.Combine("build", "line-" + Path.GetFileName(_dir.Path));

        var r = Call(verb, "model_generate", new JObject { ["out"] = outFolder });
        Assert.True(r["isError"] == null, TextOf(r));
        Assert.True(File.Exists(Path.Combine(ws, outFolder, "40_FC_Equipment.scl")));
        // The same relative path resolved against the working directory must not exist, which
        // shows the workspace was the base.
        Assert.False(Directory.Exists(Path.GetFullPath(outFolder)));
    }
}
