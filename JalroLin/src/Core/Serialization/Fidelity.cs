/*
 * Labels how faithfully a block's content was carried into the stored representation. Seven string
 * constants name the levels, and Severity ranks them from 0 to 6. Worst uses those ranks to keep
 * the poorer of two labels, so labels from several parts can be folded into one. NoteFor turns a
 * label, plus the block's raw language, into caveat text for readers, or null when no caveat
 * applies.
 */
namespace JalroLin.Core.Serialization
{
    /// <summary>
    /// How much of a compiled artifact survived the trip into our on-disk representation,
    /// measured against what the OpenAPI can say about it.
    /// </summary>
    public static class Fidelity
    {
        public const string Native = "native";
        public const string Derived = "derived";
        public const string Lossy = "lossy";
        public const string ProjectionPartial = "projection_partial";
        public const string Opaque = "opaque";
        public const string Unrepresentable = "unrepresentable";
        public const string Absent = "absent";

        /// <summary>
        /// Rank of a fidelity value, from 0 (native) to 6 (absent); an unknown value ranks
        /// like projection_partial.
        /// </summary>
        public static int Severity(string fidelity)
        {
            // A switch on a string compares exactly and case-sensitively, so "Native" or null fall
            // through to the default rank.
            switch (fidelity)
            {
                case Native: return 0;
                case Derived: return 1;
                case Lossy: return 2;
                case ProjectionPartial: return 3;        // one network missing from an SCL region
                case Opaque: return 4;
                case Unrepresentable: return 5;
                case Absent: return 6;
                // Unknown labels rank 3, level with projection_partial, so Worst("lossy", "bogus")
                // returns "bogus" because 3 is greater than 2.
                default: return 3;
            }
        }

        public static string Worst(string a, string b)
        {
            // Null stands for "no label yet", so folding can start from null. Worst(null, null)
            // returns null.
            if (a == null) return b;
            if (b == null) return a;
            // On equal rank the first argument is kept. Worst("derived", "opaque") returns
            // "opaque" because 4 is greater than 1.
            return Severity(a) >= Severity(b) ? a : b;
        }

        /// <summary>Caveat text for everything that is not fully native, else null.</summary>
        public static string NoteFor(string fidelity, string rawLanguage)
        {
            switch (fidelity)
            {
                case Native:
                    return null;
                case Derived:
                    // rawLanguage is concatenated into the text as given; a null value simply
                    // contributes nothing.
                    return "SCL below was reconstructed from the " + rawLanguage
                        + " wire graph. High confidence for bit logic, timers, counters and comparisons."
                        + " Verify before relying on it for arithmetic.";
                case Lossy:
                    return "WARNING: the SCL below is an INCOMPLETE reconstruction of the " + rawLanguage
                        + " wire graph. The coverage audit found operands, negations, RET/Return or"
                        + " statement boxes that are missing from the rendering (see the TORVENEX-LOSSY"
                        + " markers and 'lossy_issues'). Never judge an interlock or propose an edit"
                        + " from it: read the raw FlgNet XML or open the block in TIA Portal.";
                case ProjectionPartial:
                    return "At least one network could not be decoded and is missing from the SCL below."
                        + " The exported XML is complete, so editing and re-importing is safe, but do"
                        + " not assume the logic shown here is the whole block.";
                case Opaque:
                    // The opaque caveat depends on the language. A case-insensitive "STL" gets the
                    // lifted-STL text, and any other value, null included, gets the
                    // protected-or-empty-body text.
                    if (string.Equals(rawLanguage, "STL", System.StringComparison.OrdinalIgnoreCase))
                        return "STL block: the SCL below was lifted for orientation only. The accumulator"
                            + " model is approximated, arithmetic may be emitted as comments, and no"
                            + " read/write edges are extracted, so who_writes/who_reads cannot see it."
                            + " Read the raw STL before relying on it.";
                    return "This block's interface is visible but its body is not — it is know-how"
                        + " protected or has no networks. Do not infer behaviour from its name.";
                case Unrepresentable:
                    return "TIA Portal Openness cannot export this block type. It is listed so you know"
                        + " it exists, but no content is available and it must never be edited through torvenex.";
                case Absent:
                    return "A file for this artifact exists but could not be parsed. This is a torvenex"
                        + " defect or a corrupt export, not a property of the block.";
                // Unknown labels get no caveat, even though Severity ranks them in the middle of
                // the scale. A caller showing NoteFor text will therefore print nothing for a
                // value that Worst may have chosen.
                default:
                    return null;
            }
        }
    }

}
