using System.Collections.Generic;

namespace JalroLin.Core.Policy
{
    /// <summary>Tool-name globs of the policy lists: '*' stands for any run of characters,
    /// '?' for one; everything else matches itself exactly.</summary>
    public static class ToolGlob
    {
        /// <summary>The first pattern that matches the tool, or null (also for a null list).</summary>
        public static string FirstMatch(List<string> patterns, string tool)
        {
            if (patterns == null || tool == null)
                return null;
            foreach (var pattern in patterns)
            {
                if (pattern != null && Matches(pattern, tool))
                    return pattern;
            }
            return null;
        }

        private static bool Matches(string pattern, string text)
        {
            // Greedy match with one backtrack point: the last '*' seen and where it started.
            int p = 0, t = 0, star = -1, mark = 0;
            while (t < text.Length)
            {
                if (p < pattern.Length && (pattern[p] == '?' || pattern[p] == text[t]))
                {
                    p++;
                    t++;
                }
                else if (p < pattern.Length && pattern[p] == '*')
                {
                    star = p++;
                    mark = t;
                }
                else if (star >= 0)
                {
                    p = star + 1;
                    t = ++mark;
                }
                else
                    return false;
            }
            while (p < pattern.Length && pattern[p] == '*')
                p++;
            return p == pattern.Length;
        }
    }
}
