/*
 * Runs the writing verbs against a project created by Project in a fresh TempDir, passing each
 * verb its argv through Run. Each test checks the exit code, the captured output and the files the
 * verb left beside the project. Several tests then run read verbs such as devices, export, scan
 * and query on the result, to show that the change actually took. The SCL and HMI fixtures below
 * are shared by Source and by the scl-apply and hmi tests. Software builds paths under the
 * project's Software folder, which is where the checks look for blocks, types and external
 * sources.
 */
using System.IO;
using JalroLin.Core.Runtime;
using JalroLin.Services;
using Newtonsoft.Json.Linq;
using Torvenex.Verbs;
using static JalroLin.Tests.Host.StandIn;

namespace JalroLin.Tests.Host;

/// <summary>build, compile, import-block, clean-sources, hmi and scl-apply on a project made by hand for the host stand-in.</summary>
[Collection("Process")]
public class WritingVerbTests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so Install from the static import runs before
    /// each one. The Process collection keeps these tests from running in parallel with the other
    /// tests in that collection.
    /// </summary>
    public WritingVerbTests() => Install();

    /// <summary>
    /// A function with one Int input that caps the global TankLevel at that input. Main calls it,
    /// which is what lets the build test find Main among FC_Drain's callers. scl-apply reuses it as
    /// its valid source, and a variant of it as the refused one.
    /// </summary>
    const string Drain = """
FUNCTION "FC_Drain" : Void
VERSION : 0.1
VAR_INPUT
    Limit : Int;
END_VAR
BEGIN
    IF "TankLevel" > #Limit THEN
        "TankLevel" := #Limit;
    END_IF;
END_FUNCTION
""";

    const string Main = """
ORGANIZATION_BLOCK "Main"
VERSION : 0.1
BEGIN
    "FC_Drain"(Limit := 90);
END_ORGANIZATION_BLOCK
""";

    /// <summary>
    /// One HMI tag, Tank_Level, linked to the controller tag TankLevel. After import, the hmi test
    /// reads that link back through devices --hmi-tag.
    /// </summary>
    const string HmiTag = """
<Document><Hmi.Tag.Tag ID="0"><AttributeList><Name>Tank_Level</Name></AttributeList>
<LinkList><ControllerTag TargetID="@OpenLink"><Name>TankLevel</Name></ControllerTag></LinkList></Hmi.Tag.Tag></Document>
""";

    /// <summary>
    /// Joins the folder that holds the project file with Software and the given parts. For example,
    /// a project at X/P.ap21 with parts PLC_1 and Blocks gives X/Software/PLC_1/Blocks.
    /// </summary>
    static string Software(string project, params string[] parts) =>
        Path.Combine(new[] { Path.GetDirectoryName(project)!, "Software" }.Concat(parts).ToArray());

    /// <summary>A source folder as build takes it: one module, one tag table, two SCL blocks, one HMI tag.</summary>
    static string Source(string root)
    {
        var src = Directory.CreateDirectory(Path.Combine(root, "src")).FullName;
        // One module at position 3 with output start byte 4. The devices check later expects the
        // range %Q4.0-%Q4.7, and the dry run reports the add at position 3.
        File.WriteAllText(Path.Combine(src, "hardware.json"),
            """{ "modules": [ { "articleNumber": "6ES7222-1BF32-0XB0", "name": "DQ_1", "position": 3, "outputStartByte": 4 } ] }""");
        // TagTable comes from the static import and is written under a TagTables subfolder.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(src, "TagTables")).FullName, "Tank.xml"), TagTable);
        File.WriteAllText(Path.Combine(src, "FC_Drain.scl"), Drain);
        File.WriteAllText(Path.Combine(src, "Main.scl"), Main);
        // The folder name HMI_1 is the target that build reports the tag against: "HMI_1: 1 tag(s)
        // imported".
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(src, "HmiTags", "HMI_1")).FullName, "Tank_Level.xml"), HmiTag);
        return src;
    }

    [Fact]
    public void Build_applies_a_source_folder_and_export_then_shows_it()
    {
        using var t = new TempDir();
        var project = Project(t.Path);
        var r = Run(new BuildVerb(), project, Source(t.Path));
        Assert.Equal(0, r.Code);
        Assert.Contains("+ added   DQ_1", r.Out);
        Assert.Contains("FC_Drain.scl -> 1 block(s): FC_Drain", r.Out);
        Assert.Contains("HMI_1: 1 tag(s) imported, 0 failed", r.Out);
        Assert.Contains("Compiled clean", r.Out);
        Assert.False(Directory.Exists(Software(project, "PLC_1", "ExternalSources")));
        // No --no-backup is given here, so build leaves exactly one backup zip next to the
        // project.
        Assert.Single(Directory.GetFiles(t.Path, "Plant_torvenex_backup_*.zip"));

        // The article number is shown regrouped with a space. The address range follows from
        // outputStartByte 4 and covers eight outputs, %Q4.0 to %Q4.7.
        Assert.Contains("DQ_1  [6ES7 222-1BF32-0XB0, FW V2.0, %Q4.0-%Q4.7]", Run(new DevicesVerb(), project).Out);
        var exports = Path.Combine(t.Path, "exports");
        // Round trip: export, scan into a cache, then query the cache. Main's call to FC_Drain
        // must appear both as a CallInfo in the exported Main.xml and as a caller in the query.
        Assert.Equal(0, Run(new ExportVerb(), project, exports).Code);
        Assert.Contains("<CallInfo Name=\"FC_Drain\" BlockType=\"FC\"", File.ReadAllText(Path.Combine(exports, "PLC_1", "Blocks", "Main.xml")));
        Assert.Contains("Tank_Level", File.ReadAllText(Path.Combine(exports, "HMI_1", "HmiTags", "Default tag table.xml")));
        var cache = Path.Combine(t.Path, ".torvenex");
        Run(new ScanVerb(), exports, "--out", cache, "--quiet");
        Assert.Contains("Main", Run(new QueryVerb(), "callers", "FC_Drain", "--torvenex", cache).Out);
    }

    [Fact]
    public void Build_dry_run_prints_the_plan_without_opening_the_project()
    {
        using var t = new TempDir();
        // This project path does not exist, so a zero exit code shows that --dry-run never opens
        // it. Finding no zip shows that no backup was taken either.
        var nowhere = Path.Combine(t.Path, "Missing", "Missing.ap21");
        var r = Run(new BuildVerb(), nowhere, Source(t.Path), "--dry-run");
        Assert.Equal(0, r.Code);
        Assert.Contains("add    : DQ_1 (6ES7222-1BF32-0XB0) at position 3", r.Out);
        Assert.Contains("FUNCTION           FC_Drain", r.Out);
        Assert.Contains("ORGANIZATION_BLOCK Main", r.Out);
        Assert.Empty(Directory.GetFiles(t.Path, "*.zip"));
    }

    [Fact]
    public void Build_deletes_the_blocks_named_and_reports_the_ones_not_there()
    {
        using var t = new TempDir();
        var project = Project(t.Path);
        // With an empty source folder, build only performs the deletions. FC_Orphan is deleted and
        // its file is gone, while the absent FC_Ghost is only reported and the exit code stays 0.
        var empty = Directory.CreateDirectory(Path.Combine(t.Path, "empty")).FullName;
        var r = Run(new BuildVerb(), project, empty, "--delete-blocks", "FC_Orphan,FC_Ghost", "--no-backup");
        Assert.Equal(0, r.Code);
        Assert.Contains("- deleted FC_Orphan", r.Out);
        Assert.Contains("? not found (already gone?) FC_Ghost", r.Out);
        Assert.False(File.Exists(Software(project, "PLC_1", "Blocks", "FC_Orphan.xml")));
    }

    [Fact]
    public void Compile_writes_what_fails_to_the_result_json_and_refuses_an_unknown_block()
    {
        using var t = new TempDir();
        // Adds a device whose runtime item carries Software="Unified" and SoftwareName HMI_U,
        // which gives compile a second target after PLC_1.
        var project = Project(t.Path, projectXml: OnePlc.Replace("</Project>", "<Device Name=\"Panel_U\"><DeviceItem Name=\"RT_U\" PositionNumber=\"1\" Software=\"Unified\" SoftwareName=\"HMI_U\" /></Device></Project>"));
        // FC_Bad is FC_Fill renamed, with Valve in place of TankLevel. The first message in the
        // result JSON must name FC_Bad, network 1 and "Valve".
        File.WriteAllText(Software(project, "PLC_1", "Blocks", "FC_Bad.xml"), Exports.Fill.Replace("FC_Fill", "FC_Bad").Replace("TankLevel", "Valve"));
        // The alarm's raised-state tag Ghost produces the HMI_U message, which the JSON lists
        // last.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Software(project, "HMI_U", "DiscreteAlarms")).FullName, "A1.xml"),
            "<Document><HmiDiscreteAlarm><AttributeList><Name>A1</Name><RaisedStateTag>Ghost</RaisedStateTag></AttributeList></HmiDiscreteAlarm></Document>");
        var json = Path.Combine(t.Path, "compile.json");
        var r = Run(new CompileVerb(), project, "--no-backup", "--result-json=" + json);
        // With both the failing block and the failing alarm in place, compile exits with 2.
        Assert.Equal(2, r.Code);
        Assert.Contains("\"Ghost\"", Run(new CompileVerb(), project, "--no-backup", "--hmi=HMI_U").Out);
        var messages = JObject.Parse(File.ReadAllText(json))["messages"]!;
        Assert.Equal("HMI_U", (string)messages.Last()["target"]!);
        var message = messages.First();
        Assert.Equal("FC_Bad", (string)message["block"]!);
        Assert.Equal(1, (int)message["network"]!);
        Assert.Contains("\"Valve\"", (string)message["text"]!);

        // An unknown --block is not reported through the exit code. The verb throws instead, and
        // the inner TargetResolutionException carries TargetResolver.NotFound.
        var ex = Assert.Throws<TiaOperationException>(() => Run(new CompileVerb(), project, "--no-backup", "--block=FC_Ghost"));
        Assert.Equal(TargetResolver.NotFound, Assert.IsType<TargetResolutionException>(ex.InnerException).Code);
    }

    [Fact]
    public void Import_block_puts_a_type_among_the_types_and_a_block_among_the_blocks()
    {
        using var t = new TempDir();
        var project = Project(t.Path);
        // UDT_Motor sits in the Types/Motors group, so --sibling-of UDT_Motor must place the
        // imported UDT_Valve in that same folder.
        var motors = Directory.CreateDirectory(Software(project, "PLC_1", "Types", "Motors")).FullName;
        File.WriteAllText(Path.Combine(motors, "UDT_Motor.xml"),
            """<Document><SW.Types.PlcStruct ID="0"><AttributeList><Name>UDT_Motor</Name></AttributeList></SW.Types.PlcStruct></Document>""");
        var udt = Path.Combine(t.Path, "UDT_Valve.xml");
        File.WriteAllText(udt, """<Document><SW.Types.PlcStruct ID="0"><AttributeList><Name>UDT_Valve</Name></AttributeList></SW.Types.PlcStruct></Document>""");
        Assert.Equal(0, Run(new ImportBlockVerb(), project, udt, "--sibling-of", "UDT_Motor", "--no-backup").Code);
        Assert.True(File.Exists(Path.Combine(motors, "UDT_Valve.xml")));

        var block = Path.Combine(t.Path, "FC_Fill.xml");
        // Changing 42 to 43 lets the test see that the file left under Blocks holds the imported
        // text.
        File.WriteAllText(block, Exports.Fill.Replace("42", "43"));
        var r = Run(new ImportBlockVerb(), project, block, "--no-backup");
        Assert.Equal(0, r.Code);
        Assert.Contains("Block   : FC_Fill", r.Out);
        Assert.Contains("43", File.ReadAllText(Software(project, "PLC_1", "Blocks", "FC_Fill.xml")));
    }

    [Fact]
    public void Clean_sources_lists_on_a_dry_run_then_removes_the_sources_and_the_xref_cache()
    {
        using var t = new TempDir();
        var project = Project(t.Path);
        // Sets up a leftover source under ExternalSources and an empty XRef.db beside the project.
        // The real run must remove both, while the dry run only counts the source.
        var leftover = Path.Combine(Directory.CreateDirectory(Software(project, "PLC_1", "ExternalSources")).FullName, "Old.scl");
        File.WriteAllText(leftover, Drain);
        var xref = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(project)!, "XRef")).FullName, "XRef.db");
        File.WriteAllText(xref, "");

        Assert.Contains("1 external source(s) would be deleted.", Run(new CleanSourcesVerb(), project, "--dry-run").Out);
        Assert.True(File.Exists(leftover));
        var r = Run(new CleanSourcesVerb(), project, "--no-backup");
        Assert.Equal(0, r.Code);
        Assert.Contains("1 external source(s) deleted.", r.Out);
        Assert.False(File.Exists(leftover));
        Assert.False(File.Exists(xref));
    }

    [Fact]
    public void Hmi_reports_then_adds_a_language_and_imports_tags_one_per_file()
    {
        using var t = new TempDir();
        var project = Project(t.Path);
        // Without options, hmi only reports. It runs in read-only mode and lists en-US among the
        // languages.
        var report = Run(new HmiVerb(), project);
        Assert.Contains("Mode    : read-only", report.Out);
        Assert.Contains("  en-US", report.Out);

        // The folder name is the tag table the files go into, which is why the output reads
        // "Default tag table: 1 imported".
        var table = Directory.CreateDirectory(Path.Combine(t.Path, "tags", "Default tag table")).FullName;
        File.WriteAllText(Path.Combine(table, "Tank_Level.xml"), HmiTag);
        var r = Run(new HmiVerb(), project, "--languages", "de-DE", "--tag-files", Path.Combine(t.Path, "tags"), "--no-backup");
        Assert.Equal(0, r.Code);
        Assert.Contains("1 added", r.Out);
        Assert.Contains("Default tag table: 1 imported, 0 failed", r.Out);
        // The added language is written into the project file itself.
        Assert.Contains("de-DE", File.ReadAllText(project));
        Assert.Contains("ControllerTag = TankLevel", Run(new DevicesVerb(), project, "--hmi-tag", "Tank_Level").Out);
    }

    [Fact]
    public void Scl_apply_applies_a_clean_source_and_refuses_one_the_lint_rejects()
    {
        using var t = new TempDir();
        var project = Project(t.Path);
        var scl = Path.Combine(t.Path, "FC_Drain.scl");
        File.WriteAllText(scl, Drain);
        var json = Path.Combine(t.Path, "apply.json");
        // --group Tank places the block in a group, and the later export shows that group as a
        // Tank subfolder under Blocks.
        var r = Run(new SclApplyVerb(), project, scl, "--group", "Tank", "--result-json=" + json);
        Assert.Equal(0, r.Code);
        Assert.Equal("FC_Drain", (string)JObject.Parse(File.ReadAllText(json))["blocks"]![0]!);
        var exports = Path.Combine(t.Path, "exports");
        Run(new ExportVerb(), project, exports);
        Assert.True(File.Exists(Path.Combine(exports, "PLC_1", "Blocks", "Tank", "FC_Drain.xml")));
        Assert.False(Directory.Exists(Path.Combine(exports, "PLC_1", "ExternalSources")));

        var bad = Path.Combine(t.Path, "FC_Bad.scl");
        // Only the name and VERSION change, to a three-part version. The run exits with 1, the
        // JSON has applied false, and no FC_Bad block exists, so nothing was written.
        File.WriteAllText(bad, Drain.Replace("FC_Drain", "FC_Bad").Replace("VERSION : 0.1", "VERSION : 0.1.2"));
        var refused = Run(new SclApplyVerb(), project, bad, "--result-json=" + json);
        Assert.Equal(1, refused.Code);
        Assert.Contains("REFUSED", refused.Out);
        Assert.False((bool)JObject.Parse(File.ReadAllText(json))["applied"]!);
        Assert.False(File.Exists(Software(project, "PLC_1", "Blocks", "FC_Bad.xml")));
    }
}
