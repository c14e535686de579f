/*
 * Compiles C# source with RoslynScriptCompiler after ScriptRefs.Install has pointed it at the
 * reference assemblies, then checks Ok, Diagnostics, Denied, AssemblyPath and TiaVersion. Every
 * test targets "V21" and uses a cache in its own temp folder. BlockNames is shared with
 * ExtensionTests and ScriptVerbTests as a script known to compile.
 */
using System.IO;
using JalroLin.Agent.Scripting;

namespace JalroLin.Tests.Scripting;

/// <summary>The agent's script compiler as script_check and script_run use it: the prelude, the
/// global usings and the guard rail, against the .NET Framework 4.8 references and the host stand-in.</summary>
[Collection("Process")]
public sealed class ScriptCompilerTests : IDisposable
{
    readonly TempDir _cache = new();

    public ScriptCompilerTests() => ScriptRefs.Install();

    public void Dispose() => _cache.Dispose();

    /// <summary>
    /// Uses Select, OrderBy and ToList with no using directive, so it relies on the compiler's
    /// global usings. Script.Run(ScriptContext) is the entry point the compiler looks for.
    /// </summary>
    internal const string BlockNames = """
public static class Script
{
    public static object Run(ScriptContext ctx)
    {
        ctx.Log("reading " + ctx.ProjectPath);
        return Tia.Blocks(Tia.Plc(ctx)).Select(b => b.Name).OrderBy(n => n).ToList();
    }
}
""";

    [Fact]
    public void A_script_that_reads_the_block_names_compiles()
    {
        var r = new RoslynScriptCompiler(_cache.Path).Compile(BlockNames, "V21");
        // The message joins every diagnostic and denial so a failure shows why it failed.
        Assert.True(r.Ok, string.Join("\n", r.Diagnostics.Select(d => d.Message).Concat(r.Denied)));
        Assert.Empty(r.Denied);
        Assert.True(File.Exists(r.AssemblyPath));
        Assert.Equal("V21", r.TiaVersion);
    }

    [Theory]
    [InlineData("System.Diagnostics.Process.Start(\"cmd\");", "process")]
    [InlineData("File.WriteAllText(\"x.txt\", \"x\");", "writ")]
    [InlineData("ctx.Project.Save();", "saves")]
    public void A_script_that_calls_a_denied_api_is_refused_with_the_reason(string statement, string reason)
    {
        // Each statement is wrapped in an otherwise valid Script class, so a refusal can only come
        // from the statement.
        var code = "public static class Script { public static object Run(ScriptContext ctx) { " + statement + " return null; } }";
        var r = new RoslynScriptCompiler(_cache.Path).Compile(code, "V21");
        Assert.False(r.Ok);
        // Reasons are matched as case-insensitive substrings; for example "writ" matches both
        // "write" and "writing".
        Assert.Contains(r.Denied, d => d.Contains(reason, StringComparison.OrdinalIgnoreCase));
        // A refused script gets no assembly path.
        Assert.Null(r.AssemblyPath);
    }

    [Fact]
    public void A_script_without_its_entry_point_is_refused()
    {
        var r = new RoslynScriptCompiler(_cache.Path).Compile("public static class Other { }", "V21");
        Assert.False(r.Ok);
        // A missing Script class is reported as diagnostic TT0001, not as a denial.
        Assert.Contains(r.Diagnostics, d => d.Id == "TT0001" && d.Message.Contains("No class named 'Script'"));
    }
}
