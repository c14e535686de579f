/*
 * Works out where the Boolean and elementary members of a Siemens data block, given as JSON, sit
 * in a simplified byte layout and in Modbus holding registers, then flags Bool tags whose
 * two-digit name suffix disagrees with their computed Modbus bit. Layout starts one shared byte
 * and bit cursor and runs Walk over every interface section, so offsets carry on from one section
 * to the next. Walk recurses into nested members with that same cursor and returns false on any
 * type it cannot size, which turns the whole layout into null. Mismatches runs Layout and then
 * checks the Bool leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Audit
{
    /// <summary>Modbus address per the master's own partial-VTR convention:
    /// address = 40001 + register; shifts on reorder.</summary>
    public static class ModbusMap
    {
        /// <summary>
        /// Byte and Bit are offsets in the block; Register is Byte divided by two; only Bool leaves
        /// set Bit and ModbusBit, which stay zero for other types.
        /// </summary>
        public sealed class Leaf { public string Path; public string Type; public int Byte, Bit, Register, ModbusBit; }

        // Siemens elementary sizes (bytes).
        static readonly Dictionary<string, int> Size = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) {
            {"Byte",1},{"Char",1},{"SInt",1},{"USInt",1},{"Int",2},{"Word",2},{"UInt",2},{"Date",2},{"S5Time",2},{"WChar",2},
            {"DInt",4},{"DWord",4},{"UDInt",4},{"Real",4},{"Time",4},{"Time_Of_Day",4},{"TOD",4},
            {"LReal",8},{"LInt",8},{"ULInt",8},{"LWord",8},{"LTime",8}};

        /// Simplified S7 block layout: sequential offsets; each struct and each Array
        /// starts on a 16-bit boundary (conservative); Bool packs 8 per byte and
        /// byte-aligns the member after it.
        public static List<Leaf> Layout(JObject db)
        {
            var leaves = new List<Leaf>();
            // Byte and bit cursor shared by every section and nesting level.
            int bytePos = 0, bitPos = 0;
            foreach (JObject iface in ((db["interface"] as JArray) ?? new JArray()).OfType<JObject>())
                if (!Walk(iface["members"] as JArray, "", leaves, ref bytePos, ref bitPos)) return null;
            return leaves;
        }

        /// <summary>
        /// First closes any partly used byte; with even set, also pads to an even byte, so offset 5
        /// becomes 6.
        /// </summary>
        static void Align(ref int bytePos, ref int bitPos, bool even)
        {
            if (bitPos > 0) { bytePos += 1; bitPos = 0; }
            if (even && bytePos % 2 == 1) bytePos += 1;
        }

        static bool Walk(JArray members, string prefix, List<Leaf> leaves, ref int bytePos, ref int bitPos)
        {
            foreach (JObject m in (members ?? new JArray()).OfType<JObject>())
            {
                string path = prefix + (string)m["name"];
                string t = ((string)m["type"] ?? "").Trim().Trim('"');
                var arr = Regex.Match(t, @"^Array\s*\[(\-?\d+)\s*\.\.\s*(\-?\d+)\]\s+of\s+(.+)$", RegexOptions.IgnoreCase);
                if (arr.Success)
                {
                    // Inclusive bounds: [0..9] gives 10 elements and [1..10] also gives 10.
                    int count = int.Parse(arr.Groups[2].Value) - int.Parse(arr.Groups[1].Value) + 1;
                    string et = arr.Groups[3].Value.Trim().Trim('"');
                    // Array elements get no leaves; only the cursor moves, for example 10 Bools
                    // take (10+7)/8 = 2 bytes.
                    if (et.Equals("Bool", StringComparison.OrdinalIgnoreCase)) { Align(ref bytePos, ref bitPos, true); bytePos += (count + 7) / 8; }
                    else { if (!Size.TryGetValue(et, out int es)) { return false; } Align(ref bytePos, ref bitPos, true); bytePos += count * es; }
                    continue;
                }
                var nested = m["members"] as JArray;
                // Aligning again after the walk starts the next member on a fresh even byte,
                // whatever the struct's size.
                if (nested != null && nested.Count > 0) { Align(ref bytePos, ref bitPos, true); if (!Walk(nested, path + ".", leaves, ref bytePos, ref bitPos)) return false; Align(ref bytePos, ref bitPos, true); continue; }   // UDT / inline struct
                if (t.Equals("Bool", StringComparison.OrdinalIgnoreCase))
                {
                    // Register bytes are big-endian, so an even byte is the high half: byte 4 bit
                    // 3 is register 2 bit 11, and byte 5 bit 3 is register 2 bit 3.
                    leaves.Add(new Leaf { Path = path, Type = t, Byte = bytePos, Bit = bitPos, Register = bytePos / 2, ModbusBit = (bytePos % 2 == 0 ? 8 : 0) + bitPos });
                    bitPos += 1; if (bitPos == 8) { bitPos = 0; bytePos += 1; }
                    continue;
                }
                // One unsized member fails the whole walk instead of giving offsets that are
                // wrong.
                if (!Size.TryGetValue(t, out int s)) return false;   // String / Struct / unknown - cannot simplify
                // One-byte types only close a partial Bool byte; two-byte and larger types also go
                // to an even offset.
                Align(ref bytePos, ref bitPos, s >= 2);
                leaves.Add(new Leaf { Path = path, Type = t, Byte = bytePos, Register = bytePos / 2 });
                bytePos += s;
            }
            return true;
        }

        /// Naming-convention check (HMI `_NN_` suffix vs Modbus bit, where declared).
        public static IEnumerable<(string path, int naming, int modbus, int register)> Mismatches(JObject db)
        {
            // An unsized type in the block gives no results at all, not a partial check.
            var leaves = Layout(db); if (leaves == null) yield break;
            foreach (var l in leaves.Where(l => l.Type.Equals("Bool", StringComparison.OrdinalIgnoreCase)))
            {
                var n = Regex.Match(l.Path, @"_(\d\d)$");
                // For example, Pump_Run_11 at byte 4 bit 3 agrees; at byte 5 bit 3 it is reported
                // with address 40003.
                if (n.Success) { int num = int.Parse(n.Groups[1].Value); if (num != l.ModbusBit) yield return (l.Path, num, l.ModbusBit, 40001 + l.Register); }
            }
        }
    }
}
