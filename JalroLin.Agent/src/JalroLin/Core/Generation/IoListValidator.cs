using System.Text.RegularExpressions;

namespace JalroLin.Core.Generation;

/// <summary>
/// Validation for an I/O list — the single source of truth for a project's
/// hardware tags. Portal-free: runs on any platform via the CLI.
/// See docs/io-list-design.md.
/// </summary>
public static class IoListValidator
{
    /// <summary>
    /// CPU system/clock tags — reserved, never author them. TIA predefines the
    /// EXACT names AlwaysTRUE/AlwaysFALSE; there is no "AlwaysON" tag
    /// (docs/how-tia-works.md §4).
    /// </summary>
    public static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "System_Byte", "FirstScan", "DiagStatusUpdate", "AlwaysTRUE", "AlwaysFALSE",
        "Clock_Byte", "Clock_10Hz", "Clock_5Hz", "Clock_2.5Hz", "Clock_2Hz",
        "Clock_1.25Hz", "Clock_1Hz", "Clock_0.625Hz", "Clock_0.5Hz"
    };

    /// <summary>
    /// Names start with a letter or underscore, then up to 127 more characters, so 128 at most; the
    /// dash is escaped so it is literal inside the class.
    /// </summary>
    private static readonly Regex NameRx = new(@"^[A-Za-z_][A-Za-z0-9_.\- ]{0,127}$");

    /// <summary>
    /// Semantic checks from §6 of the design. Mutates rows (normalized
    /// address, defaulted type); returns every issue — never throws.
    /// </summary>
    public static List<IoIssue> Validate(List<IoRow> rows)
    {
        var issues = new List<IoIssue>();
        // Case-insensitive, so "Motor_Run" and "motor_run" count as duplicates, matching the
        // Reserved set.
        var names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); // name -> first line
        // Keys are "Area:Byte.Bit" for bit tags and "Area:Byte" for each byte of a wider tag, so
        // bit and byte claims never collide with each other.
        var used = new Dictionary<string, IoRow>();  // occupied byte/bit -> first claimant
        var bits = new Dictionary<string, IoRow>();  // "I:2" -> first bit of that byte

        foreach (var r in rows)
        {
            void Err(string m) => issues.Add(new IoIssue { Line = r.Line, IsError = true, Message = m });
            void Warn(string m) => issues.Add(new IoIssue { Line = r.Line, IsError = false, Message = m });

            // A row with no name is skipped entirely, so its address is neither checked nor
            // reserved for overlap detection.
            if (string.IsNullOrWhiteSpace(r.Name)) { Err("missing tag name"); continue; }
            if (!NameRx.IsMatch(r.Name))
                Err($"'{r.Name}' is not a usable tag name (letters, digits, _ . - space; max 128)");
            if (Reserved.Contains(r.Name))
                Err($"'{r.Name}' is a CPU system/clock tag — reference it, never redefine it");
            // A reserved or malformed name is still recorded, so a later copy of it is also
            // reported as a duplicate.
            if (names.TryGetValue(r.Name, out int dup))
                Err($"duplicate tag name '{r.Name}' (first on line {dup}); PLC tag names are unique across ALL tag tables");
            else names[r.Name] = r.Line;

            // An unparseable address ends checks for this row; its name is already recorded as
            // taken.
            var addr = IoAddress.Parse(r.Address);
            if (addr == null)
            {
                Err($"'{r.Address}' is not a PLC address (expected e.g. %I0.0, %IW64, %QD8)");
                continue;
            }
            // The normalized form is written back, so later overlap messages and both writers see
            // one spelling of the address.
            r.Address = addr.ToString();
            if (string.IsNullOrWhiteSpace(r.DataType)) r.DataType = IoAddress.DefaultType(addr);
            else if (!IoAddress.TypeFits(addr, r.DataType))
                Err($"type {r.DataType} does not fit address {addr} ({addr.Bytes} byte(s){(addr.Size == 'X' ? ", bit" : "")})");

            if (addr.Size == 'X')
            {
                string key = $"{addr.Area}:{addr.Byte}.{addr.Bit}";
                if (used.TryGetValue(key, out var other))
                    Err($"address {addr} already used by '{other.Name}' (line {other.Line})");
                else used[key] = r;
                // Byte-level bookkeeping for overlap detection against wider tags.
                if (!bits.ContainsKey($"{addr.Area}:{addr.Byte}")) bits[$"{addr.Area}:{addr.Byte}"] = r;
                // This only sees byte tags listed earlier; byte tags listed later are caught by
                // the bits lookup in the branch below.
                if (used.TryGetValue($"{addr.Area}:{addr.Byte}", out var wb))
                    Warn($"bit {addr} overlaps {wb.Address} of '{wb.Name}' (line {wb.Line})");
            }
            else
            {
                // A word at byte 64 claims keys 64 and 65; a double word at byte 8 claims 8
                // through 11.
                for (int b = addr.Byte; b < addr.Byte + addr.Bytes; b++)
                {
                    string key = $"{addr.Area}:{b}";
                    if (used.TryGetValue(key, out var other))
                        Err($"address {addr} overlaps {other.Address} of '{other.Name}' (line {other.Line})");
                    else used[key] = r;
                    // This only sees bit tags listed earlier; later bits are caught by the used
                    // lookup in the bit branch, so each overlap is reported once.
                    if (bits.TryGetValue(key, out var bt))
                        Warn($"{addr} overlaps bit {bt.Address} of '{bt.Name}' (line {bt.Line})");
                }
                // Unusual start byte, not an error: sub-modules / signal cards
                // can legitimately begin on an odd byte.
                if (addr.Size != 'B' && addr.Byte % 2 == 1 && addr.Area != 'M')
                    Warn($"{addr} starts on an odd byte — legal, but unusual for module I/O");
            }
            if (addr.Area == 'M')
                Warn($"{addr} is a memory (M) address; the naming convention keeps state in DBs");
        }
        return issues;
    }
}
