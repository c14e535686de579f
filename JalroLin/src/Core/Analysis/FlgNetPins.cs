using System;
using System.Collections.Generic;

namespace JalroLin.Core.Analysis
{
    /// <summary>Access kinds (read / readwrite / write) of the pins of FlgNet Parts.</summary>
    public static class FlgNetPins
    {
        /// <summary>
        /// Pin name the sink test looks up; it matches case-insensitively through the per-Part
        /// dictionaries built by Pins.
        /// </summary>
        public const string OperandPin = "operand";

        /// <summary>FlgNet Part (FlgNetParts element name) → pin name → access kind
        /// (read / readwrite / write).
        /// Deliberately small and conservative: only Parts with unambiguous declared access.</summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
            {
                // pure tag sinks: the coil IS the operand being written
                ["Coil"] = Pins(("operand", "write")),
                ["SCoil"] = Pins(("operand", "write")),
                ["RCoil"] = Pins(("operand", "write")),
                ["SR"] = Pins(("operand", "write")),
                ["RS"] = Pins(("operand", "write")),
                ["SET_BF"] = Pins(("operand", "write")),
                ["RESET_BF"] = Pins(("operand", "write")),
                // variable coils: operand written, previous-scan bit read AND written back
                ["PCoil"] = Pins(("operand", "write"), ("bit", "readwrite")),
                ["NCoil"] = Pins(("operand", "write"), ("bit", "readwrite")),
                // contacts read their operand; the edge memory bit is read and written back
                ["PContact"] = Pins(("operand", "read"), ("bit", "readwrite")),
                ["NContact"] = Pins(("operand", "read"), ("bit", "readwrite")),
                ["PBox"] = Pins(("bit", "readwrite")),
                ["NBox"] = Pins(("bit", "readwrite")),
                ["P_TRIG"] = Pins(("bit", "readwrite")),
                ["N_TRIG"] = Pins(("bit", "readwrite")),
                // NOTE: arithmetic/move boxes (ADD, MOVE, …) are intentionally ABSENT.
            };

        /// <summary>Access kind of a Part's pin, or null when unknown.</summary>
        public static string AccessFor(string partName, string pin)
        {
            // A null name or pin yields null, like an unknown Part or pin, so callers need only
            // one "unknown" check.
            if (partName == null || pin == null) return null;
            Dictionary<string, string> pins;
            string access;
            // Both lookups ignore case, so "coil"/"COIL" and "Operand"/"OPERAND" resolve alike; a
            // Part absent from Table (e.g. ADD) yields null rather than a guess.
            if (!Table.TryGetValue(partName, out pins) || !pins.TryGetValue(pin, out access)) return null;
            return access;
        }

        /// <summary>True for Parts whose operand pin is a plain write sink (safe to flag
        /// "single writer" without caring how the other pins behave).</summary>
        public static bool IsOperandSink(string partName)
        {
            // Only Parts whose operand pin is exactly "write" qualify; PContact ("read") and Parts
            // with no operand pin (PBox, P_TRIG) return false.
            return AccessFor(partName, OperandPin) == "write";
        }

        /// <summary>SectionName of an FC/FB parameter → the access a call-site operand gets,
        /// or null when the section is unknown.</summary>
        public static string ForCallSection(string section)
        {
            if (section == null) return null;
            // Section names compare case-insensitively, so "InOut" and "inout" both map to
            // readwrite.
            switch (section.ToLowerInvariant())
            {
                case "input": return "read";
                // Output and Return share the write access: a call-site operand bound to either is
                // written by the callee.
                case "output":
                case "return": return "write";
                case "inout": return "readwrite";
                default: return null;
            }
        }

        /// <summary>True for parameter names with an io_ / InOut_ prefix, i.e. names that look
        /// like [InOut] parameters even when no Section is known.</summary>
        public static bool LooksLikeInOutName(string paramName)
        {
            // "io_" matches in any case, but "InOut_" must match exactly, so "inout_x" is not
            // treated as InOut.
            return paramName != null
                && (paramName.StartsWith("io_", StringComparison.OrdinalIgnoreCase)
                    || paramName.StartsWith("InOut_", StringComparison.Ordinal));
        }

        /// <summary>
        /// Later tuples with the same pin name (ignoring case) overwrite earlier ones; the last one
        /// wins.
        /// </summary>
        private static Dictionary<string, string> Pins(params (string pin, string access)[] pins)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in pins) d[p.pin] = p.access;
            return d;
        }
    }
}
