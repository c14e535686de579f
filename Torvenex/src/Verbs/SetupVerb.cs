/*
 * Builds one MCP server launch spec and writes it into each chosen client's configuration, then
 * has each client pre-approve that server's tools. The command is torvenex-agent when that
 * executable sits beside this assembly, otherwise the running program with the mcp verb. In both
 * cases the absolute cache folder is passed as --torvenex. Client names are mapped to McpClient
 * values and handled one after another, with --dry-run passed to both steps.
 */
using System;
using System.IO;
using System.Linq;
using JalroLin.Core.Runtime;
using JalroLin.Core.Setup;

namespace Torvenex.Verbs
{
    /// <summary>
    /// torvenex setup — writes the 'jalrolin' MCP server entry into Claude Desktop / Cursor / VS Code.
    /// </summary>
    public sealed class SetupVerb : IVerb
    {
        public string Name => "setup";
        public string Summary => "Write the MCP server config for Claude Desktop, Cursor and VS Code";
        public string Usage => @"torvenex setup --torvenex <cache-folder> [options]

Adds (or updates) a 'jalrolin' MCP server entry in the configuration of Claude
Desktop, Cursor and VS Code. Other servers are preserved; the old file is kept
as *.bak. Uses torvenex-agent.exe when it is installed beside torvenex, else 'torvenex mcp'.
Then says how each client runs JalroLin's tools without asking ('torvenex-agent setup'
covers more clients and writes their rules).

OPTIONS
  --torvenex <folder>     The scanned .torvenex cache to serve (required).
  --client <list>     claude,cursor,vscode,claude-code,... (default: claude,cursor,vscode).
  --http <url>        Point Cursor/VS Code at the agent's HTTP endpoint instead of stdio,
                      e.g. http://127.0.0.1:8765/mcp (needs --token).
  --token <token>     Bearer token for --http (see 'torvenex-agent token').
  --name <name>       Server name (default jalrolin).
  --dry-run           Show what would change; write nothing.";

        public int Run(VerbArgs args, TextWriter log)
        {
            // The folder is made absolute so the written config does not depend on the current
            // directory.
            var torvenex = args.GetString("torvenex") ?? throw new ArgumentException("missing --torvenex <cache-folder>");
            torvenex = Path.GetFullPath(torvenex);

            // The agent is preferred only when it sits beside this executable; otherwise the
            // server runs as this torvenex.exe with the 'mcp' verb.
            var agentExe = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), OperatingSystem.IsWindows() ? "torvenex-agent.exe" : "torvenex-agent");
            var spec = new McpServerSpec
            {
                Name = args.GetString("name") ?? "jalrolin",
                HttpUrl = args.GetString("http"),
                BearerToken = args.GetString("token")
            };

            if (File.Exists(agentExe))
            {
                spec.Command = agentExe;
                spec.Args.AddRange(new[] { "mcp", "--torvenex", torvenex });
            }
            else
            {
                // The running program; under `dotnet torvenex.dll` the dotnet host with the dll first.
                spec.Command = Environment.ProcessPath;
                // Example: when run as "dotnet torvenex.dll", Command is the dotnet host and Args
                // become the entry assembly path, mcp, --torvenex and the folder.
                if (string.Equals(Path.GetFileNameWithoutExtension(spec.Command), "dotnet", StringComparison.OrdinalIgnoreCase))
                    spec.Args.Add(System.Reflection.Assembly.GetEntryAssembly().Location);
                spec.Args.AddRange(new[] { "mcp", "--torvenex", torvenex });
            }

            // The default list is claude,cursor,vscode. Names are trimmed and lowercased, empty
            // entries are dropped, and "code" is an alias for vscode.
            var clients = (args.GetString("client") ?? "claude,cursor,vscode")
                .Split(',')
                .Select(c => c.Trim().ToLowerInvariant())
                .Where(c => c.Length > 0)
                .Select(c => c switch
                {
                    "claude" => McpClient.ClaudeDesktop,
                    "cursor" => McpClient.Cursor,
                    "vscode" or "code" => McpClient.VsCode,
                    "claude-code" => McpClient.ClaudeCode,
                    _ => throw new ArgumentException($"unknown client '{c}'")
                });

            // The name mapping runs lazily during this loop. So with "cursor,foo", Cursor is
            // already configured by the time foo throws.
            foreach (var client in clients)
            {
                var r = McpClientConfig.Apply(client, spec, null, args.HasFlag("dry-run"));
                // Client names are padded to 14 characters so the paths line up; the backup, note
                // and approval lines indent by the same width.
                log.WriteLine($"{client,-14} {(r.Changed ? (args.HasFlag("dry-run") ? "would update" : "updated") : "already up to date")}: {r.Path}");
                if (r.Backup != null) log.WriteLine($"{"",-14} backup: {r.Backup}");
                if (r.Note != null) log.WriteLine($"{"",-14} note: {r.Note}");

                // Connecting is not enough: without approving the tools the client asks every
                // single call.
                var ap = McpClientConfig.AllowTools(client, spec.Name, args.HasFlag("dry-run"), null, null);
                // An approvals line is printed only when a path exists and something changed; a
                // note is printed whenever one is returned.
                if (ap.Path != null && ap.Changed)
                    log.WriteLine($"{"",-14} approvals: {(args.HasFlag("dry-run") ? "would update" : "updated")} {ap.Path}");
                if (ap.Note != null)
                    log.WriteLine($"{"",-14} approvals: {ap.Note}");
            }

            log.WriteLine();
            log.WriteLine("Restart the client(s) to load the server.");
            // Returns 0 whenever execution gets this far; errors leave as exceptions.
            return 0;
        }
    }
}
