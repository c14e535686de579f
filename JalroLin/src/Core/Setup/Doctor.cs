/*
 * Diagnoses whether a machine can run the automation tooling by turning environment probes,
 * licence state, update state and client registrations into DoctorCheck rows, each with a status
 * and optional remediation text. Run reads every probe from an IDoctorEnvironment, so the real
 * system lookups live in SystemDoctorEnvironment, and Doctor itself holds no state. LicenseCheck,
 * UpdateCheck and ClientChecks each map an already-gathered info object to rows. Callers collect
 * rows from these methods, then hand them to ExitCodeFor for the process exit code and to Format
 * for the text report. Most system probes catch their own exceptions and return null or empty
 * values, which Run reports as "not detected" rather than failing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JalroLin.Services;

namespace JalroLin.Core.Setup
{
    /// <summary>
    /// One check result. Checks never throw: an environment probe that fails is reported as a
    /// check result, never aborts the doctor run.
    /// </summary>
    public sealed class DoctorCheck
    {
        /// <summary>
        /// Label printed before the colon in Format's line; ExitCodeFor ignores it.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Status drives both the exit code and the bracket mark in Format; Info counts as success
        /// for the exit code, just like Ok.
        /// </summary>
        public CheckStatus Status { get; set; }
        /// <summary>What was found (human readable).</summary>
        public string Detail { get; set; }
        /// <summary>Copy-pasteable remediation; null when there is nothing to do.</summary>
        public string Fix { get; set; }
    }

    /// <summary>Licence info rendered by Doctor.</summary>
    public sealed class DoctorLicenseInfo
    {
        /// <summary>
        /// LicenseCheck compares Mode ordinally and case-sensitively against "Unlicensed",
        /// "Invalid", "Grace" and "Expired", so any other spelling falls into its default branch.
        /// </summary>
        public string Mode { get; set; }
        /// <summary>
        /// When non-null, Message replaces Mode as the leading text of the licence detail.
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// A null or empty Plan is left out of the detail.
        /// </summary>
        public string Plan { get; set; }
        /// <summary>
        /// Null and empty mean different things in LicenseCheck: null prints "all (licence from
        /// before 0.8)", an empty list prints "none".
        /// </summary>
        public IReadOnlyList<string> Features { get; set; }
        /// <summary>
        /// Shown only while Active; the remaining days are clamped at zero.
        /// </summary>
        public DateTimeOffset? ExpiresUtc { get; set; }
        /// <summary>
        /// Printed as "paid until" only for an active licence that is not offline.
        /// </summary>
        public DateTimeOffset? PeriodEndUtc { get; set; }
        /// <summary>
        /// Selects the request-offline remediation for an expired licence and suppresses the
        /// paid-until date.
        /// </summary>
        public bool Offline { get; set; }
        /// <summary>
        /// Picks Info over Warn for licences that cannot write, and gates the expiry and paid-until
        /// fragments.
        /// </summary>
        public bool Active { get; set; }
        /// <summary>
        /// True takes LicenseCheck's early branch, which yields Ok, or Warn in Grace mode.
        /// </summary>
        public bool CanWrite { get; set; }
    }

    /// <summary>Update-check result rendered by Doctor.</summary>
    public sealed class DoctorUpdateInfo
    {
        /// <summary>
        /// Installed build label, printed in every Updates detail, including the error case.
        /// </summary>
        public string Current { get; set; }
        /// <summary>Latest release available.</summary>
        public string Latest { get; set; }
        /// <summary>
        /// Null or empty is shown as "stable".
        /// </summary>
        public string Channel { get; set; }
        /// <summary>
        /// Appended as " from &lt;Url&gt;" in the remediation; empty leaves the source out.
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// Only printed when BelowMinimum is set.
        /// </summary>
        public string MinSupported { get; set; }
        /// <summary>
        /// Consulted only after Error and BelowMinimum, and yields Info, not Warn.
        /// </summary>
        public bool UpdateAvailable { get; set; }
        /// <summary>
        /// Takes precedence over UpdateAvailable and is the only path where UpdateCheck returns
        /// Warn.
        /// </summary>
        public bool BelowMinimum { get; set; }
        /// <summary>Check failed — informational, never a failure.</summary>
        public string Error { get; set; }
    }

    /// <summary>
    /// doctor — answers "can this machine run TIA automation, and if not, exactly what is
    /// missing?"
    ///
    /// Covers OS/.NET, Openness API presence per TIA version, the Openness user group (+ the
    /// must-sign-out-and-back-in trap), running TIA processes (which hold projects open), and
    /// a warning about disabled long-path support.
    ///
    /// Everything environment-specific is injected through <see cref="IDoctorEnvironment"/>.
    /// </summary>
    public static class Doctor
    {
        /// <summary>TIA Portal major versions Openness is published for (what we support).</summary>
        public static readonly string[] SupportedVersions = { "V17", "V18", "V19", "V20", "V21" };

        /// <summary>
        /// Matched against the user's group names case-insensitively, either exactly or as the part
        /// after a backslash prefix; SystemDoctorEnvironment also translates this name to test
        /// whether the group exists.
        /// </summary>
        public const string OpennessGroup = "Siemens TIA Openness";

        /// <summary>
        /// Run every check in a stable, documented order.
        /// </summary>
        public static List<DoctorCheck> Run(IDoctorEnvironment env)
        {
            // Rows are appended in check order, so the report shows them in the sequence below.
            var checks = new List<DoctorCheck>();

            // 1. Operating system ------------------------------------------
            if (!env.IsWindows)
            {
                // On a non-Windows host this is the only row returned, and its Fail status makes
                // ExitCodeFor return 1.
                checks.Add(new DoctorCheck
                {
                    Name = "Operating system",
                    Status = CheckStatus.Fail,
                    Detail = "TIA Portal Openness requires Windows x64.",
                    Fix = "Run torvenex on the Windows engineering PC where TIA Portal is installed. Cache/query tools work anywhere."
                });
                return checks; // nothing else is meaningful
            }

            // Bitness is probed only on Windows; both outcomes share the "Operating system" label,
            // so one such row appears per run.
            checks.Add(!env.Is64Bit
                ? new DoctorCheck
                {
                    Name = "Operating system",
                    Status = CheckStatus.Fail,
                    Detail = "32-bit Windows",
                    Fix = "TIA Portal Openness is 64-bit only."
                }
                : new DoctorCheck
                {
                    Name = "Operating system",
                    Status = CheckStatus.Ok,
                    Detail = "Windows x64"
                });

            // 2. .NET Framework 4.8 ------------------------------------------
            int? release = env.NetFrameworkRelease;
            // A missing value fails just like a low one; e.g. release 528039 prints "release
            // 528039 (< 4.8)", while 528040 passes.
            checks.Add(release == null || release < 528040
                ? new DoctorCheck
                {
                    Name = ".NET Framework",
                    Status = CheckStatus.Fail,
                    Detail = release == null ? "not detected" : "release " + release + " (< 4.8)",
                    Fix = "Install .NET Framework 4.8 (https://dotnet.microsoft.com/download/dotnet-framework/net48)."
                }
                : new DoctorCheck
                {
                    Name = ".NET Framework",
                    Status = CheckStatus.Ok,
                    Detail = "4.8 or later (release " + release + ")"
                });

            // 3. Openness: which TIA versions are installed with API ---------
            var versions = env.OpennessVersions ?? new List<(string, string)>();
            // A null list from the environment was replaced with an empty one just above, so a
            // failed probe and a machine without the API both land here.
            if (versions.Count == 0)
            {
                // With no versions found, no per-flavour binary rows are produced.
                checks.Add(new DoctorCheck
                {
                    Name = "TIA Portal Openness",
                    Status = CheckStatus.Fail,
                    Detail = "No Openness PublicAPI found in the registry.",
                    Fix = "Install TIA Portal (V17–V21) including the 'TIA Openness' option (setup → Options → TIA Openness)."
                });
            }
            else
            {
                // Lists every detected version, supported or not; a null apiVersion prints as an
                // empty "(API )".
                var list = string.Join(", ", versions.Select(v => v.displayName + " (API " + v.apiVersion + ")"));
                // Display names are matched case-insensitively against SupportedVersions, so "v20"
                // counts but "V16" does not.
                var supported = versions.Where(v => SupportedVersions.Contains(v.displayName, StringComparer.OrdinalIgnoreCase)).ToList();
                // Installed but unsupported versions only Warn, they do not Fail.
                checks.Add(supported.Count > 0
                    ? new DoctorCheck
                    {
                        Name = "TIA Portal Openness",
                        Status = CheckStatus.Ok,
                        Detail = list
                    }
                    : new DoctorCheck
                    {
                        Name = "TIA Portal Openness",
                        Status = CheckStatus.Warn,
                        Detail = list + " — none of these is supported (V17–V21).",
                        Fix = "Install TIA Portal V17–V21 with Openness."
                    });

                // Flavour binaries present?
                foreach (var v in supported)
                {
                    // Only supported versions get a binary check, each mapped to its own file name
                    // by FlavourExe.
                    var flavourExe = FlavourExe(v.displayName);
                    // A null ToolDirectory becomes "", so the exe name is then tested relative to
                    // the working directory.
                    var path = System.IO.Path.Combine(env.ToolDirectory ?? "", flavourExe);
                    // A missing binary Warns with a hint from FlavourBuildHint; when present, the
                    // detail shows the full probed path.
                    checks.Add(!env.FileExists(path)
                        ? new DoctorCheck
                        {
                            Name = "torvenex for " + v.displayName,
                            Status = CheckStatus.Warn,
                            Detail = flavourExe + " not found beside the tool.",
                            Fix = "Reinstall JalroLin (the installer ships every flavour it was built with), or build it: "
                                  + FlavourBuildHint(v.displayName) + "."
                        }
                        : new DoctorCheck
                        {
                            Name = "torvenex for " + v.displayName,
                            Status = CheckStatus.Ok,
                            Detail = path
                        });
                }
            }

            // 4. Openness user group + the log-out/log-back-in trap ----------
            {
                // A null group list counts as not being in the group.
                var inGroup = (env.UserGroups ?? new List<string>())
                    .Any(g => g.EndsWith("\\" + OpennessGroup, StringComparison.OrdinalIgnoreCase)
                              || g.Equals(OpennessGroup, StringComparison.OrdinalIgnoreCase));
                // Membership is checked first, so the group-existence probe only matters when the
                // user is not a member.
                if (inGroup)
                {
                    checks.Add(new DoctorCheck
                    {
                        Name = "Openness user group",
                        Status = CheckStatus.Ok,
                        Detail = "current user is in '" + OpennessGroup + "'"
                    });
                }
                else if (env.OpennessGroupExists == false)
                {
                    // Only an explicit false reaches here; null, meaning the probe could not tell,
                    // falls through to the next branch.
                    checks.Add(new DoctorCheck
                    {
                        Name = "Openness user group",
                        Status = CheckStatus.Fail,
                        Detail = "local group '" + OpennessGroup + "' does not exist.",
                        Fix = "Install the TIA Openness option of TIA Portal; it creates the group."
                    });
                }
                else
                {
                    // Covers both a missing membership and an unknown group-existence result; the
                    // remediation asks to sign out because a group added to the user does not show
                    // in the current logon's token.
                    checks.Add(new DoctorCheck
                    {
                        Name = "Openness user group",
                        Status = CheckStatus.Fail,
                        Detail = "current user is NOT in '" + OpennessGroup + "' (or was added without signing out).",
                        Fix = "As administrator: net localgroup \"" + OpennessGroup + "\" %USERNAME% /add — then sign out and back in."
                    });
                }
            }

            // 5. Running TIA Portal (holds projects open)
            {
                // A null array means no processes are running.
                var pids = env.RunningPortalPids ?? new int[0];
                // Running processes Warn, so on their own they give exit code 2.
                checks.Add(pids.Length == 0
                    ? new DoctorCheck
                    {
                        Name = "TIA Portal processes",
                        Status = CheckStatus.Ok,
                        Detail = "none running"
                    }
                    : new DoctorCheck
                    {
                        Name = "TIA Portal processes",
                        Status = CheckStatus.Warn,
                        Detail = "running: PID " + string.Join(", ", pids)
                                 + ". Tools that open a project refuse while the UI holds it.",
                        Fix = "Close TIA Portal, or after a killed run: Stop-Process -Name Siemens.Automation.Portal -Force"
                    });
            }

            // 6. Long paths
            {
                // Three-state: true and null add no row; only a definite false warns.
                bool? lp = env.LongPathsEnabled;
                // A missing registry value is read as false by SystemDoctorEnvironment, so it
                // warns too.
                if (lp == false)
                {
                    // Long paths only ever Warn here, never Fail.
                    checks.Add(new DoctorCheck
                    {
                        Name = "Long paths",
                        Status = CheckStatus.Warn,
                        Detail = "Win32 long paths are disabled; deep export folders can fail.",
                        Fix = "Export to a short path such as C:\\WORK\\<project>, or enable LongPathsEnabled."
                    });
                }
            }

            // Never empty: the operating-system row is always present.
            return checks;
        }

        /// <summary>
        /// Licence check rendering.
        /// </summary>
        public static DoctorCheck LicenseCheck(DoctorLicenseInfo l, DateTimeOffset now)
        {
            // Collects optional fragments that are joined with "; " inside brackets after the
            // leading text.
            var parts = new List<string>();
            // The plan fragment comes first when present.
            if (!string.IsNullOrEmpty(l.Plan)) parts.Add("plan " + l.Plan);
            // The features fragment is omitted for Unlicensed and Invalid modes.
            if (l.Mode != "Unlicensed" && l.Mode != "Invalid")
                parts.Add("features " + (l.Features == null ? "all (licence from before 0.8)"
                    : l.Features.Count == 0 ? "none" : string.Join(", ", l.Features)));
            // Days left are (ExpiresUtc − now) in days, floored at zero and formatted with at most
            // one decimal; e.g. 36 hours left prints "1.5 day(s)", and a past expiry prints "0
            // day(s)".
            if (l.ExpiresUtc != null && l.Active)
                parts.Add("token valid until " + l.ExpiresUtc.Value.ToString("yyyy-MM-dd HH:mm")
                    + " UTC (" + Math.Max(0, (l.ExpiresUtc.Value - now).TotalDays).ToString("0.#")
                    + " day(s)" + (l.Offline ? ", offline licence file" : "") + ")");
            // Offline licences do not show the paid period.
            if (l.PeriodEndUtc != null && l.Active && !l.Offline)
                parts.Add("paid until " + l.PeriodEndUtc.Value.ToString("yyyy-MM-dd"));
            // e.g. Mode "Trial", Message null, Plan "basic", empty Features gives "Trial [plan
            // basic; features none]".
            var detail = (l.Message ?? l.Mode)
                + (parts.Count > 0 ? " [" + string.Join("; ", parts) + "]" : "");
            // Licences that can write return here: Ok, or Warn with a refresh remediation in Grace
            // mode.
            if (l.CanWrite)
            {
                return new DoctorCheck
                {
                    Name = "License",
                    Status = l.Mode == "Grace" ? CheckStatus.Warn : CheckStatus.Ok,
                    Detail = detail,
                    Fix = l.Mode == "Grace"
                        ? "Connect to the internet: torvenex-agent mcp refreshes in the background, or run: torvenex-agent license refresh"
                        : null
                };
            }
            // Unlicensed and Invalid get no remediation, Expired gets one chosen by Offline, and
            // any other mode suggests an upgrade only when active.
            string fix;
            switch (l.Mode)
            {
                case "Unlicensed":
                    fix = null;
                    break;
                case "Invalid":
                    fix = null;
                    break;
                case "Expired":
                    fix = l.Offline
                        ? "Request a new licence file: torvenex-agent license request-offline --key <KEY>"
                        : "Online: torvenex-agent license refresh; air-gapped: torvenex-agent license request-offline --key <KEY>";
                    break;
                default:
                    fix = l.Active
                        ? "This licence does not include project writes; upgrade the plan, then: torvenex-agent license refresh"
                        : null;
                    break;
            }
            // A licence that cannot write never reaches Ok: Info when active, otherwise Warn.
            return new DoctorCheck
            {
                Name = "License",
                Status = l.Active ? CheckStatus.Info : CheckStatus.Warn,
                Detail = detail,
                Fix = fix
            };
        }

        /// <summary>
        /// Update-check rendering. A failed check is informational; a below-minimum build is
        /// a warning.
        /// </summary>
        public static DoctorCheck UpdateCheck(DoctorUpdateInfo u)
        {
            // Default label shared by the below-minimum, update-available and latest messages.
            var channel = string.IsNullOrEmpty(u.Channel) ? "stable" : u.Channel;
            // Error is tested first, so a failed check is Info and never affects the exit code;
            // TrimEnd avoids a doubled full stop before the closing bracket.
            if (u.Error != null)
            {
                return new DoctorCheck
                {
                    Name = "Updates",
                    Status = CheckStatus.Info,
                    Detail = u.Current + " installed; could not check for updates (" + u.Error.TrimEnd('.') + ")."
                };
            }
            // Url is optional; when empty, the remediation names no source.
            var where = string.IsNullOrEmpty(u.Url) ? "" : " from " + u.Url;
            // Tested before UpdateAvailable, so a below-minimum build Warns even when an update
            // also exists.
            if (u.BelowMinimum)
            {
                return new DoctorCheck
                {
                    Name = "Updates",
                    Status = CheckStatus.Warn,
                    Detail = u.Current + " is older than the oldest supported version " + u.MinSupported
                             + "; " + u.Latest + " is available on the " + channel + " channel.",
                    Fix = "Install " + u.Latest + where + " (torvenex-agent update --check shows the SHA-256 to verify)."
                };
            }
            // An available update is only Info.
            if (u.UpdateAvailable)
            {
                return new DoctorCheck
                {
                    Name = "Updates",
                    Status = CheckStatus.Info,
                    Detail = u.Latest + " is available on the " + channel + " channel (" + u.Current + " installed).",
                    Fix = "Download" + where + "; torvenex-agent update --check shows the SHA-256 to verify."
                };
            }
            // Reached only with no error, not below minimum and no update available.
            return new DoctorCheck
            {
                Name = "Updates",
                Status = CheckStatus.Ok,
                Detail = u.Current + " is the latest " + channel + " release."
            };
        }

        /// <summary>
        /// One row per registered or installed-but-not-registered AI client, so `doctor` can
        /// say what `setup` would change.
        /// </summary>
        public static List<DoctorCheck> ClientChecks(IEnumerable<ClientRegistration> regs,
            string serverName = "jalrolin")
        {
            // Null input ends up as the single "MCP clients" placeholder row.
            if (regs == null) regs = Enumerable.Empty<ClientRegistration>();
            var checks = new List<DoctorCheck>();
            foreach (var c in regs)
            {
                // Labels and setup hints per client come from McpClientConfig.
                var name = "MCP client " + McpClientConfig.DisplayName(c.Client);
                var setupHint = "torvenex-agent setup --client " + McpClientConfig.Id(c.Client);
                // An unreadable config short-circuits, so Registered and Installed are not
                // consulted.
                if (c.Error != null)
                {
                    checks.Add(new DoctorCheck
                    {
                        Name = name,
                        Status = CheckStatus.Warn,
                        Detail = "config unreadable: " + c.Error,
                        Fix = "Fix or remove " + c.Path + ", then: " + setupHint
                    });
                    continue;
                }
                // A registered entry with the legacy env key Warns and takes precedence over the
                // plain registered row.
                if (c.Registered && c.LegacyTimeoutEnv)
                {
                    checks.Add(new DoctorCheck
                    {
                        Name = name,
                        Status = CheckStatus.Warn,
                        Detail = "'" + serverName + "' carries env MCP_TIMEOUT, which no client "
                                 + "reads from a server entry.",
                        Fix = "Re-run: " + setupHint + " (long calls: " + McpClientConfig.TimeoutAdvice(c.Client) + ")"
                    });
                    continue;
                }
                // Registered clients show the config path and the client's timeout advice.
                if (c.Registered)
                {
                    checks.Add(new DoctorCheck
                    {
                        Name = name,
                        Status = CheckStatus.Ok,
                        Detail = "'" + serverName + "' registered in " + c.Path
                                 + "; long calls: " + McpClientConfig.TimeoutAdvice(c.Client)
                    });
                    continue;
                }
                // Clients neither registered nor installed add no row.
                if (c.Installed)
                {
                    checks.Add(new DoctorCheck
                    {
                        Name = name,
                        Status = CheckStatus.Info,
                        Detail = "installed, '" + serverName + "' not registered",
                        Fix = setupHint
                    });
                }
            }
            // Empty when there are no clients or only uninstalled, unregistered ones; a single
            // Info row then lists every client id for the setup command.
            if (checks.Count == 0)
            {
                checks.Add(new DoctorCheck
                {
                    Name = "MCP clients",
                    Status = CheckStatus.Info,
                    Detail = "no supported AI client found for this user",
                    Fix = "torvenex-agent setup --client <" + string.Join("|", McpClientConfig.AllClients.Select(McpClientConfig.Id)) + ">"
                });
            }
            return checks;
        }

        /// <summary>Exit code for `torvenex doctor`: 0 all good, 1 anything failed, 2 warnings only.</summary>
        public static int ExitCodeFor(IEnumerable<DoctorCheck> checks)
        {
            // Fail outranks Warn; Ok and Info both map to 0. The sequence may be enumerated up to
            // twice.
            if (checks.Any(c => c.Status == CheckStatus.Fail)) return 1;
            if (checks.Any(c => c.Status == CheckStatus.Warn)) return 2;
            return 0;
        }

        /// <summary>Human-readable report (the default `torvenex doctor` output).</summary>
        public static string Format(IEnumerable<DoctorCheck> checks)
        {
            // Each check becomes one "[MARK] Name: Detail" line, plus an indented remediation line
            // where one applies.
            var sb = new StringBuilder();
            foreach (var c in checks)
            {
                // Any status other than Ok, Info or Warn prints as [FAIL].
                var mark = c.Status == CheckStatus.Ok ? "[ OK ]"
                         : c.Status == CheckStatus.Info ? "[INFO]"
                         : c.Status == CheckStatus.Warn ? "[WARN]" : "[FAIL]";
                sb.AppendLine(mark + " " + c.Name + ": " + c.Detail);
                // Remediation on Ok rows is never printed, even when set.
                if (!string.IsNullOrEmpty(c.Fix) && c.Status != CheckStatus.Ok)
                {
                    sb.AppendLine("       fix: " + c.Fix);
                }
            }
            return sb.ToString();
        }

        // Per-version binary names: torvenex.exe is the V19 flavour;
        // every other flavour is torvenex-<version>.exe next to it.
        public static string FlavourExe(string version)
        {
            // Compares case-insensitively; e.g. "V20" → "torvenex-v20.exe", "v19" → "torvenex.exe". A null
            // version throws in ToLowerInvariant.
            return string.Equals(version, "V19", StringComparison.OrdinalIgnoreCase)
                ? "torvenex.exe" : "torvenex-" + version.ToLowerInvariant() + ".exe";
        }

        // How to build a flavour binary from the source tree.
        public static string FlavourBuildHint(string version)
        {
            // Matching is case-insensitive; a null version matches the default case, which appends
            // an empty flavour, and "v18" yields "/p:TiaFlavour=v18" with its original casing.
            switch ((version ?? "").ToUpperInvariant())
            {
                case "V19": return "msbuild src\\Torvenex\\Torvenex.csproj";
                case "V21": return "msbuild src\\Torvenex\\Torvenex.V21.csproj";
                // V20 is built from the V21 project with a flavour property, unlike V19 and V21.
                case "V20": return "msbuild src\\Torvenex\\Torvenex.V21.csproj /p:TiaFlavour=V20";
                default: return "msbuild src\\Torvenex\\Torvenex.csproj /p:TiaFlavour=" + version;
            }
        }
    }

    /// <summary>
    /// System-backed <see cref="IDoctorEnvironment"/> (registry, processes, groups); isolated
    /// here so <see cref="Doctor"/> stays testable.
    /// </summary>
    public sealed class SystemDoctorEnvironment : IDoctorEnvironment
    {
        /// <summary>
        /// Stored as given; Run combines it with each flavour's exe name.
        /// </summary>
        public SystemDoctorEnvironment(string toolDirectory)
        {
            ToolDirectory = toolDirectory;
        }

        public bool IsWindows
        {
            // Tests the platform the process is running on.
            get { return System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                System.Runtime.InteropServices.OSPlatform.Windows); }
        }

        public bool Is64Bit
        {
            // Reports the operating system's bitness, not the process's, so a 32-bit process on
            // 64-bit Windows still passes.
            get { return Environment.Is64BitOperatingSystem; }
        }

        public string ToolDirectory { get; }

        public bool FileExists(string path)
        {
            return System.IO.File.Exists(path);
        }

        public int? NetFrameworkRelease
        {
            get
            {
                try
                {
                    // The 64-bit registry view is opened explicitly so a 32-bit process does not
                    // read the redirected 32-bit view.
                    using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                        Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                        .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    {
                        // A missing key, or a Release value that is not a 32-bit integer, yields
                        // null, as does any exception; Run reports null as not detected.
                        return key?.GetValue("Release") as int?;
                    }
                }
                catch { return null; }
            }
        }

        public System.Collections.Generic.IReadOnlyList<(string displayName, string apiVersion)> OpennessVersions
        {
            get
            {
                try
                {
                    // Each installed version is flattened to its display name and API version
                    // text, and a null ApiVersion stays null; an exception returns an empty list,
                    // which Run reports as no Openness found.
                    return JalroLin.Services.OpennessResolver.GetInstalledVersions()
                        .Select(v => (v.DisplayName, v.ApiVersion?.ToString())).ToList();
                }
                catch { return new System.Collections.Generic.List<(string, string)>(); }
            }
        }

        public System.Collections.Generic.IReadOnlyList<string> UserGroups
        {
            get
            {
                try
                {
                    // Reads the groups of the current process token.
                    var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                    var list = new System.Collections.Generic.List<string>();
                    foreach (System.Security.Principal.IdentityReference r in identity.Groups)
                    {
                        try
                        {
                            // Each group SID is translated to an account name, typically
                            // "DOMAIN\Name", which Run matches by its suffix; a SID that cannot be
                            // translated is skipped on its own so the rest of the list survives.
                            list.Add(r.Translate(typeof(System.Security.Principal.NTAccount)).Value);
                        }
                        catch { }
                    }
                    return list;
                }
                catch { return new System.Collections.Generic.List<string>(); }
            }
        }

        public bool? OpennessGroupExists
        {
            get
            {
                try
                {
                    // Translating the name to a SID is the existence test: an unmapped name gives
                    // false, any other failure gives null, and Run treats null like "exists but
                    // not a member".
                    new System.Security.Principal.NTAccount(Doctor.OpennessGroup)
                        .Translate(typeof(System.Security.Principal.SecurityIdentifier));
                    return true;
                }
                catch (System.Security.Principal.IdentityNotMappedException) { return false; }
                catch { return null; }
            }
        }

        public int[] RunningPortalPids
        {
            get
            {
                // Every returned Process is disposed in the finally block after its id is read.
                var procs = System.Diagnostics.Process.GetProcessesByName("Siemens.Automation.Portal");
                try
                {
                    return procs.Select(p => p.Id).ToArray();
                }
                finally
                {
                    foreach (var p in procs) p.Dispose();
                }
            }
        }

        public bool? LongPathsEnabled
        {
            get
            {
                try
                {
                    using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                        Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                        .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\FileSystem"))
                    {
                        // A missing key or value, or a non-integer value, gives null here, and
                        // null == 1 is false, so only an exception makes this getter return null.
                        var v = key?.GetValue("LongPathsEnabled") as int?;
                        return v == 1;
                    }
                }
                catch { return null; }
            }
        }
    }
}
