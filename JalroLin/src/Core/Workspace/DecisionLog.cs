using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace JalroLin.Core.Workspace
{
    /// <summary>
    /// Decisions, kept apart from findings (spec §10): a decision is something
    /// somebody decided, a finding is something the tooling observed. They never
    /// share an id space, so a decision gets its own <c>D</c> numbering.
    /// </summary>
    public sealed class DecisionLog
    {
        public string Path { get; }

        public Func<DateTime> UtcNow = () => DateTime.UtcNow;

        public DecisionLog(string path) { Path = path; }

        public static string NewFileText(string project) =>
            "# Decisions — " + project + "\n\nAppend-only. Each entry: what was decided, why, and who decided.\n";

        /// <summary>Every <c>## Dnn. Title</c> heading, so a second entry does not collide with the first.</summary>
        public IEnumerable<(string Id, string Title)> Entries()
        {
            if (!File.Exists(Path)) yield break;
            foreach (string line in File.ReadAllLines(Path))
            {
                // Only D-prefixed numbered headings count, so any other level-two heading written
                // in the log does not affect numbering.
                Match m = Regex.Match(line, @"^##\s+(D\d+)\.\s+(.*)$");
                if (m.Success) yield return (m.Groups[1].Value, m.Groups[2].Value);
            }
        }

        public string Add(string title, string text, string by = null)
        {
            if (string.IsNullOrWhiteSpace(title)) throw new ArgumentException("decision title is required.");
            // The next number is one above the highest, not a count, so a gap or an out-of-order
            // entry cannot produce a duplicate id. It starts at D1.
            int next = Entries().Select(e => int.Parse(e.Id.Substring(1))).DefaultIfEmpty(0).Max() + 1;

            string existing = File.Exists(Path) ? File.ReadAllText(Path) : "";
            string nl = existing.Contains("\r\n") ? "\r\n" : "\n";
            var sb = new StringBuilder(existing);
            // A file without a final newline gets one first, so the blank line and heading start
            // on lines of their own.
            if (existing.Length > 0 && !existing.EndsWith("\n")) sb.Append(nl);
            sb.Append(nl).Append("## D").Append(next).Append(". ").Append(title.Trim())
              .Append(" (").Append(UtcNow().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))
              .Append(")").Append(nl).Append(nl);
            // Line endings in the text are converted to the file's convention, so an entry never
            // mixes CRLF and LF.
            if (!string.IsNullOrWhiteSpace(text)) sb.Append(text.Trim().Replace("\r\n", "\n").Replace("\n", nl)).Append(nl);
            if (!string.IsNullOrWhiteSpace(by)) sb.Append(nl).Append("Decided by: ").Append(by.Trim()).Append(nl);
            AtomicFile.WriteAllText(Path, sb.ToString());
            return "D" + next;
        }
    }
}
