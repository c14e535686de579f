/*
 * Converts between argument lists and a single Windows command-line string. Quote wraps an
 * argument in quotes only when it is empty or holds whitespace or a quote, escaping backslashes
 * and quotes in the form Split decodes. Join quotes each argument and separates them with single
 * spaces.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace JalroLin.Core.Runtime
{
    // Command-line quoting and splitting by the Windows (CommandLineToArgvW) rules.
    public static class WindowsArgv
    {
        public static string Quote(string arg)
        {
            if (arg == null) throw new ArgumentNullException(nameof(arg));
            if (arg.IndexOf('\0') >= 0)
                throw new ArgumentException("a command-line argument cannot contain a NUL character (Windows ends the command line there)");
            // An empty argument falls through and becomes "", so it is not lost when the line is
            // split again.
            if (arg.Length > 0 && !NeedsQuotes(arg))
                return arg;

            var sb = new StringBuilder(arg.Length + 2);
            sb.Append('"');
            for (int i = 0; i < arg.Length; i++)
            {
                // Backslashes are counted as a run because their meaning depends on what follows:
                // literal before an ordinary character, doubled before a quote.
                int backslashes = 0;
                while (i < arg.Length && arg[i] == '\\')
                {
                    backslashes++;
                    i++;
                }
                if (i == arg.Length)
                {
                    // Backslashes before the closing quote are doubled.
                    sb.Append('\\', backslashes * 2);
                    break;
                }
                if (arg[i] == '"')
                    sb.Append('\\', backslashes * 2 + 1).Append('"');
                else
                    sb.Append('\\', backslashes).Append(arg[i]);
            }
            sb.Append('"');
            return sb.ToString();
        }

        public static string Join(IEnumerable<string> args)
        {
            if (args == null) throw new ArgumentNullException(nameof(args));
            var sb = new StringBuilder();
            foreach (var arg in args)
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(Quote(arg));
            }
            return sb.ToString();
        }

        public static List<string> Split(string commandLine)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(commandLine)) return result;

            var current = new StringBuilder();
            // inArg is set by any non-separator character, including a quote, so "" produces one
            // empty argument rather than none.
            bool inArg = false;
            bool inQuotes = false;
            int i = 0;
            while (i < commandLine.Length)
            {
                char ch = commandLine[i];
                if (!inQuotes && (ch == ' ' || ch == '\t'))
                {
                    if (inArg)
                    {
                        result.Add(current.ToString());
                        current.Clear();
                        inArg = false;
                    }
                    i++;
                    continue;
                }

                inArg = true;
                if (ch == '\\')
                {
                    int backslashes = 0;
                    while (i < commandLine.Length && commandLine[i] == '\\')
                    {
                        backslashes++;
                        i++;
                    }
                    if (i < commandLine.Length && commandLine[i] == '"')
                    {
                        // 2n backslashes before a quote give n backslashes and leave the quote to
                        // toggle quoting on the next pass; 2n+1 give n backslashes and a literal
                        // quote.
                        current.Append('\\', backslashes / 2);
                        if (backslashes % 2 == 1)
                        {
                            current.Append('"');
                            i++;
                        }
                    }
                    else
                    {
                        current.Append('\\', backslashes);
                    }
                }
                else if (ch == '"')
                {
                    // Inside quotes, a doubled quote yields one literal quote and quoting
                    // continues.
                    if (inQuotes && i + 1 < commandLine.Length && commandLine[i + 1] == '"')
                    {
                        current.Append('"');
                        i += 2;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                        i++;
                    }
                }
                else
                {
                    current.Append(ch);
                    i++;
                }
            }
            // Example: "a b" c\\"d e" splits into a b and c\d e: the two backslashes before the
            // quote become one, and the quote opens a quoted part.
            if (inArg) result.Add(current.ToString());
            return result;
        }

        private static bool NeedsQuotes(string arg)
        {
            foreach (var ch in arg)
            {
                if (char.IsWhiteSpace(ch) || ch == '"') return true;
            }
            return false;
        }
    }
}
