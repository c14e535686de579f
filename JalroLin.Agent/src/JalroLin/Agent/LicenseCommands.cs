/*
 * Implements the license and update command verbs plus the license and update checks used by
 * doctor, writing human-readable text to the given writer. License dispatches on the first
 * positional word, calls the matching LicenseManager operation and, for most sub-verbs, prints the
 * resulting status through WriteStatus. Exit codes are 0 when the licence allows writing or the
 * action is complete and 2 otherwise; bad arguments surface as ArgumentException carrying a usage
 * string. The doctor helpers turn licence status and update results into doctor DTOs, with the
 * update probe catching every failure.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core;
using JalroLin.Core.Setup;
using JalroLin.Licensing;

namespace JalroLin.Agent;

internal static class LicenseCommands
{
    /// <summary>
    /// Usage text thrown for an unknown sub-verb.
    /// </summary>
    internal const string LicenseUsage =
        "license: activate <KEY> | trial --email <E> [--name <N>] | request-offline --key <KEY> [--out <file>]" +
        " | import <file> | status | refresh | deactivate";

    // Default file name for `license request-offline`.
    internal const string DefaultRequestFile = "jalrolin-offline-request.json";

    // Refuse anything oversized as licence file input.
    private const long MaxLicenseFileBytes = 64 * 1024;

    /// <summary>
    /// With no positional word the verb reports status; the optional manager lets callers supply
    /// their own instance.
    /// </summary>
    internal static async System.Threading.Tasks.Task<int> License(Torvenex.VerbArgs a, TextWriter o,
        LicenseManager m = null)
    {
        m ??= new LicenseManager();
        string sub = a.Positional.FirstOrDefault() ?? "status";
        LicenseStatus s;
        switch (sub)
        {
            case "activate":
            {
                string key = a.Positional.Skip(1).FirstOrDefault()
                    ?? throw new ArgumentException("usage: license activate <LICENSE-KEY>");
                s = await m.ActivateAsync(key, a.GetString("server", null));
                break;
            }
            case "trial":
            {
                string email = a.GetString("email", null)
                    ?? throw new ArgumentException("usage: license trial --email <you@company.com> [--name <your name>]");
                s = await m.StartTrialAsync(email, a.GetString("name", null), a.GetString("server", null));
                // Reloads the saved file to show the new key; prints an empty key if nothing was
                // saved.
                o.WriteLine("Trial key:  " + m.Load()?.LicenseKey + " (saved in " + m.FilePath + ")");
                break;
            }
            case "request-offline":
                // Returns directly because there is no licence status to show yet.
                return RequestOffline(a, o, m);
            case "import":
            {
                string file = a.Positional.Skip(1).FirstOrDefault() ?? a.GetString("file", null)
                    ?? throw new ArgumentException("usage: license import <licence-file>");
                // The file is size-checked before its text reaches the manager.
                s = m.ImportOffline(ReadLicenseFile(file));
                o.WriteLine("Imported offline licence file " + Path.GetFullPath(file));
                break;
            }
            case "refresh":
                s = await m.RefreshAsync();
                break;
            case "deactivate":
            {
                // Read before deleting: the file is the only record of whether this was an offline licence.
                bool wasOffline = m.Load()?.Offline == true;
                await m.DeactivateAsync();
                o.WriteLine(wasOffline
                    ? "The offline licence was removed from this PC; its seat stays assigned until you release it in the"
                      + " dashboard (https://vendor.example/account/licenses). The tools refuse until a license is activated again."
                    : "This machine was released from the license. The tools refuse until a license is activated again.");
                // Returns 0 without printing a status, since no licence remains to evaluate.
                return 0;
            }
            case "status":
                s = m.Evaluate();
                break;
            default:
                throw new ArgumentException(LicenseUsage);
        }
        WriteStatus(o, s, m);
        // 2 tells scripts the tools will refuse to write, even if the sub-verb itself succeeded.
        return s.CanWrite ? 0 : 2;
    }

    internal static void WriteStatus(TextWriter o, LicenseStatus s, LicenseManager m)
    {
        o.WriteLine("Mode:       " + s.Mode);
        o.WriteLine("Status:     " + s.Message);
        // Claims are absent when no licence is loaded, so only mode, message and machine are
        // printed.
        if (s.Claims != null)
        {
            if (!string.IsNullOrWhiteSpace(s.Claims.Subject)) o.WriteLine("Account:    " + s.Claims.Subject);
            o.WriteLine($"Plan:       {s.Claims.Plan}, {s.Claims.Seats} seat(s)");
            o.WriteLine("Features:   " + FeatureList(s.Claims));
            o.WriteLine($"Expires:    {s.Claims.ExpiresAtUtc:yyyy-MM-dd HH:mm} UTC"
                        + (s.Offline ? " (offline licence file: renew with license request-offline / import)" : ""));
            o.WriteLine($"Paid until: {s.Claims.PeriodEndUtc:yyyy-MM-dd}");
        }
        o.WriteLine("Machine:    " + m.MachineIdValue);
    }

    // Licences issued before 0.8 have no features claim.
    private static string FeatureList(LicenseClaims c)
        => c.Features == null ? "all (licence issued before 0.8)"
           : c.Features.Length == 0 ? "none" : string.Join(", ", c.Features);

    private static int RequestOffline(Torvenex.VerbArgs a, TextWriter o, LicenseManager m)
    {
        // --key takes precedence over a second positional argument.
        string key = a.GetString("key", null)
            ?? a.Positional.Skip(1).FirstOrDefault()
            ?? throw new ArgumentException("usage: license request-offline --key <LICENSE-KEY> [--out <file>]");
        var request = m.CreateOfflineRequest(key, "torvenex-agent/" + ProductInfo.Version);

        // Write UTF-8 without BOM.
        string path = Path.GetFullPath(a.GetString("out", null) ?? DefaultRequestFile);
        string dir = Path.GetDirectoryName(path);
        // A bare file name yields the current directory, which already exists; otherwise missing
        // folders are created.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Indented JSON with a trailing newline, so the request can be opened and copied as plain
        // text.
        File.WriteAllText(path, request.ToString(Formatting.Indented) + "\n", new UTF8Encoding(false));

        o.WriteLine("Offline licence request written: " + path);
        o.WriteLine("Machine:    " + m.MachineIdValue);
        o.WriteLine();
        o.WriteLine("Next:");
        o.WriteLine("  1. Copy the file to a PC with internet access and upload it at https://vendor.example/account/licenses.");
        o.WriteLine("  2. Copy the licence file you get back to this PC.");
        o.WriteLine("  3. Run: torvenex-agent license import <licence-file>");
        return 0;
    }

    // Raw file text for LicenseManager.ImportOffline.
    private static string ReadLicenseFile(string file)
    {
        var fi = new FileInfo(file);
        // A missing file is reported as a usage-style error, while an oversized one is rejected as
        // a licence error.
        if (!fi.Exists) throw new ArgumentException("licence file not found: " + file);
        // Files over 64 KiB are refused before reading, so a wrong large file is never loaded into
        // memory.
        if (fi.Length > MaxLicenseFileBytes)
            throw new LicenseException(file + " is not a JalroLin offline licence file (too large).");
        return File.ReadAllText(fi.FullName);
    }

    /// <summary>Offline-friendly update notification. Never downloads or installs anything.</summary>
    internal static async System.Threading.Tasks.Task<int> Update(Torvenex.VerbArgs a, TextWriter o,
        System.Net.Http.HttpClient http = null, string currentVersion = null)
    {
        // Without --check the verb only prints usage, so it never does anything implicitly.
        if (!a.HasFlag("check"))
            throw new ArgumentException("usage: torvenex-agent update --check [--channel stable|beta]"
                                        + " (this version only checks; installers are on https://vendor.example)");
        string current = currentVersion ?? ProductInfo.Version;
        // The channel defaults to stable; the optional client and version allow callers to supply
        // their own.
        UpdateCheckResult r = await UpdateChecker.CheckAsync(current, a.GetString("channel", null) ?? "stable", http);
        ReleaseInfo latest = r.Latest;
        o.WriteLine("Installed:  " + current);
        o.WriteLine($"Latest:     {latest.Version} ({latest.Channel}{(latest.PublishedAt.HasValue ? ", published " + latest.PublishedAt.Value.ToString("yyyy-MM-dd") : "")})");
        // Exit 0 only when neither a newer release nor a below-minimum install is reported.
        if (!r.UpdateAvailable && !r.BelowMinimum)
        {
            o.WriteLine("Up to date.");
            return 0;
        }
        if (latest.Url != null) o.WriteLine("Download:   " + latest.Url);
        // Hash, URL and notes lines appear only when the release data carries them.
        if (latest.Sha256 != null) o.WriteLine("SHA-256:    " + latest.Sha256);
        if (latest.NotesUrl != null) o.WriteLine("Notes:      " + latest.NotesUrl);
        o.WriteLine();
        o.WriteLine(r.BelowMinimum
            ? "This version is no longer supported (oldest supported: " + latest.MinSupported + "). Install the update."
            : "An update is available.");
        o.WriteLine("torvenex-agent does not download or install updates itself. Download the installer, check its hash"
                    + (latest.Sha256 != null ? " (PowerShell: Get-FileHash <file> -Algorithm SHA256)" : "") + ", then run it.");
        // 2 signals an available or required update to scripts.
        return 2;
    }

    /// <summary>
    /// Copies the status into the doctor's DTO; missing claims leave plan, features and dates null.
    /// </summary>
    internal static DoctorCheck LicenseDoctorCheck(LicenseStatus s, DateTimeOffset now)
        => Doctor.LicenseCheck(new DoctorLicenseInfo
        {
            Mode = s.Mode.ToString(), Message = s.Message,
            Plan = s.Claims?.Plan, Features = s.Claims?.Features,
            ExpiresUtc = s.Claims?.ExpiresAtUtc, PeriodEndUtc = s.Claims?.PeriodEndUtc,
            Offline = s.Offline, Active = s.IsActive, CanWrite = s.CanWrite,
        }, now);

    internal static readonly TimeSpan DoctorUpdateTimeout = TimeSpan.FromSeconds(4);

    // doctor's update probe: short timeout, and it must never fail the doctor run
    // (any failure lands in the check's Error field).
    internal static DoctorCheck UpdateDoctorCheck(string currentVersion, System.Net.Http.HttpClient http = null)
    {
        // Channel is fixed to stable for doctor runs.
        var info = new DoctorUpdateInfo { Current = currentVersion, Channel = "stable" };
        try
        {
            // The token and the created client share the same four-second limit, bounding the
            // blocking wait below.
            using var cts = new System.Threading.CancellationTokenSource(DoctorUpdateTimeout);
            // Only a client created here is disposed; a supplied one belongs to the caller.
            bool own = http == null;
            var client = http ?? LicenseHttp.CreateClient(DoctorUpdateTimeout);
            try
            {
                // Blocks synchronously because the doctor check is synchronous; timeouts and
                // cancellation land in the catch.
                UpdateCheckResult r = UpdateChecker.CheckAsync(currentVersion, "stable", client, cts.Token)
                    .GetAwaiter().GetResult();
                info.Latest = r.Latest.Version;
                info.Url = r.Latest.Url;
                info.MinSupported = r.Latest.MinSupported;
                info.UpdateAvailable = r.UpdateAvailable;
                info.BelowMinimum = r.BelowMinimum;
            }
            finally { if (own) client.Dispose(); }
        }
        catch (Exception ex)
        {
            // Errors become data in the check instead of propagating, so doctor always completes.
            info.Error = FirstSentence(ex.Message);
        }
        return Doctor.UpdateCheck(info);
    }

    private static string FirstSentence(string s)
    {
        // For "Request timed out. Retry later." this returns "Request timed out"; with no ". "
        // after the first character the whole message, or null, is returned.
        int i = (s ?? "").IndexOf(". ", StringComparison.Ordinal);
        return i > 0 ? s.Substring(0, i) : s;
    }
}
