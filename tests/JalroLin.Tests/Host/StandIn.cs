/*
 * Makes the test process find the host the way the programs do, and supplies project files and a
 * verb runner for tests. Install reads the OpennessRefs path from the test assembly's metadata,
 * sets JALROLIN_OPENNESS_REFS and attaches OpennessResolver.OnResolve once per process. Project
 * lays out a project file with one PLC's blocks and tag table from the XML constants and Exports.
 * Run executes a verb in-process and returns its exit code with its captured output.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using JalroLin.Services;
using Torvenex;
using Torvenex.Verbs;

namespace JalroLin.Tests.Host;

/// <summary>
/// The host stand-in, found the way the programs find the host: JALROLIN_OPENNESS_REFS names the
/// built stand-in and OpennessResolver.OnResolve is installed, as Program does. Tests that use it
/// belong to the "Process" collection.
/// </summary>
internal static class StandIn
{
    /// <summary>
    /// Gate and _installed together make Install idempotent when tests on several threads call it.
    /// </summary>
    static readonly object Gate = new();
    static bool _installed;

    internal static void Install()
    {
        lock (Gate)
        {
            // Without this early return every call would attach OnResolve again, and the handler
            // would run once per attachment on each resolve; nothing detaches it.
            if (_installed) return;
            // First throws if the test assembly carries no OpennessRefs metadata; the path is made
            // absolute so it does not depend on the current directory.
            var built = typeof(StandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "OpennessRefs").Value!;
            Environment.SetEnvironmentVariable("JALROLIN_OPENNESS_REFS", Path.GetFullPath(built));
            AppDomain.CurrentDomain.AssemblyResolve += OpennessResolver.OnResolve;
            _installed = true;
        }
    }

    /// <summary>
    /// SoftwareName PLC_1 matches the Software/PLC_1 folder that Project writes the blocks into.
    /// </summary>
    internal const string OnePlc = """
<Project>
  <Device Name="Station_1">
    <DeviceItem Name="Rack_0" PositionNumber="0">
      <DeviceItem Name="CPU_1" TypeIdentifier="OrderNumber:6ES7 511-1AK02-0AB0/V2.9" PositionNumber="1" Software="PLC" SoftwareName="PLC_1" />
      <DeviceItem Name="DI_1" TypeIdentifier="OrderNumber:6ES7 521-1BH00-0AB0/V2.1" PositionNumber="2">
        <Address IoType="Input" StartAddress="0" Length="16" />
      </DeviceItem>
    </DeviceItem>
  </Device>
  <Device Name="Panel_1">
    <DeviceItem Name="HMI_RT_1" PositionNumber="1" Software="HMI" SoftwareName="HMI_1" />
  </Device>
</Project>
""";

    /// <summary>
    /// Two devices, each with its own PLC, PLC_A and PLC_B, and no I/O modules or HMI.
    /// </summary>
    internal const string TwoPlcs = """
<Project>
  <Device Name="Line1"><DeviceItem Name="CPU_A" PositionNumber="1" Software="PLC" SoftwareName="PLC_A" /></Device>
  <Device Name="Line2"><DeviceItem Name="CPU_B" PositionNumber="1" Software="PLC" SoftwareName="PLC_B" /></Device>
</Project>
""";

    /// <summary>
    /// One Int tag, TankLevel at %MW10, in a table named Tank; the query tests look for FC_Fill as
    /// a writer of it.
    /// </summary>
    internal const string TagTable = """
<Document><SW.Tags.PlcTagTable ID="0"><AttributeList><Name>Tank</Name></AttributeList><ObjectList>
<SW.Tags.PlcTag ID="1" CompositionName="Tags"><AttributeList><DataTypeName>Int</DataTypeName><LogicalAddress>%MW10</LogicalAddress><Name>TankLevel</Name></AttributeList></SW.Tags.PlcTag>
</ObjectList></SW.Tags.PlcTagTable></Document>
""";

    /// <summary>
    /// Writes root/Plant/Plant&lt;ext&gt; by hand, in the stand-in's plain file form: a PLC (PLC_1)
    /// holding the blocks of <see cref="Exports"/> and the tag table they use, and an HMI.
    /// </summary>
    internal static string Project(string root, string ext = ".ap21", string projectXml = OnePlc)
    {
        // CreateDirectory also succeeds on an existing folder, so a second call on the same root
        // overwrites the files.
        var dir = Directory.CreateDirectory(Path.Combine(root, "Plant")).FullName;
        // With root /tmp/x and the default ext this is /tmp/x/Plant/Plant.ap21, which is the path
        // returned.
        var file = Path.Combine(dir, "Plant" + ext);
        File.WriteAllText(file, projectXml);
        // The PLC folder is always PLC_1, whatever projectXml names.
        var plc = Path.Combine(dir, "Software", "PLC_1");
        var blocks = Directory.CreateDirectory(Path.Combine(plc, "Blocks")).FullName;
        File.WriteAllText(Path.Combine(blocks, "Main.xml"), Exports.Main);
        File.WriteAllText(Path.Combine(blocks, "FC_Fill.xml"), Exports.Fill);
        File.WriteAllText(Path.Combine(blocks, "FC_Orphan.xml"), Exports.Orphan);
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(plc, "TagTables")).FullName, "Tank.xml"), TagTable);
        return file;
    }

    internal static (int Code, string Out) Run(IVerb verb, params string[] argv)
    {
        var o = new StringWriter();
        // Parsing starts at index 0, so every element of argv reaches the verb; its output goes
        // only to o, not to the console.
        int code = verb.Run(VerbArgs.Parse(argv, 0), o);
        return (code, o.ToString());
    }
}
