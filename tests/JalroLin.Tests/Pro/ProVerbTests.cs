using System.IO;
using System.Net.NetworkInformation;
using JalroLin.Core.Generation;
using JalroLin.Core.Runtime;
using Torvenex.Verbs;
using static JalroLin.Tests.Host.StandIn;

namespace JalroLin.Tests.Pro;

/// <summary>The pro actions (OpennessPro) through ProVerb on projects made by hand for the host stand-in.</summary>
[Collection("Process")]
public class ProVerbTests
{
    public ProVerbTests() => Install();

    static (int Code, string Out) Pro(params string[] argv) => Run(new ProVerb(), argv);

    static string Software(string project, params string[] parts) =>
        Path.Combine(new[] { Path.GetDirectoryName(project)!, "Software" }.Concat(parts).ToArray());

    [Fact]
    public void Cax_import_adds_the_stations_of_an_aml_file_and_parks_a_second_copy()
    {
        using var t = new TempDir();
        var project = Project(t.Path);
        var aml = Path.Combine(t.Path, "line2.aml");
        File.WriteAllText(aml, AmlWriter.Write("Plant", new[] { new AmlWriter.Station
        {
            Name = "Line2", CpuOrderNumber = "6ES7 511-1AK02-0AB0", CpuFirmware = "V2.9", CpuName = "PLC_2",
            Modules = { new IoRow { Module = "DQ_1", OrderNumber = "6ES7 522-1BH01-0AB0", Firmware = "V1.1", Slot = 2 } },
        } }));

        var r = Pro("cax-import", project, "--aml", aml, "--no-backup");
        Assert.Equal(0, r.Code);
        Assert.Contains("State: Success  errors 0  warnings 0", r.Out);
        Assert.Contains("Line2: device added with 3 item(s).", r.Out);
        var devices = Run(new DevicesVerb(), project).Out;
        Assert.Contains("DQ_1  [6ES7 522-1BH01-0AB0, FW V1.1, %Q0.0-%Q1.7]", devices);
        Assert.Contains("PLC_2", devices);

        r = Pro("cax-import", project, "--aml", aml, "--no-backup");
        Assert.Equal(0, r.Code);
        Assert.Contains("Line2: the project has this device; the imported one goes to the Parking lot as Line2_1.", r.Out);
        Assert.Contains("The PLC name PLC_2 is taken; the imported PLC is called PLC_2_1.", r.Out);
        Assert.Contains("<Group Name=\"Parking lot\">", File.ReadAllText(project));
    }

    /// <summary>A global library: a block type with a released and a newer version in the given state, and a PLC data type.</summary>
    static string Library(string root, string newer)
    {
        var file = Path.Combine(root, "Valves.al21");
        File.WriteAllText(file, $"""
<Library>
  <Folder Name="Valves">
    <Type Name="FB_Valve">
      <Version Number="1.0.0" State="Released" Default="true"><Document><SW.Blocks.FB ID="0"><AttributeList><Name>FB_Valve</Name><Number>10</Number></AttributeList></SW.Blocks.FB></Document></Version>
      <Version Number="1.1.0" State="{newer}"><Document><SW.Blocks.FB ID="0"><AttributeList><Name>FB_Valve</Name><Number>11</Number></AttributeList></SW.Blocks.FB></Document></Version>
    </Type>
  </Folder>
  <Type Name="UDT_Valve">
    <Version Number="0.1.0" State="Released"><Document><SW.Types.PlcStruct ID="0"><AttributeList><Name>UDT_Valve</Name></AttributeList></SW.Types.PlcStruct></Document></Version>
  </Type>
</Library>
""");
        return file;
    }

    [Fact]
    public void Library_list_shows_the_types_and_library_use_instantiates_and_updates_one()
    {
        using var t = new TempDir();
        var project = Project(t.Path);
        var library = Library(t.Path, "InWork");

        var r = Pro("library-list", project, "--global", library);
        Assert.Equal(0, r.Code);
        Assert.Contains("UDT_Valve  [PlcType]  default -  versions: 0.1.0 Released", r.Out);
        Assert.Contains("Valves/FB_Valve  [CodeBlock]  default 1.0.0  versions: 1.0.0 Released, 1.1.0 InWork", r.Out);

        r = Pro("library-use", project, "--global", library, "--type", "FB_Valve", "--no-backup");
        Assert.Equal(0, r.Code);
        Assert.Contains("Created block 'FB_Valve' from Valves/FB_Valve V1.0.0 in PLC_1.", r.Out);
        var block = Software(project, "PLC_1", "Blocks", "FB_Valve.xml");
        Assert.Contains("LibraryVersion=\"1.0.0\"", File.ReadAllText(block));
        Assert.Contains("Valves/FB_Valve  [CodeBlock]", Pro("library-list", project).Out);

        Library(t.Path, "Released");
        r = Pro("library-use", project, "--global", library, "--type", "FB_Valve", "--update", "--no-backup");
        Assert.Equal(0, r.Code);
        Assert.Contains("Instances of 'Valves/FB_Valve' in PLC_1 updated to the latest released version.", r.Out);
        Assert.Contains("<Number>11</Number>", File.ReadAllText(block));
    }

    [Fact]
    public void Library_use_of_a_type_no_library_holds_names_the_types_there_are()
    {
        using var t = new TempDir();
        var project = Project(t.Path);
        var ex = Assert.Throws<TiaOperationException>(() => Pro("library-use", project, "--global", Library(t.Path, "InWork"), "--type", "FB_Ghost", "--no-backup"));
        Assert.Contains("Library type 'FB_Ghost' not found. Types: UDT_Valve, Valves/FB_Valve", ex.Message);
    }
}
