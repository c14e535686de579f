using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace JalroLin.Core.Generation
{
    public sealed class IoIssue
    {
        public int Line;
        public bool IsError;
        public string Message;
        public override string ToString() => $"{(IsError ? "ERROR" : "warn ")} line {Line}: {Message}";
    }

    public static class IoListValidator
    {
        /// <summary>Tag names the S7-1500 itself owns — never address these.</summary>
        public static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "System_Byte", "FirstScan", "DiagStatusUpdate", "AlwaysTRUE", "AlwaysFALSE",
            "Clock_Byte", "Clock_10Hz", "Clock_5Hz", "Clock_2.5Hz", "Clock_2Hz",
            "Clock_1.25Hz", "Clock_1Hz", "Clock_0.625Hz", "Clock_0.5Hz",
        };

        /// <summary>
        /// Starts with a letter or underscore; the total length is 1 to 128 characters.
        /// </summary>
        static readonly Regex NameRx = new Regex(@"^[A-Za-z_][A-Za-z0-9_.\- ]{0,127}$");

        /// <summary>
        /// Semantic checks on an I/O list: parseable addresses, unique tag names, unique addresses, no overlaps,
        /// reserved-name hits, types that fit their address. Returns both errors (IsError) and warnings.
        /// </summary>
        public static List<IoIssue> Validate(List<IoRow> rows)
        {
            var issues = new List<IoIssue>();
            var byName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);      // name -> line
            // Bits and non-bit bytes share one dictionary with differently shaped keys, so a bit
            // never collides with a byte key directly; cross-kind overlap is found through
            // bitBytes.
            var claimed = new Dictionary<string, IoRow>();                                   // "I:5.3" (bit) or "I:5" (byte) -> row
            var bitBytes = new Dictionary<string, IoRow>();                                  // "I:5" -> first bit row in that byte

            foreach (var r in rows)
            {
                void Err(string m) => issues.Add(new IoIssue { Line = r.Line, IsError = true, Message = m });
                void Warn(string m) => issues.Add(new IoIssue { Line = r.Line, IsError = false, Message = m });

                // A row with no name is skipped entirely, so its address is neither checked nor
                // claimed.
                if (string.IsNullOrWhiteSpace(r.Name)) { Err("missing tag name"); continue; }
                if (!NameRx.IsMatch(r.Name))
                    Err($"'{r.Name}' is not a usable tag name (letters, digits, _ . - space; max 128)");
                if (Reserved.Contains(r.Name))
                    Err($"'{r.Name}' is a CPU system/clock tag — reference it, never redefine it");

                if (byName.TryGetValue(r.Name, out var first))
                    Err($"duplicate tag name '{r.Name}' (first on line {first}); PLC tag names are unique across ALL tag tables");
                else byName[r.Name] = r.Line;

                var addr = IoAddress.Parse(r.Address);
                if (addr == null) { Err($"'{r.Address}' is not a PLC address (expected e.g. %I0.0, %IW64, %QD8)"); continue; }
                // Rewrites the row in place, so callers see the normalised address and defaulted
                // type after validation.
                r.Address = addr.ToString();          // normalised: %I0.0, %IW64, ...

                // type defaulting / fit
                if (string.IsNullOrWhiteSpace(r.DataType)) r.DataType = IoAddress.DefaultType(addr);
                else if (!IoAddress.TypeFits(addr, r.DataType))
                    Err($"type {r.DataType} does not fit address {addr} ({addr.Bytes} byte(s){(addr.Size == 'X' ? ", bit" : "")})");

                if (addr.Size == 'X')
                {
                    string key = $"{addr.Area}:{addr.Byte}.{addr.Bit}";
                    if (claimed.TryGetValue(key, out var other))
                        Err($"address {addr} already used by '{other.Name}' (line {other.Line})");
                    else claimed[key] = r;

                    // remember the byte holding this bit; warn if a byte/word/dword address already claims it
                    if (!bitBytes.ContainsKey($"{addr.Area}:{addr.Byte}"))
                        bitBytes[$"{addr.Area}:{addr.Byte}"] = r;
                    // A bit inside a byte that an earlier byte/word/dword claimed is only a
                    // warning, not an error.
                    if (claimed.TryGetValue($"{addr.Area}:{addr.Byte}", out var whole))
                        Warn($"bit {addr} overlaps {whole.Address} of '{whole.Name}' (line {whole.Line})");
                }
                else
                {
                    // mark every byte this non-bit address occupies
                    for (int b = addr.Byte; b < addr.Byte + addr.Bytes; b++)
                    {
                        string key = $"{addr.Area}:{b}";
                        if (claimed.TryGetValue(key, out var holder))
                            Err($"address {addr} overlaps {holder.Address} of '{holder.Name}' (line {holder.Line})");
                        else claimed[key] = r;

                        // any earlier bit inside this byte
                        if (bitBytes.TryGetValue(key, out var bitRow))
                            Warn($"{addr} overlaps bit {bitRow.Address} of '{bitRow.Name}' (line {bitRow.Line})");
                    }

                    // odd-byte word/dword: legal on the S7-1500 but flag it — modules are normally word aligned
                    if (addr.Size != 'B' && addr.Byte % 2 == 1 && addr.Area != 'M')
                        Warn($"{addr} starts on an odd byte — legal, but unusual for module I/O");
                }

                if (addr.Area == 'M')
                    Warn($"{addr} is a memory (M) address; the naming convention keeps state in DBs");
            }
            return issues;
        }
    }
}
