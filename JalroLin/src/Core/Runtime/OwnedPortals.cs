using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace JalroLin.Core.Runtime
{
    /// <summary>
    /// Engine-owned TIA Portal pids, persisted per engine and reaped later, so a portal started
    /// by an engine that died is not left orphaned.
    ///
    /// Record: one file per engine pid at <c>%TEMP%\jalrolin\engine-owned\{enginePid}.pids</c>,
    /// one pid per line, written atomically (write-temp + File.Replace). Reaping deletes the
    /// file; clearing the owned set just empties the pids inside it.
    ///
    /// A pid is only killed when it is alive WITH
    /// <c>ProcessName == Siemens.Automation.Portal</c> AND <c>StartTime &gt;= engine start</c>.
    /// Anything else is left alone.
    /// </summary>
    public static class OwnedPortals
    {
        public const string PortalProcessName = "Siemens.Automation.Portal";

        /// <summary>Override the record folder (tests). Null = <c>%TEMP%\jalrolin\engine-owned</c>.</summary>
        public static string Folder { get; set; }

        public static string FileFor(int enginePid)
        {
            return Path.Combine(Folder ?? Path.Combine(Path.GetTempPath(), "jalrolin", "engine-owned"), enginePid.ToString(CultureInfo.InvariantCulture) + ".pids");
        }

        /// <summary>Atomic rewrite of the engine's record. Failure to persist never breaks work.</summary>
        public static void Write(int enginePid, IEnumerable<int> pids)
        {
            try
            {
                var file = FileFor(enginePid);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // A random temp name in the same folder lets File.Replace swap the file in one
                // step. Two writers cannot collide on the temp file.
                var temp = file + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
                File.WriteAllText(temp, string.Join("\n", (pids ?? Enumerable.Empty<int>()).Select(p => p.ToString(CultureInfo.InvariantCulture))));
                // File.Replace needs the target to exist, so the first write uses a move.
                if (File.Exists(file)) File.Replace(temp, file, null);
                else File.Move(temp, file);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is PlatformNotSupportedException) { }
        }

        public static int[] Read(int enginePid)
        {
            try
            {
                var file = FileFor(enginePid);
                if (!File.Exists(file)) return new int[0];
                // Lines that do not parse, and zero or negative pids, are dropped. Duplicates
                // collapse to one entry.
                return File.ReadAllLines(file).Select(l => { int p; return int.TryParse(l.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out p) ? p : 0; }).Where(p => p > 0).Distinct().ToArray();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return new int[0]; }
        }

        /// <summary>
        /// Reaping: list the record, verify each pid, kill the genuine orphans, then DELETE the
        /// record. The hooks exist for tests: look a pid up (not running -> null) and kill it.
        /// </summary>
        public static List<string> Reap(int enginePid, DateTime engineStartUtc, Func<int, ValueTuple<string, DateTime>?> lookup = null, Action<int> kill = null)
        {
            lookup = lookup ?? Lookup;
            kill = kill ?? (pid => { using (var p = Process.GetProcessById(pid)) { p.Kill(); } });
            var log = new List<string>();
            foreach (var pid in Read(enginePid))
            {
                var found = lookup(pid);
                // A pid may have been reused by another process after the engine died. The name
                // and start-time checks below stop an unrelated process from being killed.
                if (found == null) continue;                                  // not running — nothing to do
                if (!String.Equals(found.Value.Item1, PortalProcessName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // A process started before the engine cannot be one the engine started.
                if (found.Value.Item2 < engineStartUtc)
                {
                    continue;
                }
                try
                {
                    kill(pid);
                    log.Add(String.Format("killed orphaned TIA Portal {0} of engine {1}", pid, enginePid));
                }
                catch (Exception e)
                {
                    log.Add(String.Format("could not kill TIA Portal {0}: {1}", pid, e.Message));
                }
            }
            // The record is deleted even if some kills failed, so each record is reaped at most
            // once.
            Delete(enginePid);
            return log;
        }

        public static void Delete(int enginePid)
        {
            try { var file = FileFor(enginePid); if (File.Exists(file)) File.Delete(file); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }

        private static ValueTuple<string, DateTime>? Lookup(int pid)
        {
            try
            {
                using (var p = Process.GetProcessById(pid))
                {
                    // Access to properties of another process can throw. That case counts as not
                    // running and is skipped.
                    return new ValueTuple<string, DateTime>(p.ProcessName, p.StartTime.ToUniversalTime());
                }
            }
            catch { return null; }
        }
    }
}
