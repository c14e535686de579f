using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace JalroLin.Core.Openness
{
    /// <summary>
    /// One step of an explorer path: a named composition/link, optionally narrowed
    /// by an indexer — by NAME (<c>DeviceItems["CPU 1217C"]</c>) or by 0-BASED
    /// POSITION (<c>Devices[0]</c>).
    /// </summary>
    public sealed class PathSegment
    {
        /// <summary>
        /// Column is informational only; it takes no part in ToString, so segments built in code
        /// may leave it at 0.
        /// </summary>
        public PathSegment(string name, string key = null, int? index = null, int column = 0)
        {
            Name = name;
            Key = key;
            Index = index;
            Column = column;
        }

        /// <summary>The composition/link name as written, e.g. "Blocks".</summary>
        public string Name { get; }

        /// <summary>The quoted indexer key, or null when there is none.</summary>
        public string Key { get; }

        /// <summary>The indexer position (0-based), or null when there is none.</summary>
        public int? Index { get; }

        /// <summary>1-based column in the path text.</summary>
        public int Column { get; }

        /// <summary>True when the segment carries a name- or position indexer.</summary>
        public bool HasIndexer => Key != null || Index != null;

        /// <summary>
        /// The key form wins if both Key and Index are set, so a segment renders with at most one
        /// indexer, matching what the parser accepts.
        /// </summary>
        public override string ToString() =>
            Name + (Key != null
                ? "[" + ObjectPath.Quote(Key) + "]"
                : Index != null
                    ? "[" + Index.Value.ToString(CultureInfo.InvariantCulture) + "]"
                    : "");
    }

    /// <summary>
    /// A parsed explorer path: an optional root prefix, the segments below it and
    /// an optional terminal attribute.
    /// </summary>
    /// <remarks>
    /// <c>plc:"Name"</c> selects the Controller, <c>plc:</c> (empty name) the only
    /// PLC, <c>hmi:"Name"</c> the Hmi Target; <c>""</c>/<c>/</c> is the Project
    /// root; a path without a prefix is project-relative.
    /// </remarks>
    public sealed class ObjectPath
    {
        private ObjectPath(string text, PathRoot root, string target,
            List<PathSegment> segments, string attribute)
        {
            Text = text;
            Root = root;
            Target = target;
            Segments = segments;
            Attribute = attribute;
        }

        /// <summary>The path exactly as given.</summary>
        public string Text { get; }

        /// <summary>The explicit root; <see cref="PathRoot.Project"/> when there is no prefix.</summary>
        public PathRoot Root { get; }

        /// <summary>The device/HMI name after the root prefix, or null for the only one.</summary>
        public string Target { get; }

        /// <summary>The segments after the root and target. Empty for a bare prefix.</summary>
        public IReadOnlyList<PathSegment> Segments { get; }

        /// <summary>The terminal <c>@attribute</c>, or null for an object path.</summary>
        public string Attribute { get; }

        /// <summary>This path without its terminal <c>@attribute</c>.</summary>
        public ObjectPath WithoutAttribute()
        {
            if (Attribute == null)
            {
                return this;
            }
            // The original Text is kept, so it still shows the terminal attribute; only ToString
            // reflects the stripped form.
            return new ObjectPath(Text, Root, Target,
                new List<PathSegment>(Segments), null);
        }

        /// <summary>
        /// This path with one more segment appended. Attribute paths cannot be
        /// extended — an attribute is terminal.
        /// </summary>
        public ObjectPath Append(PathSegment segment)
        {
            if (Attribute != null)
            {
                throw new InvalidOperationException("Cannot append below an attribute.");
            }
            var segments = new List<PathSegment>(Segments);
            segments.Add(segment);
            // Text is rebuilt from the canonical rendering of the new segments, because there is
            // no typed text for an appended path.
            return new ObjectPath(new ObjectPath(null, Root, Target, segments, null).ToString(), Root, Target, segments, null);
        }

        /// <summary>
        /// Renders the path in canonical text form. <c>Parse(ToString())</c> yields
        /// an equal path, so paths can be written back without knowing how
        /// they were typed — quotes become double quotes only when the name has one.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            if (Root != PathRoot.Project)
            {
                sb.Append(Root == PathRoot.Plc ? "plc:" : "hmi:");
                if (Target != null)
                {
                    // A target is quoted only when it is not bare, e.g. PLC_1 stays as it is but
                    // "PLC 1" becomes 'PLC 1'.
                    sb.Append(IsBare(Target) ? Target : Quote(Target));
                }
            }
            for (int i = 0; i < Segments.Count; i++)
            {
                // Without a prefix the first segment has no leading '/', so a project-relative
                // path reads "Devices[0]/DeviceItems" and not "/Devices[0]/...".
                if (i > 0 || Root != PathRoot.Project)
                {
                    sb.Append('/');
                }
                sb.Append(Segments[i]);
            }
            if (Attribute != null)
            {
                // A lone attribute on the project root renders as "@Name" with no leading '/'.
                if (sb.Length > 0)
                {
                    sb.Append('/');
                }
                sb.Append('@').Append(Attribute);
            }
            return sb.ToString();
        }

        /// <summary>Quotes a name, preferring single quotes and escaping whatever is needed.</summary>
        public static string Quote(string s)
        {
            s = s ?? "";
            // Single quotes are preferred; double quotes are used only when the name contains a
            // single quote, so that quote needs no escape. For example, O'Neil becomes "O'Neil".
            var quote = s.IndexOf('\'') < 0 ? "'" : "\"";
            // Backslashes must be doubled before the quote is escaped; in the other order the
            // escape's own backslash would be doubled too.
            return quote + s.Replace("\\", "\\\\").Replace(quote, "\\" + quote) + quote;
        }

        /// <summary>True when <paramref name="s"/> may be written as a bare segment name.</summary>
        public static bool IsIdentifier(string s)
        {
            if (string.IsNullOrEmpty(s) || !(char.IsLetter(s[0]) || s[0] == '_'))
            {
                return false;
            }
            for (int i = 1; i < s.Length; i++)
            {
                if (!(char.IsLetterOrDigit(s[i]) || s[i] == '_'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>A target name that needs no quotes in root position: all of it is name characters.</summary>
        private static bool IsBare(string s) =>
            s.Length > 0 && s.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.')
            && s[0] != '-';

        /// <summary>
        /// Parses a path. Accepts the root prefix, name and 0-based indexers,
        /// quoting, separators and a terminal attribute.
        /// </summary>
        /// <exception cref="ObjectPathException">A typed path is malformed.</exception>
        public static ObjectPath Parse(string text) => new Parser(text ?? "").Run();

        private sealed class Parser
        {
            private readonly string _s;
            private int _i;

            public Parser(string s)
            {
                _s = s;
            }

            private int Col => _i + 1;
            private bool End => _i >= _s.Length;
            private char Cur => _s[_i];

            private ObjectPathException Fail(string message, int? column = null) =>
                new ObjectPathException(_s, column ?? Col, message);

            public ObjectPath Run()
            {
                // Leading whitespace is skipped so that Col refers to the raw text and error
                // carets still line up with the input.
                SkipSpaces();

                var root = PathRoot.Project;
                string target = null;
                if (Starts("plc:") || Starts("hmi:"))
                {
                    // Starts matched case-insensitively, so "PLC:" and "Hmi:" are accepted; the
                    // first letter alone picks the root.
                    root = char.ToLowerInvariant(Cur) == 'p' ? PathRoot.Plc : PathRoot.Hmi;
                    _i += 4;
                    target = ReadTarget();
                }

                var segments = new List<PathSegment>();
                string attribute = null;

                // A leading '/' is allowed; after a root prefix it must be followed
                // by a segment or an attribute.
                if (!End && Cur == '/')
                {
                    _i++;
                    SkipSpaces();
                    // A bare "/" without a prefix is the project root. After "plc:" a trailing "/"
                    // is an error instead.
                    if (End && root != PathRoot.Project)
                    {
                        throw Fail("path ends with '/': expected a segment or '@attribute'");
                    }
                }

                while (true)
                {
                    SkipSpaces();
                    if (End)
                    {
                        break;                   // the text ended where a segment could start
                    }

                    if (Cur == '@')
                    {
                        _i++;
                        attribute = ReadIdentifier("an attribute name after '@'");
                        SkipSpaces();
                        if (!End)
                        {
                            throw Fail("nothing may follow the attribute '@" + attribute +
                                "' (found '" + Cur + "')");
                        }
                        break;
                    }

                    // The column is captured before the name is read, so a segment reports where
                    // its name starts.
                    int col = Col;
                    var name = ReadIdentifier("a composition or link name " +
                        "(e.g. Devices, DeviceItems, BlockGroup, Blocks)");

                    string key = null;
                    int? index = null;                                  // indexer, or none
                    if (!End && Cur == '[')
                    {
                        _i++;
                        SkipSpaces();
                        if (End)
                        {
                            throw Fail("unterminated '[': expected a quoted name or a 0-based position");
                        }
                        if (Cur == '"' || Cur == '\'')
                        {
                            key = ReadQuoted();
                        }
                        else if (char.IsDigit(Cur))
                        {
                            index = ReadIndex();
                        }
                        else if (Cur == '-')
                        {
                            throw Fail("positions are 0-based and cannot be negative");
                        }
                        else
                        {
                            throw Fail("expected a quoted name or a 0-based position inside [ ], e.g. " +
                                name + "[\"Main\"] or " + name + "[0]");
                        }
                        SkipSpaces();
                        if (End || Cur != ']')
                        {
                            throw Fail("expected ']' to close the indexer");
                        }
                        _i++;
                        // Chained indexers such as X[0][1] are rejected; each segment selects
                        // exactly one child.
                        if (!End && Cur == '[')
                        {
                            throw Fail("one indexer per segment: pick the child, then continue with '/'");
                        }
                    }
                    segments.Add(new PathSegment(name, key, index, col));

                    SkipSpaces();
                    if (End)
                    {
                        break;
                    }
                    if (Cur == '@')
                    {
                        // An '@' directly after a segment needs no '/'. The loop top then reads
                        // the attribute and requires the end of the text.
                        continue;                // handled at the top of the loop
                    }
                    if (Cur != '/')
                    {
                        throw Fail("unexpected '" + Cur + "' after segment '" + name +
                            "' (separate segments with '/')");
                    }
                    _i++;
                    SkipSpaces();
                    if (End)
                    {
                        // "...Blocks/" is an error within a body; the root prefix has
                        // no body.
                        throw Fail("path ends with '/': expected a segment or '@attribute'");
                    }
                }

                // The raw input, including any surrounding whitespace, is kept as Text.
                return new ObjectPath(_s, root, target, segments, attribute);
            }

            private bool Starts(string prefix) =>
                _s.Length - _i >= prefix.Length &&
                string.Compare(_s, _i, prefix, 0, prefix.Length, StringComparison.OrdinalIgnoreCase) == 0;

            private void SkipSpaces()
            {
                while (!End && char.IsWhiteSpace(Cur))
                {
                    _i++;
                }
            }

            /// <summary>
            /// The NAME argument after <c>plc:</c>/<c>hmi:</c>: quoted, or the
            /// unquoted run up to the next separator. Empty reaches the only
            /// target of its kind.
            /// </summary>
            private string ReadTarget()
            {
                // End, '/' or '@' right after the prefix means no name was given, so the prefix
                // reaches the only target of its kind.
                if (End || Cur == '/' || Cur == '@')
                {
                    return null;
                }
                if (Cur == '"' || Cur == '\'')
                {
                    var quoted = ReadQuoted();
                    if (quoted.Length == 0)
                    {
                        // A quoted empty name is rejected, so that "no name" has only one
                        // spelling.
                        throw Fail("empty target name: write plc: (no name) for the only PLC");
                    }
                    return quoted;
                }
                int start = _i;
                while (!End && Cur != '/' && Cur != '@')
                {
                    if (Cur == '[' || Cur == ']' || Cur == '"' || Cur == '\'')
                    {
                        // Brackets and quote characters cannot appear in an unquoted target; such
                        // a name must be quoted in full.
                        throw Fail("'" + Cur + "' in a target name: quote the name, e.g. plc:\"PLC 1\"");
                    }
                    _i++;
                }
                var raw = _s.Substring(start, _i - start).Trim();
                // Whitespace around an unquoted target is trimmed. A target made only of
                // whitespace counts as no name.
                return raw.Length == 0 ? null : raw;
            }

            private string ReadIdentifier(string what)
            {
                if (End)
                {
                    throw Fail("expected " + what);
                }
                int start = _i;
                if (!(char.IsLetter(Cur) || Cur == '_'))
                {
                    throw Fail("expected " + what + ", found '" + Cur + "'");
                }
                while (!End && (char.IsLetterOrDigit(Cur) || Cur == '_'))
                {
                    _i++;
                }
                return _s.Substring(start, _i - start);
            }

            private int ReadIndex()
            {
                int start = _i;
                while (!End && char.IsDigit(Cur))
                {
                    _i++;
                }
                var raw = _s.Substring(start, _i - start);
                // NumberStyles.None accepts only digits. The text is already all digits, so
                // failure here can only mean the value is above int.MaxValue; the caret points at
                // the first digit.
                if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
                {
                    throw Fail("position '" + raw + "' is too large", column: start + 1);
                }
                return value;
            }

            /// <summary>
            /// Reads a quoted run (either quote char); inside it <c>\"</c>, <c>\'</c>
            /// and <c>\\</c> are the only escapes, so names may contain anything else.
            /// </summary>
            private string ReadQuoted()
            {
                char quote = Cur;
                int start = Col;
                _i++;
                var sb = new StringBuilder();
                while (!End)
                {
                    char c = Cur;
                    if (c == '\\')
                    {
                        _i++;
                        if (End)
                        {
                            // A backslash at the end of the text falls out of the loop and is
                            // reported as an unterminated quote.
                            break;
                        }
                        if (Cur != '\\' && Cur != '"' && Cur != '\'')
                        {
                            throw Fail("unknown escape '\\" + Cur + "' (only \\\", \\' and \\\\ are allowed)");
                        }
                        sb.Append(Cur);
                        _i++;
                        continue;
                    }
                    // Only the opening quote character closes the name, so the other quote
                    // character may appear inside it unescaped.
                    if (c == quote)
                    {
                        _i++;
                        return sb.ToString();
                    }
                    sb.Append(c);
                    _i++;
                }
                // The column of the opening quote is reported, not the end of the text.
                throw Fail("unterminated quoted name (opened with " + quote + ")", column: start);
            }
        }
    }

    /// <summary>
    /// A path that cannot be parsed, reported with the column of the problem.
    /// </summary>
    public sealed class ObjectPathException : ArgumentException
    {
        /// <summary>
        /// The message shows the path with a caret under the column, e.g. column 3 gives two spaces
        /// then '^'. Math.Max keeps column 0 from producing a negative padding count.
        /// </summary>
        public ObjectPathException(string text, int column, string problem)
            : base(string.Format("path column {0}: {1}\n  {2}\n  {3}^",
                column, problem, text, new string(' ', Math.Max(0, column - 1))))
        {
            Column = column;
            Problem = problem;
        }

        /// <summary>The 1-based column of the problem.</summary>
        public int Column { get; }

        /// <summary>The problem alone, without the path context.</summary>
        public string Problem { get; }
    }
}
