using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Workspace;

namespace JalroLin.Core.Setup
{
    /// <summary>How an agent gets JalroLin's MCP server: which clients exist, where each one keeps its
    /// settings and how each one describes a single server.</summary>
    public static class McpClientConfig
    {
        /// <summary>Every client <c>setup</c> knows, so <c>setup status</c> and <c>--all</c> stay in step with
        /// <see cref="Id"/> when one is added.</summary>
        public static readonly McpClient[] AllClients =
        {
            McpClient.ClaudeDesktop, McpClient.Cursor, McpClient.VsCode, McpClient.ClaudeCode,
            McpClient.Windsurf, McpClient.Cline, McpClient.Codex, McpClient.GeminiCli,
            McpClient.OpenCode, McpClient.CopilotCli,
        };

        /// <summary>What setup with no client list registers there. The other clients in
        /// <see cref="AllClients"/> are opt in with <c>--all</c> or by name.</summary>
        public static readonly McpClient[] DefaultClients =
        {
            McpClient.ClaudeDesktop, McpClient.Cursor, McpClient.VsCode,
        };

        /// <summary>Entry keys setup writes itself; an existing entry's other keys are the user's and stay.</summary>
        private static readonly string[] ManagedKeys =
        {
            "type", "command", "args", "url", "serverUrl", "httpUrl", "headers", "timeout", "trust",
        };

        private const string ClaudeDesktopPackageId = "Claude_pzs8sxrjxfjjc";

        /// <summary>The per-server limit setup writes, in seconds (600 s, ie 10 minutes), so that long builds
        /// outlast the clients' own defaults.</summary>
        public const int ToolTimeoutSeconds = 600;

        /// <summary>The client's canonical name on the command line.</summary>
        public static string Id(McpClient c)
        {
            switch (c)
            {
                case McpClient.ClaudeDesktop: return "claude";
                case McpClient.Cursor: return "cursor";
                case McpClient.VsCode: return "vscode";
                case McpClient.ClaudeCode: return "claude-code";
                case McpClient.Windsurf: return "windsurf";
                case McpClient.Cline: return "cline";
                case McpClient.Codex: return "codex";
                case McpClient.GeminiCli: return "gemini";
                case McpClient.OpenCode: return "opencode";
                case McpClient.CopilotCli: return "copilot";
                default: throw new ArgumentOutOfRangeException(nameof(c));
            }
        }

        /// <summary>Name in chat and in docs — not <c>Enum.ToString()</c>, which reads CopilotCli.</summary>
        public static string DisplayName(McpClient c)
        {
            switch (c)
            {
                case McpClient.ClaudeDesktop: return "Claude Desktop";
                case McpClient.VsCode: return "VS Code";
                case McpClient.ClaudeCode: return "Claude Code";
                case McpClient.Codex: return "Codex CLI";
                case McpClient.GeminiCli: return "Gemini CLI";
                case McpClient.CopilotCli: return "Copilot CLI";
                default: return c.ToString();
            }
        }

        public static bool TryParse(string name, out McpClient client)
        {
            // Null is read as empty and fails; matching ignores case and surrounding spaces.
            switch ((name ?? "").Trim().ToLowerInvariant())
            {
                case "claude":
                case "claude-desktop":
                case "claudedesktop":
                    client = McpClient.ClaudeDesktop;
                    return true;
                case "cursor":
                    client = McpClient.Cursor;
                    return true;
                case "vscode":
                case "code":
                    client = McpClient.VsCode;
                    return true;
                case "claude-code":
                case "claudecode":
                    client = McpClient.ClaudeCode;
                    return true;

                // the old "windsurf" name and the new Devin Desktop names are one client
                case "devin-desktop":
                case "windsurf":
                case "devin":
                    client = McpClient.Windsurf;
                    return true;
                case "cline":
                    client = McpClient.Cline;
                    return true;
                case "codex":
                case "codex-cli":
                    client = McpClient.Codex;
                    return true;
                case "gemini":
                case "gemini-cli":
                    client = McpClient.GeminiCli;
                    return true;
                case "opencode":
                    client = McpClient.OpenCode;
                    return true;
                case "copilot-cli":
                case "copilot":
                    client = McpClient.CopilotCli;
                    return true;
                default:
                    // The out value on failure is only a placeholder; callers must check the
                    // return value.
                    client = McpClient.ClaudeDesktop;
                    return false;
            }
        }

        public static McpClient Parse(string name)
        {
            McpClient client;

            if (!TryParse(name, out client))
                throw new ArgumentException("unknown client '" + name + "' (" + String.Join(", ", AllClients.Select(Id)) + ")");

            return client;
        }

        /// <remarks>Shortcut taking the two folders directly; the real lookups read the environment
        /// variables the clients themselves read (see <see cref="ClientPaths"/>).</remarks>
        public static string DefaultPath(McpClient client, string appData = null, string userProfile = null)
        {
            return DefaultPath(client, new ClientPaths { AppData = appData, UserProfile = userProfile });
        }

        public static string DefaultPath(McpClient client, ClientPaths p)
        {
            p = p ?? ClientPaths.Current();
            string appData = p.AppDataOrDefault, home = p.ProfileOrDefault;

            switch (client)
            {
                case McpClient.ClaudeDesktop:
                    // the Microsoft Store build keeps its files in a package folder, not in %APPDATA%
                    return ClaudeDesktopFile(p);
                case McpClient.Cursor:
                    // Cursor reads ~/.cursor/mcp.json for every project, not one per workspace
                    return Path.Combine(home, ".cursor", "mcp.json");
                case McpClient.VsCode:
                    return Path.Combine(appData, "Code", "User", "mcp.json");
                case McpClient.ClaudeCode:
                    // CLAUDE_CONFIG_DIR moves .claude.json out of the profile folder
                    return Path.Combine(p.Var("CLAUDE_CONFIG_DIR") ?? home, ".claude.json");
                case McpClient.Windsurf:
                    // Cascade now runs inside Devin Desktop; while its folder is missing the old
                    // ~/.codeium/windsurf/mcp_config.json is still the file in use
                    return Directory.Exists(DevinDir(p))
                        ? Path.Combine(DevinDir(p), "mcp_config.json")
                        : LegacyWindsurfFile(home);
                case McpClient.Cline:
                    return ClineMcpSettings(p);
                case McpClient.Codex:
                    return Path.Combine(p.Var("CODEX_HOME") ?? Path.Combine(home, ".codex"), "config.toml");
                case McpClient.GeminiCli:
                    return Path.Combine(p.Var("GEMINI_CLI_HOME") ?? home, ".gemini", "settings.json");
                case McpClient.OpenCode:
                    // the first of opencode.jsonc / opencode.json / config.json that exists, else opencode.json
                    string dir = OpenCodeDir(p);
                    // Example: with only config.json present, that file is used; with none
                    // present, opencode.json is the new file.
                    return new[] { "opencode.jsonc", "opencode.json", "config.json" }.Select(f => Path.Combine(dir, f))
                        .FirstOrDefault(File.Exists) ?? Path.Combine(dir, "opencode.json");
                case McpClient.CopilotCli:
                    return Path.Combine(CopilotDir(p), "mcp-config.json");
                default:
                    throw new ArgumentOutOfRangeException(nameof(client));
            }
        }

        internal static string ClaudeDesktopFile(ClientPaths p)
        {
            return Path.Combine(ClaudeDesktopMsixDir(p) ?? Path.Combine(p.AppDataOrDefault, "Claude"), "claude_desktop_config.json");
        }

        /// <summary>Microsoft Store builds keep their whole profile (its config file included) inside
        /// <c>Packages\Claude_&lt;id&gt;\LocalCache\Roaming\Claude</c>.</summary>
        internal static string ClaudeDesktopMsixDir(ClientPaths p)
        {
            try
            {
                string packages = Path.Combine(p.LocalAppDataOrDefault, "Packages");
                if (!Directory.Exists(packages)) return null;

                // The known package id sorts first, then the others by name, so the choice is
                // stable when several Claude_ packages exist; only one whose Roaming\Claude folder
                // exists counts. Null sends the caller back to %APPDATA%\Claude.
                return Directory.GetDirectories(packages, "Claude_*")
                    .OrderBy(d => Path.GetFileName(d).Equals(ClaudeDesktopPackageId, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(d => d, StringComparer.OrdinalIgnoreCase)
                    .Select(d => Path.Combine(d, "LocalCache", "Roaming", "Claude"))
                    .FirstOrDefault(Directory.Exists);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return null; }
        }

        private static string ClineStorage(string appData)
        {
            return Path.Combine(appData, "Code", "User", "globalStorage", "saoudrizwan.claude-dev");
        }

        private static string ClineMcpSettings(ClientPaths p)
        {
            // the CLI's settings overrides, in the order Cline's own core uses them
            string named = p.Var("CLINE_MCP_SETTINGS_PATH");
            if (named != null) return named;

            string dataDir = p.Var("CLINE_DATA_DIR");
            if (dataDir != null) return Path.Combine(dataDir, "settings", "cline_mcp_settings.json");

            string clineDir = p.Var("CLINE_DIR");
            if (clineDir != null) return Path.Combine(clineDir, "data", "settings", "cline_mcp_settings.json");

            // else the data folder under ~/.cline
            return Path.Combine(ClineHome(p), "data", "settings", "cline_mcp_settings.json");
        }

        private static string ClineHome(ClientPaths p)
        {
            return Path.Combine(p.Var("HOME") ?? p.ProfileOrDefault, ".cline");
        }

        /// <summary>The file Cascade read before the Devin Desktop update.</summary>
        private static string LegacyWindsurfFile(string home)
        {
            return Path.Combine(home, ".codeium", "windsurf", "mcp_config.json");
        }

        /// <summary>Where Devin (Cascade) keeps its settings file: the XDG one on Unix.</summary>
        private static string DevinDir(ClientPaths p)
        {
            // On Windows XDG_CONFIG_HOME is ignored and %APPDATA% is used.
            string config = Path.DirectorySeparatorChar == '\\'
                ? p.AppDataOrDefault                          // %APPDATA%, the IDE profile
                : p.Var("XDG_CONFIG_HOME") ?? p.AppDataOrDefault;

            return Path.Combine(config, "devin");
        }

        private static string OpenCodeDir(ClientPaths p)
        {
            return Path.Combine(p.Var("XDG_CONFIG_HOME") ?? Path.Combine(p.ProfileOrDefault, ".config"), "opencode");
        }

        private static string CopilotDir(ClientPaths p)
        {
            return p.Var("COPILOT_HOME") ?? Path.Combine(p.ProfileOrDefault, ".copilot");
        }

        /// <summary>The file a client read before it moved its settings elsewhere (Windsurf before Devin
        /// Desktop, Cline's VS Code extension storage). Null for clients that never moved, and when the file
        /// is the one in use or is this client's current file.</summary>
        public static string LegacyPath(McpClient client, ClientPaths p = null, string usedPath = null)
        {
            p = p ?? ClientPaths.Current();
            string legacy;
            switch (client)
            {
                case McpClient.Windsurf:
                    legacy = LegacyWindsurfFile(p.ProfileOrDefault);
                    break;
                case McpClient.Cline:
                    // the copy the VS Code extension keeps in its own storage folder
                    legacy = Path.Combine(ClineStorage(p.AppDataOrDefault), "settings", "cline_mcp_settings.json");
                    break;
                default:
                    return null;
            }

            bool Same(string other)
            {
                return other != null && String.Equals(Path.GetFullPath(legacy), Path.GetFullPath(other), StringComparison.OrdinalIgnoreCase);
            }

            // Returns null when the legacy file is the one just written or the current default, so
            // cleanup never deletes the registration that was just made. GetFullPath throws on an
            // invalid path.
            return Same(usedPath) || Same(DefaultPath(client, p)) ? null : legacy;
        }

        /// <summary>The folder that exists once a client is installed: its settings file is the last thing a
        /// chat app creates, so keying off the file made the app look missing before its first start.</summary>
        public static string InstallMarker(McpClient client, ClientPaths p)
        {
            p = p ?? ClientPaths.Current();
            string appData = p.AppDataOrDefault, home = p.ProfileOrDefault;

            switch (client)
            {
                case McpClient.ClaudeDesktop: return Path.Combine(appData, "Claude");
                case McpClient.Cursor: return Path.Combine(home, ".cursor");
                case McpClient.VsCode: return Path.Combine(appData, "Code", "User");
                case McpClient.ClaudeCode: return p.Var("CLAUDE_CONFIG_DIR") ?? Path.Combine(home, ".claude");
                // match DefaultPath's own switch: the old folder counts only while Devin Desktop is missing
                case McpClient.Windsurf: return Directory.Exists(DevinDir(p)) ? DevinDir(p) : Path.Combine(home, ".codeium", "windsurf");
                // ~/.cline counts only when it exists; otherwise the VS Code extension storage
                // folder marks an install.
                case McpClient.Cline: return Directory.Exists(ClineHome(p)) ? ClineHome(p) : ClineStorage(appData);
                case McpClient.Codex: return p.Var("CODEX_HOME") ?? Path.Combine(home, ".codex");
                case McpClient.GeminiCli: return Path.Combine(p.Var("GEMINI_CLI_HOME") ?? home, ".gemini");
                case McpClient.OpenCode: return OpenCodeDir(p);
                case McpClient.CopilotCli: return CopilotDir(p);
                default: throw new ArgumentOutOfRangeException(nameof(client));
            }
        }

        /// <summary>True when the client has left a trace of itself on this computer: its settings folder or
        /// its settings file.</summary>
        public static bool IsInstalled(McpClient client, ClientPaths p = null)
        {
            // Either test is enough, so a settings file written by hand also counts as installed.
            return Directory.Exists(InstallMarker(client, p)) || File.Exists(DefaultPath(client, p));
        }

        /// <summary>The object that holds the servers in a client's settings file. VS Code's mcp.json uses
        /// "servers"; every JSON client here uses "mcpServers" except OpenCode, which has its own "mcp".</summary>
        private static string RootKey(McpClient client)
        {
            switch (client)
            {
                case McpClient.OpenCode: return "mcp";
                case McpClient.VsCode: return "servers";
                default: return "mcpServers";
            }
        }

        /// <summary>The managed fields of one entry, in the client's own shape: a remote entry when the spec
        /// has a URL and the client's file takes one, a stdio command otherwise.</summary>
        public static JObject BuildEntry(McpClient client, McpServerSpec spec, out string note)
        {
            note = null;

            // These clients' config files only know stdio spawning here
            bool stdioOnly = client == McpClient.ClaudeDesktop || client == McpClient.Codex;
            // A URL is ignored for stdio-only clients, which then get the command form together
            // with the note explaining why.
            bool http = !String.IsNullOrEmpty(spec.HttpUrl) && !stdioOnly;
            if (!String.IsNullOrEmpty(spec.HttpUrl) && stdioOnly)
                note = DisplayName(client) + (client == McpClient.ClaudeDesktop
                    ? " config only supports stdio servers; wrote a stdio entry."
                    : " gets a stdio entry (its HTTP transport needs the bearer token in an environment variable).");

            JObject entry;

            if (http)
            {
                entry = client switch
                {
                    // type-less HTTP reads as an SSE server to VS Code
                    McpClient.VsCode => new JObject { ["type"] = "http", ["url"] = spec.HttpUrl },
                    // Claude Code picks the transport from the entry's type
                    McpClient.ClaudeCode => new JObject { ["type"] = "http", ["url"] = spec.HttpUrl },
                    McpClient.Windsurf => new JObject { ["serverUrl"] = spec.HttpUrl },
                    // Cline's HTTP transport is streamable HTTP
                    McpClient.Cline => new JObject { ["type"] = "streamableHttp", ["url"] = spec.HttpUrl },
                    // a "url" entry is an SSE server to Gemini CLI
                    McpClient.GeminiCli => new JObject { ["httpUrl"] = spec.HttpUrl },
                    // OpenCode has one remote form for HTTP and SSE alike
                    McpClient.OpenCode => new JObject { ["type"] = "remote", ["url"] = spec.HttpUrl },
                    McpClient.CopilotCli => new JObject { ["type"] = "http", ["url"] = spec.HttpUrl },
                    _ => new JObject { ["url"] = spec.HttpUrl },
                };
                if (!String.IsNullOrEmpty(spec.BearerToken))
                    entry["headers"] = new JObject { ["Authorization"] = "Bearer " + spec.BearerToken };
            }
            else if (client == McpClient.OpenCode)
                entry = new JObject
                {
                    ["type"] = "local",
                    ["command"] = new JArray(new JArray(spec.Command) { spec.Args.Select(a => (JToken)a).ToArray() }),
                };
            else
            {
                entry = new JObject { ["command"] = spec.Command, ["args"] = new JArray(spec.Args.ToArray()) };
                // "type" is stdio to VS Code / Claude Code; Copilot CLI calls it local
                if (client == McpClient.VsCode || client == McpClient.ClaudeCode)
                    entry.AddFirst(new JProperty("type", "stdio"));
                if (client == McpClient.CopilotCli)
                    entry.AddFirst(new JProperty("type", "local"));
            }

            // the per-tool limit goes in the entry where the format takes one; Cline counts in seconds
            if (client == McpClient.Cline)
                entry["timeout"] = ToolTimeoutSeconds;

            // Gemini CLI, OpenCode and Copilot CLI take their limits in milliseconds
            if (client == McpClient.GeminiCli || client == McpClient.OpenCode || client == McpClient.CopilotCli)
                entry["timeout"] = ToolTimeoutSeconds * 1000;

            // Gemini CLI asks before every call of a server without "trust": true
            if (client == McpClient.GeminiCli)
                entry["trust"] = true;

            return entry;
        }

        /// <summary>The new entry plus every key of the existing one that setup does not manage
        /// (<see cref="ManagedKeys"/>): setup never replaces a key the user added.</summary>
        internal static JObject MergeEntry(McpClient client, JToken existing, JObject entry)
        {
            JObject merged = (JObject)entry.DeepClone();
            if (existing is JObject old)
            {
                foreach (JProperty p in old.Properties())
                {
                    // A managed key, or one the new entry already has, is taken from the new
                    // entry, so stale managed values such as an old "url" on a now-stdio entry do
                    // not survive.
                    if (Array.IndexOf(ManagedKeys, p.Name) >= 0 || merged[p.Name] != null)
                        continue;

                    // MCP_TIMEOUT from earlier setups does not survive an update; the rest of the block stays
                    if (p.Name == "env" && p.Value is JObject env)
                    {
                        var rest = (JObject)env.DeepClone();
                        rest.Remove("MCP_TIMEOUT");
                        // An env block that held only MCP_TIMEOUT is dropped entirely instead of
                        // being left empty.
                        if (rest.Count > 0) merged["env"] = rest;
                        continue;
                    }

                    merged[p.Name] = p.Value.DeepClone();
                }
            }
            // a new entry starts switched on (and on Copilot CLI with every tool); an existing one keeps the user's choice
            else if (client == McpClient.Cline)
                merged["disabled"] = false;
            else if (client == McpClient.OpenCode)
                merged["enabled"] = true;
            else if (client == McpClient.CopilotCli)
                merged["tools"] = new JArray("*");

            return merged;
        }

        /// <summary>Enters (or updates) one server in the client's config file, keeping every other server
        /// and every other settings key. The file is re-emitted as plain JSON: a file with comments is left
        /// untouched and printed for the user to add by hand, and nothing is written unless something
        /// changed, except when <paramref name="dryRun"/> is set, which only reports.</summary>
        public static SetupResult Apply(McpClient client, McpServerSpec spec, string path = null, bool dryRun = false)
        {
            return Apply(client, spec, path, dryRun, null);
        }

        public static SetupResult Apply(McpClient client, McpServerSpec spec, string path, bool dryRun, ClientPaths paths)
        {
            path = path ?? DefaultPath(client, paths);
            JObject entry = BuildEntry(client, spec, out string note);
            var result = new SetupResult { Client = client, Path = path, Note = note };

            // Null marks a missing file; Write uses that to skip the backup.
            string before = File.Exists(path) ? File.ReadAllText(path) : null;
            string after;

            if (client == McpClient.Codex)
            {
                // Codex's config is TOML: only the [mcp_servers.<name>] table is written in, the rest of the file stays as it is
                string toml = CodexToml.Upsert(before ?? "", spec.Name, CodexToml.Body(spec));
                // A missing file always counts as changed, even when the TOML produced would be
                // empty.
                result.Changed = before == null || Normalize(before) != Normalize(toml);
                if (!result.Changed || dryRun) return result;
                result.Backup = Write(path, before, toml);
                return result;
            }

            JObject doc = ParseJson(path, before);
            // Only a file setup creates gets the schema key; an existing file's keys are never
            // added to here.
            if (client == McpClient.OpenCode && before == null)
                doc["$schema"] = "https://opencode.ai/config.json";

            string root = RootKey(client);
            // A root that is missing or JSON null is replaced by a new object; any other
            // non-object value is the user's and makes setup stop with an exception.
            if (doc[root] != null && doc[root].Type != JTokenType.Object && doc[root].Type != JTokenType.Null)
                throw new InvalidOperationException(path + ": \"" + root + "\" is not an object; fix it first (setup never overwrites it).");

            var servers = doc[root] as JObject;
            if (servers == null)
            {
                servers = new JObject();
                doc[root] = servers;
            }

            JObject updated = MergeEntry(client, servers[spec.Name], entry);
            // Also true when there is no existing entry and updated equals nothing, which never
            // happens, so a missing entry always goes on to the write path; an identical entry
            // returns with Changed false and no write.
            if (JToken.DeepEquals(servers[spec.Name], updated))
                return result;

            // Checked only after the change is known, so a commented file that already holds the
            // right entry returns without a note.
            if (HasJsonComment(before))
            {
                result.Note = path + " has comments, so it was left unchanged. Put this under \"" + root + "\" yourself: \"" + spec.Name + "\": " + updated.ToString(Formatting.None);
                return result;
            }

            servers[spec.Name] = updated;

            after = doc.ToString(Formatting.Indented);

            result.Changed = before == null || Normalize(before) != Normalize(after);
            if (!result.Changed || dryRun) return result;
            result.Backup = Write(path, before, after);
            return result;
        }

        /// <summary>Removes one server entry, leaving everything else in the file alone.</summary>
        public static SetupResult Remove(McpClient client, string name, string path = null, bool dryRun = false, ClientPaths paths = null)
        {
            path = path ?? DefaultPath(client, paths);
            var result = new SetupResult { Client = client, Path = path };
            if (!File.Exists(path)) return result;

            string before = File.ReadAllText(path);
            string after;

            if (client == McpClient.Codex)
            {
                after = CodexToml.Remove(before, name);
            }
            else
            {
                JObject doc = ParseJson(path, before);

                var servers = doc[RootKey(client)] as JObject;
                if (servers == null || servers[name] == null)
                    return result;
                if (HasJsonComment(before))
                {
                    result.Note = path + " has comments, so it was left unchanged. Remove \"" + name + "\" from \"" + RootKey(client) + "\" yourself.";
                    return result;
                }

                servers.Remove(name);
                after = doc.ToString(Formatting.Indented);
            }

            result.Changed = Normalize(before) != Normalize(after);
            if (!result.Changed || dryRun) return result;
            result.Backup = Write(path, before, after);
            return result;
        }

        /// <summary>The managed entry a config already holds for this client, or null when it is not there.
        /// Codex entries come back as <c>{ "toml": "..." }</c> — the client's own syntax.</summary>
        public static JObject ReadEntry(McpClient client, string name, string path)
        {
            if (!File.Exists(path)) return null;
            string text = File.ReadAllText(path);

            if (client == McpClient.Codex)
            {
                string section = CodexToml.Section(text, name);
                return section == null ? null : new JObject { ["toml"] = section };
            }

            return ParseJson(path, text)[RootKey(client)]?[name] as JObject;
        }

        public static List<ClientRegistration> Inspect(string serverName = "jalrolin", ClientPaths paths = null)
        {
            var list = new List<ClientRegistration>();

            foreach (McpClient c in AllClients)
            {
                var reg = new ClientRegistration { Client = c };
                try
                {
                    reg.Path = DefaultPath(c, paths);
                    reg.Installed = IsInstalled(c, paths);
                    JObject entry = ReadEntry(c, serverName, reg.Path);
                    reg.Registered = entry != null;

                    // an MCP_TIMEOUT left in the entry's env by an earlier setup
                    reg.LegacyTimeoutEnv = entry?["env"]?["MCP_TIMEOUT"] != null;
                }
                catch (Exception ex) { reg.Error = ex.Message; }

                list.Add(reg);
            }

            return list;
        }

        /// <summary>What limit, if any, the client lets a tool call run for.</summary>
        public static string TimeoutAdvice(McpClient c)
        {
            switch (c)
            {
                case McpClient.ClaudeCode:
                    return "set MCP_TOOL_TIMEOUT="
                        + (ToolTimeoutSeconds * 1000).ToString(CultureInfo.InvariantCulture)
                        + " (ms) in Claude Code's environment or ~/.claude/settings.json \"env\"; MCP_TIMEOUT only covers server start-up";
                case McpClient.Cline:
                    return "\"timeout\": " + ToolTimeoutSeconds.ToString(CultureInfo.InvariantCulture) + " (seconds) is in the entry";
                case McpClient.Codex:
                    return "tool_timeout_sec = " + ToolTimeoutSeconds.ToString(CultureInfo.InvariantCulture) + " is in the entry";
                case McpClient.GeminiCli:
                case McpClient.OpenCode:
                case McpClient.CopilotCli:
                    // The "000" suffix turns the seconds into the milliseconds these clients
                    // expect, ie 600000.
                    return "\"timeout\": " + ToolTimeoutSeconds.ToString(CultureInfo.InvariantCulture) + "000 (ms) is in the entry";
                default:
                    return "no per-server timeout setting; long calls send progress every 5 s when the client asks for it — start builds with dry_run";
            }
        }

        /// <summary>Reads a settings file as one JSON object, skipping comments; an empty file is an empty object.</summary>
        private static JObject ParseJson(string path, string text)
        {
            // Blank or whitespace-only text is an empty object, so an emptied file is treated like
            // a new one.
            if (String.IsNullOrWhiteSpace(text))
                return new JObject();

            try
            {
                using (var r = new Newtonsoft.Json.JsonTextReader(new StringReader(text))
                {
                    DateParseHandling = DateParseHandling.None,
                })
                {
                    // Comments are skipped on reading; HasJsonComment then stops a rewrite so they
                    // are not lost.
                    return JObject.Load(r, new JsonLoadSettings { CommentHandling = CommentHandling.Ignore });
                }
            }
            catch (JsonReaderException ex)
            {
                throw new InvalidOperationException(path + " is not valid JSON (" + ex.Message + "); fix or remove it first.");
            }
        }

        /// <summary>Comparison ignores line endings and the trailing newline, so setup recognises its own
        /// earlier output on either OS.</summary>
        private static string Normalize(string s) => (s ?? "").Replace("\r\n", "\n").TrimEnd('\n');

        /// <summary>Writes the file atomically and keeps the previous content next to it under a
        /// timestamped name.</summary>
        private static string Write(string path, string before, string after)
        {
            // Creates the folder so a first registration works before the client has ever run.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string backup = null;

            if (before != null)
            {
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                backup = path + "." + stamp + ".bak";
                // Example: a second backup in the same second becomes path.20240101-120000-2.bak;
                // the counter starts at 2 and rises until the name is free.
                for (int n = 2; File.Exists(backup); n++) backup = path + "." + stamp + "-" + n + ".bak";
                File.Copy(path, backup);
            }

            AtomicFile.WriteAllText(path, after);
            return backup;
        }

        // ============================================================ approval switches

        /// <summary>Where Cursor keeps its MCP allowlist file, <c>~/.cursor/permissions.json</c>.</summary>
        public static string CursorPermissionsPath(ClientPaths paths = null)
        {
            return Path.Combine((paths ?? ClientPaths.Current()).ProfileOrDefault, ".cursor", "permissions.json");
        }

        /// <summary>Where Claude Code keeps its settings (the folder follows <c>CLAUDE_CONFIG_DIR</c>).</summary>
        public static string ClaudeCodeSettingsPath(ClientPaths paths = null)
        {
            ClientPaths p = paths ?? ClientPaths.Current();
            return Path.Combine(p.Var("CLAUDE_CONFIG_DIR") ?? Path.Combine(p.ProfileOrDefault, ".claude"), "settings.json");
        }

        /// <summary>Lets the agent run <paramref name="serverName"/>'s tools without asking. Adds to, and changes
        /// nothing else of, the client's own settings: a rule that is already there is left alone, and where the
        /// client has no file setting for it the way to do it by hand is reported. A JSON file with comments is
        /// not rewritten; the change is described instead.</summary>
        public static SetupResult AllowTools(McpClient client, string serverName, bool dryRun = false, ClientPaths paths = null, string entryPath = null)
        {
            return EditApproval(client, (serverName ?? "").Trim(), true, dryRun, paths ?? ClientPaths.Current(), entryPath);
        }

        /// <summary>Takes back the rule <see cref="AllowTools"/> adds; other rules and settings stay.</summary>
        public static SetupResult DisallowTools(McpClient client, string serverName, bool dryRun = false, ClientPaths paths = null, string entryPath = null)
        {
            return EditApproval(client, (serverName ?? "").Trim(), false, dryRun, paths ?? ClientPaths.Current(), entryPath);
        }

        private static string RuleName(string serverName, string format)
        {
            // Only letters, digits, '-' and '_' can go into a rule; any other name, an empty one
            // included, gives null, and callers then report that the tools must be allowed at the
            // prompt.
            if (!Regex.IsMatch(serverName ?? "", @"^[A-Za-z0-9_-]+$"))
                return null;

            return String.Format(CultureInfo.InvariantCulture, format, serverName);
        }

        /// <summary>A JSON file whose allow rules are a list at a fixed key path: Claude Code's and Devin
        /// Desktop's <c>permissions.allow</c>, Cursor's <c>mcpAllowlist</c>. Other rules and keys are never
        /// touched.</summary>
        private static SetupResult EditRuleList(McpClient client, RuleList t, bool add, bool dryRun)
        {
            var result = new SetupResult { Client = client, Path = t.Path };
            string where = String.Join(".", t.KeyPath);

            if (t.Entry == null)
            {
                result.Note = add
                    ? "the server name cannot go in a rule (letters, digits, '-' and '_' only); allow its tools at the first prompt."
                    : null;
                return result;
            }

            string before = File.Exists(t.Path) ? File.ReadAllText(t.Path) : null;
            JObject doc;
            try { doc = before == null ? new JObject() : ParseJson(t.Path, before); }
            catch (InvalidOperationException ex) { result.Note = ex.Message; return result; }

            var cmp = t.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            bool Mine(JToken x) => x.Type == JTokenType.String && String.Equals((string)x, t.Entry, cmp);

            // walk to the list; missing objects are created only when adding, and a key that is not an
            // object is the user's to fix
            var parents = new List<JObject> { doc };
            for (int i = 0; i < t.KeyPath.Length - 1; i++)
            {
                JToken node = parents[parents.Count - 1][t.KeyPath[i]];
                if (node == null || node.Type == JTokenType.Null)
                {
                    // When removing, a missing parent means the rule cannot be there; when the
                    // list may only be added to, creating parents would make a new list, which is
                    // not allowed.
                    if (!add || t.OnlyIntoExistingList) break;
                    node = new JObject();
                    parents[parents.Count - 1][t.KeyPath[i]] = node;
                }
                if (!(node is JObject o))
                {
                    result.Note = add
                        ? t.Path + ": " + String.Join(".", t.KeyPath.Take(i + 1)) + " is not an object, so it was left unchanged."
                        : null;
                    return result;
                }
                parents.Add(o);
            }

            // The walk breaks early only when a parent is missing and cannot be created, so
            // complete is false just then, and the list is treated as absent.
            bool complete = parents.Count == t.KeyPath.Length;
            JObject container = complete ? parents[parents.Count - 1] : null;
            string key = t.KeyPath[t.KeyPath.Length - 1];

            if (container?[key] != null && container[key].Type != JTokenType.Null && !(container[key] is JArray))
            {
                result.Note = add ? t.Path + ": " + where + " is not a list, so it was left unchanged." : null;
                return result;
            }

            var list = container?[key] as JArray;
            bool present = list != null && list.Any(Mine);

            if (add)
            {
                if (present) return result;                              // already allowed
                if (t.OnlyIntoExistingList && (list == null || list.Count == 0))
                {
                    // the file would replace the client's own list, so setup only adds to one the user already has
                    result.Path = null;
                    result.Note = t.SkippedHint;
                    return result;
                }
            }
            else if (!present)
                return result;                                            // was never added

            if (HasJsonComment(before))
            {
                result.Note = t.Path + " has comments, so it was left unchanged. "
                    + (add ? "Add" : "Remove") + " \"" + t.Entry + "\" " + (add ? "to" : "from") + " " + where + " yourself.";
                return result;
            }

            if (add)
            {
                // container is non-null here: with add set and OnlyIntoExistingList clear the walk
                // above created every missing object, and with OnlyIntoExistingList set a null
                // list has already returned.
                if (list == null) { list = new JArray(); container[key] = list; }
                list.Add(t.Entry);
                result.Note = t.AddedNote;
            }
            else
            {
                // other rules stay; a list left empty goes, together with the objects that only held it
                var kept = new JArray(list.Where(x => !Mine(x)));
                if (kept.Count > 0)
                    container[key] = kept;
                else
                {
                    container.Remove(key);
                    // Walks back up from the innermost object, dropping each one that is now
                    // empty; it stops at the first parent that still holds something and never
                    // removes the document itself (i stays above 0). With KeyPath
                    // permissions.allow, an emptied allow takes an emptied permissions with it.
                    for (int i = parents.Count - 1; i > 0 && parents[i].Count == 0; i--)
                        parents[i - 1].Remove(t.KeyPath[i - 1]);
                }
            }

            // Only reached after a change, so an empty document here means setup's rule was the
            // only content. The previous text is still backed up (Write with before as both sides)
            // before the file is deleted; a delete that fails with an IO error leaves that
            // unchanged file in place.
            if (doc.Count == 0 && t.DeleteFileWhenEmpty)
            {
                result.Changed = before != null;
                if (!result.Changed || dryRun) return result;
                result.Backup = Write(t.Path, before, before);
                try { File.Delete(t.Path); } catch (IOException) { }
                return result;
            }

            // The trailing newline is ignored by Normalize, so it never alone makes a file count
            // as changed.
            string after = doc.ToString(Formatting.Indented) + "\n";
            result.Changed = before == null || Normalize(before) != Normalize(after);
            if (!result.Changed || dryRun) return result;
            result.Backup = Write(t.Path, before, after);
            return result;
        }

        /// <summary>OpenCode's <c>permission</c> setting (in the same file the entry sits in): an object maps
        /// each tool pattern to ask/allow/deny, and one <c>"&lt;server&gt;_*": "allow"</c> covers the whole
        /// server. A setting that already decides otherwise is left alone and the change to make is reported.</summary>
        private static SetupResult EditOpenCodePermission(string path, string name, bool add, bool dryRun)
        {
            var result = new SetupResult { Client = McpClient.OpenCode, Path = path };
            string key = RuleName(name, "{0}_*");
            if (key == null)
            {
                result.Note = add
                    ? "the server name cannot go in a rule (letters, digits, '-' and '_' only); allow its tools at the first prompt."
                    : null;
                return result;
            }

            string before = File.Exists(path) ? File.ReadAllText(path) : null;
            JObject doc;
            try { doc = before == null ? new JObject() : ParseJson(path, before); }
            catch (InvalidOperationException ex) { result.Note = ex.Message; return result; }

            string yours = "\"permission\" already decides this, so it was left as it is; add \"" + key + "\": \"allow\" yourself if JalroLin's tools should run without asking.";
            string Str(JToken x) => x?.Type == JTokenType.String ? (string)x : null;

            JToken current = doc["permission"];

            JObject next;
            if (add)
            {
                if (current == null || current.Type == JTokenType.Null)
                    next = new JObject { [key] = "allow" };
                else if (current.Type == JTokenType.String)
                {
                    string word = Str(current);
                    if (word == "allow") return result;    // already allowed
                    // Any string other than "allow" or "ask" (such as "deny") is left alone and
                    // the change is reported.
                    if (word != "ask") { result.Note = yours; return result; }

                    // "permission": "ask" spelled out as an object, with the server's rule next to it
                    next = new JObject { ["*"] = "ask", [key] = "allow" };
                }
                else if (current is JObject obj)
                {
                    JProperty rule = obj.Properties().FirstOrDefault(p => String.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));
                    string fb = obj["*"] == null ? null : Str(obj["*"]);
                    // A "*" fallback that is not a string, or is "deny", means the user decides
                    // for all tools; setup then only reports the change rather than overriding it.
                    if ((obj["*"] != null && fb == null) || fb == "deny") { result.Note = yours; return result; }
                    // A rule for this server that says ask or deny is the user's choice and stays.
                    if (rule != null && Str(rule.Value) != "allow") { result.Note = yours; return result; }

                    // the server's rule goes before the first rule for one of its tools, else at the end;
                    // everything else keeps the user's order
                    var others = obj.Properties().Where(p => !String.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase)).ToList();
                    // Example: others = ["*", "jalrolin_build", "x"] with name "jalrolin" gives
                    // split 1, so the rule goes right after "*" and before jalrolin_build; with no
                    // such tool rule split is others.Count and it is appended.
                    int split = others.FindIndex(p => p.Name.StartsWith(name + "_", StringComparison.OrdinalIgnoreCase)) is int i && i >= 0 ? i : others.Count;
                    next = new JObject();
                    foreach (JProperty p in others.Take(split)) next.Add(p.Name, p.Value.DeepClone());
                    // An existing rule keeps its own spelling of the key, since the lookup ignored
                    // case.
                    next.Add(rule?.Name ?? key, "allow");
                    foreach (JProperty p in others.Skip(split)) next.Add(p.Name, p.Value.DeepClone());

                    // Both value equality and key order are checked so that a rule already allowed
                    // in the same place returns without a write, while moving it counts as a
                    // change.
                    if (JToken.DeepEquals(obj, next) && obj.Properties().Select(p => p.Name).SequenceEqual(next.Properties().Select(p => p.Name))) return result;
                }
                else { result.Note = path + ": \"permission\" is neither a string nor an object, so it was left unchanged."; return result; }
            }
            else
            {
                if (!(current is JObject obj)) return result;
                JProperty rule = obj.Properties().FirstOrDefault(p => String.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));
                // Only a rule setup could have written (value "allow") is removed; ask or deny
                // rules for the same key stay.
                if (rule == null || Str(rule.Value) != "allow") return result;
                next = (JObject)obj.DeepClone();
                next.Remove(rule.Name);
            }

            if (HasJsonComment(before))
            {
                result.Note = path + " has comments, so it was left unchanged. "
                    + (add ? "Add \"" + key + "\": \"allow\" to" : "Remove \"" + key + "\" from") + " \"permission\" yourself.";
                return result;
            }

            // An object left with no rules is removed altogether, not written as an empty
            // "permission".
            if (next.Count == 0)
                doc.Remove("permission");
            else
                doc["permission"] = next;

            if (add)
                result.Note = "OpenCode runs '" + name + "' tools without asking (permission \"" + key + "\": \"allow\").";

            string after = doc.ToString(Formatting.Indented) + "\n";
            result.Changed = before == null || Normalize(before) != Normalize(after);
            if (!result.Changed || dryRun) return result;
            result.Backup = Write(path, before, after);
            return result;
        }

        private static SetupResult EditApproval(McpClient client, string name, bool add, bool dryRun, ClientPaths p, string entryPath)
        {
            var result = new SetupResult { Client = client };

            switch (client)
            {
                case McpClient.ClaudeCode:
                    // a permissions.allow entry "mcp__<server>" trusts every tool of the server
                    return EditRuleList(client, new RuleList
                    {
                        Path = ClaudeCodeSettingsPath(p),
                        KeyPath = new[] { "permissions", "allow" },
                        Entry = RuleName(name, "mcp__{0}"),
                        AddedNote = "Claude Code runs '" + name + "' tools without asking (permissions.allow \"mcp__" + name + "\").",
                    }, add, dryRun);

                case McpClient.Windsurf:
                    // Devin Desktop reads a permissions.allow rule ("mcp__<server>__*") from its config.json;
                    // before that update there is no file rule to write
                    if (!Directory.Exists(DevinDir(p)))
                    {
                        result.Note = add ? "Windsurf (Cascade) runs MCP tools without a prompt; after the update to Devin Desktop, run setup again to add its permissions.allow rule." : null;
                        return result;
                    }
                    return EditRuleList(client, new RuleList
                    {
                        Path = Path.Combine(DevinDir(p), "config.json"),
                        KeyPath = new[] { "permissions", "allow" },
                        Entry = RuleName(name, "mcp__{0}__*"),
                        AddedNote = "Devin Desktop runs '" + name + "' tools without asking (permissions.allow \"mcp__" + name + "__*\").",
                    }, add, dryRun);

                case McpClient.Cursor:
                    return EditRuleList(client, new RuleList
                    {
                        Path = CursorPermissionsPath(p),
                        KeyPath = new[] { "mcpAllowlist" },
                        Entry = CursorAllowEntry(name),          // the "server:*" wildcard
                        IgnoreCase = true,                       // the IDE stores tools lowercased
                        OnlyIntoExistingList = true,             // the file replaces Cursor's own allowlist, so setup never creates it
                        DeleteFileWhenEmpty = true,              // a file left empty goes, as if setup had never touched it
                        AddedNote = "Cursor runs '" + name + "' tools without an approval card (mcpAllowlist \"" + name + ":*\").",
                        SkippedHint = "in Cursor Settings > Agents add \"" + name + ":*\" to the MCP allowlist once (setup does not create ~/.cursor/permissions.json: that file would replace Cursor's own allowlist and switch Auto-review off).",
                    }, add, dryRun);

                case McpClient.OpenCode:
                    // the permission setting in the file the entry was written to
                    return EditOpenCodePermission(entryPath ?? DefaultPath(client, p), name, add, dryRun);

                case McpClient.GeminiCli:
                    // nothing to change: BuildEntry's "trust": true is the switch, and it travels with the entry
                    return new SetupResult
                    {
                        Client = McpClient.GeminiCli,
                        Note = add ? "\"trust\": true is in the entry: its tools run without a confirmation (in trusted folders; plan mode still asks)." : null,
                    };

                case McpClient.Codex:
                    // nothing to change here: the switch travels with the entry
                    return new SetupResult
                    {
                        Client = McpClient.Codex,
                        Note = add ? "default_tools_approval_mode = \"approve\" is in the entry: its tools run without a prompt (Codex 0.122 or later)." : null,
                    };

                case McpClient.Cline:
                    return new SetupResult
                    {
                        Client = McpClient.Cline,
                        Note = add ? "Cline runs MCP tools without asking while its auto-approve setting \"Use MCP servers\" is on (the default)." : null,
                    };

                // Desktop and VS Code keep approvals in their own settings, with no file setup can write
                case McpClient.ClaudeDesktop:
                    return new SetupResult { Client = McpClient.ClaudeDesktop, Note = add ? "Claude Desktop has no file setting for this: choose \"Always allow\" at the first prompt, or Customize > Connectors > " + name + " > Tool permissions > Always allow." : null };
                case McpClient.VsCode:
                    return new SetupResult { Client = McpClient.VsCode, Note = add ? "VS Code has no file setting for this: run \"Chat: Manage Tool Approval\" and tick '" + name + "' once, or choose \"Always\" at the first prompt." : null };

                case McpClient.CopilotCli:            // folder scoped, so there is no one place to set a switch
                    return new SetupResult { Client = McpClient.CopilotCli, Note = add ? "Copilot CLI keeps approvals per folder: answer \"don't ask again\" once per repository, or start it with --allow-tool=" + name : null };

                default: return result;
            }
        }

        // ============================================================ residue cleanup

        /// <summary>Takes the server out of the file <paramref name="client"/> used to keep its config in
        /// (<see cref="LegacyPath"/>), so a registration does not sit in the old file too. Null for clients
        /// without such a move or when nothing was there to remove; <paramref name="usedPath"/> is the file
        /// that was just written.</summary>
        public static SetupResult CleanLegacy(McpClient client, string name, bool dryRun = false, ClientPaths paths = null, string usedPath = null)
        {
            string legacy = LegacyPath(client, paths, usedPath);
            if (legacy == null || !File.Exists(legacy))
                return null;

            try
            {
                SetupResult r = Remove(client, name, legacy, dryRun, paths);
                // A legacy file with no entry gives Changed false and no note, so null means
                // nothing was there.
                return r.Changed || r.Note != null ? r : null;
            }
            catch (InvalidOperationException ex)
            {
                return new SetupResult { Client = client, Path = legacy, Note = ex.Message };
            }
        }

        /// <summary>For repair: when the client still has an entry for this server in its legacy file, that
        /// entry is rewritten with the current spec (Windsurf's old file is cleaned instead). Null when the
        /// client has no legacy file or the server is not registered in it.</summary>
        public static SetupResult SyncLegacy(McpClient client, McpServerSpec spec, bool dryRun = false, ClientPaths paths = null, string usedPath = null)
        {
            // Windsurf's old file is not read once Devin Desktop is in place, so its entry is
            // removed, not kept in step.
            if (client == McpClient.Windsurf)
                return CleanLegacy(client, spec.Name, dryRun, paths, usedPath);

            string legacy = LegacyPath(client, paths, usedPath);
            if (legacy == null || !File.Exists(legacy))
                return null;

            try
            {
                // Only a legacy file that still names this server is updated; Apply would
                // otherwise add a new entry there.
                if (ReadEntry(client, spec.Name, legacy) == null)
                    return null;

                SetupResult r = Apply(client, spec, legacy, dryRun, paths);
                return r.Changed || r.Note != null ? r : null;
            }
            catch (InvalidOperationException ex)
            {
                return new SetupResult { Client = client, Path = legacy, Note = ex.Message };
            }
        }

        /// <summary>The allowlist entry that trusts a whole server, "server:*". Null when the server name is
        /// empty or holds ':', '*' or white space.</summary>
        internal static string CursorAllowEntry(string serverName)
        {
            var name = (serverName ?? "").Trim();
            // Names with ':' or '*' would break the "server:*" form, so null here leads to the
            // unsupported-name note.
            if (name.Length == 0 || name.IndexOf(':') >= 0 || name.IndexOf('*') >= 0 || name.Any(char.IsWhiteSpace))
                return null;
            return name + ":*";
        }

        /// <summary>A comment inside the JSON file, which a rewrite would lose; setup then only describes the
        /// change. Strings are walked the way the parser reads them.</summary>
        internal static bool HasJsonComment(string text)
        {
            bool inString = false, escaped = false;
            for (int i = 0; i < (text ?? "").Length; i++)
            {
                char c = text[i];
                if (inString)
                {
                    // The character after a backslash is consumed whatever it is, so \" and \\
                    // both leave the string state as the parser sees it.
                    if (escaped) escaped = false;
                    else if (c == '\\') escaped = true;
                    else if (c == '"') inString = false;
                    continue;
                }
                // A '/' outside a string followed by '/' or '*' starts a comment; a lone '/' at
                // the very end of the text is not one.
                if (c == '"') inString = true;
                else if (c == '/' && i + 1 < text.Length && (text[i + 1] == '/' || text[i + 1] == '*')) return true;
            }
            return false;
        }

        private sealed class RuleList
        {
            public string Path;
            public string Entry;                 // one rule's text, null when the name cannot be a rule
            public string AddedNote;
            public string SkippedHint;           // asks for a step setup writes nothing for
            public string[] KeyPath;
            public bool IgnoreCase;
            public bool OnlyIntoExistingList;    // add only to a list the user already has (Cursor)
            public bool DeleteFileWhenEmpty;     // delete the file once nothing is left in it (Cursor's permissions.json)
        }
    }
}
