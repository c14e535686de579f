/*
 * Builds the text printed by the privacy command. It has fixed statements about what is and is not
 * sent, a table of the HTTP requests the agent can make, and every URL found by reflection on
 * ProductEndpoints. ProductUrls reads each public static field and property of that type, and
 * Values turns each one into rows, so a newly added constant is listed without editing this
 * report. Render matches those rows to Purposes by member name. It reads the server-override
 * variable and the log folder each time it is called, so the output reflects the current
 * environment.
 */
using System.Reflection;
using System.Text;
using JalroLin.Licensing;

namespace JalroLin.Agent.Logging;

/// <summary>
/// The printable list of every network endpoint this build can contact.
/// The URL list comes from <see cref="ProductEndpoints"/>, so a URL compiled
/// into the agent cannot go missing from `torvenex-agent privacy`.
/// </summary>
internal static class PrivacyReport
{
    /// <summary>Every URL constant in <see cref="ProductEndpoints"/>, as (constant, url).</summary>
    internal static List<(string Name, string Url)> ProductUrls()
    {
        // Fields are added before properties. A member that holds several URLs adds several rows
        // under the same name.
        var all = new List<(string, string)>();
        // Public and Static includes const fields. GetValue(null) works here because only static
        // members are read.
        foreach (var field in typeof(ProductEndpoints).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            foreach (var u in Values(field.GetValue(null)))
            {
                all.Add((field.Name, u));
            }
        }

        // Properties are scanned as well, so endpoints computed by a getter are listed. A property
        // whose value is neither a string nor a string sequence adds nothing.
        foreach (var prop in typeof(ProductEndpoints).GetProperties(BindingFlags.Public | BindingFlags.Static))
        {
            foreach (var u in Values(prop.GetValue(null)))
            {
                all.Add((prop.Name, u));
            }
        }

        return all;
    }

    /// <summary>
    /// A string yields itself once, and a string sequence (array, list) yields each element. Null
    /// or any other type yields nothing, so a non-string constant is left out of the report.
    /// </summary>
    private static IEnumerable<string> Values(object? o)
    {
        if (o is string s)
        {
            yield return s;
            yield break;
        }

        if (o is IEnumerable<string> many)
        {
            foreach (var u in many)
            {
                yield return u;
            }
        }
    }

    /// <summary>
    /// Why each compiled-in URL is contacted. Keyed by <see cref="ProductEndpoints"/>
    /// constant; a URL with no entry here is printed as unclassified.
    /// </summary>
    internal static readonly Dictionary<string, string> Purposes = new(StringComparer.Ordinal)
    {
        ["LicenseServer"] = "licence server (see the requests below)",
        ["Website"] = "product website: install.ps1 downloads the installer from <website>/download (+ .sha256) when you run it; never requested by torvenex-agent",
        ["Pricing"] = "shown in messages for you to open; never requested",
        ["Dashboard"] = "shown in messages for you to open; never requested",
        ["PermanentAlias"] = "second address of the same licence/update API; tried only when the website gave no answer",
        ["ServerOverrideVariable"] = "name of the environment variable that puts your own licence server first; not a URL",
    };

    /// <summary>Every HTTP request torvenex-agent can send.</summary>
    internal static readonly (string Path, string Trigger, string Data)[] LicenseRequests =
    {
        ("POST /api/license/activate", "torvenex-agent license activate <key>, or init/installer with a key", "licence key, machine id (hash), machine name"),
        ("POST /api/license/refresh", "while the agent runs: at most once per 24 h, only when a key is activated", "licence key, machine id (hash)"),
        ("POST /api/license/deactivate", "torvenex-agent license deactivate, and the uninstaller", "licence key, machine id (hash)"),
        ("POST /api/license/trial", "torvenex-agent license trial --email <e>", "e-mail, machine id (hash), your name if given"),
        ("GET  /api/releases/latest", "torvenex-agent update --check, and doctor (4 s, best effort)", "nothing but the channel name (stable|beta)"),
    };

    public static string Render()
    {
        var sb = new StringBuilder();
        sb.AppendLine("JalroLin privacy: every network endpoint this build can contact");
        sb.AppendLine();
        sb.AppendLine("NO TELEMETRY. No analytics, usage statistics or crash reporting. The only update check is the");
        sb.AppendLine("explicit 'torvenex-agent update --check' / doctor line below; it sends nothing about you or your projects.");
        sb.AppendLine("Projects, exports, caches, workspaces and logs never leave this PC unless you send them.");
        sb.AppendLine("Your AI client (Claude, Cursor, Codex, …) sends what JalroLin's tools answer to its own model");
        sb.AppendLine("provider under that client's terms; JalroLin neither sees nor controls that traffic.");
        sb.AppendLine();

        sb.AppendLine("Outbound requests (HTTPS, only for licensing and the update check):");
        // The override is only displayed. The printed base URL is still
        // ProductEndpoints.LicenseServer, and the note in parentheses is added only when the
        // variable is non-blank.
        var overridden = Environment.GetEnvironmentVariable("JALROLIN_LICENSE_SERVER");
        sb.AppendLine("  licence server  " + ProductEndpoints.LicenseServer + (string.IsNullOrWhiteSpace(overridden) ? "" : "   (overridden now by JALROLIN_LICENSE_SERVER=" + overridden + ")"));
        foreach (var (path, trigger, data) in LicenseRequests)
        {
            // {path,-30} left-aligns the path in 30 characters. The second line pads an empty
            // string to the same width, so "sends:" lines up under the trigger text.
            sb.AppendLine($"    {path,-30} {trigger}");
            sb.AppendLine($"    {"",-30} sends: {data}");
        }

        sb.AppendLine("  Air-gapped: 'license request-offline' writes a file you carry to the website yourself; nothing is sent.");
        sb.AppendLine("  Without a licence key only the update check can contact the server. Override it with --server or JALROLIN_LICENSE_SERVER.");
        sb.AppendLine();

        sb.AppendLine("URLs compiled into this build (ProductEndpoints):");
        foreach (var (name, url) in ProductUrls())
        {
            // When the name has no entry, TryGetValue leaves purpose null and the fallback text
            // below is printed. The lookup is ordinal and case-sensitive, so a name that differs
            // only in case is shown as unclassified.
            Purposes.TryGetValue(name, out var purpose);
            // The embedded newline makes each URL take two lines: the name and URL, then the
            // purpose indented under the URL column.
            sb.AppendLine($"  {name,-14} {url}\n  {"",-14} {purpose ?? "UNCLASSIFIED: treat as contacted"}");
        }

        sb.AppendLine();
        sb.AppendLine("Local only (never leaves this PC):");
        sb.AppendLine("  MCP over HTTP   http://127.0.0.1:<port>/mcp (loopback only, bearer token) with 'torvenex-agent mcp --http'");
        sb.AppendLine("  engines         named pipes between torvenex-agent and torvenex.exe (per-user ACL + shared secret)");
        sb.AppendLine("  TIA Portal      Siemens Openness, in-process on this PC");
        // The log folder is resolved when the report is rendered, not fixed at build time.
        sb.AppendLine("  logs            " + AgentLog.DefaultDirectory() + " (5 files x 1 MB; JALROLIN_NO_LOG=1 turns them off)");
        sb.AppendLine("  support bundle  'torvenex-agent support-bundle' writes a redacted zip locally; you decide whether to send it");
        sb.AppendLine();
        sb.AppendLine("CI (jalrolin-analyze GitHub Action): downloads torvenex-agent from the URL you configure and uploads");
        sb.AppendLine("SARIF to your own repository's code scanning; 'torvenex-agent analyze' itself makes no network call.");
        return sb.ToString();
    }
}
