using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace JalroLin.Services
{
    /// <summary>
    /// Fields TIA rewrites when sources are generated, that carry no user decision.
    ///
    /// The names here are matched as complete non-self-closing <c>&lt;Name&gt;value&lt;/Name&gt;</c>
    /// tags.
    /// </summary>
    public static class VolatileFields
    {
        /// <summary>
        /// The set itself ignores case, but the patterns built from it below are case-sensitive.
        /// Only the exact spelling listed here gets stripped.
        /// </summary>
        public static readonly HashSet<string> Names = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "CodeModifiedDate", "CompileDate", "CreationDate", "StructureModifiedDate", "HeaderLastModified", "IsConsistent", "InterfaceModifiedDate", "BodyModifiedDate", "AutoNumber", "ParameterModifiedTS",
            "LastOpenedAt", "Created", "Modified"
        };

        // One line holding exactly one such tag, optionally indented. Compiled, because it is
        // matched against every line of a source.
        public static readonly Regex LinePattern = new Regex(
            @"^\s*<(" + string.Join("|", Names) + @")>[^<]*</\1>\s*$",
            RegexOptions.Compiled);

        // The same element wherever it sits on the line — for text that arrives not line by line but
        // as one string. Compiled for the same reason as LinePattern.
        public static readonly Regex FullPattern = new Regex(
            @"\s*<(" + string.Join("|", Names) + @")>[^<]*</\1>",
            RegexOptions.Compiled);
    }
}
