/*
 * Runs one advanced Openness action against a project file and prints its result lines. Run first
 * checks the project version and that no Portal UI is open, refuses an unconfirmed download, and
 * backs the project up for actions in Writes. It then opens the project through
 * OpennessSession.WithProject and dispatches the action on an OpennessPro built from the session's
 * project and portal objects. Inside that callback, a failed write action throws
 * ProActionFailedException so SaveProject is skipped; Run catches it even when wrapped. The result
 * lines go through ProResult, which sets the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Runtime;
using JalroLin.Services;

namespace Torvenex.Verbs
{
    /// <summary>
    /// torvenex pro — the advanced Openness actions: CAx import, library types, alarm texts,
    /// online/download and WinCC Unified screens.
    ///
    /// Safety, in one place: whatever the action changes is backed up first; the project is
    /// saved only when the action reported success; a download never runs without an
    /// explicit --confirmed.
    /// </summary>
    public sealed class ProVerb : IVerb
    {
        public string Name => "pro";
        public string Summary => "CAx import, library types, alarm texts, online/download, WinCC Unified (needs TIA Portal)";

        // Actions that change the project: everything here runs behind a backup and is
        // saved only on success.
        static readonly HashSet<string> Writes = new HashSet<string>
        { "cax-import", "library-use", "alarm-texts-import", "unified-build" };

        public string Usage => @"torvenex pro <action> <project.apXX> [options]

ACTIONS
  cax-import          --aml <file> [--mode parking|retain|overwrite]   Hardware from AutomationML (WRITES)
  library-list        [--global <lib.alXX>]                            List library types + versions
  library-use         --type <path> [--plc <name>] [--global <lib>] [--version <x.y>] [--update]
                                                                       Instantiate a type, or update instances (WRITES)
  alarm-texts-export  --xlsx <file> [--plc <name>]                     PLC alarm text lists to XLSX
  alarm-texts-import  --xlsx <file> [--plc <name>]                     XLSX into the PLC (WRITES)
  online-state        [--plc <name>]                                   Online state, PC + target interfaces
  online-compare      [--plc <name>] [--interface <PC interface>] [--interface-number 1]
                      [--target-interface <name>]                      Offline vs online differences (Labs;
                                                                       read-only, goes online, never downloads)
  download            --plc <name> --interface <PC interface> [--interface-number 1] [--ip <addr>]
                      [--target-interface <name>] [--hardware] [--no-software] [--allow-stop]
                      [--allow-reinit] [--no-start] --confirmed        Download to a PLC or PLCSIM (ONLINE)
  unified-build       --spec <file.json> [--what-if]                   Screens/items/bindings/alarms (WRITES)

COMMON OPTIONS
  --allow-tia-running  Proceed although a TIA Portal UI is running.
  --no-backup          Skip the automatic backup (CLI only; MCP never passes it).
  --timeout <min>      Default 30.

SAFETY
  Every WRITES action backs the project up first and saves only when the action succeeded.
  download never runs without --confirmed, answers only the TIA prompts the call states
  (--allow-stop; --allow-reinit for a download that re-initialises data blocks or has to
  download ALL blocks, which resets their actual values to the start values; system data
  is overwritten only with --hardware), and cancels on anything else (passwords, firmware,
  reset). With several target interfaces behind the PC interface, --target-interface
  names the one to use; the first one is never guessed.";

        public int Run(VerbArgs args, TextWriter log)
        {
            // Positional 0 is the action and positional 1 the project. The path is made absolute
            // so the backup, the session and the release all see the same string.
            var action = args.PositionalAt(0, "action");
            var path = System.IO.Path.GetFullPath(args.PositionalAt(1, "project.apXX"));
            var timeout = TimeSpan.FromMinutes(args.GetInt("timeout", 30));
            var plc = args.GetString("plc");
            var whatIf = args.HasFlag("what-if");

            // Check the project version and a running Portal before anything touches the file.
            OpennessSession.ResolveRequiredVersion(path);
            TiaGuard.EnsurePortalClosed(args.HasFlag("allow-tia-running"));

            // An unconfirmed download is refused with exit code 64 before any backup or session is
            // opened.
            if (action == "download" && !args.HasFlag("confirmed"))
            {
                log.WriteLine("download refused: --confirmed is required (plc_download passes it over MCP).");
                return 64;
            }

            // --what-if turns any action into a non-write. Example: unified-build without
            // --what-if backs up and saves on success; with --what-if it neither backs up nor
            // saves, and the project is released afterwards.
            bool writes = Writes.Contains(action) && !whatIf;
            // --no-backup skips only the backup; the save-only-on-success rule still holds.
            if (writes && !args.HasFlag("no-backup"))
                log.WriteLine("Backup  : " + ProjectBackup.Create(path, args.GetString("backup-dir"), log));

            // This is assigned inside the session callback and read again after WithProject
            // returns.
            List<string>? lines = null;
            try
            {
                OpennessSession.WithProject(path, msg => log.WriteLine(msg), svc =>
                {
                    var pro = new OpennessPro(svc.ProjectObject, svc.PortalObject, msg => log.WriteLine(msg));
                    switch (action)
                    {
                        case "cax-import":
                            // The mode defaults to parking when --mode is absent.
                            lines = pro.CaxImport(Need(args, "aml"), args.GetString("mode", "parking"));
                            break;
                        case "library-list":
                            lines = pro.LibraryTypes(args.GetString("global"), false)
                                       .Select(t => $"{t.Path}  [{t.Kind}]  default {t.Default ?? "-"}  versions: {string.Join(", ", t.Versions)}")
                                       .ToList();
                            // An empty library still yields one line, so the output is never
                            // blank.
                            if (lines.Count == 0) lines.Add("No types in this library.");
                            break;
                        case "library-use":
                            lines = pro.UseLibraryType(Need(args, "type"), plc,
                                args.GetString("global"), args.GetString("version"),
                                args.HasFlag("update"));
                            break;
                        case "alarm-texts-export":
                            // The single message from AlarmTexts is wrapped in a list so it goes
                            // through the same result handling as the other actions.
                            lines = new List<string> { pro.AlarmTexts(plc, "export", Need(args, "xlsx")) };
                            break;
                        case "alarm-texts-import":
                            lines = new List<string> { pro.AlarmTexts(plc, "import", Need(args, "xlsx")) };
                            break;
                        case "online-state":
                            lines = pro.OnlineState(plc);
                            break;
                        case "online-compare":
                            // The protocol argument is fixed to PN/IE. Only the PC interface, its
                            // number (default 1) and the target interface come from the options.
                            lines = pro.CompareOnline(plc, args.GetString("interface"),
                                args.GetInt("interface-number", 1), "PN/IE",
                                args.GetString("target-interface"));
                            break;
                        case "download":
                            // Software download and starting the PLC afterwards are on unless
                            // --no-software or --no-start is given. Stop and reinit are off unless
                            // explicitly allowed.
                            lines = pro.Download(new OpennessPro.DownloadPlan
                            {
                                Plc = plc,
                                PcInterface = Need(args, "interface"),
                                PcInterfaceNumber = args.GetInt("interface-number", 1),
                                TargetIp = args.GetString("ip"),
                                TargetInterface = args.GetString("target-interface"),
                                Hardware = args.HasFlag("hardware"),
                                Software = !args.HasFlag("no-software"),
                                AllowStop = args.HasFlag("allow-stop"),
                                AllowReinit = args.HasFlag("allow-reinit"),
                                StartAfter = !args.HasFlag("no-start")
                            });
                            break;
                        case "unified-build":
                            // The spec file must parse as JSON. The what-if flag is passed to
                            // UnifiedBuild as well as suppressing the backup and save.
                            lines = pro.UnifiedBuild(JObject.Parse(File.ReadAllText(Need(args, "spec"))), whatIf);
                            break;
                        default:
                            // An unknown action throws inside the session and leaves Run uncaught,
                            // since only a ProActionFailedException matches the catch filter.
                            throw new ArgumentException($"Unknown action '{action}'. See 'torvenex pro --help'.");
                    }

                    // A failed write action is not saved.
                    var done = ProResult.FromLines(lines);
                    // Throwing here, rather than returning, keeps SaveProject from running. The
                    // exception leaves through WithProject and is caught by the filter below.
                    if (writes && done.Failed) throw new ProActionFailedException(done);

                    // Only write actions whose result did not fail are saved.
                    if (writes) svc.SaveProject();
                }, timeout);
            }
            catch (Exception ex) when (FindFailure(ex) is { } failed)
            {
                // Failed write verbs never reach SaveProject.
                foreach (var l in failed.Result.Lines) log.WriteLine(l);
                // The action's own lines are printed first, then the failure message. Exit code 1
                // marks a failed write.
                log.WriteLine(failed.Message);
                log.WriteLine("The project file was not saved; the pre-write backup is still the latest restore point.");
                return 1;
            }

            // After a what-if (its changes stay unsaved in the open project) or a compare that went
            // online through an interface, release the project.
            if (whatIf || action == "online-compare" && !string.IsNullOrWhiteSpace(args.GetString("interface")))
                SessionCoordinator.ReleaseProject?.Invoke(path);

            // This is reached only after the session call returned. The release above fires after
            // any what-if, or after an online-compare only when --interface was given, because &&
            // binds tighter than ||. It does nothing when ReleaseProject is unset.
            var result = ProResult.FromLines(lines);
            foreach (var l in result.Lines) log.WriteLine(l);
            // A failed read-only action or a failed what-if returns 2; failed writes have already
            // returned 1.
            return result.Failed ? 2 : 0;
        }

        /// <summary>The ProActionFailedException anywhere in the chain (OpennessSession may wrap it).</summary>
        static ProActionFailedException? FindFailure(Exception ex)
        {
            // Walks the InnerException chain from the outer exception inward and returns the first
            // ProActionFailedException it finds.
            for (Exception? e = ex; e != null; e = e.InnerException)
                if (e is ProActionFailedException p) return p;
            return null;
        }

        /// <summary>
        /// A missing required option becomes an ArgumentException naming it, such as "--aml is
        /// required."
        /// </summary>
        static string Need(VerbArgs a, string name)
            => a.GetString(name) ?? throw new ArgumentException($"--{name} is required.");
    }
}
