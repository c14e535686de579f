/// <summary>
/// Returns a JSON object that maps each PLC's name to an array of its watch table names.
/// </summary>
public static class Script
{
    public static object Run(ScriptContext ctx)
    {
        return new JObject(Tia.Plcs(ctx).Select(plc => new JProperty(plc.Name,
            new JArray(plc.WatchAndForceTableGroup.WatchTables.Select(t => t.Name)))));
    }
}
