using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace JalroLin.Core.Workspace
{
    /// <summary>
    /// Reads and amends assumptions-register.md in place (spec §7.9, §10).
    ///
    /// The amendment machinery has to be boringly stable: it is a markdown file that
    /// a person also reads, so every edit is spliced into the existing lines, never
    /// rewrites text that was not touched, and follows the file's own line endings.
    /// </summary>
    public sealed class AssumptionsRegister
    {
        public string Path { get; }

        private readonly List<string> _lines = new List<string>();
        private readonly string _nl;
        private readonly bool _bom;

        public AssumptionsRegister(string path)
        {
            Path = path;
            byte[] raw = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            // UTF-8 BOM: the authoring tools hand the file around with one, and
            // dropping it would change a byte that was never meant to change.
            _bom = raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF;
            string text = new UTF8Encoding(false).GetString(raw, _bom ? 3 : 0, raw.Length - (_bom ? 3 : 0));
            // Keep-ends split, then decided once: the register is one file, edited in
            // one convention, so there is no mixed state safely worth preserving.
            _nl = text.Contains("\r\n") ? "\r\n" : "\n";
            // Lines keep their own terminators, so concatenating them gives back the decoded text
            // exactly; a final line without a newline is kept as it is.
            int pos = 0;
            while (pos < text.Length)
            {
                int n = text.IndexOf('\n', pos);
                if (n < 0) { _lines.Add(text.Substring(pos)); break; }
                _lines.Add(text.Substring(pos, n - pos + 1));
                pos = n + 1;
            }
        }

        /// <summary>
        /// <c>## N. Title — **status**</c> inside the numbered sections. The title ends
        /// with the dash separator, and the status marker is whichever one the entry
        /// carries; register §2 fixes the vocabulary, none of those markers is
        /// contained in another, and a line carrying two would mean two assumptions.
        /// </summary>
        static readonly Regex Heading = new Regex(
            @"^##\s+(?<n>\d+[a-z]?)\.\s+(?<t>.*?)(?:\s+[—-]\s+\*\*(?<s>[^*]+)\*\*)?\s*$",
            RegexOptions.Compiled);

        static readonly Regex AnyH2 = new Regex(@"^##\s", RegexOptions.Compiled);

        /// <summary>
        /// Section 12 has no numbered entries and is not an assumption register: its
        /// checklist lines must never parse as entries to resolve or count as open.
        /// </summary>
        public const string NotIncludedHeading = "## What is deliberately not included";

        public static readonly string[] StatusMarkers =
            { "RESOLVED", "to confirm", "action required", "design choice",
              "added, not requested", "not implemented", "worth checking with the customer" };

        public static string NewFileText(string project, string nl = "\n") =>
            "# Assumptions and open points — " + project + nl + nl +
            "Numbered register (knowledge/standards/assumptions-register.md). Every heading carries a bold status marker;" +
            nl + "follow-ups get an inserted sub-number (1, 1b, 2) so cross-references stay valid." + nl + nl +
            NotIncludedHeading + nl + nl;

        static string Strip(string line) => line.TrimEnd('\r', '\n');

        public List<AssumptionEntry> Entries()
        {
            var list = new List<AssumptionEntry>();
            for (int i = 0; i < _lines.Count; i++)
            {
                // The heading regex runs on the line without its terminator, so the optional
                // status group and the trailing whitespace anchor match at the real end of the
                // line.
                Match m = Heading.Match(Strip(_lines[i]));
                if (!m.Success) continue;
                // An entry runs up to the next level-two heading of any kind, including the
                // excluded-section heading, so the last entry never swallows that section.
                int end = i + 1;
                while (end < _lines.Count && !AnyH2.IsMatch(_lines[end])) end++;
                list.Add(new AssumptionEntry
                {
                    Number = m.Groups["n"].Value,
                    Title = m.Groups["t"].Value,
                    Status = m.Groups["s"].Success ? m.Groups["s"].Value : "",
                    Start = i,
                    End = end,
                    Body = string.Concat(_lines.Skip(i + 1).Take(end - i - 1)).Trim(),
                });
            }
            return list;
        }

        /// <summary>
        /// Entries with no status marker count as open, because their status is the empty string.
        /// </summary>
        public IEnumerable<AssumptionEntry> Open() =>
            Entries().Where(e => !e.Status.Equals("RESOLVED", System.StringComparison.OrdinalIgnoreCase)
                                 && e.Status != "design choice");

        /// <summary>
        /// Records an assumption. The plain number comes after the highest existing one, so
        /// follow-ups take a letter (`7b`) instead of renumbering what a re-run or another
        /// phase already cross-references. Inserted before section 12, which is the
        /// register's own convention: numbered entries first, the deliberately-excluded
        /// list last.
        /// </summary>
        public AssumptionEntry Add(string title, string status = "to confirm",
                                   string why = null, string impact = null,
                                   string action = null, string followUpOf = null)
        {
            if (string.IsNullOrWhiteSpace(title)) throw new System.ArgumentException("assumption title is required.");
            status = string.IsNullOrWhiteSpace(status) ? "to confirm" : status.Trim();

            var entries = Entries();
            string number;
            int insertAt;
            if (!string.IsNullOrEmpty(followUpOf))
            {
                // Only the leading digits of followUpOf count, so "7" and "7b" both give base 7
                // and the new letter goes after the last existing follow-up.
                string baseNo = Regex.Match(followUpOf, @"^\d+").Value;
                var existing = entries.Where(e => Regex.Match(e.Number, @"^\d+").Value == baseNo).ToList();
                if (existing.Count == 0) throw new System.ArgumentException("no assumption " + followUpOf + ".");
                // Only single-letter suffixes are considered. With just "7" present, letters is
                // empty, 'a'+1 gives 'b'; with "7b" present, the next is 'c'.
                var letters = existing.Select(e => e.Number.Substring(baseNo.Length)).Where(s => s.Length == 1).Select(s => s[0]).ToList();
                char next = (char)((letters.Count == 0 ? 'a' : letters.Max()) + 1);
                if (next < 'b') next = 'b';  // 'a' is the base number itself
                number = baseNo + next;
                // The follow-up goes after the last line of the last entry that shares the base
                // number, so 7, 7b, 7c stay together in order.
                insertAt = existing.Max(e => e.End);
            }
            else
            {
                // Entries with letters share their base number, so after 7 and 7b the next plain
                // number is 8. On an empty register it is 1.
                int highest = entries.Select(e => int.Parse(Regex.Match(e.Number, @"^\d+").Value)).DefaultIfEmpty(0).Max();
                number = (highest + 1).ToString();
                // Without the excluded-section heading, the new entry is appended at the end of
                // the file.
                int excluded = _lines.FindIndex(l => Strip(l).StartsWith(NotIncludedHeading, System.StringComparison.OrdinalIgnoreCase));
                insertAt = excluded >= 0 ? excluded : _lines.Count;
            }

            // The line before the insertion point may lack a newline if it was the last line of
            // the file; without one the new heading would join onto it.
            EnsureEndsWithNewline(insertAt);
            var block = new List<string>();
            block.Add("## " + number + ". " + title.Trim() + " — **" + status + "**" + _nl);
            block.Add(_nl);
            if (!string.IsNullOrWhiteSpace(why)) block.Add("**Why:** " + why.Trim() + _nl);
            if (!string.IsNullOrWhiteSpace(impact)) block.Add("**Impact / cost to change:** " + impact.Trim() + _nl);
            if (!string.IsNullOrWhiteSpace(action)) block.Add("**Action:** " + action.Trim() + _nl);
            // A blank line closes the block only when it has a body, so an entry that is only a
            // heading ends with the blank line after its heading.
            if (block.Count > 2) block.Add(_nl);
            // A blank line above the heading unless the section above already ends in one.
            if (insertAt > 0 && Strip(_lines[insertAt - 1]).Length > 0) block.Insert(0, _nl);
            _lines.InsertRange(insertAt, block);
            // Indexes move after the insert, so the entry is read again instead of being built
            // from insertAt.
            return Entries().First(e => e.Number == number);
        }

        /// <summary>
        /// Marks an assumption with a new status, and records the resolution beside it.
        /// Only the heading's own marker is rewritten: the body keeps whatever the
        /// authoring pass wrote under it, because replacing it would destroy the
        /// history of the decision.
        /// </summary>
        public AssumptionEntry Resolve(string number, string resolution, string status = "RESOLVED")
        {
            var entry = Entries().FirstOrDefault(x => x.Number == number)
                ?? throw new System.ArgumentException("no assumption " + number + ".");
            string line = Strip(_lines[entry.Start]);
            // The whole line is matched again so that the title group comes without the old
            // marker; the entry number comes from the parsed entry.
            Match m = Heading.Match(line);
            // Only the marker is rewritten: the title text and whatever follows it on
            // the line (an inline note) are the author's, not ours.
            string newHeading = "## " + entry.Number + ". " + m.Groups["t"].Value + " — **" + status + "**";
            // The line's own terminator is kept, so a CRLF heading stays CRLF even if the file's
            // chosen convention differs.
            _lines[entry.Start] = newHeading + LineEnd(_lines[entry.Start]);

            if (!string.IsNullOrWhiteSpace(resolution))
            {
                // Just above the entry's trailing blank line, so the next entry keeps its
                // blank-line-before-heading.
                int at = entry.End;
                while (at > entry.Start + 1 && Strip(_lines[at - 1]).Length == 0) at--;
                EnsureEndsWithNewline(at);
                _lines.Insert(at, "**Resolution:** " + resolution.Trim() + _nl);
            }
            return Entries().First(x => x.Number == number);
        }

        /// <summary>
        /// A line with no terminator (the last line of the file) takes the file's convention.
        /// </summary>
        string LineEnd(string line) => line.EndsWith("\r\n") ? "\r\n" : line.EndsWith("\n") ? "\n" : _nl;

        void EnsureEndsWithNewline(int beforeIndex)
        {
            if (beforeIndex > 0 && !_lines[beforeIndex - 1].EndsWith("\n"))
                _lines[beforeIndex - 1] += _nl;
        }

        public string Text => string.Concat(_lines);

        public void Save()
        {
            byte[] data = new UTF8Encoding(false).GetBytes(Text);
            // The BOM is written back only when one was read, so a file without one gains nothing.
            if (_bom) data = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(data).ToArray();
            AtomicFile.WriteAllBytes(Path, data);
        }
    }
}
