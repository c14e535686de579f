using System.Security.Cryptography;
using Newtonsoft.Json;

namespace JalroLin.Agent;

/// <summary>
/// The agent's own settings, agent.json beside license.json (<c>%APPDATA%\JalroLin</c>,
/// <c>~/.config/JalroLin</c> elsewhere): the workspace and export cache init chose, the project
/// to warm at start, the HTTP port, and the bearer token every HTTP request must present.
/// </summary>
internal sealed class AgentConfig
{
    [JsonProperty("workspace", NullValueHandling = NullValueHandling.Ignore)]
    public string? Workspace { get; set; }

    [JsonProperty("cacheDir", NullValueHandling = NullValueHandling.Ignore)]
    public string? CacheDir { get; set; }

    [JsonProperty("warmProject", NullValueHandling = NullValueHandling.Ignore)]
    public string? WarmProject { get; set; }

    [JsonProperty("httpPort")]
    public int HttpPort { get; set; } = 8765;

    [JsonProperty("httpToken", NullValueHandling = NullValueHandling.Ignore)]
    public string? HttpToken { get; set; }

    public static string DefaultPath()
    {
        var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        // The same fall-back as license.json when the platform has no application data folder.
        if (string.IsNullOrEmpty(baseDir))
            baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        return Path.Combine(baseDir, "JalroLin", "agent.json");
    }

    /// <summary>Where exports and their cache go when neither --torvenex nor agent.json names one.</summary>
    public static string DefaultCacheDir()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        if (string.IsNullOrEmpty(local))
            local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        return Path.Combine(local, "JalroLin", "exports");
    }

    /// <summary>The saved settings; the defaults when there is no file yet.</summary>
    public static AgentConfig Load(string? path = null)
    {
        path ??= DefaultPath();
        if (!File.Exists(path)) return new AgentConfig();
        try { return JsonConvert.DeserializeObject<AgentConfig>(File.ReadAllText(path)) ?? new AgentConfig(); }
        catch (JsonException e) { throw new InvalidOperationException($"{path} is not valid JSON ({e.Message}); fix or delete it."); }
    }

    public void Save(string? path = null)
    {
        path ??= DefaultPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonConvert.SerializeObject(this, Formatting.Indented));
        // Only this user may read the token off Windows (the profile folder guards it on Windows).
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>The HTTP bearer token, made and saved on first use; a new one only with
    /// <paramref name="rotate"/> (clients set up with the old one then need setup again).</summary>
    public static string EnsureToken(bool rotate)
    {
        var cfg = Load();
        if (!rotate && !string.IsNullOrEmpty(cfg.HttpToken)) return cfg.HttpToken;
        cfg.HttpToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        cfg.Save();
        return cfg.HttpToken;
    }
}
