using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Setup
{
    /// <summary>An MCP server definition (a local stdio command or a remote HTTP URL).</summary>
    public sealed class McpServerSpec
    {
        /// <summary>Local stdio command.</summary>
        public string Command { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can append without a null check.
        /// </summary>
        public List<string> Args { get; set; } = new List<string>();
        /// <summary>Remote HTTP endpoint.</summary>
        public string HttpUrl { get; set; }
        /// <summary>Optional static bearer token.</summary>
        public string BearerToken { get; set; }
        /// <summary>The client's servers-map key. Defaults to "jalrolin".</summary>
        public string Name { get; set; } = "jalrolin";
    }

    /// <summary>Result of registering/unregistering one client (shared shape for both formats).</summary>
    public sealed class SetupResult
    {
        public McpClient Client { get; set; }
        /// <summary>Path of the written file.</summary>
        public string Path { get; set; }
        /// <summary>Backup of the previous file, when one was made.</summary>
        public string Backup { get; set; }
        /// <summary>True when the file was changed.</summary>
        public bool Changed { get; set; }
        /// <summary>Human readable outcome ("registered", "already up to date", …).</summary>
        public string Note { get; set; }
    }

    /// <summary>
    /// Per-user roots for client auto-discovery. Defaults to the real environment;
    /// tests inject temp directories through the nullable members.
    /// </summary>
    public sealed class ClientPaths
    {
        public string AppData { get; set; }          // %APPDATA% (Roaming)
        public string LocalAppData { get; set; }     // %LOCALAPPDATA%
        public string UserProfile { get; set; }      // %USERPROFILE%
        /// <summary>Environment-variable lookup; null uses the process environment.</summary>
        public Func<string, string> Env { get; set; }

        public static ClientPaths Current() => new ClientPaths();
        /// <summary>
        /// Each *OrDefault member falls back to the real per-user folder only when nothing was
        /// injected.
        /// </summary>
        internal string AppDataOrDefault => AppData ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        internal string LocalAppDataOrDefault
        {
            get
            {
                if (LocalAppData != null) return LocalAppData;
                // Only AppData was injected (tests): derive the sibling Local root from it
                // instead of leaking the machine's real %LOCALAPPDATA%.
                return AppData == null
                    ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                    : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(AppData).TrimEnd('\\', '/')) ?? AppData, "Local");
            }
        }
        internal string ProfileOrDefault => UserProfile ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        internal string Var(string name)
        {
            // A null Env reads the process environment.
            var v = (Env ?? Environment.GetEnvironmentVariable)(name);
            // Blank or whitespace-only values count as unset and return null.
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }
    }

    /// <summary>Registration state of one client for <c>doctor</c> and <c>setup --status</c>.</summary>
    public sealed class ClientRegistration
    {
        public McpClient Client { get; set; }
        /// <summary>Config file path.</summary>
        public string Path { get; set; }
        public bool Installed { get; set; }
        public bool Registered { get; set; }
        /// <summary>The entry carries the legacy MCP_TIMEOUT env key, which no client reads.</summary>
        public bool LegacyTimeoutEnv { get; set; }
        /// <summary>Human-readable problem (unreadable config file, unparseable JSON).</summary>
        public string Error { get; set; }
    }
}
