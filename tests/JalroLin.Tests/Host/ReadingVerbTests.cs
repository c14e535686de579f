using System.IO;
using JalroLin.Core.Runtime;
using JalroLin.Services;
using Newtonsoft.Json.Linq;
using Torvenex.Verbs;
using static JalroLin.Tests.Host.StandIn;

namespace JalroLin.Tests.Host;

/// <summary>project, devices and export on a project made by hand for the host stand-in, called the way Runner calls them.</summary>
[Collection("Process")]
public class ReadingVerbTests
{
    public ReadingVerbTests() => Install();

    [Fact]
    public void Project_creates_archives_and_retrieves_a_project()
    {
        using var t = new TempDir();
        var file = Path.Combine(t.Path, "Line", "Line.ap21");
        Assert.Equal(0, Run(new ProjectVerb(), "create", file).Code);
        Assert.True(File.Exists(file));

        var zap = Path.Combine(t.Path, "Line.zap21");
        Assert.Equal(0, Run(new ProjectVerb(), "archive", file, "--out=" + zap).Code);
        var back = Path.Combine(t.Path, "back");
        var retrieved = Run(new ProjectVerb(), "retrieve", zap, "--out-dir=" + back);
        Assert.Equal(0, retrieved.Code);
        var copy = Path.Combine(back, "Line", "Line.ap21");
        Assert.Contains("Retrieved: " + copy, retrieved.Out);
        Assert.Equal(File.ReadAllText(file), File.ReadAllText(copy));
    }

    [Fact]
    public void Devices_prints_the_tree_with_modules_and_addresses()
    {
        using var t = new TempDir();
        var project = Project(t.Path);
        var r = Run(new DevicesVerb(), project);
        Assert.Equal(0, r.Code);
        Assert.Contains("DI_1  [6ES7 521-1BH00-0AB0, FW V2.1, %I0.0-%I1.7]", r.Out);
        Assert.Contains("CPU_1  [6ES7 511-1AK02-0AB0, FW V2.9, PLC: PLC_1]", r.Out);
        Assert.Contains("2 device(s), 4 item(s), 1 PLC target(s), 1 HMI target(s)", r.Out);

        var json = JArray.Parse(Run(new DevicesVerb(), project, "--json").Out);
        Assert.Equal("Station_1", (string)json[0]["Name"]!);
        Assert.Contains("6ES7 222-1BF32-0XB0  V2.0, V1.0", Run(new DevicesVerb(), project, "--catalog", "222-1BF").Out);
    }

    [Fact]
    public void Export_writes_simaticml_and_the_manifest_that_scan_and_query_read()
    {
        using var t = new TempDir();
        var project = Project(t.Path);
        var exports = Path.Combine(t.Path, "exports");
        var r = Run(new ExportVerb(), project, exports);
        Assert.Equal(0, r.Code);
        Assert.Equal(Exports.Fill, File.ReadAllText(Path.Combine(exports, "PLC_1", "Blocks", "FC_Fill.xml")));
        Assert.True(File.Exists(Path.Combine(exports, "PLC_1", "TagTables", "Tank.xml")));
        Assert.True(File.Exists(Path.Combine(exports, "HMI_1", "HmiTags", "Default tag table.xml")));
        var manifest = JObject.Parse(File.ReadAllText(Path.Combine(exports, ".torvenex-export.json")));
        Assert.Equal("Plant.ap21", (string)manifest["project"]!);
        Assert.NotNull(manifest["artifacts"]!["PLC_1/Blocks/Main.xml"]!["modified"]);

        var cache = Path.Combine(t.Path, ".torvenex");
        Assert.Equal(0, Run(new ScanVerb(), exports, "--out", cache, "--quiet").Code);
        Assert.Contains("FC_Fill", Run(new QueryVerb(), "writes", "TankLevel", "--torvenex", cache).Out);
    }

    [Fact]
    public void Incremental_export_keeps_an_unchanged_block_and_removes_a_deleted_one()
    {
        using var t = new TempDir();
        var project = Project(t.Path);
        var exports = Path.Combine(t.Path, "exports");
        Assert.Equal(0, Run(new ExportVerb(), project, exports).Code);
        var main = Path.Combine(exports, "PLC_1", "Blocks", "Main.xml");
        File.SetLastWriteTimeUtc(main, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        File.Delete(Path.Combine(Path.GetDirectoryName(project)!, "Software", "PLC_1", "Blocks", "FC_Orphan.xml"));

        var r = Run(new ExportVerb(), project, exports, "--incremental");
        Assert.Equal(0, r.Code);
        Assert.Contains("Unchanged (kept) 3", r.Out);
        Assert.Contains("PLC_1/Blocks/FC_Orphan.xml", r.Out);
        Assert.False(File.Exists(Path.Combine(exports, "PLC_1", "Blocks", "FC_Orphan.xml")));
        Assert.Equal(new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc), File.GetLastWriteTimeUtc(main));
    }

    [Theory]
    [InlineData(null, TargetResolver.Ambiguous)]
    [InlineData("PLC_9", TargetResolver.NotFound)]
    [InlineData("line2", null)]
    public void A_plc_is_named_by_its_name_or_station_never_guessed(string? plc, string? code)
    {
        using var t = new TempDir();
        var project = Project(t.Path, projectXml: TwoPlcs);
        string Resolve() => OpennessSession.WithProject(project, _ => { }, svc => svc.ResolvePlcName(plc));
        if (code == null)
        {
            Assert.Equal("PLC_B", Resolve());
            return;
        }
        var ex = Assert.Throws<TiaOperationException>(Resolve);
        Assert.Equal(code, Assert.IsType<TargetResolutionException>(ex.InnerException).Code);
        Assert.Contains("PLC_A, PLC_B", ex.Message);
    }

    [Fact]
    public void A_project_of_another_version_is_refused_before_anything_opens()
    {
        using var t = new TempDir();
        var project = Project(t.Path, ".ap19");
        var ex = Assert.Throws<InvalidOperationException>(() => Run(new ExportVerb(), project, Path.Combine(t.Path, "exports")));
        Assert.Contains("V19", ex.Message);
        Assert.Contains("Installed: V21", ex.Message);
        Assert.False(Directory.Exists(Path.Combine(t.Path, "exports")));
    }
}
