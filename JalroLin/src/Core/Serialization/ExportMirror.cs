using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace JalroLin.Core.Serialization
{
    /// <summary>What placing a staged export into its destination did.</summary>
    public sealed class ExportMoveResult
    {
        public string MirrorSkipped;
        /// <summary>
        /// Counts failed placements and failed removals together; MirrorSkipped is not counted.
        /// </summary>
        public int Failures => Failed.Count + RemoveFailed.Count;
        public readonly List<string> Produced = new List<string>();
        public readonly List<string> Placed = new List<string>();
        public readonly List<string> Failed = new List<string>();
        public readonly List<string> Removed = new List<string>();
        public readonly List<string> RemoveFailed = new List<string>();
    }

    /// <summary>
    /// The staging protocol for putting one export directory in place of another.
    /// <para>
    /// For every staged file: make its destination directories, remove the file it replaces,
    /// and move the staged file in. Nothing is written through a directory link on the
    /// destination path, and no link is followed while deleting.
    /// </para>
    /// </summary>
    public static class ExportMirror
    {
        /// <summary>
        /// Windows paths compare case-insensitively, other systems case-sensitively.
        /// </summary>
        public static StringComparer PathComparer => System.IO.Path.DirectorySeparatorChar == '\\'
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

        /// <summary>
        /// True when <paramref name="folder"/> is inside a git work tree (a parent holds <c>.git</c>).
        /// A git work tree is exactly a folder whose contents are worth more than a rebuild.
        /// </summary>
        public static bool IsGitWorkTree(string folder)
        {
            try
            {
                // Walks every parent up to the drive root; a .git folder or a .git file counts as
                // a marker.
                for (var d = new DirectoryInfo(System.IO.Path.GetFullPath(folder)); d != null; d = d.Parent)
                {
                    var marker = System.IO.Path.Combine(d.FullName, ".git");
                    if (Directory.Exists(marker) || File.Exists(marker)) return true;
                }
            }
            catch { /* unreadable path — not a checkout that we should offer to empty */ }
            return false;
        }

        /// <summary>The default reason <paramref name="destination"/> is treated as a managed export folder.</summary>
        public static string DefaultReason(string destination)
        {
            // A previous manifest takes precedence as the reason; null means neither marker was
            // found.
            if (File.Exists(System.IO.Path.Combine(destination, ExportManifest.FileName))) return "previous " + ExportManifest.FileName;
            if (IsGitWorkTree(destination)) return "git work tree";
            return null;
        }

        /// <summary>
        /// True when any existing folder on the way from <paramref name="root"/> down to
        /// <paramref name="fullPath"/> is a link (a directory junction, symbolic link or reparse point),
        /// or cannot be checked. Callers must refuse such a path rather than write through it.
        /// </summary>
        public static bool ThroughLink(string root, string fullPath)
        {
            // Only folders strictly below the root are checked; the root itself may be a link.
            var top = System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            var d = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(fullPath));
            while (d != null && d.Length > top.Length)
            {
                // A folder that cannot be checked counts as a link, so it is refused.
                try { if (IsLink(d)) return true; }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                    || ex is ArgumentException || ex is NotSupportedException) { return true; }
                d = System.IO.Path.GetDirectoryName(d);
            }
            return false;
        }

        private static bool IsLink(string folder)
        {
            // A missing folder is no link; it is simply created later.
            if (!File.Exists(folder) && !Directory.Exists(folder)) return false;
            return (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0;
        }

        /// <summary>
        /// <see cref="Directory.GetFiles(string,string,SearchOption)"/> enumerates <i>through</i> a
        /// reparse point, reporting everything below a link as if it were part of the tree.
        /// This walks the tree without descending into links.
        /// </summary>
        private static IEnumerable<string> FilesWithoutFollowingLinks(string root)
        {
            // Depth-first with an explicit stack; a folder that vanishes or is denied is skipped.
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                var folder = pending.Pop();
                string[] dirs, files;
                try
                {
                    // Test for a link before opening the folder: GetFiles happily opens a
                    // reparse point and reports its contents.
                    if (IsLink(folder)) continue;
                    files = Directory.GetFiles(folder);
                    dirs = Directory.GetDirectories(folder);
                }
                // IOException covers the race: the folder went away, or became a file.
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { continue; }
                foreach (var f in files) yield return f;
                foreach (var dir in dirs) pending.Push(dir);
            }
        }

        /// <summary>
        /// Files in <paramref name="destination"/> left over from a previous export.
        /// <para>
        /// These are the files the previous manifest recorded that this run did not produce.
        /// <paramref name="includeUnlisted"/> extends the search to the top-level folders this run
        /// produced, taking files there in this tool's shapes. Dotfiles, the manifest itself, paths
        /// outside the destination and paths through a link are never listed.
        /// </para>
        /// </summary>
        public static List<string> StaleFiles(IEnumerable<string> produced, string destination, ExportManifest previous,
            bool includeUnlisted = true)
        {
            // True for any path that must never be removed: empty, rooted, containing ':', the
            // manifest, an empty or dot segment, outside the destination, or through a link.
            bool Protected(string rel)
            {
                if (String.IsNullOrEmpty(rel) || rel.IndexOf(':') >= 0 || Path.IsPathRooted(rel)
                    || String.Equals(rel, ExportManifest.FileName, StringComparison.OrdinalIgnoreCase)) return true;
                if (rel.Split('/').Any(seg => seg.Length == 0 || seg.StartsWith(".", StringComparison.Ordinal))) return true;
                var path = Full(destination, rel);
                var dest = destination.TrimEnd(Path.DirectorySeparatorChar);
                // A path that resolves outside the destination (e.g. via "..") is protected
                // without checking links.
                return path.StartsWith(dest + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    ? ThroughLink(destination, Full(destination, rel)) : true;
            }

            var cmp = PathComparer;
            var producedSet = new HashSet<string>((produced ?? Enumerable.Empty<string>()).Select(Normalize), cmp);
            var remove = new SortedSet<string>(StringComparer.Ordinal);
            // With nothing produced, nothing counts as stale; this keeps a failed export from
            // emptying the destination.
            if (producedSet.Count == 0 || !Directory.Exists(destination)) return remove.ToList();
            destination = System.IO.Path.GetFullPath(destination);
            // Length of "destination\" used to cut walked paths down to relative form.
            var prefix = destination.TrimEnd(System.IO.Path.DirectorySeparatorChar).Length + 1;

            // 1. What the previous run recorded and this one did not produce.
            if (previous != null)
                foreach (var rel in previous.Artifacts.Keys.Select(Normalize))
                    if (!producedSet.Contains(rel) && !Protected(rel)
                        && File.Exists(Full(destination, rel))) remove.Add(rel);

            if (!includeUnlisted) return remove.ToList();

            // 2. Files under the top-level folders this run produced, in this tool's shapes
            //    (XML, or anything under ExternalSources) — never a file this run produced.
            //    Shape is positive evidence here; absence of the manifest never is.
            foreach (var dir in new HashSet<string>(producedSet.Where(r => r.Contains("/")).Select(r => r.Split('/')[0]), cmp))
            {
                var full = Full(destination, dir);
                if (!Directory.Exists(full) || dir.StartsWith(".", StringComparison.Ordinal)) continue;
                foreach (var f in FilesWithoutFollowingLinks(full))
                {
                    var rel = Normalize(f.Substring(prefix));
                    if (producedSet.Contains(rel) || Protected(rel)) continue;
                    var tail = rel.Split('/');
                    // A non-XML file is removed only under "<device>/ExternalSources/...".
                    if (rel.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                        || (tail.Length > 2 && string.Equals(tail[1], "ExternalSources", StringComparison.OrdinalIgnoreCase)))
                        remove.Add(rel);
                }
            }
            return remove.ToList();
        }

        /// <summary>Everything under <paramref name="source"/>, placed into <paramref name="destination"/>.</summary>
        public static ExportMoveResult MoveTree(string source, string destination, bool mirror,
            ExportManifest previous, Action<string> log = null, bool includeUnlisted = true)
        {
            log = log ?? (_ => { });
            var result = new ExportMoveResult();
            source = System.IO.Path.GetFullPath(source).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            destination = System.IO.Path.GetFullPath(destination);
            // Created first so that ThroughLink and the moves below have an existing root.
            Directory.CreateDirectory(destination);

            // Ordinal order fixes the order of moves and of the Produced list.
            var staged = Directory.Exists(source)
                ? Directory.GetFiles(source, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToList()
                : new List<string>();
            foreach (var src in staged)
            {
                // source had its trailing separator trimmed, so +1 skips exactly one separator.
                var rel = Normalize(src.Substring(source.Length + 1));
                result.Produced.Add(rel);
                var dst = Full(destination, rel);
                try
                {
                    // Refuse a destination that passes through a link.
                    if (ThroughLink(destination, dst))
                    {
                        result.Failed.Add(rel + " — a folder on its path in the destination is a link; not written through it");
                        // Only the first five failures are logged; all are kept in Failed.
                        if (result.Failed.Count <= 5) log("  not written (link in the path): " + rel);
                        continue;
                    }
                    var dir = System.IO.Path.GetDirectoryName(dst);
                    if (dir != null) Directory.CreateDirectory(dir);
                    // Remove the file being replaced, then move the staged one in.
                    if (File.Exists(dst)) File.Delete(dst);
                    File.Move(src, dst);
                    result.Placed.Add(rel);
                }
                catch (PathTooLongException)
                {
                    result.Failed.Add(rel + " — path too long");
                    if (result.Failed.Count <= 5) log("  too long: " + rel);
                }
                catch (Exception ex)
                {
                    result.Failed.Add(rel + " — " + ex.Message);
                    if (result.Failed.Count <= 5) log("  failed: " + rel + " — " + ex.Message);
                }
            }

            // Without mirror, nothing already in the destination is removed.
            if (!mirror) return result;
            if (result.Produced.Count == 0)
            {
                result.MirrorSkipped = "the run produced no files";
                return result;
            }
            foreach (var rel in StaleFiles(result.Produced, destination, previous, includeUnlisted))
            {
                try
                {
                    var full = Full(destination, rel);
                    // Never follow a link while deleting, either: a junction whose name matches this
                    // tool's shape deletes the files it points at, wherever they are.
                    if (ThroughLink(destination, full))
                    {
                        result.RemoveFailed.Add(rel + " — a folder on its path is a link; not removed");
                        continue;
                    }
                    File.Delete(full);
                    result.Removed.Add(rel);
                }
                catch (Exception ex) { result.RemoveFailed.Add(rel + " — " + ex.Message); }
            }
            // Only folders that held removed files are tried, deepest first, so a parent empties
            // after its children.
            RemoveEmptyFolders(destination, result.Removed);
            return result;
        }

        private static void RemoveEmptyFolders(string destination, IEnumerable<string> removed)
        {
            var dirs = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var rel in removed)
            {
                var parts = rel.Split('/');
                // "A/B/c.xml" adds "A/B" and "A"; the destination root itself is never added.
                for (var i = parts.Length - 1; i >= 1; i--) dirs.Add(string.Join("/", parts, 0, i));
            }
            foreach (var rel in dirs.OrderByDescending(d => d.Count(c => c == '/')).ThenBy(d => d, StringComparer.Ordinal))
            {
                var full = Full(destination, rel);
                try
                {
                    // Only an empty directory may go.
                    if (Directory.Exists(full) && !Directory.EnumerateFileSystemEntries(full).Any()) Directory.Delete(full);
                }
                catch { /* not empty, in use, or otherwise not ours to touch */ }
            }
        }

        private static string Normalize(string rel) => (rel ?? "").Replace('\\', '/').TrimStart('/');
        /// <summary>
        /// GetFullPath resolves ".." segments, so callers compare the result against the
        /// destination.
        /// </summary>
        private static string Full(string root, string rel)
            => System.IO.Path.GetFullPath(System.IO.Path.Combine(root, rel.Replace('/', System.IO.Path.DirectorySeparatorChar)));
    }
}
