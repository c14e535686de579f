using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalroLin.Core.Setup;

/// <summary>How an AI client reaches JalroLin's MCP server.</summary>
public sealed class McpServerSpec
{
    /// <summary>The key under its <c>mcpServers</c>; also the prefix of the tools the agent sees.</summary>
    public string Name { get; set; } = "jalrolin";
    /// <summary>Executable path (stdio transport). Null for an HTTP entry.</summary>
    public string? Command { get; set; }
    /// <summary>Base URL of the running <c>torvenex-agent serve</c> (HTTP transport). Null for stdio.</summary>
    public string? HttpUrl { get; set; }
    /// <summary>
    /// Starts empty rather than null, so callers can append arguments without a check.
    /// </summary>
    public List<string> Args { get; set; } = [];
    public string? BearerToken { get; set; }
}

public sealed class SetupResult
{
    public McpClient Client { get; set; }
    /// <summary>
    /// Null when no config path was resolved for the client.
    /// </summary>
    public string? Path { get; set; }
    /// <summary>The timestamped copy of the previous file, or null when nothing existed or nothing changed.</summary>
    public string? Backup { get; set; }
    public bool Changed { get; set; }
    public string? Note { get; set; }
}

/// <summary>
/// The user folders and environment through which the MCP client configurations are found.
/// </summary>
public sealed class ClientPaths
{
    public string? AppData { get; set; }
    public string? LocalAppData { get; set; }
    public string? UserProfile { get; set; }
    /// <summary>Environment lookup; inject a fake in tests.</summary>
    public Func<string, string?>? Env { get; set; }

    /// <summary>
    /// All folders start null and are resolved to the real user folders only when first read.
    /// </summary>
    public static ClientPaths Current() => new();

    /// <summary>The explicit folder first, else the user's.</summary>
    internal string AppDataOrDefault => AppData ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    /// <summary>
    /// The explicit folder first, else the <c>Local</c> sibling of an explicit
    /// <see cref="AppData"/>, else the user's.
    /// </summary>
    internal string LocalAppDataOrDefault
    {
        get
        {
            var v = LocalAppData;
            // No environment: sit next to the given AppData, so a faked folder in a test is
            // not undone by the real machine behind it.
            if (v == null && AppData != null)
                v = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(AppData).TrimEnd('\\', '/')) ?? AppData, "Local");
            return v ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
    }
    internal string ProfileOrDefault => UserProfile ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    internal string? Var(string name)
    {
        var v = (Env ?? Environment.GetEnvironmentVariable)(name);
        // Blank or whitespace-only variables are treated as unset.
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }
}

public sealed class ClientRegistration
{
    public McpClient Client { get; set; }
    /// <summary>
    /// Empty rather than null when no path is known, so the string can be built into fix text
    /// directly.
    /// </summary>
    public string Path { get; set; } = "";
    public bool Installed { get; set; }
    public bool Registered { get; set; }
    /// <summary>True when an existing <c>jalrolin</c> entry carries an <c>env.MCP_TIMEOUT</c> — which never worked.</summary>
    public bool LegacyTimeoutEnv { get; set; }
    /// <summary>
    /// When set, the other flags are not consulted by the doctor.
    /// </summary>
    public string? Error { get; set; }
}
