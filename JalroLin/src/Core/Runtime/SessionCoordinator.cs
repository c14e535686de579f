using System;
using System.Collections.Generic;

namespace JalroLin.Core.Runtime
{
    /// <summary>
    /// Engine-side bookkeeping for a TIA Portal session: the portal processes the engine owns,
    /// and the hook that releases an open project before a write.
    /// </summary>
    public static class SessionCoordinator
    {
        private static readonly object Gate = new object();
        private static readonly HashSet<int> Owned = new HashSet<int>();

        /// <summary>
        /// Set by PersistentSession; called before any local write so an open project is
        /// released first. Null outside the persistent engine.
        /// </summary>
        public static Action<string> ReleaseProject { get; set; }

        /// <summary>
        /// The engine pid owned portals are recorded against.
        /// </summary>
        public static int? PersistForEnginePid { get; set; }

        /// <summary>
        /// Every change to the owned set is persisted inside the lock, so the record on disk never
        /// trails the in-memory set.
        /// </summary>
        public static void MarkOwned(IEnumerable<int> pids)
        {
            lock (Gate)
            {
                foreach (var p in pids)
                {
                    Owned.Add(p);
                }
                Persist();
            }
        }

        public static void ClearOwned()
        {
            lock (Gate)
            {
                Owned.Clear();
                Persist();
            }
        }

        /// <summary>
        /// Callers hold Gate. Without an engine pid nothing is written, and the set lives only in
        /// memory.
        /// </summary>
        private static void Persist()
        {
            if (PersistForEnginePid.HasValue)
            {
                OwnedPortals.Write(PersistForEnginePid.Value, Owned);
            }
        }

        public static bool IsOwned(int pid)
        {
            lock (Gate) return Owned.Contains(pid);
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can iterate while other threads change
        /// the set.
        /// </summary>
        public static int[] OwnedPids()
        {
            lock (Gate)
            {
                var arr = new int[Owned.Count];
                Owned.CopyTo(arr);
                return arr;
            }
        }
    }
}
