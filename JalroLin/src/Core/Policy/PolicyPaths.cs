using System;
using System.IO;

namespace JalroLin.Core.Policy
{
    /// <summary>
    /// Path handling for the policy's root and protected-path rules: full paths with '.' and '..'
    /// resolved, compared without case on Windows and exactly elsewhere.
    /// </summary>
    public static class PolicyPaths
    {
        public static bool IsWindows => OperatingSystem.IsWindows();

        private static StringComparison Comparison => IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        /// <summary>The full path, '.' and '..' resolved, without a trailing separator (a drive or
        /// file-system root keeps its own). Throws ArgumentException, NotSupportedException or
        /// PathTooLongException for what is not a path.</summary>
        public static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("the path is empty");
            var full = Path.GetFullPath(path.Trim());
            var root = Path.GetPathRoot(full) ?? "";
            while (full.Length > root.Length && (full.EndsWith(Path.DirectorySeparatorChar) || full.EndsWith(Path.AltDirectorySeparatorChar)))
                full = full.Substring(0, full.Length - 1);
            return full;
        }

        /// <summary>\\?\ and \\.\ paths (either slash), which the system takes without normalising.</summary>
        public static bool IsDevicePath(string path)
        {
            if (path == null || path.Length < 4)
                return false;
            bool Sep(char c) => c == '\\' || c == '/';
            return Sep(path[0]) && Sep(path[1]) && (path[2] == '?' || path[2] == '.') && Sep(path[3]);
        }

        /// <summary>A path that names one place whatever the current folder or drive
        /// ("C:foo" and "\foo" are not absolute on Windows).</summary>
        public static bool IsAbsolute(string path)
            => !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path.Trim());

        /// <summary>Whether <paramref name="path"/> is <paramref name="root"/> or lies beneath it,
        /// after both are normalised; a sibling that merely shares the prefix is not under it.</summary>
        public static bool IsUnder(string path, string root)
        {
            var p = Normalize(path);
            var r = Normalize(root);
            if (string.Equals(p, r, Comparison))
                return true;
            var prefix = r.EndsWith(Path.DirectorySeparatorChar) ? r : r + Path.DirectorySeparatorChar;
            return p.StartsWith(prefix, Comparison);
        }
    }
}
