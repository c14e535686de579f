/*
 * Builds a setup diagnosis as a list of named checks, each with a status, a detail and an optional
 * fix, then turns such lists into a printed report and a process exit code. Run reads machine
 * facts only through an IDoctorEnvironment, which SystemDoctorEnvironment answers from the
 * registry, the Windows identity, the process table and the file system. LicenseCheck, UpdateCheck
 * and ClientChecks turn already gathered info records into report lines in the same shape. A
 * caller joins the lists it wants and hands them to Format for text and to ExitCodeFor for the
 * code.
 */
using System.Text;

namespace JalroLin.Core.Setup;

public static class Doctor
{
    /// <summary>
    /// Compared case-insensitively with each installed version name in Run; the V17 to V21 range is
    /// the one quoted in the fix texts below.
    /// </summary>
    public static readonly string[] SupportedVersions = { "V17", "V18", "V19", "V20", "V21" };
    /// <summary>
    /// The group name serves two checks: Run's membership match against the user's groups, and the
    /// directory lookup in OpennessGroupExists.
    /// </summary>
    public const string OpennessGroup = "Siemens TIA Openness";

    /// <summary>What each Openness version's torvenex flavour has to be built as, for the diagnosis.</summary>
    public static string FlavourExe(string version) => string.Equals(version, "V19", StringComparison.OrdinalIgnoreCase)
        ? "torvenex.exe"
        : $"torvenex-{version.ToLowerInvariant()}.exe";

    /// <summary>
    /// V19 and V21 have their own project files, V20 reuses the V21 project with a flavour
    /// property, and any other version falls to the default project; e.g. V17 gives
    /// /p:TiaFlavour=V17. A null version becomes empty before the switch, so it lands in the
    /// default arm.
    /// </summary>
    public static string FlavourBuildHint(string version) => (version ?? "").ToUpperInvariant() switch
    {
        "V19" => @"msbuild src\Torvenex\Torvenex.csproj",
        "V21" => @"msbuild src\Torvenex\Torvenex.V21.csproj",
        "V20" => @"msbuild src\Torvenex\Torvenex.V21.csproj /p:TiaFlavour=V20",
        _ => $@"msbuild src\Torvenex\Torvenex.csproj /p:TiaFlavour={version}",
    };

    /// <summary>
    /// Adds checks in a fixed order: operating system, .NET Framework, Openness installs and their
    /// per-version executables, the Openness group, running portal processes, then long paths. Each
    /// nullable collection from env is defaulted to empty before use, so a probe that returned null
    /// reads as nothing found.
    /// </summary>
    public static List<DoctorCheck> Run(IDoctorEnvironment env)
    {
        var checks = new List<DoctorCheck>();

        // Off Windows none of the later probes apply, so the report holds this single Fail and
        // ExitCodeFor gives 1.
        if (!env.IsWindows)
        {
            checks.Add(new DoctorCheck
            {
                Name = "Operating system",
                Status = CheckStatus.Fail,
                Detail = "TIA Portal Openness requires Windows x64.",
                Fix = "Run torvenex on the Windows engineering PC where TIA Portal is installed. Cache/query tools work anywhere.",
            });
            return checks;
        }

        checks.Add(env.Is64Bit
            ? new() { Name = "Operating system", Status = CheckStatus.Ok, Detail = "Windows x64" }
            : new()
            {
                Name = "Operating system",
                Status = CheckStatus.Fail,
                Detail = "32-bit Windows",
                Fix = "TIA Portal Openness is 64-bit only.",
            });

        int? ndp = env.NetFrameworkRelease;
        const int net48 = 528040; // .NET Framework 4.8
        // The pattern is false for null as well as for a lower release, so both reach the Fail
        // branch, where Detail tells the two apart.
        checks.Add(ndp is >= net48
            ? new() { Name = ".NET Framework", Status = CheckStatus.Ok, Detail = $"4.8 or later (release {ndp})" }
            : new()
            {
                Name = ".NET Framework",
                Status = CheckStatus.Fail,
                Detail = ndp is null ? "not detected" : $"release {ndp} (< 4.8)",
                Fix = "Install .NET Framework 4.8 (https://dotnet.microsoft.com/download/dotnet-framework/net48).",
            });

        var openness = env.OpennessVersions ?? [];
        // With no install found, the per-version executable checks are skipped entirely.
        if (openness.Count == 0)
        {
            checks.Add(new()
            {
                Name = "TIA Portal Openness",
                Status = CheckStatus.Fail,
                Detail = "No Openness PublicAPI found in the registry.",
                Fix = "Install TIA Portal (V17–V21) including the 'TIA Openness' option (setup → Options → TIA Openness).",
            });
        }
        else
        {
            var versions = string.Join(", ", openness.Select(v => $"{v.Version} (API {v.ApiVersion})"));
            // Only installs whose name matches SupportedVersions go on to the executable checks;
            // installs found but none supported make the Openness line a Warn rather than a Fail.
            var supported = openness.Where(v => SupportedVersions.Contains(v.Version, StringComparer.OrdinalIgnoreCase)).ToList();
            checks.Add(supported.Count > 0
                ? new() { Name = "TIA Portal Openness", Status = CheckStatus.Ok, Detail = versions }
                : new()
                {
                    Name = "TIA Portal Openness",
                    Status = CheckStatus.Warn,
                    Detail = $"{versions} — none of these is supported (V17–V21).",
                    Fix = "Install TIA Portal V17–V21 with Openness.",
                });

            // Every supported TIA Portal found needs its own torvenex build beside the tool.
            foreach (var v in supported)
            {
                // V19 maps to the unsuffixed torvenex.exe and every other version to a lowercased
                // suffix; e.g. V21 becomes torvenex-v21.exe.
                var exe = FlavourExe(v.Version);
                // A null ToolDirectory becomes empty, so only the bare file name is tested,
                // relative to the current directory.
                var path = Path.Combine(env.ToolDirectory ?? "", exe);
                checks.Add(env.FileExists(path)
                    ? new() { Name = "torvenex for " + v.Version, Status = CheckStatus.Ok, Detail = path }
                    : new()
                    {
                        Name = "torvenex for " + v.Version,
                        Status = CheckStatus.Warn,
                        Detail = exe + " not found beside the tool.",
                        Fix = $"Reinstall JalroLin (the installer ships every flavour it was built with), or build it: {FlavourBuildHint(v.Version)}.",
                    });
            }
        }

        var groups = env.UserGroups ?? [];
        // Account names come back as DOMAIN\Name or MACHINE\Name, so a group matches either as the
        // bare name or as any name ending in a backslash followed by it, ignoring case.
        bool inOpenness = groups.Any(g => g.EndsWith(@"\" + OpennessGroup, StringComparison.OrdinalIgnoreCase) || g.Equals(OpennessGroup, StringComparison.OrdinalIgnoreCase));
        // Membership is tested first; OpennessGroupExists only chooses the message when the user
        // is not a member. Its null, a failed lookup, falls to the last branch and gets the
        // add-to-group advice rather than the missing-group advice.
        if (inOpenness)
            checks.Add(new() { Name = "Openness user group", Status = CheckStatus.Ok, Detail = $"current user is in '{OpennessGroup}'" });
        else if (env.OpennessGroupExists == false)
            checks.Add(new()
            {
                Name = "Openness user group",
                Status = CheckStatus.Fail,
                Detail = $"local group '{OpennessGroup}' does not exist.",
                Fix = "Install the TIA Openness option of TIA Portal; it creates the group.",
            });
        else
            checks.Add(new()
            {
                Name = "Openness user group",
                Status = CheckStatus.Fail,
                Detail = $"current user is NOT in '{OpennessGroup}' (or was added without signing out).",
                Fix = $"As administrator: net localgroup \"{OpennessGroup}\" %USERNAME% /add — then sign out and back in.",
            });

        // Any running portal process is a Warn, not a Fail, since the detail limits the effect to
        // tools that open a project.
        int[] portal = env.RunningPortalPids ?? [];
        checks.Add(portal.Length == 0
            ? new() { Name = "TIA Portal processes", Status = CheckStatus.Ok, Detail = "none running" }
            : new()
            {
                Name = "TIA Portal processes",
                Status = CheckStatus.Warn,
                Detail = $"running: PID {string.Join(", ", portal)}. Tools that open a project refuse while the UI holds it.",
                Fix = "Close TIA Portal, or after a killed run: Stop-Process -Name Siemens.Automation.Portal -Force",
            });

        // Only an explicit false adds a line; true and null (probe failed) add nothing, so an
        // unknown setting never affects the exit code.
        if (env.LongPathsEnabled == false)
            checks.Add(new()
            {
                Name = "Long paths",
                Status = CheckStatus.Warn,
                Detail = "Win32 long paths are disabled; deep export folders can fail.",
                Fix = @"Export to a short path such as C:\WORK\<project>, or enable LongPathsEnabled.",
            });

        return checks;
    }

    /// <summary>The licence line of the report.</summary>
    public static DoctorCheck LicenseCheck(DoctorLicenseInfo l, DateTimeOffset now)
    {
        // Collects bracketed facts: the plan, the features unless the mode is Unlicensed or
        // Invalid, the token expiry while active, and the paid period while active and not
        // offline. A null Features list reads as all features, an empty one as none.
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(l.Plan)) parts.Add($"plan {l.Plan}");
        if (l.Mode is not "Unlicensed" and not "Invalid")
            parts.Add("features " + (l.Features == null ? "all (licence from before 0.8)" : l.Features.Count == 0 ? "none" : string.Join(", ", l.Features)));
        if (l.ExpiresUtc.HasValue && l.Active)
            parts.Add($"token valid until {l.ExpiresUtc.Value:yyyy-MM-dd HH:mm} UTC ({Math.Max(0, (l.ExpiresUtc.Value - now).TotalDays):0.#} day(s){(l.Offline ? ", offline licence file" : "")})");
        if (l.PeriodEndUtc.HasValue && l.Active && !l.Offline)
            parts.Add($"paid until {l.PeriodEndUtc.Value:yyyy-MM-dd}");
        // Message, when set, replaces Mode as the lead text; e.g. Mode Grace, no message, plan
        // Pro, empty features and no dates gives Grace [plan Pro; features none].
        string detail = (l.Message ?? l.Mode) + (parts.Count > 0 ? " [" + string.Join("; ", parts) + "]" : "");

        // A licence that can write is Ok, except in Grace mode, which is a Warn pointing at a
        // refresh.
        if (l.CanWrite)
            return l.Mode == "Grace"
                ? new() { Name = "License", Status = CheckStatus.Warn, Detail = detail, Fix = "Connect to the internet: torvenex-agent mcp refreshes in the background, or run: torvenex-agent license refresh" }
                : new() { Name = "License", Status = CheckStatus.Ok, Detail = detail };

        // Without write rights the fix depends on the mode; the when guard sends a non-offline
        // Expired licence to refresh, and an offline one falls to the next Expired arm. Any other
        // active mode means the plan lacks writes.
        string? fix = l.Mode switch
        {
            "Unlicensed" => null,
            "Expired" when !l.Offline => "Online: torvenex-agent license refresh; air-gapped: torvenex-agent license request-offline --key <KEY>",
            "Expired" => "Request a new licence file: torvenex-agent license request-offline --key <KEY>",
            "Invalid" => null,
            _ when l.Active => "This licence does not include project writes; upgrade the plan, then: torvenex-agent license refresh",
            _ => null,
        };
        // Info while active and Warn otherwise, so an active read-only licence alone leaves the
        // exit code at 0.
        return new() { Name = "License", Status = l.Active ? CheckStatus.Info : CheckStatus.Warn, Detail = detail, Fix = fix };
    }

    /// <summary>
    /// The updates line: the fact plus the command that resolves it.
    /// </summary>
    public static DoctorCheck UpdateCheck(DoctorUpdateInfo u)
    {
        // A null or empty channel is shown as stable.
        string channel = string.IsNullOrEmpty(u.Channel) ? "stable" : u.Channel;
        // Cases are taken in priority: a failed lookup, a version below the minimum, an available
        // update, else current. Trailing periods are trimmed from the error so, e.g., timeout.
        // prints as (timeout). rather than (timeout.).
        if (u.Error != null)
            return new()
            {
                Name = "Updates",
                Status = CheckStatus.Info,
                Detail = $"{u.Current} installed; could not check for updates ({u.Error.TrimEnd('.')}).",
            };
        // Without a URL the suffix is empty, so the fix text simply has no from part.
        string site = string.IsNullOrEmpty(u.Url) ? "" : " from " + u.Url;
        // Being below the minimum is the only update state that raises the exit code, as a Warn; a
        // plain newer release is only Info.
        if (u.BelowMinimum)
            return new()
            {
                Name = "Updates",
                Status = CheckStatus.Warn,
                Detail = $"{u.Current} is older than the oldest supported version {u.MinSupported}; {u.Latest} is available on the {channel} channel.",
                Fix = $"Install {u.Latest}{site} (torvenex-agent update --check shows the SHA-256 to verify).",
            };
        if (u.UpdateAvailable)
            return new()
            {
                Name = "Updates",
                Status = CheckStatus.Info,
                Detail = $"{u.Latest} is available on the {channel} channel ({u.Current} installed).",
                Fix = $"Download{site}; torvenex-agent update --check shows the SHA-256 to verify.",
            };
        return new() { Name = "Updates", Status = CheckStatus.Ok, Detail = $"{u.Current} is the latest {channel} release." };
    }

    /// <summary>
    /// One line per supported AI client: whether it is installed, whether JalroLin is registered
    /// in it, and whether the registration still carries the legacy <c>MCP_TIMEOUT</c> entry
    /// (which no client reads from a server entry).
    /// </summary>
    public static List<DoctorCheck> ClientChecks(IEnumerable<ClientRegistration> regs, string serverName = "jalrolin")
    {
        var checks = new List<DoctorCheck>();
        // A null sequence is treated as empty.
        foreach (var r in regs ?? [])
        {
            var name = "MCP client " + McpClientConfig.DisplayName(r.Client);
            var fix = "torvenex-agent setup --client " + McpClientConfig.Id(r.Client);
            // An unreadable config gives a Warn naming the file and skips the other tests for that
            // client.
            if (r.Error != null)
            {
                checks.Add(new() { Name = name, Status = CheckStatus.Warn, Detail = "config unreadable: " + r.Error, Fix = "Fix or remove " + r.Path + ", then: " + fix });
                continue;
            }
            // Ranks registered with the legacy env entry first, then registered, then merely
            // installed; a client neither installed nor registered adds no line.
            if (r.Registered && r.LegacyTimeoutEnv)
                checks.Add(new()
                {
                    Name = name,
                    Status = CheckStatus.Warn,
                    Detail = $"'{serverName}' carries env MCP_TIMEOUT, which no client reads from a server entry.",
                    Fix = "Re-run: " + fix + " (long calls: " + McpClientConfig.TimeoutAdvice(r.Client) + ")",
                });
            else if (r.Registered)
                checks.Add(new() { Name = name, Status = CheckStatus.Ok, Detail = $"'{serverName}' registered in {r.Path}; long calls: {McpClientConfig.TimeoutAdvice(r.Client)}" });
            else if (r.Installed)
                checks.Add(new() { Name = name, Status = CheckStatus.Info, Detail = "installed, '" + serverName + "' not registered", Fix = fix });
        }
        // When no registration produced a line, one Info line offers every client id joined by |
        // as choices for the setup command.
        if (checks.Count == 0)
            checks.Add(new()
            {
                Name = "MCP clients",
                Status = CheckStatus.Info,
                Detail = "no supported AI client found for this user",
                Fix = "torvenex-agent setup --client <" + string.Join("|", McpClientConfig.AllClients.Select(McpClientConfig.Id)) + ">",
            });
        return checks;
    }

    /// <summary>0 = all systems likely; 1 = something blocks real use; 2 = works but not optimally.</summary>
    public static int ExitCodeFor(IEnumerable<DoctorCheck> checks)
        => checks.Any(c => c.Status == CheckStatus.Fail) ? 1
         : checks.Any(c => c.Status == CheckStatus.Warn) ? 2 : 0;

    /// <summary>
    /// Prints one line per check in input order, led by a six-character tag.
    /// </summary>
    public static string Format(IEnumerable<DoctorCheck> checks)
    {
        var sb = new StringBuilder();
        foreach (var c in checks)
        {
            var tag = c.Status switch
            {
                CheckStatus.Ok => "[ OK ]",
                CheckStatus.Info => "[INFO]",
                CheckStatus.Warn => "[WARN]",
                _ => "[FAIL]",
            };
            sb.AppendLine($"{tag} {c.Name}: {c.Detail}");
            // A fix is printed only for a check that is not Ok and has text; the seven spaces
            // indent fix: past the tag and its following space.
            if (!string.IsNullOrEmpty(c.Fix) && c.Status != CheckStatus.Ok)
                sb.AppendLine($"       fix: {c.Fix}");
        }
        return sb.ToString();
    }
}

/// <summary>Probes the real machine. The BCL calls are isolated here; everything above is pure policy.</summary>
public sealed class SystemDoctorEnvironment : IDoctorEnvironment
{
    /// <summary>
    /// The directory Run combines with each flavour executable name to test whether that build is
    /// present.
    /// </summary>
    public SystemDoctorEnvironment(string toolDirectory) => ToolDirectory = toolDirectory;

    public bool IsWindows => System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);
    public bool Is64Bit => Environment.Is64BitOperatingSystem;
    public string ToolDirectory { get; }
    public bool FileExists(string path) => File.Exists(path);

    public int? NetFrameworkRelease
    {
        get
        {
            try
            {
                // Registry64 opens the 64-bit view even from a 32-bit process, so registry
                // redirection cannot hide the key.
                using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
                // The as int? cast turns a missing key, a missing value or a value that is not a
                // DWORD into null, which Run reports as not detected.
                return key?.GetValue("Release") as int?;
            }
            catch { return null; }
        }
    }

    public IReadOnlyList<(string Version, string? ApiVersion)> OpennessVersions
    {
        get
        {
            // Each install is reported by its display name, which Run matches against
            // SupportedVersions; any exception yields an empty list, which Run reports as no
            // Openness found.
            try { return JalroLin.Services.OpennessResolver.GetInstalledVersions().Select(v => (v.DisplayName, v.ApiVersion?.ToString())).ToList(); }
            catch { return []; }
        }
    }

    public IReadOnlyList<string> UserGroups
    {
        get
        {
            try
            {
                var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                var names = new List<string>();
                foreach (System.Security.Principal.IdentityReference g in id.Groups)
                {
                    // Each SID is translated on its own so one unresolvable SID is dropped without
                    // losing the others; the names come out in DOMAIN\Name form, which Run's
                    // suffix match expects.
                    try { names.Add(g.Translate(typeof(System.Security.Principal.NTAccount)).Value); }
                    catch { /* unresolvable SID */ }
                }
                return names;
            }
            catch { return []; }
        }
    }

    /// False when the group genuinely does not exist, null when the question itself failed. The
    /// distinction is the whole point: this asks the directory, not the user's group list, so it
    /// cannot be fooled by a signed-out session.
    public bool? OpennessGroupExists
    {
        get
        {
            try
            {
                // Translate throws IdentityNotMappedException when no account of that name exists,
                // caught below as false; the returned SID itself is not kept.
                new System.Security.Principal.NTAccount(Doctor.OpennessGroup).Translate(typeof(System.Security.Principal.SecurityIdentifier));
                return true;
            }
            catch (System.Security.Principal.IdentityNotMappedException) { return false; }
            catch { return null; }
        }
    }

    /// Disposed after reading: the caller only needs the ids.
    public int[] RunningPortalPids
    {
        get
        {
            var ps = System.Diagnostics.Process.GetProcessesByName("Siemens.Automation.Portal");
            // ToArray runs before the finally block, so every id is captured before its Process
            // object is disposed.
            try { return ps.Select(p => p.Id).ToArray(); }
            finally { foreach (var p in ps) p.Dispose(); }
        }
    }

    public bool? LongPathsEnabled
    {
        get
        {
            try
            {
                using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\FileSystem");
                // A missing key or value compares unequal to 1 and gives false, the same as an
                // explicit 0, so Run warns; only an exception gives null.
                return (key?.GetValue("LongPathsEnabled") as int?) == 1;
            }
            catch { return null; }
        }
    }
}
