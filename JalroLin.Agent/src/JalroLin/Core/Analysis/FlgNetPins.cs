namespace JalroLin.Core.Analysis;

/// <summary>
/// Which <i>pins</i> of a primitive LAD part actually touch their operand, and how
/// (read / write / readwrite).
/// </summary>
public static class FlgNetPins
{
    /// <summary>
    /// Shared key for a part's own operand; AccessFor and IsOperandSink look it up, so the table
    /// keys must match it.
    /// </summary>
    public const string OperandPin = "operand";

    // Table of part name → pin name → access mode (read/write/readwrite).
    // - Pin == Operand: the part's own operand.
    // - Pin == "bit": the edge memory bit of the edge-detecting parts, which is read
    //   and rewritten as a side effect.
    private static readonly Dictionary<string, Dictionary<string, string>> Table =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // Coil family: writes the operand.
            ["Coil"] = Pins((OperandPin, "write")),
            ["SCoil"] = Pins((OperandPin, "write")),
            ["RCoil"] = Pins((OperandPin, "write")),
            ["SR"] = Pins((OperandPin, "write")),
            ["RS"] = Pins((OperandPin, "write")),
            ["SET_BF"] = Pins((OperandPin, "write")),
            ["RESET_BF"] = Pins((OperandPin, "write")),
            ["PCoil"] = Pins((OperandPin, "write"), ("bit", "readwrite")),
            ["NCoil"] = Pins((OperandPin, "write"), ("bit", "readwrite")),
            // Edge contacts read the operand and update their edge bit.
            ["PContact"] = Pins((OperandPin, "read"), ("bit", "readwrite")),
            ["NContact"] = Pins((OperandPin, "read"), ("bit", "readwrite")),
            ["PBox"] = Pins(("bit", "readwrite")),
            ["NBox"] = Pins(("bit", "readwrite")),
            ["P_TRIG"] = Pins(("bit", "readwrite")),
            ["N_TRIG"] = Pins(("bit", "readwrite")),
        };

    /// <summary>
    /// Builds a case-insensitive pin map; a pin given twice keeps its last access.
    /// </summary>
    private static Dictionary<string, string> Pins(params (string Pin, string Access)[] pins)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (pin, access) in pins) d[pin] = access;
        return d;
    }

    /// <summary>
    /// The access of the <paramref name="pin"/> in the <paramref name="partName"/> part,
    /// or null if unknown. Unknown parts (MOVE/ADD/user-block calls) must be left to
    /// the caller's heuristic — don't invent a direction.
    /// </summary>
    public static string? AccessFor(string? partName, string? pin)
    {
        // Null part or pin means unknown, so the caller falls back to its own heuristic instead of
        // getting a direction.
        if (partName == null || pin == null) return null;
        // Both lookups ignore case, so "coil"/"OPERAND" match; parts such as PBox have no operand
        // pin and yield null for it.
        return Table.TryGetValue(partName, out var t) && t.TryGetValue(pin, out var a) ? a : null;
    }

    /// <summary>True if the part writes its operand (coil family).</summary>
    public static bool IsOperandSink(string? partName) => AccessFor(partName, OperandPin) == "write";

    /// <summary>
    /// The direction of a formal parameter on a block call, from its interface section:
    /// Input = read, Output/Return = write, InOut = readwrite.
    /// Null = unknown section.
    /// </summary>
    public static string? ForCallSection(string? section) => section?.ToLowerInvariant() switch
    {
        "input" => "read",
        "output" or "return" => "write",
        "inout" => "readwrite",
        _ => null,
    };

    /// <summary>
    /// True if the parameter name follows a naming convention for in/out parameters:
    /// prefix "io_" (any case) or "InOut_".
    /// </summary>
    public static bool LooksLikeInOutName(string? paramName) =>
        paramName != null
        && (paramName.StartsWith("io_", StringComparison.OrdinalIgnoreCase)
            || paramName.StartsWith("InOut_", StringComparison.Ordinal));
}
