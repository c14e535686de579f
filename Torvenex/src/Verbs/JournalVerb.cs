/*
 * Runs the "journal" command. Run reads the action from the first positional argument, and Locate
 * finds which journal.jsonl to open. A Journal object then does the reading, CSV rendering and
 * chain checking. Export sends its body to the log writer or to a file. Verify prints either a
 * text summary or JSON, and its result becomes the exit code.
 */
namespace Torvenex.Verbs;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Workspace;

/// <summary>torvenex journal verify | export.</summary>
public sealed class JournalVerb : IVerb
{
    public string Name => "journal";
    public string Summary => "Verify a workspace journal's hash chain, or export it (JSON lines or CSV)";
    public string Usage => """
torvenex journal verify [where] [--json]
torvenex journal export [where] [--csv] [--out <file>]

The MCP servers journal every project write (journal.jsonl in the workspace; without a
configured workspace, in the project's implicit workspace under %LOCALAPPDATA%\JalroLin\
workspaces), plus policy refusals and approval requests. Each line records who acted
(OS user, host, MCP client), the approval a write carried, and prev_hash: the SHA-256
of the line before it. Editing, inserting or deleting a line breaks that chain.

WHERE (default: the workspace containing the current folder)
  --workspace <dir>      A workspace folder (or a folder inside one).
  --project <file.apXX>  The implicit workspace of that project.
  --journal <file>       A journal.jsonl file directly.

verify
  Checks every line: valid JSON, seq one more than the line before, prev_hash equal to
  the hash of the line before. Lines written before 0.8 carry no hash; the chain starts
  at the first hashed line. Prints the head hash: record it elsewhere (a ticket, an
  e-mail) to detect a journal that was cut short later — the chain alone cannot.
  --json                 The result as JSON.

export
  Writes the journal as JSON lines (default) or --csv (one row per entry; columns seq,
  at, kind, tool, ok, task, verdict, os_user, host, mcp_client, approval, approver,
  backup, prev_hash, data). Cells a spreadsheet would read as a formula are prefixed
  with an apostrophe.
  --out <file>           Write to a file instead of standard output.

EXIT CODES  0 ok (verify: chain intact) · 1 no journal · 2 verify found problems · 64 usage
""";

    public int Run(VerbArgs args, TextWriter log)
    {
        string action = args.PositionalAt(0, "verify|export");
        // Any action other than verify or export throws ArgumentException before a journal is
        // looked for.
        if (action is not "verify" and not "export")
            throw new ArgumentException($"unknown action '{action}' (verify or export)");
        string? path = Locate(args);
        // A resolved path whose file doesn't exist is handled like no path at all: exit code 1.
        // The message includes the path only when one was resolved.
        if (path is null || !File.Exists(path))
        {
            Console.Error.WriteLine("torvenex journal: no journal found" + (path is null ? "" : $" at {path}") + ". Pass --workspace, --project or --journal.");
            return 1;
        }
        var journal = new Journal(path);

        if (action == "export")
        {
            // For JSON lines, each entry is serialized unindented and followed by "\n". An empty
            // journal therefore yields an empty body.
            string body = args.HasFlag("csv")
                ? journal.ToCsv()
                : string.Concat(journal.Read().Select(e => e.ToString(Formatting.None) + "\n"));
            string? output = args.GetString("out", null);
            if (string.IsNullOrEmpty(output)) log.Write(body);
            else
            {
                // UTF8Encoding(true) writes a byte order mark, so only CSV files start with one;
                // JSON-lines files are written without it.
                File.WriteAllText(output, body, new System.Text.UTF8Encoding(args.HasFlag("csv")));
                Console.Error.WriteLine("torvenex journal: wrote " + Path.GetFullPath(output));
            }
            return 0;
        }

        Journal.Verification v = journal.Verify();
        // Both output modes map the result the same way: 0 when the chain is intact, 2 otherwise.
        if (args.HasFlag("json"))
        {
            log.WriteLine(v.ToJson().ToString(Formatting.Indented));
            return v.Intact ? 0 : 2;
        }
        log.WriteLine($"Journal : {path}");
        log.WriteLine($"Entries : {v.Entries} (last #{v.LastSeq})" + (v.Legacy > 0 ? $" — {v.Legacy} written before the hash chain (not covered)" : ""));
        log.WriteLine(v.ChainStartsAt is null ? "Chain   : no hashed entries yet" : $"Chain   : starts at #{v.ChainStartsAt}");
        log.WriteLine($"Head    : {v.HeadHash ?? "(empty journal)"}");
        if (v.Intact) { log.WriteLine("Result  : INTACT — no line was edited, inserted or removed since the chain started."); return 0; }
        log.WriteLine($"Result  : {v.Problems.Count} PROBLEM(S) — this journal was edited or damaged:");
        // At most 50 problems are printed. With 73 problems, for example, 50 lines appear followed
        // by "… and 23 more".
        foreach (Journal.Problem p in v.Problems.Take(50)) log.WriteLine("  " + p);
        if (v.Problems.Count > 50) log.WriteLine($"  … and {v.Problems.Count - 50} more (--json for all)");
        return 2;
    }

    /// <summary>--journal, else --project (its implicit workspace), else --workspace. Null = none.</summary>
    internal static string? Locate(VerbArgs args)
    {
        // --journal takes precedence over --project and --workspace even when those are also
        // given. Its path is made absolute against the current directory.
        string? path = args.GetString("journal", null);
        if (!string.IsNullOrEmpty(path)) return Path.GetFullPath(path);
        string? project = args.GetString("project", null);
        if (!string.IsNullOrEmpty(project)) return Path.Combine(ProjectWorkspace.ImplicitFolderFor(project), "journal.jsonl");
        // With neither --journal nor --project, the resolver gets the --workspace value (possibly
        // null) and the current directory. A null workspace yields null, which Run reports as no
        // journal.
        ProjectWorkspace? ws = WorkspaceLocator.Resolve(args.GetString("workspace", null), null, Directory.GetCurrentDirectory(), null, out _);
        return ws?.JournalPath;
    }
}
