using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using JalroLin.Services;

namespace JalroLin.Core.Runtime
{
    /// <summary>
    /// One attached TIA Portal session kept alive across engine calls, so consecutive calls
    /// don't pay the attach cost again. All work runs serialized on one STA worker thread.
    /// An idle session is reset after <see cref="IdleTimeout"/>.
    /// </summary>
    public sealed class PersistentSession : IDisposable
    {
        public static PersistentSession Current { get; private set; }

        public TimeSpan IdleTimeout { get; }
        public string OpenProjectPath => _openProject;
        public bool PortalRunning => _service?.HasPortal == true;
        public int CallCount => _calls;

        private JalroLin.Services.TiaPortalService _service;
        private string _openProject;
        private int _calls;

        // The worker for all COM work; its thread is abandoned and replaced if a timeout hits stuck COM.
        private readonly SessionWorker _worker = new SessionWorker("torvenex-persistent-sta");
        private Action<string> _currentLog = _ => { };
        private readonly Timer _idleTimer;
        private DateTime _lastUse = DateTime.UtcNow;

        private PersistentSession(TimeSpan idle)
        {
            IdleTimeout = idle;
            _idleTimer = new Timer(_ => CheckIdle(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }

        public static PersistentSession Enable(TimeSpan idleTimeout)
        {
            if (Current != null)
            {
                return Current;
            }
            Current = new PersistentSession(idleTimeout);
            // The hook reads Current at call time, so after Dispose clears Current it does
            // nothing.
            SessionCoordinator.ReleaseProject = path => Current?.Release(path);
            return Current;
        }

        private volatile object _activeCall;

        public T Run<T>(string projectPath, Action<string> log, Func<JalroLin.Services.TiaPortalService, T> body, TimeSpan? timeout)
        {
            // Route to the version this project was saved in, decided before the portal attaches.
            var fullPath = Path.GetFullPath(projectPath);
            // The version is resolved on the calling thread before posting, because EnsureProject
            // needs it to choose the portal version.
            var version = OpennessSession.ResolveRequiredVersion(fullPath);
            var limit = timeout ?? StaHost.DefaultTimeout;

            var result = default(T);
            Exception error = null;
            var done = new ManualResetEventSlim(false);

            _worker.Post(() =>
            {
                // mark busy first, on the worker, so the idle reaper can never reset mid-operation
                var token = new object();
                _activeCall = token;
                try
                {
                    _currentLog = log;
                    Interlocked.Increment(ref _calls);
                    EnsureProject(fullPath, version);
                    result = body(_service);
                }
                catch (Exception e)
                {
                    error = e;
                    // if we've been abandoned, another thread owns the (new) session — never touch it
                    if (_worker.OnCurrentThread)
                    {
                        log("Persistent session reset after error: " + e.Message);
                        ResetOnThread();
                    }
                }
                finally
                {
                    if (_worker.OnCurrentThread)
                    {
                        _currentLog = _ => { };
                        _lastUse = DateTime.UtcNow;
                    }
                    // Clears the busy marker only if it still holds this call's token. A timeout
                    // may have cleared it, and a newer call may have set its own.
                    Interlocked.CompareExchange(ref _activeCall, null, token);
                    done.Set();
                }
            });

            if (!done.Wait(limit))
            {
                // Operation timed out: kill this session's portal and abandon the stuck worker
                // (COM can't be interrupted). The next call gets a fresh worker + session.
                log($"Operation exceeded {limit.TotalMinutes:0.#} min; killing the session's TIA Portal and resetting.");
                // Only pids recorded as owned are killed, so portals the user started are left
                // running.
                KillOwnedPortals();
                _service = null;
                _openProject = null;
                _activeCall = null;
                // The stuck thread keeps its COM call. The OnCurrentThread checks make it drop its
                // results when it wakes.
                _worker.Abandon();
                throw new TimeoutException($"TIA Portal operation exceeded {limit.TotalMinutes:0.#} minutes and was abandoned; the session was reset.");
            }
            done.Dispose();
            if (error != null) throw new TiaOperationException(error.Message, error);
            return result;
        }

        private void EnsureProject(string fullPath, JalroLin.Services.OpennessVersion version)
        {
            if (_service == null)
            {
                JalroLin.Services.OpennessResolver.Logger = m => _currentLog(m);
                JalroLin.Services.OpennessResolver.SelectVersion(version);
                // Taking pids before and after the start attributes the new portal processes to
                // this session. A portal started by anyone else in that window is counted too.
                var before = PortalPids();
                var svc = new JalroLin.Services.TiaPortalService(m => _currentLog(m));
                svc.OpenTiaPortal();
                // if we were abandoned while blocked, this service belongs to nobody — discard it
                if (!_worker.OnCurrentThread)
                {
                    try { svc.Dispose(); } catch { }
                    throw new OperationCanceledException("the call was abandoned after a timeout");
                }
                _service = svc;
                SessionCoordinator.MarkOwned(PortalPids().Except(before));
            }
            else
            {
                _currentLog($"Reusing TIA Portal session (call #{_calls}).");
            }

            // Paths are compared without regard to case, as on Windows. Opening a different
            // project closes the current one first.
            if (_openProject != null && !String.Equals(_openProject, fullPath, StringComparison.OrdinalIgnoreCase))
            {
                _service.CloseProject();
                _openProject = null;
            }
            if (_openProject == null)
            {
                _service.OpenProject(fullPath);
                if (!_worker.OnCurrentThread) throw new OperationCanceledException("the call was abandoned after a timeout");
                _openProject = fullPath;
            }
            else
            {
                _currentLog("Project already open: " + Path.GetFileName(fullPath));
            }
        }

        /// <summary>
        /// Release the project if (and only if) it's the one we opened. May be called from
        /// other threads; the work runs on the worker.
        /// </summary>
        public void Release(string fullPath)
        {
            // An abandoned worker that wakes up must not touch a session that now belongs to a new
            // worker.
            if (_worker.OnAbandonedThread) return;
            if (_openProject == null) return;
            if (fullPath != null && !String.Equals(_openProject, fullPath, StringComparison.OrdinalIgnoreCase)) return;
            RunOnThread(() =>
            {
                _service?.CloseProject();
                _openProject = null;
            });
        }

        public void Reset()
        {
            if (_worker.OnAbandonedThread) return;
            RunOnThread(ResetOnThread);
        }

        private void ResetOnThread()
        {
            try { _service?.Dispose(); } catch { }
            _service = null;
            _openProject = null;
            SessionCoordinator.ClearOwned();
        }

        private void RunOnThread(Action a)
        {
            if (_worker.OnCurrentThread) a();
            else
            {
                var done = new ManualResetEventSlim(false);
                _worker.Post(() => { try { if (_worker.OnCurrentThread) a(); } finally { done.Set(); } });
                // If the wait times out, the event is left undisposed, because the posted action
                // may still set it later.
                if (done.Wait(TimeSpan.FromMinutes(5))) done.Dispose();
            }
        }

        private void CheckIdle()
        {
            // This is a quick check from a timer thread, without locking. The worker repeats the
            // check before acting.
            if (_service == null || _activeCall != null || DateTime.UtcNow - _lastUse <= IdleTimeout) return;
            // Re-check on the worker thread so we never reset a session that became active in the meantime.
            try
            {
                _worker.Post(() =>
                {
                    if (_worker.OnCurrentThread && _activeCall == null && _service != null && DateTime.UtcNow - _lastUse > IdleTimeout)
                    {
                        ResetOnThread();
                    }
                });
            }
            catch (ObjectDisposedException) { }
        }

        private const string PortalProcessName = "Siemens.Automation.Portal";

        private static int[] PortalPids()
        {
            var procs = Process.GetProcessesByName(PortalProcessName);
            try
            {
                return procs.Select(p => p.Id).ToArray();
            }
            finally
            {
                foreach (var p in procs)
                {
                    p.Dispose();
                }
            }
        }

        private static void KillOwnedPortals()
        {
            foreach (var pid in SessionCoordinator.OwnedPids())
            {
                try
                {
                    using (var p = Process.GetProcessById(pid))
                    {
                        p.Kill();
                    }
                }
                catch
                {
                    // already gone
                }
            }
            SessionCoordinator.ClearOwned();
        }

        public void Dispose()
        {
            // The timer is stopped first so an idle reset cannot be posted while the session shuts
            // down.
            _idleTimer.Dispose();
            Reset();
            _worker.Dispose();
            SessionCoordinator.ReleaseProject = null;
            if (ReferenceEquals(Current, this)) Current = null;
        }
    }
}
