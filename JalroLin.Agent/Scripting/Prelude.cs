// The script prelude: RoslynScriptCompiler compiles it into every script, beside the script's own
// code and the global usings. The Tia helpers reach the usual places of the open project through
// the Openness API.
using Siemens.Engineering.Hmi;

public static class Tia
{
    public static Project Project(ScriptContext ctx) => ctx.Project;

    /// <summary>Every device, grouped or not.</summary>
    public static IEnumerable<Device> Devices(ScriptContext ctx)
    {
        var project = ctx.Project;
        return project.Devices
            .Concat(project.DeviceGroups.SelectMany(Devices))
            .Concat(Devices(project.UngroupedDevicesGroup));
    }

    public static IEnumerable<PlcSoftware> Plcs(ScriptContext ctx) => SoftwareOf<PlcSoftware>(ctx);

    /// <summary>The PLC of that name; without a name, the only one.</summary>
    public static PlcSoftware Plc(ScriptContext ctx, string name = null)
    {
        var plcs = Plcs(ctx).ToList();
        if (name == null)
            return plcs.Count == 1 ? plcs[0]
                : throw new InvalidOperationException($"the project has {plcs.Count} PLCs ({string.Join(", ", plcs.Select(p => p.Name))}): name one.");
        return plcs.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
               ?? throw new InvalidOperationException($"no PLC '{name}' (PLCs: {string.Join(", ", plcs.Select(p => p.Name))}).");
    }

    public static IEnumerable<HmiTarget> Hmis(ScriptContext ctx) => SoftwareOf<HmiTarget>(ctx);

    /// <summary>Every block of the PLC, in every group.</summary>
    public static IEnumerable<PlcBlock> Blocks(PlcSoftware plc) => Blocks(plc.BlockGroup);

    public static PlcBlock FindBlock(PlcSoftware plc, string name)
        => Blocks(plc).FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Every tag table of the PLC, in every group.</summary>
    public static IEnumerable<PlcTagTable> TagTables(PlcSoftware plc) => TagTables(plc.TagTableGroup);

    static IEnumerable<Device> Devices(DeviceGroup group)
        => group.Devices.Concat(group.Groups.SelectMany(Devices));

    static IEnumerable<DeviceItem> Items(IEnumerable<DeviceItem> items)
        => items.SelectMany(i => new[] { i }.Concat(Items(i.DeviceItems)));

    static IEnumerable<T> SoftwareOf<T>(ScriptContext ctx) where T : Software
        => Devices(ctx).SelectMany(d => Items(d.DeviceItems))
            .Select(i => i.GetService<SoftwareContainer>()?.Software as T)
            .Where(s => s != null);

    static IEnumerable<PlcBlock> Blocks(PlcBlockGroup group)
        => group.Blocks.Concat(group.Groups.SelectMany(Blocks));

    static IEnumerable<PlcTagTable> TagTables(PlcTagTableGroup group)
        => group.TagTables.Concat(group.Groups.SelectMany(TagTables));
}
