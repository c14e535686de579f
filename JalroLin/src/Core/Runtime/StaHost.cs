using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using JalroLin.Services;

namespace JalroLin.Core.Runtime
{
    /// <summary>
    /// Runs work on a dedicated STA thread. Shared by <c>torvenex</c> and <c>torvenex-mcp</c>.
    ///
    /// <para>The Openness objects (<c>Project</c>, <c>Device</c>, …) are tied to the apartment of the
    /// thread that obtained them. A new <c>Thread</c> defaults to MTA and cannot be
    /// moved to STA afterwards, so the work is started on an STA thread.</para>
    /// </summary>
    public static class StaHost
    {
        /// <summary>
        /// Null means the default is used; the getter always falls back to 30 minutes.
        /// </summary>
        private static TimeSpan? _defaultTimeout = TimeSpan.FromMinutes(30);
        /// <summary>
        /// How long a single operation may run before the calling side is handed back
        /// an error instead of hanging on it forever.
        /// <para>The work keeps running on its own thread until it finishes or the process dies.
        /// A long import, export or build of a large project can legitimately take tens of minutes.</para></summary>
        public static TimeSpan DefaultTimeout { get => _defaultTimeout ?? TimeSpan.FromMinutes(30); set => _defaultTimeout = value; }

        public static void Run(Action action, TimeSpan? timeout = null)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            Run(() => { action(); return (object)null; }, timeout);
        }

        public static T Run<T>(Func<T> func, TimeSpan? timeout = null)
        {
            if (func == null) throw new ArgumentNullException(nameof(func));
            TimeSpan wait = timeout ?? DefaultTimeout;

            T result = default(T);
            Exception staError = null;

            // Results cross threads through captured locals; after a successful Join the values
            // the thread wrote are visible here.
            var thread = new Thread(() =>
            {
                try { result = func(); }
                catch (Exception ex) { staError = ex; }
            });
            // The apartment must be set before Start; it cannot be changed once the thread is
            // running. Apartments exist only on Windows.
            if (OperatingSystem.IsWindows())
                thread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive, so abandoned work stops when
            // the host process exits.
            thread.IsBackground = true;
            thread.Start();

            // Do not wait forever: a hung TIA call
            // must not hang the MCP server that hosts it.
            if (!thread.Join(wait))
            {
                // The worker is not stopped. It keeps running and may still hold the Openness
                // objects it opened.
                throw new TimeoutException(string.Format(
                    "TIA Portal operation exceeded {0:0.#} minutes and was abandoned. ", wait.TotalMinutes)
                    + "The TIA Portal process may need to be terminated manually.");
            }

            // Only the message is copied onto the new exception; the original stays reachable as
            // InnerException for its type and stack.
            if (staError != null)
                throw new TiaOperationException(staError.Message, staError);

            return result;
        }

        /// <summary>A short temp root with no spaces, under <c>STX</c> on the system drive or, failing that, under the user's temp folder.</summary>
        public static string CreateShortTempRoot()
        {
            // Eight hex characters keep the path short while letting concurrent runs use different
            // folders.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);

            // Off Windows there is no system drive: the fallback below is short enough there.
            string drive = Path.GetPathRoot(Environment.SystemDirectory);
            string stx = string.IsNullOrEmpty(drive) ? null : Path.Combine(drive, "STX", tag);
            try
            {
                Directory.CreateDirectory(stx);
                return stx;
            }
            catch { /* fall through to a writable fallback */ }

            // The fallback uses the full GUID, since its length matters less than avoiding
            // collisions.
            string fallback = Path.Combine(Path.GetTempPath(), "JalroLin", "Torvenex", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(fallback);
            return fallback;
        }

        public static void CleanupFolder(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;
            // Deletion can fail while a file in the folder is still in use; that is ignored, so
            // the folder may remain.
            try { Directory.Delete(folder, recursive: true); }
            catch { /* best-effort; never fail a compile over temp cleanup */ }
        }
    }

    /// <summary>A TIA/Openness operation failed. Raised on the caller thread, after thread marshalling.</summary>
    public class TiaOperationException : Exception
    {
        public TiaOperationException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// The TIA project session shared by <c>torvenex</c> and <c>torvenex-mcp</c> tools.
    /// </summary>
    public static class OpennessSession
    {
        /// <summary>
        /// Open <paramref name="projectPath"/>, run <paramref name="body"/>, and dispose everything.
        /// When a persistent session is current, the work runs on it instead.
        /// </summary>
        public static T WithProject<T>(string projectPath, Action<string> log,
            Func<JalroLin.Services.TiaPortalService, T> body, TimeSpan? timeout = null)
        {
            if (string.IsNullOrWhiteSpace(projectPath)) throw new ArgumentNullException(nameof(projectPath));
            if (log == null) throw new ArgumentNullException(nameof(log));
            if (body == null) throw new ArgumentNullException(nameof(body));

            string full = Path.GetFullPath(projectPath);

            // A persistent session already has an engine; otherwise open, run and dispose on a fresh STA thread.
            var session = PersistentSession.Current;
            // The persistent session's own Run is used with the full path, so it skips the version
            // resolution and per-call STA setup below.
            if (session != null)
                return session.Run(full, log, body, timeout);

            // The version is checked on the caller thread before any STA thread starts or the
            // Portal is opened, so a mismatch fails quickly with a clear message.
            OpennessVersion version = ResolveRequiredVersion(full);

            return StaHost.Run(() =>
            {
                // The resolver is static, so its logger and version are set inside the STA thread
                // right before the service is created that depends on them.
                JalroLin.Services.OpennessResolver.Logger = log;
                JalroLin.Services.OpennessResolver.SelectVersion(version);

                // Disposal closes the portal and project on the same STA thread that opened them,
                // even when body throws.
                using (var svc = new JalroLin.Services.TiaPortalService(log))
                {
                    svc.OpenTiaPortal();
                    svc.OpenProject(full);
                    return body(svc);
                }
            }, timeout);
        }

        /// <summary>Action overload for callers with no return value.</summary>
        public static void WithProject(string projectPath, Action<string> log,
            Action<JalroLin.Services.TiaPortalService> body, TimeSpan? timeout = null)
        {
            WithProject<object>(projectPath, log, svc => { body(svc); return null; }, timeout);
        }

        /// <summary>
        /// Resolve the Openness version for <paramref name="projectPath"/> or fail informatively.
        ///
        /// <para>Opening a project with another Openness version would upgrade and so modify it.
        /// A version the machine does not have is refused here, before any COM call.</para></summary>
        public static OpennessVersion ResolveRequiredVersion(string projectPath)
        {
            // Reject an invalid project file up-front with a typed error before Openness is asked.
            string bad = new TiaPortalProjectType().ValidateProjectFile(projectPath);
            if (bad != null)
                throw new NotSupportedException(bad);

            string ext = Path.GetExtension(projectPath);
            string required = JalroLin.Services.TiaPortalProjectType.ExtensionToTiaVersion(ext);

            IReadOnlyList<OpennessVersion> installed;
            try { installed = OpennessResolver.GetInstalledVersions(); }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Could not read installed TIA Portal Openness versions from the registry " +
                    @"(HKLM\SOFTWARE\Siemens\Automation\Openness). Is TIA Portal installed? " + ex.Message, ex);
            }

            if (installed.Count == 0)
            {
                throw new InvalidOperationException(
                    "No TIA Portal Openness versions are installed. torvenex needs TIA Portal with the " +
                    "Openness PublicAPI present. Note that only the 'devices', 'export', 'compile', " +
                    "'build', 'import-block' and 'hmi' verbs require this — 'scan', 'scl', 'query', " +
                    "'report' and 'mcp' work on exported XML alone.");
            }

            // Match on display name, ignoring case, against the version the file extension
            // implies.
            var match = installed.FirstOrDefault(v =>
                string.Equals(v.DisplayName, required, StringComparison.OrdinalIgnoreCase));
            if (match == null)
            {
                string have = string.Join(", ", installed.Select(v => v.DisplayName));
                throw new InvalidOperationException(
                    $"This project is {required} ({ext}) but Openness {required} is not installed. " +
                    $"Installed: {have}. Openness can only open projects matching its own version — upgrading the " +
                    $"project would modify it, so torvenex refuses rather than doing that silently. " +
                    $"Open and upgrade it in the TIA Portal UI first if that is what you want.");
            }

            return match;
        }
    }

    /// <summary>A running TIA Portal process, as far as anything can know it.</summary>
    public sealed class PortalProcessInfo
    {
        public int Id;
        public bool WithUserInterface;
        /// <summary>Null when it cannot be read.</summary>
        public string ProjectPath;
        public override string ToString() =>
            $"PID {Id} ({(WithUserInterface ? "UI" : "headless")}): {ProjectPath ?? "no project open"}";
    }

    /// <summary>What to do about a foreign TIA Portal.</summary>
    public sealed class GuardDecision
    {
        public GuardOutcome Outcome;
        /// <summary>MCP error code when <see cref="Outcome"/> is Refuse.</summary>
        public string Code;
        /// <summary>The refusal, or the warning that accompanies a proceed.</summary>
        public string Message;
        public PortalProcessInfo Target;
    }

    /// <summary>
    /// Decides what becomes of a foreign TIA Portal before any project is opened.
    /// </summary>
    public static class TiaGuard
    {
        public const string PortalProcessName = "Siemens.Automation.Portal";

        public const string UiSessionOpen = "UI_SESSION_OPEN";
        public const string AttachNotOpen = "ATTACH_NOT_OPEN";

        /// <summary>Seam for tests. Null — every caller in production — reads Windows.</summary>
        public static Func<int[]> PortalPidsProvider;
        /// <summary>Seam for tests. A pid absent from the map has no known parent.</summary>
        public static Func<IDictionary<int, int>> ParentPidsProvider;

        /// <summary>Throws if an un-overridden foreign Portal is running. No-op when none is.</summary>
        public static void EnsurePortalClosed(bool allowOverride) => EnsurePortalClosed(allowOverride, true);

        /// <summary>
        /// Throws if a foreign Portal is running and <paramref name="allowOverride"/> is not set; writes the warning otherwise.
        /// </summary>
        public static void EnsurePortalClosed(bool allowOverride, bool write)
        {
            int[] foreignPids = ForeignPortalPids();
            if (foreignPids.Length != 0 && !allowOverride)
            {
                // Headless Portals may still be exiting, so they get a short grace. A UI process is not waited on:
                // a window is the thing that takes a person to close.
                if (foreignPids.All(IsHeadless))
                {
                    var until = DateTime.UtcNow.AddSeconds(HeadlessGraceSeconds);
                    // Polls every 500 ms until no foreign Portal remains, the grace runs out, or a
                    // UI Portal appears; a UI Portal ends the wait so the refusal comes at once.
                    while (foreignPids.Length != 0 && DateTime.UtcNow < until && foreignPids.All(IsHeadless))
                    {
                        System.Threading.Thread.Sleep(500);
                        foreignPids = ForeignPortalPids();
                    }
                }
            }
            // Decide runs even when no Portal was found, so the proceed and refuse rules stay in
            // one place; this entry point never attaches.
            var d = Decide(foreignPids.Select(p => new PortalProcessInfo { Id = p }).ToList(), projectPath: null, write, attach: false, allowOverride);
            if (d.Outcome == GuardOutcome.Refuse) throw new InvalidOperationException(d.Message);
            if (d.Message != null) Console.Error.WriteLine(d.Message);
        }

        private static bool IsHeadless(int pid)
        {
            // A process with no main window counts as headless. A process that has exited, or
            // cannot be queried, also counts, so it does not stop the wait.
            try { using (var p = System.Diagnostics.Process.GetProcessById(pid)) return p.MainWindowHandle == IntPtr.Zero; }
            catch (ArgumentException) { return true; }      // already gone
            catch (InvalidOperationException) { return true; }
        }

        /// <summary>
        /// PIDs of running Portals that are neither ours nor descended from ours, in ascending order.</summary>
        public static int[] ForeignPortalPids()
        {
            int[] pids = (PortalPidsProvider ?? RunningPortalPids)();
            // Returns the same empty array, so the parent snapshot is never taken when no Portal
            // runs.
            if (pids.Length == 0) return pids;
            // Only the parent lookup is paid when there is something foreign to examine.
            var parents = (ParentPidsProvider ?? ParentPids)();
            return pids.Where(id => !OwnedOrDescendant(id, parents)).OrderBy(id => id).ToArray();
        }

        /// <summary>
        /// Whether <paramref name="pid"/> is one of <i>our</i> processes or descends from one, walking
        /// <paramref name="parents"/> until an owned pid, a missing parent or a cycle.</summary>
        public static bool OwnedOrDescendant(int pid, IDictionary<int, int> parents)
        {
            var seen = new HashSet<int>();
            // seen.Add returns false on a revisited pid, which ends a parent cycle such as
            // 10→20→10.
            for (int p = pid; seen.Add(p); )
            {
                if (SessionCoordinator.IsOwned(p)) return true;
                // A parent pid of 0 or below, or a pid that is its own parent, ends the walk, so
                // unknown roots count as foreign.
                if (parents == null || !parents.TryGetValue(p, out int parent) || parent <= 0 || parent == p) return false;
                p = parent;
            }
            return false;
        }

        /// <summary>Portal PIDs by image name.</summary>
        private static int[] RunningPortalPids()
        {
            var procs = System.Diagnostics.Process.GetProcessesByName(PortalProcessName);
            try
            {
                return procs.Select(p => p.Id).ToArray();
            }
            finally
            {
                // Process objects hold handles; they are released even when reading Id throws.
                foreach (var p in procs) p.Dispose();
            }
        }

        /// <summary>
        /// pid -> parent pid, by process-table snapshot. Empty when the snapshot cannot be read
        /// or nothing is owned, which leaves every process foreign.</summary>
        private static IDictionary<int, int> ParentPids()
        {
            var map = new Dictionary<int, int>();
            // With nothing owned, no Portal can descend from one of ours, so the snapshot is
            // skipped.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || SessionCoordinator.OwnedPids().Length == 0) return map;
            IntPtr snap = NativeToolhelp.CreateToolhelp32Snapshot(NativeToolhelp.TH32CS_SNAPPROCESS, 0);
            // CreateToolhelp32Snapshot reports failure as INVALID_HANDLE_VALUE (-1); zero is
            // rejected as well.
            if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return map;
            try
            {
                // dwSize must hold the marshalled struct size before Process32First, or the call
                // fails.
                var pe = new NativeToolhelp.PROCESSENTRY32 { dwSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeToolhelp.PROCESSENTRY32)) };
                if (!NativeToolhelp.Process32First(snap, ref pe)) return map;
                // Indexer assignment keeps the last entry if a pid is seen twice.
                do map[(int)pe.th32ProcessID] = (int)pe.th32ParentProcessID;
                while (NativeToolhelp.Process32Next(snap, ref pe));
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { }
            finally { NativeToolhelp.CloseHandle(snap); }
            return map;
        }

        /// <summary>
        /// Decide whether to proceed, refuse, or attach to the UI Portal that has <paramref name="projectPath"/> open.
        /// </summary>
        public static GuardDecision Decide(IReadOnlyList<PortalProcessInfo> foreign, string projectPath, bool write, bool attach, bool allowOverride)
        {
            foreign = foreign ?? new List<PortalProcessInfo>();
            string pids = string.Join(", ", foreign.Select(p => p.Id));

            // This rule comes first: a write with attach is refused whether or not any Portal is
            // running.
            if (write && attach)
                return Refuse(UiSessionOpen, "attach is read-only: a change to the project is never made through an open TIA Portal UI. Close TIA Portal and run it again without attach.");

            if (foreign.Count == 0)
                return new GuardDecision { Outcome = GuardOutcome.Proceed, Message = attach ? "No TIA Portal is running: opening the project headless (attach not needed)." : null };

            // Anything that is not a read-only attach ends here: proceed with a warning when
            // overridden, otherwise refuse.
            if (write || !attach)
            {
                if (allowOverride)
                    return new GuardDecision
                    {
                        Outcome = GuardOutcome.Proceed,
                        Message = "WARNING: TIA Portal is running (PID " + pids + ") and --allow-tia-running is set. You own the coordination between the UI and this tool now.",
                    };
                return Refuse(UiSessionOpen, "TIA Portal is running (PID " + pids + "). Working on a project while the Portal is open risks a project lock at best and silent divergence between the UI's in-memory state and the files on disk at worst. Close TIA Portal, or pass --allow-tia-running if you are intentionally attaching."
                    + (write ? "" : " To READ the project the UI has open, use --attach (MCP: attach=true) instead."));
            }

            string wanted = NormalizePath(projectPath);
            // Only UI Portals whose open project normalises to the same path, ignoring case, are
            // attach targets; a Portal whose project path is unknown never matches.
            var matches = foreign.Where(p => p.WithUserInterface && wanted != null
                                             && string.Equals(NormalizePath(p.ProjectPath), wanted, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 1)
                return new GuardDecision { Outcome = GuardOutcome.Attach, Target = matches[0] };

            string running = string.Join("; ", foreign.Select(p => p.ToString()));
            if (matches.Count > 1)
                return Refuse(AttachNotOpen, $"{matches.Count} TIA Portal UIs report {projectPath} open ({running}); torvenex does not pick one. Close all but one.");
            return Refuse(AttachNotOpen, "no TIA Portal UI has " + projectPath + " open, so there is nothing to attach to. Running: " + running + ". Open the project in TIA Portal, or close TIA Portal and run without attach.");
        }

        private static GuardDecision Refuse(string code, string message) =>
            new GuardDecision { Outcome = GuardOutcome.Refuse, Code = code, Message = code + ": " + message };

        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            // Trailing separators are removed so that C:\P\ and C:\P compare equal. An unparsable
            // path is compared as trimmed text.
            try { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
            catch { return path.Trim(); }
        }

        /// <summary>Seconds to let headless foreign Portals go away before refusing.</summary>
        public static int HeadlessGraceSeconds = 30;

        private static class NativeToolhelp
        {
            public const uint TH32CS_SNAPPROCESS = 2;

            [DllImport("kernel32.dll", EntryPoint = "CreateToolhelp32Snapshot", SetLastError = true)]
            public static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);

            [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", CharSet = CharSet.Unicode)]
            public static extern bool Process32First(IntPtr snap, ref PROCESSENTRY32 e);

            [DllImport("kernel32.dll", EntryPoint = "Process32NextW", CharSet = CharSet.Unicode)]
            public static extern bool Process32Next(IntPtr snap, ref PROCESSENTRY32 e);

            [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
            public static extern bool CloseHandle(IntPtr h);

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct PROCESSENTRY32
            {
                public uint dwSize;
                public uint cntUsage;
                public uint th32ProcessID;
                /// <summary>
                /// IntPtr keeps this field pointer-sized, so the layout matches PROCESSENTRY32 in
                /// both 32- and 64-bit processes.
                /// </summary>
                public IntPtr th32DefaultHeapID;
                public uint th32ModuleID;
                public uint cntThreads;
                public uint th32ParentProcessID;
                public int pcPriClassBase;
                public uint dwFlags;
                /// <summary>
                /// 260 characters matches MAX_PATH in the native PROCESSENTRY32W struct.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
                public string szExeFile;
            }
        }
    }
}
