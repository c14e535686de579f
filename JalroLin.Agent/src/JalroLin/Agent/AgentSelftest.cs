using Newtonsoft.Json.Linq;
using JalroLin.Agent.Scripting;
using JalroLin.Core.Runtime;
using JalroLin.Core.Selftest;
using Torvenex;

namespace JalroLin.Agent;

/// <summary>
/// 'torvenex-agent selftest-scripts': the agent's half of `torvenex selftest --live` (steps 21
/// and 22) on the selftest's scratch copy. The agent compiles, torvenex beside it runs
/// (`torvenex script`), and the outcome goes into the report file the selftest reads back:
/// {"schema":"jalrolin.agent-selftest/1","status":"pass|skip|fail","detail":"..."}.
/// </summary>
internal static class AgentSelftest
{
    internal const string GroupName = "TorvenexSelftest";

    /// <summary>Creates a tag table group when asked; returns whether it was there before.</summary>
    internal const string Probe = """
public static class Script
{
    public static object Run(ScriptContext ctx)
    {
        var groups = Tia.Plcs(ctx).First().TagTableGroup.Groups;
        var had = groups.Find("TorvenexSelftest") != null;
        if ((bool?)ctx.Arg("create") == true && !had) groups.Create("TorvenexSelftest");
        return had;
    }
}
""";

    internal static int Command(VerbArgs a, TextWriter o)
    {
        string? part = a.GetString("part"), project = a.GetString("project"), report = a.GetString("out");
        if (part is not ("scripts" or "extensions") || string.IsNullOrEmpty(project) || string.IsNullOrEmpty(report))
            throw new ArgumentException("usage: torvenex-agent selftest-scripts --part=scripts|extensions --project=<scratch .apXX> --out=<json>");
        var work = Directory.CreateTempSubdirectory("jalrolin-agent-selftest-").FullName;
        string status, detail;
        try
        {
            var proj = Path.GetFullPath(project);
            var tia = ProjectLifecycle.VersionOfProject(proj) ?? throw new ArgumentException(project + " is not a TIA project (.apXX)");
            (status, detail) = part == "scripts" ? Scripts(proj, tia, work) : Extensions(proj, tia, work);
        }
        catch (Exception e) when (e is not ArgumentException) { (status, detail) = ("fail", e.Message); }
        finally { try { Directory.Delete(work, true); } catch (IOException) { } }
        File.WriteAllText(report, new JObject
        {
            ["schema"] = SelftestRunner.AgentReportSchema, ["status"] = status, ["detail"] = detail,
        }.ToString());
        o.WriteLine($"selftest-scripts --part={part}: {status}: {detail}");
        return status == "fail" ? 1 : 0;
    }

    private sealed class StepFailed(string message) : Exception(message);

    /// <summary>Read mode rolls back, write mode commits: the probe creates a tag table group in
    /// each mode, and a read run after each tells whether the project kept it.</summary>
    private static (string, string) Scripts(string project, string tia, string work)
    {
        var dll = Compiled(Probe, tia, "the probe script");
        bool Had(string mode, bool create) => (bool?)Run(project, dll, mode, new JObject { ["create"] = create }, work)["value"] == true;
        if (Had("read", false)) throw new StepFailed($"the scratch project already has a tag table group {GroupName}");
        Had("read", true);
        if (Had("read", false)) throw new StepFailed("read mode kept what the script created (not rolled back)");
        Had("write", true);
        if (!Had("read", false)) throw new StepFailed("write mode did not keep what the script created (not committed)");
        return ("pass", $"Openness {tia}: read mode rolled back, write mode committed ({GroupName})");
    }

    /// <summary>Every built-in C# extension compiles; the read-only ones run with their defaults.</summary>
    private static (string, string) Extensions(string project, string tia, string work)
    {
        var builtin = JalroLin.Scripting.ExtensionLibrary.Load(null).Extensions.Values
            .Where(e => e.Origin == "builtin" && !e.IsCache).OrderBy(e => e.Id, StringComparer.Ordinal).ToList();
        if (builtin.Count == 0) return ("skip", "this build ships no built-in C# extensions");
        var ran = 0;
        foreach (var e in builtin)
        {
            var dll = Compiled(e.Code ?? "", tia, "extension " + e.Id);
            if (e.IsWrite) continue;
            var args = new JObject();
            foreach (var p in (e.Parameters?["properties"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                if (p.Value["default"] is { } d) args[p.Name] = d;
            Run(project, dll, "read", args, work);
            ran++;
        }
        return ("pass", $"Openness {tia}: {builtin.Count} built-in extension(s) compile, {ran} read-only ran");
    }

    private static string Compiled(string code, string tia, string what)
    {
        // The compiler the MCP tools use (set by a test beforehand), else the agent's own.
        var r = (Torvenex.Verbs.McpVerb.ScriptCompiler ??= new RoslynScriptCompiler()).Compile(code, tia);
        if (!r.Ok)
            throw new StepFailed($"{what} does not compile for Openness {tia}: " +
                string.Join("; ", r.Diagnostics.Where(d => d.Severity == "error").Select(d => $"{d.Id} {d.Line}:{d.Column} {d.Message}").Concat(r.Denied)));
        return r.AssemblyPath;
    }

    /// <summary>One `torvenex script` run; returns its result file.</summary>
    private static JObject Run(string project, string dll, string mode, JObject args, string work)
    {
        var argsFile = Path.Combine(work, "args.json");
        var resultFile = Path.Combine(work, "result.json");
        File.WriteAllText(argsFile, args.ToString());
        File.Delete(resultFile);
        var (exit, output) = EngineRouter.RunOneShot(Path.Combine(Program.ToolDir, EngineRouter.ProgramFile("torvenex.exe")),
            new[] { "script", project, "--assembly=" + dll, "--mode=" + mode, "--args-file=" + argsFile, "--result-file=" + resultFile }, null);
        if (exit != 0 || !File.Exists(resultFile))
            throw new StepFailed($"torvenex script --mode={mode} exit {exit}: {output.Trim()}");
        return JObject.Parse(File.ReadAllText(resultFile));
    }
}
