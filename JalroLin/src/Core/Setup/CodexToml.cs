using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace JalroLin.Core.Setup
{
    /// <summary>
    /// Reads and writes the MCP server declarations in Codex's config.toml
    /// line by line, without a TOML library.
    ///
    /// One declared server is one table mcp_servers.&lt;name&gt;. Upsert replaces
    /// the keys Setup itself writes in that table; other keys left inside it are
    /// kept in order after the managed ones. Remove also drops the
    /// mcp_servers.&lt;name&gt;.* sub-tables. Every other line, comment and order is
    /// untouched. A server declared in the dotted or inline form is reported
    /// rather than rewritten.
    /// </summary>
    internal static class CodexToml
    {
        /// <summary>
        /// Only these keys are dropped and rewritten by Upsert; any other key in the table
        /// survives, so a key added to Body but not listed here would be duplicated on the next
        /// run.
        /// </summary>
        static readonly string[] Managed = { "command", "args", "url", "bearer_token",
                                             "bearer_token_env_var", "startup_timeout_sec",
                                             "tool_timeout_sec", "default_tools_approval_mode" };

        /// <summary>The managed body Setup writes for a local torvenex MCP server.</summary>
        public static List<string> Body(McpServerSpec spec)
        {
            return new List<string>
            {
                "command = " + Str(spec.Command),
                "args = [" + string.Join(", ", spec.Args.Select(Str)) + "]",
                "startup_timeout_sec = 30",
                "tool_timeout_sec = " + McpClientConfig.ToolTimeoutSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "default_tools_approval_mode = \"approve\"",
            };
        }

        /// <summary>
        /// Returns the file text with the named table replaced by body (or
        /// appended when absent). Throws InvalidOperationException for the
        /// inline and dotted forms.
        /// </summary>
        public static string Upsert(string text, string name, List<string> body)
        {
            // The file's own line ending is reused for every line written back, so a CRLF file
            // stays CRLF.
            var nl = text.Contains("\r\n") ? "\r\n" : "\n";
            var lines = SplitLines(text);
            // Runs before any edit, so a file holding the inline or dotted form is never partly
            // rewritten.
            CheckNoOtherForm(lines, name);

            var header = "[mcp_servers." + Key(name) + "]";
            var (at, end) = Find(lines, name);
            if (at < 0)
            {
                // Trailing blank lines are trimmed so an appended table is separated by exactly
                // one blank line, and none in an empty file.
                while (lines.Count > 0 && lines[lines.Count - 1].Trim().Length == 0)
                    lines.RemoveAt(lines.Count - 1);
                if (lines.Count > 0)
                    lines.Add("");
                lines.Add(header);
                lines.AddRange(body);
                return string.Join(nl, lines) + nl;
            }

            // A managed key is dropped where it stands and rewritten at the top
            // in body order.
            var kept = new List<string>();
            // Blank lines and comments between the header and the next header count as the table's
            // body and are kept after the managed keys.
            for (var i = at + 1; i < end; i++)
            {
                var k = KeyOf(lines[i]);
                if (k != null && Array.IndexOf(Managed, k) >= 0)
                {
                    // A multi-line managed value is skipped whole; dropping only its first line
                    // would leave orphan array or string lines behind.
                    i = SkipValue(lines, i, end);
                    continue;
                }
                kept.Add(lines[i]);
            }
            var out_ = new List<string> { header };
            out_.AddRange(body);
            out_.AddRange(kept);
            lines.RemoveRange(at, end - at);
            lines.InsertRange(at, out_);
            return string.Join(nl, lines) + nl;
        }

        /// <summary>Returns the file text with the named table and its sub-tables removed.</summary>
        public static string Remove(string text, string name)
        {
            var nl = text.Contains("\r\n") ? "\r\n" : "\n";
            var lines = SplitLines(text);
            var (at, end) = Find(lines, name);
            if (at < 0)
                return text; // nothing declared; write nothing
            // Sub-tables such as [mcp_servers.torvenex.env] belong to the server and go with it; each
            // step jumps to the header after the current sub-table.
            while (end < lines.Count && IsSubTable(lines[end], name))
                end = NextHeader(lines, end + 1);
            lines.RemoveRange(at, end - at);
            // When the removed table sat between two blank lines, one of them is dropped so no
            // double gap remains; at the end of the file the trailing blank is dropped.
            if (at > 0 && lines[at - 1].Trim().Length == 0 &&
                (at == lines.Count || lines[at].Trim().Length == 0))
                lines.RemoveAt(at - 1);
            // An emptied file becomes empty text rather than a lone newline.
            return lines.Count == 0 ? "" : string.Join(nl, lines) + nl;
        }

        /// <summary>The declared table's text, for the diff; null when not declared.</summary>
        public static string Section(string text, string name)
        {
            var lines = SplitLines(text);
            var (at, end) = Find(lines, name);
            // Lines are joined with "\n" whatever the file uses, since the text only feeds a diff.
            return at < 0 ? null : string.Join("\n", lines.Skip(at).Take(end - at)).TrimEnd();
        }

        static List<string> SplitLines(string text)
        {
            var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
            // Split on "a\n" gives ["a", ""]; dropping the last empty entry lets Join plus one
            // newline reproduce the file.
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
                lines.RemoveAt(lines.Count - 1); // a final newline is not an empty row
            return lines;
        }

        /// <summary>The header line and the exclusive end of the table (the next header).</summary>
        static (int at, int end) Find(List<string> lines, string name)
        {
            for (var i = 0; i < lines.Count; i++)
            {
                if (!IsHeader(lines[i], name))
                    continue;
                return (i, NextHeader(lines, i + 1));
            }
            return (-1, -1);
        }

        static int NextHeader(List<string> lines, int from)
        {
            for (var i = from; i < lines.Count; i++)
                if (lines[i].TrimStart().StartsWith("[", StringComparison.Ordinal))
                    return i;
            return lines.Count;
        }

        /// <summary>
        /// Matches both the bare key and its double-quoted form, so [mcp_servers."torvenex"] is the
        /// same table as [mcp_servers.torvenex].
        /// </summary>
        static string NamePattern(string name) => "(?:" + Regex.Escape(name) + "|" + "\"" + Regex.Escape(name) + "\")";

        /// <summary>
        /// A trailing comment after the header is allowed; a header with extra segments is not a
        /// match here and is treated as a sub-table instead.
        /// </summary>
        static bool IsHeader(string line, string name) =>
            Regex.IsMatch(line, @"^\s*\[\s*mcp_servers\s*\.\s*" + NamePattern(name) + @"\s*\]\s*(#.*)?$");

        static bool IsSubTable(string line, string name) =>
            Regex.IsMatch(line, @"^\s*\[\s*mcp_servers\s*\.\s*" + NamePattern(name) + @"\s*\.");

        /// <summary>
        /// Throws when the name is declared as an inline table (mcp_servers = { torvenex = ... })
        /// or by dotted keys (mcp_servers.torvenex.command = ...), at the root or inside [mcp_servers].
        /// </summary>
        static void CheckNoOtherForm(List<string> lines, string name)
        {
            var current = "";
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal))
                {
                    current = line;
                    continue;
                }
                // Only lines before the first header are at the root; "mcp_servers =" there is an
                // inline table of all servers and blocks any edit.
                var atRoot = current.Length == 0 &&
                             (Regex.IsMatch(line, @"^mcp_servers\s*=") ||
                              Regex.IsMatch(line, @"^mcp_servers\s*\.\s*" + NamePattern(name) + @"\s*[.=]"));
                // Inside a bare [mcp_servers] table the server name itself becomes the dotted or
                // inline key.
                var inServers = Regex.IsMatch(current, @"^\[\s*mcp_servers\s*\]") &&
                                Regex.IsMatch(line, @"^" + NamePattern(name) + @"\s*[.=]");
                if (atRoot || inServers)
                    throw new InvalidOperationException(
                        "config.toml defines mcp_servers." + name + " as an inline or dotted table; " +
                        "edit it by hand or remove it first.");
            }
        }

        /// <summary>The key of the assignment on a line, unquoted; null for any other line.</summary>
        static string KeyOf(string line)
        {
            var m = Regex.Match(line, @"^\s*([A-Za-z0-9_-]+|""[^""]*"")\s*=");
            return m.Success ? m.Groups[1].Value.Trim('"') : null;
        }

        /// <summary>
        /// The index of the last line of the assignment's value, for values that
        /// span lines (a multi-line array or a multi-line string). Bracket depth
        /// walked through strings and comments finds the end.
        /// </summary>
        static int SkipValue(List<string> lines, int i, int end)
        {
            var depth = 0;
            var inBasic = false;
            var inMulti = false;
            for (var k = i; k < end; k++)
            {
                var line = lines[k];
                // On the first line, scanning starts after the "=" so brackets or quotes inside
                // the key are not counted.
                for (var j = k == i ? line.IndexOf('=') + 1 : 0; j < line.Length; j++)
                {
                    var c = line[j];
                    if (inMulti)
                    {
                        if (string.CompareOrdinal(line, j, "\"\"\"", 0, 3) == 0) { inMulti = false; j += 2; }
                        continue;
                    }
                    if (inBasic)
                    {
                        if (c == '\\') j++;
                        else if (c == '"') inBasic = false;
                        continue;
                    }
                    if (string.CompareOrdinal(line, j, "\"\"\"", 0, 3) == 0) { inMulti = true; j += 2; continue; }
                    if (c == '"') { inBasic = true; continue; }
                    // A literal string has no escapes, so the scan jumps to its closing quote; an
                    // unclosed one ends the line.
                    if (c == '\'') { var q = line.IndexOf('\'', j + 1); j = q < 0 ? line.Length : q; continue; }
                    if (c == '#') break;
                    if (c == '[') depth++;
                    else if (c == ']') depth--;
                }
                // A multi-line string or open bracket carries over to the next line; a basic
                // string cannot.
                inBasic = false; // a basic string cannot continue past its line
                // depth <= 0 also ends on a single-line value, e.g. args = ["a"] reaches depth 0
                // on its own line.
                if (depth <= 0 && !inMulti)
                    return k;
            }
            // A value still open at the table's end is treated as ending on the table's last line,
            // so the skip never crosses into the next table.
            return end - 1;
        }

        /// <summary>
        /// A bare key is written as is; any other name is quoted, e.g. my server becomes "my
        /// server".
        /// </summary>
        internal static string Key(string name) =>
            Regex.IsMatch(name, @"^[A-Za-z0-9_-]+$") ? name : Str(name);

        /// <summary>A TOML basic string.</summary>
        internal static string Str(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (var ch in s ?? "")
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20 || ch == 0x7f)
                            sb.Append("\\u").Append(((int)ch).ToString("X4"));
                        else
                            sb.Append(ch);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
