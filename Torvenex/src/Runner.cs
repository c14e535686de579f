using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using JalroLin.Core.Openness;
using JalroLin.Core.Runtime;
using JalroLin.Licensing;
using JalroLin.Services;
using Torvenex.Verbs;

namespace Torvenex
{
    /// <summary>
    /// Parses the verb, hands version-mismatched projects to a sibling executable, checks the
    /// licence and runs the verb, mapping exceptions to exit codes.
    /// </summary>
    internal static class Runner
    {
        /// <summary>Openness version this build speaks (from the project flavour).</summary>
        internal const string BuiltForVersion = "V21";

        /// <summary>
        /// Verbs that drive TIA Portal. Only these make sense to hand off to a
        /// sibling flavour; the other verbs do not care which TIA Portal
        /// version the project happens to be.
        /// </summary>
        private static readonly HashSet<string> TiaVerbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "devices",
            "export",
            "build",
            "compile",
            "import-block",
            "hmi",
            "pro",
            "openness",
            "script",
            "project",
            "scl-apply",
        };
        /// <summary>
        /// Kept out of Main so the verb and Openness types are resolved only after the resolver is
        /// in place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int Execute(string[] args)
        {
            return Dispatch(args, Console.Out, allowDelegate: true);
        }

        internal static IVerb[] AllVerbs()
        {
            // Order here is the order usage lists the verbs, and the first verb whose name matches
            // wins.
            return new IVerb[]
            {
                new ScanVerb(),
                new SclVerb(),
                new QueryVerb(),
                new ReportVerb(),
                new McpVerb(),
                new DevicesVerb(),
                new ExportVerb(),
                new BuildVerb(),
                new CompileVerb(),
                new ImportBlockVerb(),
                new HmiVerb(),
                new CleanSourcesVerb(),
                new EngineVerb(),
                new DoctorVerb(),
                new SetupVerb(),
                new ProVerb(),
                new PlcSimVerb(),
                new SelftestVerb(),
                new RestoreVerb(),
                new OpennessVerb(),
                new ScriptVerb(),
                new ProjectVerb(),
                new SclApplyVerb(),
                new JournalVerb(),
            };
        }

        /// <summary>
        /// Run one verb against an explicit writer. <paramref name="output"/>
        /// is the console for ordinary runs.
        /// With <paramref name="allowDelegate"/> off, a project of another
        /// version is refused instead of being handed to the sibling flavour.
        /// </summary>
        internal static int Dispatch(string[] args, TextWriter output, bool allowDelegate)
        {
            var verbs = AllVerbs();

            if (args.Length == 0 || IsHelp(args[0]))
            {
                PrintUsage(verbs);
                // A bare invocation is a usage error, while an explicit help request succeeds.
                return args.Length == 0 ? ExitCode.UsageError : ExitCode.Success;
            }

            var verbName = args[0];
            IVerb verb = null;
            foreach (var v in verbs)
            {
                if (string.Equals(v.Name, verbName, StringComparison.OrdinalIgnoreCase))
                {
                    verb = v;
                    break;
                }
            }

            if (verb == null)
            {
                Console.Error.WriteLine($"torvenex: unknown verb '{verbName}'");
                Console.Error.WriteLine();
                PrintUsage(verbs);
                return ExitCode.UsageError;
            }

            VerbArgs parsed;
            try
            {
                // Parsing starts after the verb name, so the verb itself never appears among the
                // positional arguments.
                parsed = VerbArgs.Parse(args, 1);
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine($"torvenex {verbName}: {ex.Message}");
                return ExitCode.UsageError;
            }

            if (parsed.HasFlag("help") || parsed.HasFlag("h"))
            {
                Console.WriteLine(verb.Usage);
                return ExitCode.Success;
            }

            // Hand off TIA Portal verbs to the matching flavour before any of
            // them start an Openness session.
            if (TiaVerbs.Contains(verb.Name))
            {
                // Delegation runs before the licence check, so the sibling process does its own
                // licence check against the same arguments.
                if (allowDelegate)
                {
                    // A null result means this process should carry on and run the verb itself.
                    var delegated = TryDelegateToSibling(parsed, args, output);
                    if (delegated.HasValue) return delegated.Value;
                }
                else if (WrongFlavour(parsed, out string hostVersion))
                {
                    Console.Error.WriteLine($"torvenex {verbName}: this engine speaks Openness {BuiltForVersion}; " +
                                            $"the project is {hostVersion}. Route it to the {hostVersion} engine.");
                    return ExitCode.UsageError;
                }
            }

            // Every verb the policy does not let run without a licence needs
            // an active one.
            if (!LicensePolicy.RunsWithoutLicense(verb.Name))
            {
                // Verbs outside the policy's free list need an active licence even for read-only
                // use.
                LicenseStatus status = LicenseCache.Current();
                if (!status.IsActive)
                {
                    Console.Error.WriteLine($"torvenex {verbName}: {LicensePolicy.NoLicenseMessage(verbName, status)}");
                    return (int)ExitCode.FatalError;
                }
            }

            string action = LicenseAction(verb.Name, parsed);

            // Each verb decides "is this a write" differently: pro by action, openness by the
            // second positional and --name, script by --mode defaulting to read, the rest by
            // action, --compile and read-only hmi.
            bool preview = verb.Name == "pro"
                ? LicensePolicy.IsWriteProAction(action ?? "")
                : verb.Name == "openness"
                    ? LicensePolicy.IsWriteOpennessAction(
                        parsed.Positional.Count > 1 ? parsed.Positional[1].ToLowerInvariant() : "",
                        parsed.GetString("name", null))
                    : verb.Name == "script"
                        ? LicensePolicy.IsWriteVerb("script", false, false,
                            (parsed.GetString("mode", null) ?? "read").Trim().ToLowerInvariant())
                        : LicensePolicy.IsWriteVerb(verb.Name,
                            parsed.HasFlag("compile"), IsReadOnlyHmi(verb.Name, parsed), action);

            // --dry-run / --what-if preview a write without committing it.
            bool withoutCommit = false;
            bool isDryRun = parsed.HasFlag("dry-run");
            bool isWhatIf = parsed.HasFlag("what-if");
            // A preview flag on a read-only run is ignored here and left to the verb.
            if (preview && (isDryRun || isWhatIf))
            {
                string flag = LicensePolicy.PreviewFlag(verb.Name, action);
                // Exactly one preview flag is accepted, and only the one the policy names for this
                // verb and action; anything else stops the run with nothing written.
                if (flag == null || (isDryRun && isWhatIf) || (isDryRun ? "dry-run" : "what-if") != flag)
                {
                    // Refuse rather than commit: falling through would run the
                    // write for real on an unrecognised flag.
                    string offending = isDryRun && isWhatIf ? "--dry-run with --what-if"
                        : isDryRun ? "--dry-run" : "--what-if";
                    Console.Error.WriteLine($"torvenex {verbName}: {offending} is not supported here, and the run would write for real; nothing was done." +
                        (flag != null ? $" This verb previews with --{flag} alone." : ""));
                    return (int)ExitCode.UsageError;
                }
                withoutCommit = true;
            }

            // A write that really commits needs write rights, checked again through the cache; a
            // preview runs without them.
            if (preview && !withoutCommit)
            {
                LicenseStatus w = LicenseCache.Current();
                if (!w.CanWrite)
                {
                    Console.Error.WriteLine($"torvenex {verbName}: {LicensePolicy.BlockedMessage(verbName, w)}");
                    return (int)ExitCode.FatalError;
                }

                // Grace mode still allows writing but warns on stderr so piped output stays clean.
                if (w.Mode == LicenseMode.Grace)
                    Console.Error.WriteLine($"WARNING: {w.Message}");
            }

            int code;
            try
            {
                code = verb.Run(parsed, output);
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine($"torvenex {verbName}: {ex.Message}");
                Console.Error.WriteLine();
                Console.Error.WriteLine(verb.Usage);
                code = ExitCode.UsageError;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine();
                Console.Error.WriteLine($"torvenex {verbName}: {ex.Message}");
                var inner = ex.InnerException;
                int depth = 0;
                // At most three inner causes are printed; --trace adds the full stack.
                while (inner != null && depth++ < 3)
                {
                    Console.Error.WriteLine($"  caused by: {inner.Message}");
                    inner = inner.InnerException;
                }
                if (parsed.HasFlag("trace"))
                {
                    Console.Error.WriteLine();
                    Console.Error.WriteLine(ex.ToString());
                }
                code = ExitCode.FatalError;
            }
            return code;
        }

        /// <summary>
        /// The action a verb is asked for, read the way the verb itself reads
        /// it: <c>restore --list</c> lists, a bare <c>restore</c> makes a
        /// folder, <c>restore --in-place</c> overwrites the project.
        /// </summary>
        private static string LicenseAction(string verb, VerbArgs parsed)
        {
            if (string.Equals(verb, "restore", StringComparison.OrdinalIgnoreCase))
            {
                if (parsed.HasFlag("list"))
                    return "list";
                // A bare restore is treated as making a new folder, so only --in-place reports the
                // overwrite action.
                return parsed.HasFlag("in-place") ? "in_place" : "new_folder";
            }

            return parsed.Positional.Count > 0 ? parsed.Positional[0] : null;
        }

        /// <summary>
        /// hmi is read only unless a write or report option is present.
        /// </summary>
        private static bool IsReadOnlyHmi(string verb, VerbArgs parsed)
        {
            if (verb != "hmi")
                return false;

            // Each option is checked both as a bare flag and with a value, so any form of these
            // options makes hmi count as a write.
            return !parsed.HasFlag("screens")
                && !parsed.HasFlag("tag-files")
                && !parsed.HasFlag("languages")
                && !parsed.HasFlag("tags")
                && parsed.GetString("screens", null) == null
                && parsed.GetString("tag-files", null) == null
                && parsed.GetString("languages", null) == null
                && parsed.GetString("tags", null) == null;
        }

        /// <summary>
        /// The positional project argument, if the verb has one. Verbs put it
        /// in different places, so this picks the argument whose version can
        /// be read, or failing that simply the first one.
        /// </summary>
        private static string ProjectArg(VerbArgs parsed)
        {
            // A positional whose version can be read wins over earlier ones, so the project is
            // found wherever a verb places it.
            foreach (var p in parsed.Positional)
                if (ProjectLifecycle.VersionOf(p) != null)
                    return p;
            return parsed.Positional.Count > 0 ? parsed.Positional[0] : null;
        }

        private static string RequiredVersion(string path)
        {
            // The version read from the project comes first; the file extension is used only when
            // that yields null.
            return ProjectLifecycle.VersionOf(path)
                ?? TiaPortalProjectType.ExtensionToTiaVersion(Path.GetExtension(path));
        }

        /// <summary>
        /// Openness opens only projects written by its own version.
        /// Returns true with the required version filled in when the project
        /// needs another flavour, false otherwise.
        /// </summary>
        private static bool WrongFlavour(VerbArgs parsed, out string required)
        {
            required = null;
            var project = ProjectArg(parsed);
            if (project == null) return false;
            // A project whose version cannot be read is not refused here; the verb reports its own
            // error.
            try { required = RequiredVersion(project); } catch { return false; }
            return !string.IsNullOrEmpty(required)
                && !string.Equals(required, BuiltForVersion, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// If the verb is pointed at a TIA Portal project, decide before it
        /// runs whether this flavour is the one to open it. Returns null
        /// when the version matches, or cannot be read (let normal handling and
        /// its own error message take over).
        /// </summary>
        private static int? TryDelegateToSibling(VerbArgs parsed, string[] args, TextWriter log)
        {
            var project = ProjectArg(parsed);
            if (project == null) return null;

            string required;
            // Any failure reading the version lets this build run the verb rather than stopping
            // the hand-off with an exception.
            try { required = RequiredVersion(project); }
            catch { return null; }

            if (string.IsNullOrEmpty(required) ||
                string.Equals(required, BuiltForVersion, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var sibling = SiblingExecutablePath(required);
            // A missing sibling is fatal rather than falling back, since this build cannot open
            // the project.
            if (sibling == null || !File.Exists(sibling))
            {
                Console.Error.WriteLine($"torvenex: this project is {required}, but this build only speaks Openness {BuiltForVersion}.");
                Console.Error.WriteLine($"  Expected to hand off to: {sibling ?? "(could not determine path)"}");
                Console.Error.WriteLine("  Build the matching flavour (Torvenex.csproj = V19, Torvenex.V21.csproj = V21, /p:TiaFlavour=V17|V18 on Torvenex.csproj, /p:TiaFlavour=V20 on Torvenex.V21.csproj)");
                Console.Error.WriteLine("  and place it beside this executable.");
                return ExitCode.FatalError;
            }

            log.WriteLine($"Project is {required}; handing off to {Path.GetFileName(sibling)}.");
            log.WriteLine();
            // Flushed before the child starts, since the child writes to the same console and
            // would otherwise appear ahead of this message.
            log.Flush();

            return RunSibling(sibling, args);
        }

        private static string SiblingExecutablePath(string requiredVersion)
        {
            // The sibling is looked for only beside this executable, never on PATH. Example: V20
            // gives "torvenex-v20.exe".
            var self = Assembly.GetExecutingAssembly().Location;
            var dir = Path.GetDirectoryName(self);
            if (dir == null) return null;

            // The V19 flavour keeps the historical name; the others carry their version.
            var file = requiredVersion.Equals("V19", StringComparison.OrdinalIgnoreCase)
                ? "torvenex.exe"
                : "torvenex-" + requiredVersion.ToLowerInvariant() + ".exe";
            return Path.Combine(dir, file);
        }

        private static int RunSibling(string exePath, string[] args)
        {
            // Output is not redirected, so the child writes straight to this console and its exit
            // code is passed back unchanged.
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = false,
                RedirectStandardOutput = false,
                RedirectStandardError = false,
            };

            // Re-quote the arguments for the child. Concatenating them raw
            // would split any path containing a space.
            psi.Arguments = WindowsArgv.Join(args);

            // Blocks until the child exits, keeping one process working on the project at a time.
            using (var proc = Process.Start(psi))
            {
                proc.WaitForExit();
                return proc.ExitCode;
            }
        }

        private static bool IsHelp(string a)
        {
            return a == "-h" || a == "--help" || a == "help" || a == "/?" || a == "-?";
        }

        private static void PrintUsage(IVerb[] verbs)
        {
            Console.WriteLine("torvenex — TIA Portal project extraction for humans and AI");
            Console.WriteLine();
            Console.WriteLine("USAGE");
            Console.WriteLine("  torvenex <verb> [arguments] [options]");
            Console.WriteLine();
            Console.WriteLine("VERBS");
            foreach (var v in verbs)
            {
                Console.WriteLine($"  {v.Name,-14} {v.Summary}");
            }
            Console.WriteLine();
            Console.WriteLine("  Run 'torvenex <verb> --help' for details.");
            Console.WriteLine();
            Console.WriteLine("EXIT CODES");
            Console.WriteLine("  0  success        2  partial success (see failure ledger)");
            Console.WriteLine("  1  fatal error   64  bad arguments");
            Console.WriteLine();
            Console.WriteLine("REQUIREMENTS (verbs that talk to TIA Portal)");
            Console.WriteLine("  - Your Windows account must be in the local 'Siemens TIA Openness' group,");
            Console.WriteLine("    and you must have logged out and back in since being added.");
            Console.WriteLine("  - TIA Portal shows a one-time security confirmation per executable, so");
            Console.WriteLine("    torvenex.exe will prompt on first run (and again after a rebuild).");
            Console.WriteLine("  - Openness opens only projects matching its own version. torvenex refuses to");
            Console.WriteLine("    upgrade a project as a side effect of reading it.");
            Console.WriteLine("  - One project, one version, one process. Do not run several in parallel.");
        }
    }
}
