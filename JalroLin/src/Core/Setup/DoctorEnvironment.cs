using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace JalroLin.Core.Setup
{
    /// <summary>How a check came out.</summary>
    public enum CheckStatus { Ok, Info, Warn, Fail }

    /// <summary>
    /// Everything the probes look at, behind one seam, so that the checks are pure logic
    /// over these values.
    /// </summary>
    public interface IDoctorEnvironment
    {
        /// <summary>
        /// Whether the process runs on Windows; the registry-based checks depend on it.
        /// </summary>
        bool IsWindows { get; }
        /// <summary>
        /// Whether the process is 64-bit.
        /// </summary>
        bool Is64Bit { get; }

        /// <summary>The .NET Framework release key. Null where it could not be determined.</summary>
        int? NetFrameworkRelease { get; }

        /// <summary>
        /// Every registered TIA Portal Openness version, as (registry name, version string).
        /// </summary>
        IReadOnlyList<(string displayName, string apiVersion)> OpennessVersions { get; }

        /// <summary>The process's own groups, for the SID check.</summary>
        IReadOnlyList<string> UserGroups { get; }

        /// <summary>Whether the Openness group resolves on this machine. Null where it could not be determined.</summary>
        bool? OpennessGroupExists { get; }

        /// <summary>Pids of running Siemens.Automation.Portal.exe</summary>
        int[] RunningPortalPids { get; }

        /// <summary>
        /// Whether Windows long path support is on. Null where it could not be determined.
        /// </summary>
        bool? LongPathsEnabled { get; }

        /// <summary>
        /// Folder the tool runs from, used as the base for FileExists checks.
        /// </summary>
        string ToolDirectory { get; }
        /// <summary>
        /// Kept behind the seam so checks can be tested without a real disk.
        /// </summary>
        bool FileExists(string path);
    }

    /// <summary>
    /// Every AI client the setup can register an MCP server with.
    /// </summary>
    public enum McpClient
    {
        /// <summary>
        /// One value per supported client; each needs its own registration.
        /// </summary>
        ClaudeDesktop,
        Cursor,
        VsCode,
        ClaudeCode,
        Windsurf,
        Cline,
        Codex,
        GeminiCli,
        OpenCode,
        CopilotCli
    }
}
