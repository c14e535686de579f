/*
 * Drives the pro verb's actions end to end on projects laid out as folders of XML files. These
 * actions import stations from an AML file, list and use global library types, export alarm text
 * lists to a spreadsheet and import them back, report online state, download, compare online, and
 * build HMI screens and alarms from a JSON spec. Install runs before each test, and the Software
 * helper maps a project file to the folder beside it where written files are checked. Several
 * tests run an action twice to see what the second pass changes or refuses.
 */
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
    /// <summary>
    /// xUnit builds a new instance for each test, so Install runs before every test.
    /// </summary>
    public ProVerbTests() => Install();

    static (int Code, string Out) Pro(params string[] argv) => Run(new ProVerb(), argv);

    /// <summary>
    /// The Software folder sits beside the project file, with the given parts appended beneath it.
    /// </summary>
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

        // --no-backup keeps the temp folder free of backup archives.
        var r = Pro("cax-import", project, "--aml", aml, "--no-backup");
        Assert.Equal(0, r.Code);
        Assert.Contains("State: Success  errors 0  warnings 0", r.Out);
        Assert.Contains("Line2: device added with 3 item(s).", r.Out);
        var devices = Run(new DevicesVerb(), project).Out;
        // The devices verb confirms that both the output module and the CPU name from the AML file
        // reached the project.
        Assert.Contains("DQ_1  [6ES7 522-1BH01-0AB0, FW V1.1, %Q0.0-%Q1.7]", devices);
        Assert.Contains("PLC_2", devices);

        // A second import of the same file still exits 0. The clashing device goes to a "Parking
        // lot" group with a _1 suffix, and the taken PLC name gets _1 as well.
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
        // Writing to the same path on each call lets a test change the newer version's state by
        // calling Library again with the same root.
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
        // A type in a folder is listed by folder path, with its default version and every version
        // and state; the data type has no default and shows "-".
        Assert.Contains("UDT_Valve  [PlcType]  default -  versions: 0.1.0 Released", r.Out);
        Assert.Contains("Valves/FB_Valve  [CodeBlock]  default 1.0.0  versions: 1.0.0 Released, 1.1.0 InWork", r.Out);

        r = Pro("library-use", project, "--global", library, "--type", "FB_Valve", "--no-backup");
        Assert.Equal(0, r.Code);
        // use creates the block from the default released 1.0.0, not the in-work 1.1.0, and stamps
        // it with LibraryVersion.
        Assert.Contains("Created block 'FB_Valve' from Valves/FB_Valve V1.0.0 in PLC_1.", r.Out);
        var block = Software(project, "PLC_1", "Blocks", "FB_Valve.xml");
        Assert.Contains("LibraryVersion=\"1.0.0\"", File.ReadAllText(block));
        // Without --global, library-list still shows the type, so the project holds its own copy
        // after use.
        Assert.Contains("Valves/FB_Valve  [CodeBlock]", Pro("library-list", project).Out);

        // Rewriting the library with 1.1.0 released lets --update move the instance to it, which
        // the block's Number changing to 11 shows.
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
        // An unknown type throws instead of returning an exit code, and the message lists every
        // type by its folder path.
        var ex = Assert.Throws<TiaOperationException>(() => Pro("library-use", project, "--global", Library(t.Path, "InWork"), "--type", "FB_Ghost", "--no-backup"));
        Assert.Contains("Library type 'FB_Ghost' not found. Types: UDT_Valve, Valves/FB_Valve", ex.Message);
    }

    [Fact]
    public void Alarm_texts_go_out_to_an_xlsx_and_come_back_into_another_project()
    {
        using var t = new TempDir();
        var from = Project(Directory.CreateDirectory(Path.Combine(t.Path, "a")).FullName);
        // The list has two entries in different cultures, the second covering the range 1 to 3.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Software(from, "PLC_1", "TextLists")).FullName, "ValveState.xml"), """
<Document><SW.TextLists.PlcTextList ID="0"><AttributeList><Name>ValveState</Name></AttributeList><ObjectList>
<Entry From="0" To="0"><Text Culture="en-US">Closed</Text></Entry><Entry From="1" To="3"><Text Culture="de-DE">Offen</Text></Entry>
</ObjectList></SW.TextLists.PlcTextList></Document>
""");
        var xlsx = Path.Combine(t.Path, "texts.xlsx");
        var r = Pro("alarm-texts-export", from, "--xlsx", xlsx);
        Assert.Equal(0, r.Code);
        Assert.Contains("Exported the PLC alarm text lists of PLC_1 to " + xlsx, r.Out);

        var into = Project(Directory.CreateDirectory(Path.Combine(t.Path, "b")).FullName);
        r = Pro("alarm-texts-import", into, "--xlsx", xlsx, "--no-backup");
        Assert.Equal(0, r.Code);
        // The output names the file and the target PLC, and a log named after the spreadsheet with
        // .import-log.txt is written beside it.
        Assert.Contains("Imported texts.xlsx into PLC_1: State: Success", r.Out);
        // Line endings are normalised so the expected indentation compares the same on any OS.
        var list = File.ReadAllText(Software(into, "PLC_1", "TextLists", "ValveState.xml")).ReplaceLineEndings("\n");
        Assert.Contains("<Entry From=\"0\" To=\"0\">\n        <Text Culture=\"en-US\">Closed</Text>", list);
        Assert.Contains("<Entry From=\"1\" To=\"3\">\n        <Text Culture=\"de-DE\">Offen</Text>", list);
        Assert.Contains("[Success] ValveState: 2 entries (new list).", File.ReadAllText(Path.Combine(t.Path, "texts.import-log.txt")));

        // A range whose To is below its From fails the import: exit 1, nothing saved.
        File.WriteAllText(Path.Combine(Software(from, "PLC_1", "TextLists"), "Bad.xml"), """
<Document><SW.TextLists.PlcTextList ID="0"><AttributeList><Name>Bad</Name></AttributeList><ObjectList>
<Entry From="3" To="1"><Text Culture="en-US">Odd</Text></Entry></ObjectList></SW.TextLists.PlcTextList></Document>
""");
        var bad = Path.Combine(t.Path, "bad.xlsx");
        Assert.Equal(0, Pro("alarm-texts-export", from, "--xlsx", bad).Code);
        r = Pro("alarm-texts-import", into, "--xlsx", bad, "--no-backup");
        Assert.Equal(1, r.Code);
        Assert.Contains("Imported bad.xlsx into PLC_1: State: Error", r.Out);
        // A failed import creates no Bad.xml in the target project.
        Assert.False(File.Exists(Software(into, "PLC_1", "TextLists", "Bad.xml")));
    }

    [Fact]
    public void Online_state_names_the_pc_interfaces_and_the_target_interface()
    {
        using var t = new TempDir();
        var r = Pro("online-state", Project(t.Path));
        Assert.Equal(0, r.Code);
        Assert.Contains("PLC PLC_1: online state Offline", r.Out);
        // The expected text reads the machine's first network interface at run time, and the mode
        // and target interface sit on separate lines.
        Assert.Contains($"mode PN/IE · PC interface \"{Nic}\" #1\n    target interface \"CPU_1\"", r.Out.ReplaceLineEndings("\n"));
    }

    /// <summary>
    /// Index 0 requires the host to have at least one network interface.
    /// </summary>
    static string Nic => NetworkInterface.GetAllNetworkInterfaces()[0].Name;

    [Fact]
    public void Download_needs_confirmed_and_then_records_what_went_to_the_plc()
    {
        using var t = new TempDir();
        var project = Project(t.Path);
        var record = Path.Combine(Path.GetDirectoryName(project)!, "Online", "PLC_1.xml");
        var r = Pro("download", project, "--plc", "PLC_1", "--interface", Nic, "--ip", "192.0.2.1");
        // Without --confirmed the download exits 64 and writes no record.
        Assert.Equal(64, r.Code);
        Assert.False(File.Exists(record));

        r = Pro("download", project, "--plc", "PLC_1", "--interface", Nic, "--ip", "192.0.2.1", "--confirmed");
        Assert.Equal(0, r.Code);
        Assert.Contains("Download Success: errors 0, warnings 0", r.Out);
        Assert.Contains($"Downloaded 3 block(s), 0 PLC data type(s), 1 tag table(s) to PLC_1 through {Nic} #1, target interface CPU_1 at 192.0.2.1.", r.Out);
        Assert.Contains("PLC_1 is in RUN.", r.Out);
        // The record under Online/PLC_1.xml holds the address passed with --ip.
        Assert.Contains("Address=\"192.0.2.1\"", File.ReadAllText(record));

        // The PLC runs now: a download that changes it needs --allow-stop.
        File.Delete(Software(project, "PLC_1", "Blocks", "FC_Orphan.xml"));
        var ex = Assert.Throws<TiaOperationException>(() => Pro("download", project, "--plc", "PLC_1", "--interface", Nic, "--ip", "192.0.2.1", "--confirmed"));
        Assert.Contains("allow_stop was not set", ex.Message);
    }

    [Fact]
    public void Online_compare_reads_the_plc_as_the_last_download_left_it()
    {
        using var t = new TempDir();
        var project = Project(t.Path);
        Assert.Equal(0, Pro("download", project, "--plc", "PLC_1", "--interface", Nic, "--ip", "192.0.2.1", "--confirmed").Code);
        // Straight after a download the compare finds project and PLC identical.
        var r = Pro("online-compare", project);
        Assert.Equal(0, r.Code);
        Assert.Contains("(left = project, right = PLC): FolderContentsIdentical", r.Out);
        Assert.Contains("No differences: the PLC runs what the project holds.", r.Out);

        // FC_Fill is written from the orphan export with its name replaced, and FC_Orphan is
        // deleted, giving two reported differences.
        File.WriteAllText(Software(project, "PLC_1", "Blocks", "FC_Fill.xml"), Exports.Orphan.Replace("FC_Orphan", "FC_Fill"));
        File.Delete(Software(project, "PLC_1", "Blocks", "FC_Orphan.xml"));
        r = Pro("online-compare", project, "--interface", Nic);
        Assert.Equal(0, r.Code);
        Assert.Contains("FC_Fill: ObjectsDifferent — changed since the download of", r.Out);
        Assert.Contains("FC_Orphan: LeftMissing — on the PLC only", r.Out);
        Assert.Contains("2 element(s) differ.", r.Out);
    }

    /// <summary>A project with a WinCC Unified HMI (HMI_U) holding one tag table and one alarm class, and a spec for it.</summary>
    static (string Project, string Spec) Unified(string root, string navigate = "Detail")
    {
        // The panel's runtime item has the software name HMI_U, so its tag and alarm class files
        // go under Software/HMI_U.
        var project = Project(root, projectXml: """
<Project><Languages Active="en-US,de-DE" />
  <Device Name="Panel_1"><DeviceItem Name="HMI_RT_1" PositionNumber="1" Software="Unified" SoftwareName="HMI_U" /></Device>
</Project>
""");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Software(project, "HMI_U", "HmiTags")).FullName, "Tank.xml"), """
<Document><HmiTagTable><AttributeList><Name>Tank</Name></AttributeList><ObjectList>
<HmiTag><AttributeList><Name>Tank_Level</Name><DataType>Int</DataType></AttributeList></HmiTag>
<HmiTag><AttributeList><Name>AlarmWord1</Name><DataType>Word</DataType></AttributeList></HmiTag>
</ObjectList></HmiTagTable></Document>
""");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Software(project, "HMI_U", "AlarmClasses")).FullName, "Errors.xml"),
            "<Document><HmiAlarmClass><AttributeList><Name>Errors</Name></AttributeList></HmiAlarmClass></Document>");
        var spec = Path.Combine(root, "unified.json");
        // The $$ raw string keeps single braces literal JSON while {{navigate}} interpolates. The
        // spec binds a circle to the tag Ghost and gives the Leak alarm the class Warnings,
        // neither of which the panel has.
        File.WriteAllText(spec, $$"""
{ "screens": [
    { "name": "Overview", "width": 1280, "height": 800, "items": [
      { "type": "HmiText", "name": "title", "left": 10, "top": 5, "text": { "en-US": "Tank", "de-DE": "Behälter" } },
      { "type": "HmiIOField", "name": "level", "tag": "Tank_Level" },
      { "type": "HmiButton", "name": "next", "text": "Details", "navigate": "{{navigate}}" },
      { "type": "HmiCircle", "name": "lamp", "tag": "Ghost", "property": "BackColor" } ] },
    { "name": "Detail", "items": [ { "type": "HmiButton", "name": "back", "navigate": "Overview" } ] } ],
  "alarms": [ { "name": "HighLevel", "tag": "AlarmWord1", "bit": 3, "class": "Errors", "text": "Tank level high", "id": 7 },
              { "name": "Leak", "tag": "AlarmWord1", "bit": 4, "class": "Warnings" } ] }
""");
        return (project, spec);
    }

    [Fact]
    public void Unified_build_makes_screens_items_and_alarms_and_a_failed_compile_saves_nothing()
    {
        using var t = new TempDir();
        var (project, spec) = Unified(t.Path);
        var r = Pro("unified-build", project, "--spec", spec, "--no-backup");
        Assert.Equal(0, r.Code);
        // A missing tag or class prints a "!" warning and is skipped instead of failing the build.
        // The item count is the four Overview items plus the one on Detail.
        Assert.Contains("! gen_lamp: HMI tag 'Ghost' does not exist — binding skipped", r.Out);
        Assert.Contains("! alarm Leak: class 'Warnings' not on this panel (Errors) — skipped", r.Out);
        Assert.Contains("Unified build on HMI_U: 5 item(s), 2 alarm(s) requested, 2 skipped, 0 hand-made item(s) preserved.", r.Out);
        Assert.Contains("HMI compile: Success — errors 0, warnings 0", r.Out);
        var overview = File.ReadAllText(Software(project, "HMI_U", "Screens", "Overview.xml"));
        // A per-culture text is stored as an escaped HTML body paragraph.
        Assert.Contains("<Item Culture=\"de-DE\">&lt;body&gt;&lt;p&gt;Behälter&lt;/p&gt;&lt;/body&gt;</Item>", overview);
        Assert.Contains("<TagDynamization Property=\"ProcessValue\" Tag=\"Tank_Level\" />", overview);
        // A navigate entry becomes a ChangeScreen call in the button's event.
        Assert.Contains("ChangeScreen('Detail', '~');</Event>", overview);
        Assert.Contains("<RaisedStateTagBitNumber>3</RaisedStateTagBitNumber>", File.ReadAllText(Software(project, "HMI_U", "DiscreteAlarms", "HighLevel.xml")));

        // Pointing the button at a screen that doesn't exist fails the HMI compile with exit 1,
        // and Overview.xml keeps its earlier text, so nothing is saved.
        File.WriteAllText(spec, File.ReadAllText(spec).Replace("\"navigate\": \"Detail\"", "\"navigate\": \"Trends\""));
        r = Pro("unified-build", project, "--spec", spec, "--no-backup");
        Assert.Equal(1, r.Code);
        Assert.Contains("The screen \"Trends\" does not exist.", r.Out);
        Assert.Equal(overview, File.ReadAllText(Software(project, "HMI_U", "Screens", "Overview.xml")));
    }

    [Fact]
    public void Unified_build_what_if_writes_nothing()
    {
        using var t = new TempDir();
        var (project, spec) = Unified(t.Path);
        var before = File.ReadAllText(project);
        var r = Pro("unified-build", project, "--spec", spec, "--what-if");
        Assert.Equal(0, r.Code);
        // What-if reports progress per screen but leaves the project file unchanged, creates no
        // Screens folder, and makes no backup zip even without --no-backup.
        Assert.Contains("Screen Overview: 4 item(s) generated so far", r.Out);
        Assert.Contains("WHAT-IF: nothing saved. The project file is unchanged.", r.Out);
        Assert.DoesNotContain("Backup", r.Out);
        Assert.Equal(before, File.ReadAllText(project));
        Assert.False(Directory.Exists(Software(project, "HMI_U", "Screens")));
        Assert.Empty(Directory.GetFiles(t.Path, "*.zip"));
    }
}
