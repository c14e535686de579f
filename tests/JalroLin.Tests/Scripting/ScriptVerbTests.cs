/*
 * Compiles scripts with RoslynScriptCompiler and runs the assembly with ScriptVerb on a StandIn
 * project, reading the JSON result file after each run. A read script runs first, then one delete
 * script runs twice. Without --mode=write it exits 2 and the block's file stays; with it the run
 * commits and the file is gone. Compile fails the test on any diagnostic or denial, so ScriptVerb
 * only ever receives an assembly that built.
 */
using System.IO;
using JalroLin.Agent.Scripting;
using JalroLin.Tests.Host;
using Newtonsoft.Json.Linq;
using Torvenex.Verbs;

namespace JalroLin.Tests.Scripting;

/// <summary>`torvenex script` running what the agent's compiler built, on a stand-in project.</summary>
[Collection("Process")]
public sealed class ScriptVerbTests : IDisposable
{
    readonly TempDir _dir = new();

    public ScriptVerbTests()
    {
        // Both set process-wide state, so both run for every test.
        StandIn.Install();
        ScriptRefs.Install();
    }

    public void Dispose() => _dir.Dispose();

    string Compile(string code)
    {
        // The cache folder sits inside the per-test temp folder and goes away with it.
        var r = new RoslynScriptCompiler(Path.Combine(_dir.Path, "cache")).Compile(code, "V21");
        Assert.True(r.Ok, string.Join("\n", r.Diagnostics.Select(d => d.Message).Concat(r.Denied)));
        return r.AssemblyPath!;
    }

    /// <summary>
    /// RequireWrite comes before Delete, so in read mode the script stops before anything is
    /// removed, which is why the block's file still exists after the refused run.
    /// </summary>
    const string Delete = """
public static class Script
{
    public static object Run(ScriptContext ctx)
    {
        var name = (string)ctx.Require("block");
        ctx.RequireWrite("delete " + name);
        Tia.FindBlock(Tia.Plc(ctx), name).Delete();
        return name;
    }
}
""";

    [Fact]
    public void Read_mode_writes_the_result_and_write_mode_commits_through_the_transaction()
    {
        var project = StandIn.Project(_dir.Path);
        var result = Path.Combine(_dir.Path, "result.json");

        var read = StandIn.Run(new ScriptVerb(), project, "--assembly=" + Compile(ScriptCompilerTests.BlockNames), "--result-file=" + result);
        Assert.Equal(0, read.Code);
        var r = JObject.Parse(File.ReadAllText(result));
        Assert.True((bool)r["ok"]!);
        // The script sorts with OrderBy, so the order is FC_Fill, FC_Orphan, Main.
        Assert.Equal(new[] { "FC_Fill", "FC_Orphan", "Main" }, ((JArray)r["value"]!).Select(v => (string)v!));
        // Even a read run reports transaction=true, with committed=false because nothing was
        // written.
        Assert.True((bool)r["transaction"]!);
        Assert.False((bool)r["committed"]!);
        Assert.Contains(r["log"]!, l => ((string)l!).StartsWith("reading"));

        // The same write script: refused in read mode, committed and saved in write mode.
        var delete = Compile(Delete);
        var args = Path.Combine(_dir.Path, "args.json");
        // Supplies the "block" value that ctx.Require reads.
        File.WriteAllText(args, "{\"block\":\"FC_Orphan\"}");
        // The block's XML file under the project folder; its presence shows whether the delete was
        // saved.
        var orphan = Path.Combine(Path.GetDirectoryName(project)!, "Software", "PLC_1", "Blocks", "FC_Orphan.xml");
        // Read mode refuses with exit 2 and an error that names mode=write.
        Assert.Equal(2, StandIn.Run(new ScriptVerb(), project, "--assembly=" + delete, "--result-file=" + result, "--args-file=" + args).Code);
        Assert.Contains("mode=write", (string)JObject.Parse(File.ReadAllText(result))["error"]!);
        Assert.True(File.Exists(orphan));

        Assert.Equal(0, StandIn.Run(new ScriptVerb(), project, "--assembly=" + delete, "--result-file=" + result, "--args-file=" + args, "--mode=write").Code);
        Assert.True((bool)JObject.Parse(File.ReadAllText(result))["committed"]!);
        Assert.False(File.Exists(orphan));
    }
}
