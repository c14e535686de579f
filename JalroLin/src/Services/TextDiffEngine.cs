/*
 * Compares two texts line by line and returns rows marked unchanged, added or removed, each with
 * its 1-based line number in text A, text B or both. ComputeDiff splits both texts with SplitLines
 * and handles empty sides directly. Otherwise it fills a table of common-subsequence lengths,
 * walks it back from the last lines, and reverses the rows into reading order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalroLin.Services
{
    /// <summary>
    /// LineNumberA is set only on rows present in text A (unchanged or removed), and LineNumberB
    /// only on rows present in B (unchanged or added).
    /// </summary>
    public class DiffLine
    {
        public DiffLineType Type { get; set; }
        public string Text { get; set; }
        public int? LineNumberA { get; set; }
        public int? LineNumberB { get; set; }

        /// <summary>Prefix char + text (ohne Gutter)</summary>
        public string DisplayText
        {
            get
            {
                switch (Type)
                {
                    case DiffLineType.Added:   return "+ " + Text;
                    case DiffLineType.Removed: return "- " + Text;
                    default:                   return "  " + Text;
                }
            }
        }

        /// <summary>Gutter-Spalten: zeigt Zeilennummer A und B</summary>
        public string GutterText
        {
            get
            {
                var a = LineNumberA.HasValue ? LineNumberA.Value.ToString() : " ";
                var b = LineNumberB.HasValue ? LineNumberB.Value.ToString() : " ";
                // A is right-aligned and B left-aligned in four columns each, so A=7 with no B
                // gives "   7 |     ".
                return $"{a,4} | {b,-4}";
            }
        }
    }

    public static class TextDiffEngine
    {
        /// <summary>
        /// Line-diff of two texts via LCS (longest common subsequence). Pure: nothing here
        /// touches a live project.
        /// </summary>
        public static List<DiffLine> ComputeDiff(string textA, string textB)
        {
            var linesA = SplitLines(textA);
            var linesB = SplitLines(textB);

            // Null and empty inputs both split to no lines, so two of them give no rows at all.
            if (linesA.Length == 0 && linesB.Length == 0)
                return new List<DiffLine>();

            if (linesA.Length == 0)
            {
                var diffLines = new List<DiffLine>(linesB.Length);
                for (int i = 0; i < linesB.Length; i++)
                    diffLines.Add(new DiffLine { Type = DiffLineType.Added, Text = linesB[i], LineNumberB = i + 1 });
                return diffLines;
            }

            if (linesB.Length == 0)
            {
                var diffLines = new List<DiffLine>(linesA.Length);
                for (int i = 0; i < linesA.Length; i++)
                    diffLines.Add(new DiffLine { Type = DiffLineType.Removed, Text = linesA[i], LineNumberA = i + 1 });
                return diffLines;
            }

            int m = linesA.Length, n = linesB.Length;
            // lcs[i, j] is the common-subsequence length of the first i lines of A and the first j
            // lines of B; row 0 and column 0 stay zero.
            var lcs = new int[m + 1, n + 1];
            for (int i = 1; i <= m; i++)
                for (int j = 1; j <= n; j++)
                    lcs[i, j] = string.Equals(linesA[i - 1], linesB[j - 1], StringComparison.Ordinal)
                        ? lcs[i - 1, j - 1] + 1
                        : Math.Max(lcs[i - 1, j], lcs[i, j - 1]);

            var result = new List<DiffLine>();
            int x = m, y = n;
            while (x > 0 || y > 0)
            {
                // Equality is ordinal, so lines differing only in case or trailing spaces count as
                // a removal plus an addition.
                if (x > 0 && y > 0 && string.Equals(linesA[x - 1], linesB[y - 1], StringComparison.Ordinal))
                {
                    result.Add(new DiffLine { Type = DiffLineType.Unchanged, Text = linesA[x - 1], LineNumberA = x, LineNumberB = y });
                    x--;
                    y--;
                }
                else if (y > 0 && (x == 0 || lcs[x, y - 1] >= lcs[x - 1, y]))
                {
                    // On a tie the walk emits the added row first; after the reversal, removals
                    // precede additions, e.g. A=[x], B=[y] gives "- x" then "+ y".
                    result.Add(new DiffLine { Type = DiffLineType.Added, Text = linesB[y - 1], LineNumberB = y });
                    y--;
                }
                else
                {
                    result.Add(new DiffLine { Type = DiffLineType.Removed, Text = linesA[x - 1], LineNumberA = x });
                    x--;
                }
            }
            // The walk ran from the last lines to the first.
            result.Reverse();
            return result;
        }

        /// <summary>
        /// Splits on \n, \r\n and a lone \r — CRLF counts as ONE line even though its second
        /// character also terminates a line, so texts that differ only in their line endings
        /// compare equal.
        /// </summary>
        private static string[] SplitLines(string text)
        {
            // A trailing line break leaves a final empty line, e.g. "a\n" splits to "a" and "".
            if (string.IsNullOrEmpty(text)) return new string[0];
            return text
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Split('\n');
        }
    }
}
