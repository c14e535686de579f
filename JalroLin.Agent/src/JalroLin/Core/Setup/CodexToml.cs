/*
 * Edits config.toml text line by line to add, replace, read or remove one [mcp_servers.<name>]
 * table without a TOML parser. Upsert refuses inline or dotted definitions of the same server,
 * then appends a new table or rewrites the existing one with Body's managed keys first and the
 * other lines kept after. Remove also drops subtables that directly follow, and Section returns
 * the table text. A table spans from its header to the next line starting with '['.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace JalroLin.Core.Setup;

internal static class CodexToml
{
    /// <summary>
    /// Upsert drops these keys from an existing table, multi-line values included, before writing
    /// the fresh body, so none of them appears twice.
    /// </summary>
    private static readonly string[] Managed =
    {
        "command", "args",
        "url", "bearer_token", "bearer_token_env_var",
        "startup_timeout_sec", "tool_timeout_sec", "default_tools_approval_mode",
    };

    public static List<string> Body(McpServerSpec spec)
    {
        var lines = new List<string>
        {
            $"command = {Str(spec.Command)}",
            $"args = [{string.Join(", ", spec.Args.Select(Str))}]",
            "startup_timeout_sec = 30",
            $"tool_timeout_sec = {600}",
            "default_tools_approval_mode = \"approve\"",
        };
        return lines;
    }

    public static string Upsert(string text, string name, List<string> body)
    {
        // Any CRLF in the input makes the whole output use CRLF; otherwise plain newlines are
        // written.
        var nl = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = SplitLines(text);
        CheckNoOtherForm(lines, name);

        var header = $"[mcp_servers.{Key(name)}]";
        var (start, end) = Find(lines, name);

        if (start < 0)
        {
            while (lines.Count > 0 && lines[^1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
            if (lines.Count > 0) lines.Add("");
            lines.Add(header);
            lines.AddRange(body);
            return string.Join(nl, lines) + nl;
        }

        var keep = new List<string>();
        for (var i = start + 1; i < end; i++)
        {
            var key = KeyOf(lines[i]);
            // SkipValue returns the last line of a multi-line value, and the loop's i++ then moves
            // past it.
            if (key != null && Array.IndexOf(Managed, key) >= 0) { i = SkipValue(lines, i, end); continue; }
            keep.Add(lines[i]);
        }
        var rebuilt = new List<string> { header };
        rebuilt.AddRange(body);
        rebuilt.AddRange(keep);
        lines.RemoveRange(start, end - start);
        lines.InsertRange(start, rebuilt);
        return string.Join(nl, lines) + nl;
    }

    public static string Remove(string text, string name)
    {
        var nl = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = SplitLines(text);
        var (start, end) = Find(lines, name);
        if (start < 0) return text;

        // Subtables such as [mcp_servers.name.tools.x] are removed only while they directly
        // follow; any other header stops the loop.
        while (end < lines.Count && IsSubTable(lines[end], name))
            end = NextHeader(lines, end + 1);

        lines.RemoveRange(start, end - start);
        // A blank line left before the gap is dropped when the gap is at the end or followed by
        // another blank line, so separators do not double up.
        if (start > 0 && lines[start - 1].Trim().Length == 0 && (start == lines.Count || lines[start].Trim().Length == 0))
        {
            lines.RemoveAt(start - 1);
        }
        return lines.Count == 0 ? "" : string.Join(nl, lines) + nl;
    }

    public static string? Section(string text, string name)
    {
        var lines = SplitLines(text);
        var (start, end) = Find(lines, name);
        return start < 0 ? null : string.Join("\n", lines.Skip(start).Take(end - start)).TrimEnd();
    }

    private static List<string> SplitLines(string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        // A trailing newline would otherwise leave an empty last line, and each rewrite would add
        // one more.
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    private static (int Start, int End) Find(List<string> lines, string name)
    {
        for (var i = 0; i < lines.Count; i++)
        {
            if (IsHeader(lines[i], name)) return (i, NextHeader(lines, i + 1));
        }
        return (-1, -1);
    }

    private static int NextHeader(List<string> lines, int from)
    {
        for (var i = from; i < lines.Count; i++)
        {
            if (lines[i].TrimStart().StartsWith('[')) return i;
        }
        return lines.Count;
    }

    private static string NamePattern(string name) =>
        $@"(?:{Regex.Escape(name)}|""{Regex.Escape(name)}"")";

    private static bool IsHeader(string line, string name) =>
        Regex.IsMatch(line, $@"^\s*\[\s*mcp_servers\s*\.\s*{NamePattern(name)}\s*\]\s*(#.*)?$");

    // `[mcp_servers.<name>.tools.search]` - a subtable of this server.
    private static bool IsSubTable(string line, string name) =>
        Regex.IsMatch(line, $@"^\s*\[\s*mcp_servers\s*\.\s*{NamePattern(name)}\s*\.");

    // Another form of the same entry: a later definition would silently
    // override, so fail rather than half-edit.
    private static void CheckNoOtherForm(List<string> lines, string name)
    {
        var table = "";
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.StartsWith('[')) { table = line; continue; }

            // Before any header, `mcp_servers = ...`, `mcp_servers.name = ...` or
            // `mcp_servers.name.key = ...` define the same server as a top-level inline or dotted
            // key.
            var inline = table.Length == 0
                && (Regex.IsMatch(line, @"^mcp_servers\s*=")
                    || Regex.IsMatch(line, $@"^mcp_servers\s*\.\s*{NamePattern(name)}\s*[.=]"));
            // Inside a [mcp_servers] table, `name = ...` or `name.key = ...` is the dotted form of
            // the same server.
            var dotted = Regex.IsMatch(table, @"^\[\s*mcp_servers\s*\]")
                && Regex.IsMatch(line, $@"^{NamePattern(name)}\s*[.=]");
            if (inline || dotted)
            {
                throw new InvalidOperationException(
                    $"config.toml defines mcp_servers.{name} as an inline or dotted table; edit it by hand or remove it first.");
            }
        }
    }

    private static string? KeyOf(string line)
    {
        var m = Regex.Match(line, @"^\s*([A-Za-z0-9_-]+|""[^""]*"")\s*=");
        // Quoted keys come back without their quotes, so "args" = ... still matches Managed.
        return m.Success ? m.Groups[1].Value.Trim('"') : null;
    }

    // Values may span lines (multi-line arrays); track brackets, quote state and
    // the triple-quote form that TOML allows until the value closes.
    private static int SkipValue(List<string> lines, int i, int end)
    {
        var depth = 0;
        var inString = false;
        var multiline = false;
        for (var k = i; k < end; k++)
        {
            var line = lines[k];
            // On the first line scanning starts after '=', so quotes or brackets in the key are
            // ignored.
            for (var x = k == i ? line.IndexOf('=') + 1 : 0; x < line.Length; x++)
            {
                var c = line[x];
                if (multiline)
                {
                    if (string.CompareOrdinal(line, x, "\"\"\"", 0, 3) == 0) { multiline = false; x += 2; }
                }
                else if (inString)
                {
                    if (c == '\\') x++;
                    else if (c == '"') inString = false;
                }
                else if (string.CompareOrdinal(line, x, "\"\"\"", 0, 3) == 0) { multiline = true; x += 2; }
                else if (c == '"') inString = true;
                else if (c == '\'') { var close = line.IndexOf('\'', x + 1); x = close < 0 ? line.Length : close; }
                else if (c == '#') break;
                else if (c == '[') depth++;
                else if (c == ']') depth--;
            }
            // An unclosed single-line string is reset at each line end; the value ends on the
            // first line where brackets balance and no triple-quoted string is open.
            inString = false;
            if (depth <= 0 && !multiline) return k;
        }
        // If the value never closes inside the table, everything up to the table's last line is
        // skipped.
        return end - 1;
    }

    internal static string Key(string name) =>
        Regex.IsMatch(name, @"^[A-Za-z0-9_-]+$") ? name : Str(name);

    internal static string Str(string s)
    {
        var sb = new StringBuilder("\"");
        var v = s ?? "";
        foreach (var c in v)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20 || c == 0x7F) sb.Append($"\\u{(int)c:X4}");
                    else sb.Append(c);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }
}
