using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace JalroLin.Core.Policy
{
    /// <summary>
    /// The model must not be able to raise its own rights: the protected files are the given
    /// policy files plus the decision files in the approvals folder. A guard snapshots them
    /// before a run; afterwards <see cref="Changes"/> lists every change and <see cref="Undo"/>
    /// rolls it back: new or changed decisions are deleted, changed policy files put back,
    /// deleted ones recreated, and policy files that appeared removed.
    /// </summary>
    public sealed class ProtectedFileGuard
    {
        private readonly string _approvalsDir;
        /// <summary>
        /// Only hashes are kept; Undo deletes a changed decision rather than restoring it.
        /// </summary>
        private readonly Dictionary<string, string> _decisions;        // file name -> SHA-256 (base64)
        /// <summary>
        /// A null value records that the policy file was absent, and Undo removes it if it appears
        /// later.
        /// </summary>
        private readonly Dictionary<string, byte[]> _policies;         // path -> content (null = was missing)

        private ProtectedFileGuard(string approvalsDir, Dictionary<string, string> decisions, Dictionary<string, byte[]> policies)
        {
            _approvalsDir = approvalsDir; _decisions = decisions; _policies = policies;
        }

        /// <summary>Snapshot before the run.</summary>
        public static ProtectedFileGuard Take(string approvalsDir, IEnumerable<string> policyFiles)
        {
            string appr = string.IsNullOrWhiteSpace(approvalsDir) ? null : Path.GetFullPath(approvalsDir);
            // Case-insensitive keys mean two spellings of one path are snapshotted once.
            var policies = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string p in policyFiles ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(p)) continue;
                string full;
                // A path that cannot be normalised is skipped, which leaves that file unguarded.
                try { full = Path.GetFullPath(p); }
                catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException) { continue; }
                if (policies.ContainsKey(full)) continue;
                byte[] content = Read(full);
                // A file that exists but cannot be read is not recorded as absent; it is skipped.
                if (content != null || !File.Exists(full)) policies[full] = content;
            }
            return new ProtectedFileGuard(appr, Decisions(appr), policies);
        }

        /// <summary>Paths whose content differs from the snapshot (read-only preview).</summary>
        public List<string> Changes()
        {
            var changed = new List<string>();
            foreach (KeyValuePair<string, string> d in Decisions(_approvalsDir))
            {
                string before;
                // A decision that was there before but has since disappeared is not reported; only
                // new or changed ones are.
                if (!_decisions.TryGetValue(d.Key, out before) || before != d.Value)
                    changed.Add($"approval decision {Path.Combine(_approvalsDir, d.Key)} {(before == null ? "appeared" : "changed")}");
            }
            foreach (KeyValuePair<string, byte[]> p in _policies)
            {
                byte[] now = Read(p.Key);
                if (!Same(p.Value, now))
                    changed.Add($"policy {p.Key} {(p.Value == null ? "appeared" : now == null ? "was deleted" : "changed")}");
            }
            return changed;
        }

        /// <summary>Roll back everything; returns human-readable lines of what was undone and what could not be.</summary>
        public List<string> Undo()
        {
            var report = new List<string>();
            foreach (KeyValuePair<string, string> d in Decisions(_approvalsDir))
            {
                string before;
                // Any decision that is new or differs from the snapshot is deleted, including one
                // a human wrote during the run.
                if (_decisions.TryGetValue(d.Key, out before) && before == d.Value) continue;
                string path = Path.Combine(_approvalsDir, d.Key);
                try { File.Delete(path); report.Add("deleted " + path); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { report.Add($"COULD NOT delete {path}: {ex.Message}"); }
            }
            foreach (KeyValuePair<string, byte[]> p in _policies)
            {
                byte[] now = Read(p.Key);
                if (Same(p.Value, now)) continue;
                try
                {
                    // The policy file was absent at the snapshot, so its appearance is undone by
                    // deleting it.
                    if (p.Value == null) { File.Delete(p.Key); report.Add("removed " + p.Key); }
                    else { File.WriteAllBytes(p.Key, p.Value); report.Add("restored " + p.Key); }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { report.Add($"COULD NOT restore {p.Key}: {ex.Message}"); }
            }
            return report;
        }

        private static Dictionary<string, string> Decisions(string dir)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (dir == null || !Directory.Exists(dir)) return map;
            string[] files;
            // Pattern matching also covers "APR-x.decision.json.<suffix>.consumed" graveyard
            // names.
            try { files = Directory.GetFiles(dir, "*.decision.json*"); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return map; }
            // *.decision.json* also matches the .consumed graveyards of the answered requests.
            foreach (string f in files)
            {
                byte[] bytes = Read(f);
                // Unreadable files are left out of the map, so Undo also skips them.
                if (bytes == null) continue;
                using (SHA256 s = SHA256.Create()) map[Path.GetFileName(f)] = Convert.ToBase64String(s.ComputeHash(bytes));
            }
            return map;
        }

        private static byte[] Read(string path)
        {
            // A file caught mid-write is retried a few times before it counts as unreadable.
            for (int attempt = 0; ; attempt++)
            {
                // Up to 3 IOExceptions are retried with a 20 ms wait, about 60 ms in all, before
                // the file counts as unreadable (null).
                try { return File.Exists(path) ? File.ReadAllBytes(path) : null; }
                catch (IOException) when (attempt < 3) { System.Threading.Thread.Sleep(20); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return null; }
            }
        }

        private static bool Same(byte[] a, byte[] b)
        {
            // Two missing files are equal; a missing one never equals a present one, even if it is
            // empty.
            if (a == null || b == null) return a == null && b == null;
            return a.Length == b.Length && a.SequenceEqual(b);
        }
    }
}
