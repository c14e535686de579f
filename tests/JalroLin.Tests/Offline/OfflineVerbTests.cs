/*
 * Runs the offline verbs in-process, each on its own TempDir, and checks their exit codes,
 * captured output and the files they write. Scanned writes the sample exports and scans them, and
 * the query and report tests read the cache it leaves. The setup test instead starts the built
 * torvenex as a child process, once through its apphost and once through dotnet. The journal tests
 * build a journal through the Journal class and then edit the file by hand.
 */
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Torvenex;
using Torvenex.Verbs;

namespace JalroLin.Tests.Offline;

/// <summary>The offline verbs, called the way Runner calls them once the licence gate has passed.</summary>
public class OfflineVerbTests
{
    static (int Code, string Out) Run(IVerb verb, params string[] argv)
    {
        var o = new StringWriter();
        int code = verb.Run(VerbArgs.Parse(argv, 0), o);
        return (code, o.ToString());
    }

    /// <summary>
    /// The cache path is composed here rather than reported by the scan; Scan_writes_the_cache
    /// checks that project.json and index.jsonl appear in it.
    /// </summary>
    static string Scanned(TempDir t)
    {
        var exports = Exports.Write(t.Path);
        var cache = Path.Combine(t.Path, ".torvenex");
        Assert.Equal(0, Run(new ScanVerb(), exports, "--quiet").Code);
        return cache;
    }

    [Fact]
    public void Scan_writes_the_cache()
    {
        using var t = new TempDir();
        var cache = Scanned(t);
        Assert.True(File.Exists(Path.Combine(cache, "project.json")));
        var index = File.ReadAllText(Path.Combine(cache, "index.jsonl"));
        Assert.Contains("FC_Fill", index);
        Assert.Contains("Main", index);
    }

    [Fact]
    public void Query_answers_from_the_cache()
    {
        using var t = new TempDir();
        var cache = Scanned(t);
        var writes = Run(new QueryVerb(), "writes", "TankLevel", "--torvenex", cache);
        Assert.Equal(0, writes.Code);
        Assert.Contains("FC_Fill", writes.Out);
        Assert.Contains("Main", Run(new QueryVerb(), "callers", "FC_Fill", "--torvenex", cache).Out);
        // FC_Fill must be absent because Main calls it, as the callers query above confirms, while
        // nothing calls FC_Orphan.
        var dead = Run(new QueryVerb(), "unreachable", "--torvenex", cache).Out;
        Assert.Contains("FC_Orphan", dead);
        Assert.DoesNotContain("FC_Fill", dead);
        Assert.Contains("FC_Orphan", Run(new QueryVerb(), "search", "Orphan", "--torvenex", cache).Out);
    }

    [Fact]
    public void Scl_turns_a_block_into_scl()
    {
        using var t = new TempDir();
        var file = Path.Combine(Exports.Write(t.Path), "PLC_1", "Blocks", "FC_Fill.xml");
        // A network's title stays on the network; the block has none of its own.
        File.WriteAllText(file, Exports.Fill.Replace("</AttributeList></SW.Blocks.CompileUnit>", "</AttributeList><ObjectList><MultilingualText CompositionName=\"Title\"><ObjectList><MultilingualTextItem><AttributeList><Text>Fill it</Text></AttributeList></MultilingualTextItem></ObjectList></MultilingualText></ObjectList></SW.Blocks.CompileUnit>"));
        var r = Run(new SclVerb(), file);
        Assert.Equal(0, r.Code);
        Assert.Contains("// Network 1: Fill it", r.Out);
        Assert.DoesNotContain("// Title:", r.Out);
        Assert.Contains("FUNCTION \"FC_Fill\"", r.Out);
        Assert.Contains("END_FUNCTION", r.Out);
        Assert.Contains("TankLevel", r.Out);
    }

    [Fact]
    public void Scl_lifts_stl_logic_and_arithmetic_with_their_precedence()
    {
        using var t = new TempDir();
        var file = Path.Combine(t.Path, "FC_Stl.xml");
        // Sixteen STL statements in four groups, one per expected assignment below, each wrapped
        // in its own StmText element.
        var stl = string.Concat(new[] { "A a", "O b", "A c", "= q1", "A d", "A e", "NOT", "= q2", "L x", "L y", "+I", "T z", "L x", "L y", ">I", "= q3" }
            .Select(s => "<StmText>" + s + "</StmText>"));
        // The network is spliced into the FC_Orphan export and marked STL, so SclVerb takes the
        // STL path.
        File.WriteAllText(file, Exports.Orphan.Replace("</AttributeList></SW.Blocks.FC>",
            "</AttributeList><ObjectList><SW.Blocks.CompileUnit ID=\"1\"><AttributeList><NetworkSource><StatementList>" + stl
            + "</StatementList></NetworkSource><ProgrammingLanguage>STL</ProgrammingLanguage></AttributeList></SW.Blocks.CompileUnit></ObjectList></SW.Blocks.FC>"));
        var r = Run(new SclVerb(), file);
        Assert.Equal(0, r.Code);
        // A a, O b, A c gives a OR b AND c: O starts an OR term and the following A joins c to
        // that term, and no parentheses are needed since AND binds tighter than OR.
        Assert.Contains("q1 := a OR b AND c;", r.Out);
        // NOT after A d, A e inverts the whole result so far, hence the parentheses.
        Assert.Contains("q2 := NOT (d AND e);", r.Out);
        Assert.Contains("z := (x + y);", r.Out);
        Assert.Contains("q3 := (x > y);", r.Out);

        // TIA exports a statement as an StlStatement of tokens and operand accesses.
        static string Access(string name) => "<Access Scope=\"GlobalVariable\"><Symbol><Component Name=\"" + name + "\" /></Symbol></Access>";
        // The same file is rewritten to the token form: A Start, AN Stop, = Motor must come out as
        // Motor := Start AND NOT Stop.
        File.WriteAllText(file, File.ReadAllText(file).Replace(stl,
            "<StlStatement><StlToken Text=\"A\" />" + Access("Start") + "</StlStatement><StlStatement><StlToken Text=\"AN\" />" + Access("Stop")
            + "</StlStatement><StlStatement><StlToken Text=\"=\" />" + Access("Motor") + "</StlStatement>"));
        Assert.Contains("Motor := Start AND NOT Stop;", Run(new SclVerb(), file).Out);
    }

    [Fact]
    public void Setup_writes_the_running_program_as_the_command()
    {
        using var t = new TempDir();
        // torvenex as built, no agent beside it, started as its apphost and as `dotnet torvenex.dll`.
        var bin = AppContext.BaseDirectory.Replace(Path.Combine("tests", "JalroLin.Tests"), "Torvenex");
        JToken Entry(string file, params string[] first)
        {
            var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true };
            // The caller's arguments come first, so for dotnet the dll path precedes setup.
            foreach (var a in first.Concat(new[] { "setup", "--torvenex", t.Path, "--client", "claude-code" })) psi.ArgumentList.Add(a);
            // CLAUDE_CONFIG_DIR points at the temp folder, so .claude.json is written there and
            // read back below.
            psi.Environment["CLAUDE_CONFIG_DIR"] = t.Path;
            // Standard output is read to the end before WaitForExit so a full pipe cannot stall
            // the child.
            using (var p = Process.Start(psi)!) { p.StandardOutput.ReadToEnd(); p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
            return JObject.Parse(File.ReadAllText(Path.Combine(t.Path, ".claude.json")))["mcpServers"]!["jalrolin"]!;
        }
        var e = Entry(Path.Combine(bin, "torvenex"));
        // Run as its apphost, the written command is the apphost's own path with mcp as the first
        // argument.
        Assert.Equal(Path.Combine(bin, "torvenex"), (string)e["command"]!);
        Assert.Equal("mcp", (string)e["args"]![0]!);
        e = Entry("dotnet", Path.Combine(bin, "torvenex.dll"));
        // Run through dotnet, the command is dotnet and the dll path moves into args ahead of mcp;
        // only the first two args are compared.
        Assert.Equal("dotnet", Path.GetFileName((string)e["command"]!));
        Assert.Equal(new[] { Path.Combine(bin, "torvenex.dll"), "mcp" }, e["args"]!.Take(2).Select(x => (string)x!));
    }

    [Fact]
    public void Report_writes_the_explorer_and_the_markdown_docs()
    {
        using var t = new TempDir();
        var cache = Scanned(t);
        var outDir = Path.Combine(t.Path, "report");
        Assert.Equal(0, Run(new ReportVerb(), "--torvenex", cache, "--out", outDir).Code);
        Assert.Contains("FC_Fill", File.ReadAllText(Path.Combine(outDir, "explorer.html")));
        // Any .md file at any depth under outDir satisfies this.
        Assert.NotEmpty(Directory.GetFiles(outDir, "*.md", SearchOption.AllDirectories));
    }

    [Fact]
    public void Journal_verify_checks_the_hash_chain_and_finds_a_broken_link()
    {
        using var t = new TempDir();
        var path = Path.Combine(t.Path, "journal.jsonl");
        var journal = new JalroLin.Core.Workspace.Journal(path);
        journal.Append("tool_write", new Newtonsoft.Json.Linq.JObject { ["tool"] = "compile_project" });
        journal.Append("tool_write", new Newtonsoft.Json.Linq.JObject { ["tool"] = "import_block" });
        journal.Append("tool_write", new Newtonsoft.Json.Linq.JObject { ["tool"] = "build_from_source" });
        // An untouched three-entry chain must verify with exit code 0.
        Assert.Equal(0, Run(new JournalVerb(), "verify", "--journal", path).Code);

        var lines = File.ReadAllLines(path);
        lines[1] = lines[1].Replace("import_block", "delete_block");
        File.WriteAllLines(path, lines);
        var broken = Run(new JournalVerb(), "verify", "--journal", path, "--json");
        // A broken chain gives exit code 2, and with --json the output parses as an object whose
        // problems array holds exactly one item.
        Assert.Equal(2, broken.Code);
        var problem = Newtonsoft.Json.Linq.JObject.Parse(broken.Out)["problems"]!.Single();
        Assert.Equal(3, (int)problem["line"]!);
    }

    [Fact]
    public void Journal_append_looks_past_a_last_line_whose_seq_is_not_a_number()
    {
        using var t = new TempDir();
        var path = Path.Combine(t.Path, "journal.jsonl");
        new JalroLin.Core.Workspace.Journal(path).Append("tool_write", new JObject { ["tool"] = "compile_project" });
        // A last line whose seq is an object rather than a number.
        File.AppendAllText(path, "{\"seq\":{\"n\":1}}\n");
        var entry = new JalroLin.Core.Workspace.Journal(path).Append("tool_write", new JObject { ["tool"] = "import_block" });
        // Append skips that line and continues from the first entry, so the new seq is 2.
        Assert.Equal(2, (long)entry["seq"]!);
    }
}
