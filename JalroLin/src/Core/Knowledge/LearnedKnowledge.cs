using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace JalroLin.Core.Knowledge
{
    /// <summary>
    /// Turns something an AI session MEASURED into an entry the eye and the hub
    /// can offer next time.
    ///
    /// <para>The file format is the exact one <see cref="KnowledgeIndex"/> expects
    /// (<c># Title</c> → symptom fence → <c>**Why:**</c> → <c>**Fix:**</c> →
    /// <c>**Source:**</c>), so a learned file and a shipped file are read by the
    /// same parser and showed to a reader indistinguishably — except that a
    /// learned one says WHERE it came from, because it has not been reviewed and
    /// the shipped entries were.</para>
    /// </summary>
    public static class LearnedKnowledge
    {
        public const int MaxField = 8000;

        public sealed class Entry
        {
            public string Title;                         // a short NAME for the problem
            public string Symptom;                       // the VERBATIM error text — exact substring
            public string Cause;                         // WHY, with the measured evidence
            public string Fix;                           // the steps that worked, no filler
            public string Evidence;                      // optional: how it was verified (scope/candidates/result)
            public List<string> Tags = new List<string>();
            public string Project;                       // optional: which plant it was measured on
        }

        /// <summary>
        /// Reject what would make the eye SHOW something wrong later. The shape
        /// check lives here, in one place, rather than in each caller, because a
        /// symptom the index cannot match — or one matching almost anything —
        /// must never be writable.
        /// </summary>
        public static IList<string> Validate(Entry e)
        {
            var problems = new List<string>();
            if (string.IsNullOrWhiteSpace(e?.Title)) problems.Add("title is required");
            else if (e.Title.Length > 120) problems.Add("title is longer than 120 characters");

            if (string.IsNullOrWhiteSpace(e?.Symptom)) problems.Add("symptom is required (the verbatim error text)");
            else if (KnowledgeIndex.Normalise(e.Symptom).Length < 12)
                problems.Add("symptom is too short to match anything: paste the verbatim error text");

            if (string.IsNullOrWhiteSpace(e?.Cause)) problems.Add("cause is required");
            if (string.IsNullOrWhiteSpace(e?.Fix)) problems.Add("fix is required");

            foreach (var (name, v) in new[]
            {
                ("title", e?.Title), ("symptom", e?.Symptom), ("cause", e?.Cause),
                ("fix", e?.Fix), ("evidence", e?.Evidence)
            })
            {
                if (v != null && v.Length > MaxField) problems.Add($"{name} is longer than {MaxField} characters");
            }

            foreach (var t in e?.Tags ?? new List<string>())
            {
                // Commas are banned because Render joins tags with ", ", so a comma inside a tag
                // would split it when the file is read back.
                if (string.IsNullOrWhiteSpace(t) || t.Length > 40 || t.IndexOfAny(new[] { '\n', '\r', ',' }) >= 0)
                    problems.Add($"tag '{t}' must be a short word (no commas or line breaks)");
            }
            return problems;
        }

        /// <summary>File-name part: lower-case, ASCII, hyphens. Never empty.</summary>
        public static string Slug(string title)
        {
            // Non-ASCII letters are dropped, so an all-non-Latin title slugs to "entry" and
            // different titles can collide on the same file name.
            var s = Regex.Replace((title ?? "").ToLowerInvariant(), @"[^a-z0-9]+", "-").Trim('-');
            // The trim after cutting stops a slug ending in a hyphen left by the cut.
            if (s.Length > 60) s = s.Substring(0, 60).TrimEnd('-');
            return s.Length == 0 ? "entry" : s;
        }

        public static string Render(Entry e, DateTime utc)
        {
            var sb = new StringBuilder();
            sb.Append("# ").Append(OneLine(e.Title)).Append("\n\n");

            // The verbatim error, inside a fence, is what the index matches on —
            // so it is the most faithful thing here, and it gets no filler.
            sb.Append("**Symptom:**\n```\n").Append(Fence(e.Symptom)).Append("\n```\n\n");

            sb.Append("**Why:** ").Append(Para(e.Cause)).Append("\n\n");
            sb.Append("**Fix:** ").Append(Para(e.Fix)).Append("\n\n");

            if (!string.IsNullOrWhiteSpace(e.Evidence))
                sb.Append("**Evidence:** ").Append(Para(e.Evidence)).Append("\n\n");

            if (e.Tags.Count > 0)
                sb.Append("**Tags:** ").Append(string.Join(", ", e.Tags.Select(OneLine))).Append("\n\n");

            // The Source line is the last bold label, so it also ends the Tags or Evidence block
            // for the parser.
            sb.Append("**Source:** learned via knowledge_add on ")
              .Append(utc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append(" UTC");
            if (!string.IsNullOrWhiteSpace(e.Project)) sb.Append(" (project ").Append(OneLine(e.Project)).Append(')');
            sb.Append(". Written by an AI session from what it observed; not reviewed — confirm before relying on it, ")
              .Append("then move it into the shipped knowledge base if it holds.\n");
            return sb.ToString();
        }

        /// <summary>Write the entry and return its path. Refuses to overwrite unless asked.</summary>
        public static string Write(string dir, Entry e, bool overwrite, DateTime? utc = null)
        {
            var problems = Validate(e);
            if (problems.Count > 0) throw new ArgumentException(string.Join("; ", problems));

            Directory.CreateDirectory(dir);
            // Two titles with the same slug map to the same file, which is why an existing file is
            // refused below unless overwrite is set.
            var path = Path.GetFullPath(Path.Combine(dir, Slug(e.Title) + ".md"));

            // The slug removes every separator, but the folder is still an INPUT
            // from another machine — confirm the file really lands inside it.
            var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;
            // Case-insensitive, like Windows paths; the trailing separator stops a sibling folder
            // with a longer name from passing.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("entry name escapes the knowledge folder");

            if (File.Exists(path) && !overwrite)
                throw new InvalidOperationException("a learned entry '" + Path.GetFileName(path) +
                                                    "' already exists (" + path + "); pass overwrite=true to replace it or choose another title");

            // UTF-8 without a BOM, so the first line starts exactly with "# " and the parser's H1
            // check finds the title.
            File.WriteAllText(path, Render(e, utc ?? DateTime.UtcNow), new UTF8Encoding(false));
            // Invalidate clears the cache at once; the Stamp key would only catch the new file on
            // the next Default call anyway.
            KnowledgeIndex.Invalidate();
            return path;
        }

        // ---- formatting helpers --------------------------------------------

        private static string OneLine(string s) =>
            Regex.Replace((s ?? "").Trim(), @"\s*[\r\n]+\s*", " ");

        // A body line that looks like block markdown — a heading, a bold label,
        // a fence — is indented by one space, so the parser does not take it
        // for the start of a new block.
        private static string Para(string s) =>
            string.Join("\n", (s ?? "").Replace("\r\n", "\n").Trim().Split('\n')
                .Select(l => Regex.IsMatch(l, @"^(#|\*\*[A-Z][^*]*:\*\*|```)") ? " " + l : l));

        // A nested fence would END the block the reader stops at.
        private static string Fence(string s) =>
            string.Join("\n", (s ?? "").Replace("\r\n", "\n").Trim('\n').Split('\n')
                .Select(l => l.TrimStart().StartsWith("```", StringComparison.Ordinal) ? l.Replace("```", "'''") : l));
    }
}
