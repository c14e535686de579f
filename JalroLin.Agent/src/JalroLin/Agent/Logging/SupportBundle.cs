/*
 * Gathers diagnostics into a zip on local disk. The zip holds version and environment text, the
 * doctor and license texts, agent, licence and policy JSON, per-client MCP registrations, log
 * tails and selftest results. Collect builds every entry in memory, keyed by entry name, and
 * records any absent input in missing.txt. Write then refuses an existing target, creates the
 * folder and streams each entry into a new archive. Paths and text producers are settable
 * properties: ForThisMachine fills in the defaults, and tests can point them elsewhere. Every
 * entry except README.txt passes through the Redactor.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core;
using JalroLin.Core.Capabilities;
using JalroLin.Core.Setup;
using JalroLin.Licensing;

namespace JalroLin.Agent.Logging;

/// <summary>
/// Builds the support zip: what `torvenex-agent support-bundle` writes, so a tester
/// can send you one file instead of pasting log text in chat.
/// </summary>
/// <remarks>
/// Contents:
/// <code>
/// README.txt                    what this is and who sees it
/// versions.txt                  torvenex-agent + torvenex version, OS, runtime, env vars
/// doctor.txt / license.txt      the `torvenex-agent doctor` / `torvenex-agent license` text, redacted
/// logs/*.log                    the newest 512 KB of each agent log
/// logs/install-init.log         torvenex-agent init/installer log, when present
/// config/agent.json             redacted
/// config/license.json           redacted
/// policy/policy.json            redacted, when present
/// clients/&lt;id&gt;.json             redacted client entry as configured (see McpClientConfig)
/// capabilities/latest-*.json    last selftest per family
/// missing.txt                   anything that was not there
/// </code>
/// Every text file is passed through <see cref="Redactor"/>; JSON files are
/// redacted structurally first so the secret-key → masked-value shape survives.
/// </remarks>
internal sealed class SupportBundle
{
    /// <summary>
    /// 512 × 1024 = 524288 bytes, read from the end of each log by Tail.
    /// </summary>
    public const int MaxLogBytes = 512 * 1024;

    /// <summary>
    /// The server name whose registration is looked up in each MCP client's configuration by
    /// Inspect and ReadEntry.
    /// </summary>
    public string ServerName { get; set; } = "jalrolin";

    /// <summary>
    /// Built per instance from the current OS user and host names. If this is set to null, Collect
    /// creates a fresh one.
    /// </summary>
    public Redactor Redactor { get; set; } = Redactor.ForThisMachine();

    public string? AgentConfigPath { get; set; }

    public string? LicensePath { get; set; }

    public string? LogDirectory { get; set; }

    public string? InstallLogPath { get; set; }

    public string? SelftestDirectory { get; set; }

    public string? PolicyPath { get; set; }

    public ClientPaths? ClientPaths { get; set; }

    /// <summary>Produce the same two texts `torvenex-agent doctor` and `torvenex-agent license` print.</summary>
    public Func<string?>? Doctor { get; set; }

    public Func<string?>? License { get; set; }

    /// <summary>
    /// Fills every path from the product defaults. ClientPaths is left unset.
    /// </summary>
    public static SupportBundle ForThisMachine(Func<string?> doctor, Func<string?> license)
    {
        // This can be empty. In that case InstallLogPath becomes null, and the install log is
        // simply not collected.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new SupportBundle
        {
            AgentConfigPath = AgentConfig.DefaultPath(),
            LicensePath = LicenseManager.DefaultPath(),
            LogDirectory = AgentLog.DefaultDirectory(),
            InstallLogPath = string.IsNullOrEmpty(localAppData) ? null : Path.Combine(localAppData, "JalroLin", "install-init.log"),
            SelftestDirectory = CapabilityRegistry.SelftestDir,
            PolicyPath = JalroLin.Core.Policy.PolicyEngine.DefaultMachinePath(),
            Doctor = doctor,
            License = license,
        };
    }

    /// <summary>Writes the zip. Returns the archived entry names.</summary>
    public List<string> Write(string zipPath)
    {
        // Resolving the full path first means the existence check, folder creation and zip all use
        // one absolute path. A relative path resolves against the current directory.
        zipPath = Path.GetFullPath(zipPath);
        if (File.Exists(zipPath))
        {
            // The method throws before anything is read or created, so an existing file is never
            // overwritten.
            throw new IOException(zipPath + " already exists; choose another --out.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(zipPath)!);

        // All reading and redaction happen before the archive is opened, so an exception while
        // collecting leaves no partial zip behind.
        var entries = Collect();
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
            // UTF8Encoding(false) writes no byte-order mark. Disposing the writer at the end of
            // each iteration closes the entry's stream, which create-mode archives require before
            // the next CreateEntry.
            using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
            writer.Write(text);
        }

        // The names come back in ordinal order because entries is a SortedDictionary.
        return entries.Keys.ToList();
    }

    /// <summary>Entry name → text, sorted by entry name (deterministic in tests).</summary>
    internal SortedDictionary<string, string> Collect()
    {
        var r = Redactor ?? Redactor.ForThisMachine();
        var entries = new SortedDictionary<string, string>(StringComparer.Ordinal);
        var missing = new List<string>();

        // README is the only entry not redacted. Its minute-precision UTC timestamp makes every
        // bundle differ.
        entries["README.txt"] =
            "JalroLin support bundle, created " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") + " UTC by torvenex-agent " +
            ProductInfo.Version + ".\n" +
            "Licence keys, tokens, bearer tokens, e-mail addresses and user/machine names are masked.\n" +
            "Nothing was uploaded: send this zip to support yourself if you want to.\n";

        entries["versions.txt"] = r.Text(Versions());
        // Safe turns a missing delegate into "(not collected)" and a thrown exception into
        // "(failed: …)", so one failing report does not stop the bundle.
        entries["doctor.txt"] = r.Text(Safe(Doctor))!;
        entries["license.txt"] = r.Text(Safe(License))!;

        // A file that is absent, or has no configured path, is listed in missing.txt rather than
        // causing an error.
        AddJson(entries, "config/agent.json", AgentConfigPath, r, missing);
        AddJson(entries, "config/license.json", LicensePath, r, missing);
        AddJson(entries, "policy/policy.json", PolicyPath, r, missing);

        foreach (var c in McpClientConfig.Inspect(ServerName, ClientPaths!))
        {
            // A client that is not installed, not registered and reported no error gets no entry.
            if (!c.Installed && !c.Registered && c.Error is null)
            {
                continue;
            }

            var doc = new JObject
            {
                ["client"] = McpClientConfig.DisplayName(c.Client),
                ["path"] = c.Path,
                ["installed"] = c.Installed,
                ["registered"] = c.Registered,
            };
            if (c.Error is not null)
            {
                doc["error"] = c.Error;
            }

            // A failure while reading the registration replaces any earlier error field with the
            // exception message.
            try
            {
                if (c.Registered)
                {
                    doc["entry"] = McpClientConfig.ReadEntry(c.Client, ServerName, c.Path);
                }
            }
            catch (Exception ex)
            {
                doc["error"] = ex.Message;
            }

            // Structural redaction masks secret-named keys inside the registration, such as a
            // token in its environment, and runs every string, including the config path, through
            // the text rules.
            entries["clients/" + McpClientConfig.Id(c.Client) + ".json"] = r.Json(doc)!.ToString();
        }

        // Only top-level *.log files are taken, in ordinal order. A missing log folder is recorded
        // in missing.txt.
        if (!string.IsNullOrEmpty(LogDirectory) && Directory.Exists(LogDirectory))
        {
            foreach (var file in Directory.GetFiles(LogDirectory, "*.log").OrderBy(f => f, StringComparer.Ordinal))
            {
                entries["logs/" + Path.GetFileName(file)] = r.Text(Tail(file, MaxLogBytes));
            }
        }
        else
        {
            missing.Add("logs (" + LogDirectory + ")");
        }

        // The install log is optional and its absence is not recorded. It is written under a fixed
        // name, so a same-named file from the log folder is replaced.
        if (!string.IsNullOrEmpty(InstallLogPath) && File.Exists(InstallLogPath))
        {
            entries["logs/install-init.log"] = r.Text(Tail(InstallLogPath, MaxLogBytes));
        }

        if (!string.IsNullOrEmpty(SelftestDirectory) && Directory.Exists(SelftestDirectory))
        {
            // Takes one result file per family. A file that is not valid JSON is still shipped,
            // redacted as text, by AddJson.
            foreach (var file in Directory.GetFiles(SelftestDirectory, "latest-*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                AddJson(entries, "capabilities/" + Path.GetFileName(file), file, r, missing);
            }
        }

        // missing.txt exists only when at least one input was absent.
        if (missing.Count > 0)
        {
            entries["missing.txt"] = r.Text(string.Join("\n", missing) + "\n");
        }

        return entries;
    }

    private static void AddJson(IDictionary<string, string> entries, string entry, string? path, Redactor r, List<string> missing)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            missing.Add(entry + " (" + (path ?? "no path") + ")");
            return;
        }

        // The file is read outside the try block, so an I/O error propagates out of Collect. Only
        // parse failures fall back to text.
        var raw = File.ReadAllText(path);
        try
        {
            // A parse failure throws JsonReaderException, a JsonException subtype. Redacting
            // structurally first keeps the key-to-mask shape, and ToString writes the result
            // indented.
            entries[entry] = r.Json(JToken.Parse(raw))!.ToString();
        }
        catch (JsonException)
        {
            // Not JSON (or not valid): still worth shipping, textually redacted.
            entries[entry] = r.Text(raw);
        }
    }

    private static string Versions()
    {
        var sb = new StringBuilder();
        sb.AppendLine("torvenex-agent   " + ProductInfo.Version);
        sb.AppendLine("os           " + RuntimeInformation.OSDescription.Trim() + " (" + RuntimeInformation.OSArchitecture + ")");
        sb.AppendLine("runtime      " + RuntimeInformation.FrameworkDescription + " (" + RuntimeInformation.ProcessArchitecture + ")");
        sb.AppendLine("tool folder  " + Program.ToolDir);
        try
        {
            // A missing or unreadable tool folder throws here. The catch below turns that into a
            // note instead of failing the bundle.
            foreach (var file in Directory.GetFiles(Program.ToolDir, "torvenex*.exe").OrderBy(f => f, StringComparer.Ordinal))
            {
                var v = System.Diagnostics.FileVersionInfo.GetVersionInfo(file);
                // ProductVersion is preferred and FileVersion is the fallback. The size is given
                // in bytes.
                sb.AppendLine($"  {Path.GetFileName(file),-20} {v.ProductVersion ?? v.FileVersion}  {new FileInfo(file).Length} bytes");
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine("  (tool folder unreadable: " + ex.Message + ")");
        }

        sb.AppendLine("environment (JALROLIN_*, MCP_*):");
        // Only variables whose names start with JALROLIN_ or MCP_ (any case) are kept, sorted
        // ordinally.
        foreach (var (k, v) in Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
                     .Select(e => (Key: (string)e.Key, Value: (string?)e.Value))
                     .Where(e => e.Key.StartsWith("JALROLIN_", StringComparison.OrdinalIgnoreCase) || e.Key.StartsWith("MCP_", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(e => e.Key, StringComparer.Ordinal))
        {
            // Any name containing KEY or TOKEN has its value masked. For example,
            // JALROLIN_LICENSE_KEY=abc prints as [redacted], while JALROLIN_LICENSE_SERVER prints
            // in full and only gets the Redactor's text rules later.
            sb.AppendLine("  " + k + "=" + (k.IndexOf("KEY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            k.IndexOf("TOKEN", StringComparison.OrdinalIgnoreCase) >= 0
                ? "[redacted]"
                : v));
        }

        return sb.ToString();
    }

    private static string? Safe(Func<string?>? f)
    {
        if (f is null)
        {
            return "(not collected)\n";
        }

        try
        {
            return f();
        }
        catch (Exception ex)
        {
            return "(failed: " + ex.Message + ")\n";
        }
    }

    /// <summary>The last <paramref name="maxBytes"/> of a file, cut at the first newline.</summary>
    internal static string Tail(string path, int maxBytes)
    {
        // FileShare.ReadWrite and Delete let the log be read while the agent still has it open for
        // writing or rotation.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // For a 600000-byte log, start = 600000 − 524288 = 75712. A file of 524288 bytes or fewer
        // gives 0 and is read whole.
        var start = Math.Max(0, fs.Length - maxBytes);
        fs.Seek(start, SeekOrigin.Begin);
        var text = new StreamReader(fs, Encoding.UTF8).ReadToEnd();
        if (start > 0)
        {
            // The remainder of the line cut at start is dropped up to the first newline. With no
            // newline, the text is kept whole. The marker counts only the bytes before start.
            var nl = text.IndexOf('\n');
            text = "[… " + start + " earlier bytes not included]\n" + (nl >= 0 ? text[(nl + 1)..] : text);
        }

        return text;
    }
}
