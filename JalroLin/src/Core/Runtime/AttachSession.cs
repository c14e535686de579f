/*
 * Runs a caller's read callback against a project, choosing between opening it in a headless
 * portal and attaching to a TIA Portal process that is already running. When no foreign portal PID
 * is reported, the work goes to OpennessSession.WithProject. Otherwise everything happens inside
 * StaHost.Run: the Openness version is selected, running processes are described through Describe
 * and filtered against the session's own PIDs, and TiaGuard.Decide chooses to refuse, open
 * headless or attach. SafeId matches the chosen target back to its live process object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering;
using JalroLin.Services;

namespace JalroLin.Core.Runtime
{
    // Read access to a project that may already be open in a running TIA Portal:
    // with no portal running the project is opened headless, otherwise the guard
    // decides whether to read through the running UI or open an own instance.
    public static class AttachSession
    {
        /// <summary>
        /// Returns whatever body returns; the timeout goes to both OpennessSession.WithProject and
        /// StaHost.Run, and a refusal or an exception from body reaches the caller.
        /// </summary>
        public static T WithProjectForRead<T>(string projectPath, Action<string> log,
            Func<TiaPortalService, T> body, TimeSpan? timeout = null)
        {
            if (string.IsNullOrWhiteSpace(projectPath)) throw new ArgumentNullException(nameof(projectPath));
            if (log == null) throw new ArgumentNullException(nameof(log));
            if (body == null) throw new ArgumentNullException(nameof(body));

            // The same absolute path is used for version resolution, the guard decision and
            // opening, so each step sees one string.
            var full = Path.GetFullPath(projectPath);
            var version = OpennessSession.ResolveRequiredVersion(full);
            if (TiaGuard.ForeignPortalPids().Length == 0)
            {
                log("Attach  : no TIA Portal is running — opening the project headless (attach not needed).");
                return OpennessSession.WithProject(full, log, body, timeout);
            }

            return StaHost.Run(() =>
            {
                // The resolver is set to this project's Openness version before the first
                // TiaPortal call, so the Siemens assemblies it loads match the project.
                OpennessResolver.Logger = log;
                OpennessResolver.SelectVersion(version);

                var processes = TiaPortal.GetProcesses() ?? new List<TiaPortalProcess>();
                // PIDs the coordinator reports as owned are left out, so portals this program
                // started are not counted as foreign.
                var owned = new HashSet<int>(SessionCoordinator.OwnedPids());
                var foreign = new List<PortalProcessInfo>();
                foreach (var process in processes)
                {
                    var info = Describe(process);
                    if (info != null && !owned.Contains(info.Id))
                        foreign.Add(info);
                }

                var decision = TiaGuard.Decide(foreign, full, false, true, false);
                if (decision.Outcome == GuardOutcome.Refuse)
                    throw new InvalidOperationException(decision.Message);

                T result;
                if (decision.Outcome == GuardOutcome.Proceed)
                {
                    log(decision.Message ?? "Attach  : no TIA Portal UI left — opening headless.");
                    using (var service = new TiaPortalService(log))
                    {
                        service.OpenTiaPortal();
                        service.OpenProject(full);
                        result = body(service);
                    }
                }
                else
                {
                    // First throws InvalidOperationException if no live process has the chosen Id
                    // any more, for instance when reading its Id now fails and SafeId yields -1.
                    var target = processes.First(p => SafeId(p) == decision.Target.Id);
                    log(string.Format("Attach  : reading through TIA Portal PID {0} (read-only; the UI and its project stay open).", decision.Target.Id));
                    using (var service = TiaPortalService.ForAttachedPortal(target.Attach(), full, log))
                    {
                        result = body(service);
                    }
                }
                return result;
            }, timeout);
        }

        /// <summary>
        /// Returns null only when the process cannot be described at all. An unreadable project
        /// path becomes null and an unreadable mode counts as no user interface, so one failing
        /// property does not drop the process.
        /// </summary>
        private static PortalProcessInfo Describe(TiaPortalProcess process)
        {
            try
            {
                string projectPath = null;
                try { projectPath = process.ProjectPath?.FullName; } catch { }

                bool withUserInterface;
                try
                {
                    withUserInterface = string.Equals(process.Mode.ToString(), "WithUserInterface", StringComparison.Ordinal);
                }
                catch
                {
                    withUserInterface = false;
                }

                return new PortalProcessInfo { Id = process.Id, WithUserInterface = withUserInterface, ProjectPath = projectPath };
            }
            catch
            {
                return null;
            }
        }

        private static int SafeId(TiaPortalProcess process)
        {
            try { return process.Id; }
            catch { return -1; }
        }
    }
}
