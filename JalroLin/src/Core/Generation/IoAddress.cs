using System;
using System.Text.RegularExpressions;

namespace JalroLin.Core.Generation
{
    /// <summary>
    /// An absolute PLC operand: input / output / memory, bit / byte / word / double-word.
    /// Accepts the forms engineers actually write: “%I0.0”, “E0.0”, “IW64”, “%MD100”, “QB8”…
    /// (E/A are the German mnemonics for inputs/outputs and map to I/Q.)
    /// </summary>
    public sealed class IoAddress
    {
        static readonly Regex Rx = new Regex(
            @"^%?\s*(?<a>[IEQAM])\s*(?<s>[XBWD])?\s*(?<b>\d+)(\.(?<bit>[0-7]))?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public char Area;        // I Q M  (E/A normalised to I/Q)
        public char Size;        // X B W D
        public int Byte;
        public int Bit;          // 0-7, meaningful only for X

        /// <summary>
        /// X and B occupy one byte, W two, and D four.
        /// </summary>
        public int Bytes => Size == 'X' || Size == 'B' ? 1 : Size == 'W' ? 2 : 4;

        public override string ToString() =>
            Size == 'X' ? $"%{Area}{Byte}.{Bit}" : $"%{Area}{Size}{Byte}";

        public static IoAddress Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var m = Rx.Match(text.Trim());
            if (!m.Success) return null;

            char area = char.ToUpperInvariant(m.Groups["a"].Value[0]);
            if (area == 'E') area = 'I';
            if (area == 'A') area = 'Q';

            char size = m.Groups["s"].Success ? char.ToUpperInvariant(m.Groups["s"].Value[0]) : 'X';
            bool hasBit = m.Groups["bit"].Success;

            // "I5" or "%IX5" without a bit index is not an addressable location
            if (size == 'X' && !hasBit) return null;
            if (size != 'X' && hasBit) return null;      // "%IW5.3" is nonsense

            return new IoAddress
            {
                Area = area,
                Size = size,
                Byte = int.Parse(m.Groups["b"].Value, System.Globalization.CultureInfo.InvariantCulture),
                Bit = hasBit ? m.Groups["bit"].Value[0] - '0' : 0,
            };
        }

        /// <summary>The default tag type for this operand when the list has no type column.</summary>
        public static string DefaultType(IoAddress a) => a.Size == 'X' ? "Bool" : a.Size == 'B' ? "Byte" : a.Size == 'W' ? "Int" : "DInt";

        /// <summary>Can <paramref name="type"/> live at <paramref name="a"/>?</summary>
        public static bool TypeFits(IoAddress a, string type)
        {
            var t = (type ?? "").Trim().ToLowerInvariant();
            switch (a.Size)
            {
                case 'X': return t == "bool";
                case 'B': return t == "byte" || t == "sint" || t == "usint" || t == "char";
                case 'W': return t == "int" || t == "word" || t == "uint";
                // Any size other than X, B or W lands here, i.e. only D after Parse.
                default:  return t == "dint" || t == "dword" || t == "real" || t == "udint" || t == "time";
            }
        }
    }
}
