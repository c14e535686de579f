/*
 * Runs OpennessVerb through StandIn.Run against a project that StandIn.Project builds in a temp
 * folder, then checks the exit code and the JSON result the verb writes. The Openness helper
 * appends --result-file to every call, so its answer is read back from that file. One browse call
 * leaves the flag off so the printed output can be compared with the file. Found paths give 0,
 * missing ones give 1 with refused=true, and a refused write leaves the project file unchanged.
 */
using System.IO;
using JalroLin.Tests.Host;
using Newtonsoft.Json.Linq;
using Torvenex.Verbs;

namespace JalroLin.Tests.Runner;

/// <summary>`torvenex openness` on a stand-in project, as the openness_* MCP tools run it.</summary>
[Collection("Process")]
public sealed class OpennessVerbTests : IDisposable
{
    /// <summary>
    /// Temp folder that holds the project and result.json, and is deleted in Dispose.
    /// </summary>
    readonly TempDir _dir = new();

    /// <summary>
    /// xUnit builds a new instance for each test, so StandIn.Install runs before every test.
    /// </summary>
    public OpennessVerbTests() => StandIn.Install();

    public void Dispose() => _dir.Dispose();

    (int Code, JObject Result) Openness(string project, params string[] argv)
    {
        // Every call overwrites the same result.json, so a result has to be parsed before the next
        // call.
        var file = Path.Combine(_dir.Path, "result.json");
        // The project comes first, then the verb's own arguments, then --result-file last; for
        // example project, get, --path=... becomes [project, get, --path=...,
        // --result-file=.../result.json].
        var r = StandIn.Run(new OpennessVerb(), new[] { project }.Concat(argv).Append("--result-file=" + file).ToArray());
        return (r.Code, JObject.Parse(File.ReadAllText(file)));
    }

    [Fact]
    public void Browse_and_get_read_the_project()
    {
        var project = StandIn.Project(_dir.Path);
        var browse = Openness(project, "browse", "--path=plc:", "--depth=1");
        Assert.Equal(0, browse.Code);
        Assert.True((bool)browse.Result["ok"]!);
        Assert.Contains("BlockGroup", browse.Result.ToString());
        // Without --result-file the answer goes to the output.
        var printed = StandIn.Run(new OpennessVerb(), project, "browse", "--path=plc:", "--depth=1");
        Assert.Equal(0, printed.Code);
        // The printed text must contain the file's JSON exactly as JObject.ToString renders it, so
        // both ways of answering carry the same content.
        Assert.Contains(browse.Result.ToString(), printed.Out);

        // The path names the plc: root, device PLC_1, the Blocks entry keyed "FC_Fill" and @Name
        // for one attribute, and the attribute comes back under "value".
        var get = Openness(project, "get", "--path=plc:PLC_1/BlockGroup/Blocks[\"FC_Fill\"]@Name");
        Assert.Equal(0, get.Code);
        Assert.Equal("FC_Fill", (string)get.Result["value"]!);

        var missing = Openness(project, "get", "--path=plc:PLC_1/BlockGroup/Blocks[\"Nope\"]@Name");
        // A block that does not exist gives exit 1 and refused=true instead of throwing.
        Assert.Equal(1, missing.Code);
        Assert.True((bool)missing.Result["refused"]!);
    }

    [Fact]
    public void Setting_a_read_only_attribute_is_refused_and_nothing_is_saved()
    {
        var project = StandIn.Project(_dir.Path);
        // The file is read before the call so the last assertion can show it was not rewritten.
        var before = File.ReadAllText(project);
        var set = Openness(project, "set", "--path=plc:PLC_1/BlockGroup/Blocks[\"FC_Fill\"]@Number", "--value-json=7", "--no-backup");
        Assert.Equal(1, set.Code);
        Assert.True((bool)set.Result["refused"]!);
        Assert.Contains("cannot be written", (string)set.Result["error"]!);
        Assert.Equal(before, File.ReadAllText(project));
    }
}
