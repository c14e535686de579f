using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalroLin.Core.Analysis
{
    /// <summary>
    /// One array dimension. Bounds can be integer literals or named constants
    /// ("#1..#MAX_WATCHDOG"). When a bound can't be resolved, <see cref="Count"/>
    /// stays null and consumers should say "size unknown" rather than guess.
    /// Never silently present a wrong number.
    /// </summary>
    public sealed class ArrayDimension
    {
        public string Lower;
        public string Upper;
        public int? Count;

        public override string ToString() => $"{Lower}..{Upper}";
    }

    /// <summary>
    /// Parsed shape of a TIA Portal datatype string, e.g.
    ///     Array[0..20] of Array[1..MAX_SENSOR_CHANNELS] of "UDT204_SM"
    /// Nested array heads are folded into one list of dimensions.
    /// </summary>
    public sealed class DataTypeInfo
    {
        private static readonly Regex ArrayHead = new Regex(
            @"^\s*Array\s*\[(?<dims>[^\]]*)\]\s+of\s+(?<rest>.+)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>The original, unmodified string the project gave us.</summary>
        public string Raw;

        /// <summary>Innermost element type -- never contains Array noise.</summary>
        public string ElementType;

        public readonly List<ArrayDimension> Dimensions = new List<ArrayDimension>();
        public bool IsArray => Dimensions.Count > 0;

        /// <summary>Quoted, i.e. "user type": UDT, FB or SCL-defined struct, etc.</summary>
        public bool IsUserType;

        /// <summary>Anonymous inline struct (no type name).</summary>
        public bool IsStruct;

        /// <summary>
        /// Total element count when every dimension resolved; null otherwise.
        /// 0..20 and 1..100 give 21 * 100 = 2100.
        /// </summary>
        public int? TotalElements
        {
            get
            {
                // A scalar counts as one element, so a non-array type always gives 1 here, never
                // null.
                if (Dimensions.Count == 0) return 1;
                var total = 1;
                foreach (var d in Dimensions)
                {
                    // One unresolved bound makes the whole total unknown; it is never treated as
                    // zero or one, which would report a wrong size.
                    if (d.Count == null) return null;
                    // Unchecked arithmetic, so a product beyond int.MaxValue wraps silently rather
                    // than throwing.
                    total *= d.Count.Value;
                }
                return total;
            }
        }

        /// <param name="constants">Named constants usable in bounds, values as integer text.</param>
        public static DataTypeInfo Parse(string raw, IDictionary<string, string> constants = null)
        {
            var info = new DataTypeInfo { Raw = raw };
            // Null, empty or blank input still returns an object, with an empty element type and
            // no dimensions.
            if (string.IsNullOrWhiteSpace(raw))
            {
                info.ElementType = "";
                return info;
            }

            var s = raw.Trim();

            // "Array[a..b] of Array[c..d] of X" -- one array head folded per pass.
            while (true)
            {
                var m = ArrayHead.Match(s);
                if (!m.Success) break;

                // A comma list inside one head ("0..3, 1..5") adds several dimensions in a single
                // pass; nested heads add more on later passes.
                foreach (var dim in SplitDimensions(m.Groups["dims"].Value))
                    info.Dimensions.Add(ParseDimension(dim, constants));

                // What follows "of" becomes the input to the next pass, so the loop stops at the
                // first string that doesn't start with an array head.
                s = m.Groups["rest"].Value.Trim();
            }

            // The length check keeps a single quote character from being taken as an empty quoted
            // name.
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
            {
                info.IsUserType = true;
                s = s.Substring(1, s.Length - 2);
            }
            else if (s.Equals("Struct", StringComparison.OrdinalIgnoreCase))
            {
                info.IsStruct = true;
            }

            info.ElementType = s;
            return info;
        }

        /// <summary>Splits "a..b, Char[1..5], c..d" on commas, but not inside brackets.</summary>
        private static IEnumerable<string> SplitDimensions(string dims)
        {
            var result = new List<string>();
            var depth = 0;
            var start = 0;
            var quoted = false;
            for (var i = 0; i < dims.Length; i++)
            {
                var ch = dims[i];
                // Commas and brackets inside double quotes are ignored, so a quoted constant name
                // can't split or unbalance a dimension.
                if (ch == '"') quoted = !quoted;
                else if (!quoted && ch == '[') depth++;
                else if (!quoted && ch == ']') depth--;
                else if (!quoted && depth == 0 && ch == ',')
                {
                    result.Add(dims.Substring(start, i - start));
                    start = i + 1;
                }
            }
            // The tail after the last comma is always added; blank pieces, such as from a trailing
            // comma, are then dropped.
            result.Add(dims.Substring(start));
            return result.Select(p => p.Trim()).Where(p => p.Length > 0);
        }

        private static ArrayDimension ParseDimension(string dim, IDictionary<string, string> constants)
        {
            var split = dim.IndexOf("..", StringComparison.Ordinal);
            var d = new ArrayDimension();
            // A dimension with no ".." is taken as both lower and upper bound, which gives a count
            // of 1 when it resolves.
            if (split < 0)
            {
                d.Lower = d.Upper = dim.Trim('"', ' ');
            }
            else
            {
                // The lower bound keeps its leading '#'; ResolveBound strips it only for lookup,
                // so Display still shows the text as written.
                d.Lower = dim.Substring(0, split).Trim().Trim('"');
                d.Upper = dim.Substring(split + 2).Trim().Trim('"');
            }

            var lower = ResolveBound(d.Lower, constants);
            var upper = ResolveBound(d.Upper, constants);
            // A reversed range (upper below lower) leaves the count null instead of giving a zero
            // or negative size. For example, 0..20 gives 21 and 1..100 gives 100.
            if (lower != null && upper != null && upper.Value >= lower.Value)
                d.Count = upper.Value - lower.Value + 1;
            return d;
        }

        /// <summary>
        /// A bound is either an integer literal, "#1" style unary, or a named
        /// constant whose value is an integer.
        /// </summary>
        private static int? ResolveBound(string bound, IDictionary<string, string> constants)
        {
            if (string.IsNullOrWhiteSpace(bound)) return null;
            // Quotes and leading '#' are removed before both the literal parse and the constant
            // lookup, so "#MAX" and "MAX" find the same key.
            bound = bound.Trim().Trim('"').TrimStart('#');
            if (int.TryParse(bound, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var literal))
                return literal;

            // Lookup is case-sensitive or not depending on the comparer of the dictionary passed
            // in. A constant whose value isn't integer text leaves the bound unresolved.
            if (constants != null && constants.TryGetValue(bound, out var raw))
            {
                if (int.TryParse(raw?.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value))
                    return value;
            }
            return null;
        }

        public string Display()
        {
            if (!IsArray) return ElementType;
            var dims = string.Join(", ", Array.ConvertAll(Dimensions.ToArray(), d => d.ToString()));
            var total = TotalElements;
            // Example: Int with dimensions 0..20 and 1..100 shows as "Int[0..20, 1..100] (2100)".
            return $"{ElementType}[{dims}]" + (total != null ? $" ({total})" : " (size unknown)");
        }
    }

    /// <summary>
    /// Symbol reads/writes found inside a block's network code.
    /// </summary>
    public sealed class SymbolAccess
    {
        /// <summary>Full path as TIA spells it, e.g. "Datablock_2.Temperature[%B0,2]". For call instances this is the instance ("Motor.Running").</summary>
        public string Symbol;
        /// <summary>Same symbol with array indices stripped ("Datablock_2.Temperature[]") for counting distinct datapoints.</summary>
        public string Base;
        /// <summary>GlobalVariable / GlobalConstant / LocalVariable / TemporaryVariable / Literal.</summary>
        public string Scope;
        public string Direction;   // read | write | readwrite
        public string Confidence;  // high | medium | low
        public string Source;      // flgnet | scl
    }

    public static class SymbolAccessExtractor
    {
        public const string Read = "read";
        public const string Write = "write";
        public const string ReadWrite = "readwrite";

        public static IReadOnlyList<SymbolAccess> Extract(System.Xml.Linq.XElement networkSource)
        {
            // A null source and any node kind other than FlgNet or StructuredText both give an
            // empty list, not an error.
            if (networkSource == null) return Array.Empty<SymbolAccess>();
            switch (networkSource.Name.LocalName)
            {
                case "FlgNet": return FromFlgNet(networkSource);
                case "StructuredText": return FromStructuredText(networkSource);
                default: return Array.Empty<SymbolAccess>();
            }
        }

        // ------------------------------------------------------------------
        // Ladder (FlgNet). See FlgNetPins for the evidence behind every rule.
        // ------------------------------------------------------------------
        private static IReadOnlyList<SymbolAccess> FromFlgNet(System.Xml.Linq.XElement flgNet)
        {
            // UId is only unique within a network, so index this network alone.
            var access = new Dictionary<string, System.Xml.Linq.XElement>(StringComparer.Ordinal);
            var parts = flgNet.Elements().FirstOrDefault(e => e.Name.LocalName == "Parts");
            if (parts == null) return Array.Empty<SymbolAccess>();

            foreach (var e in parts.Elements().Where(e => e.Name.LocalName == "Access"))
            {
                var uid = (string)e.Attribute("UId");
                // If two Access elements share a UId, the later one wins.
                if (uid != null) access[uid] = e;
            }

            // What each Part/Call instantiates, and -- for Call only -- each
            // parameter's section. Part pins have a fixed role ("q" is always
            // Out) but the same name means opposite things per call.
            var instancePinOwner = new Dictionary<string, string>(StringComparer.Ordinal);      // NameCon UId -> "Part" | "Call"
            var callSections = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal); // Call UId -> parameter name -> section

            foreach (var element in parts.Elements())
            {
                var uid = (string)element.Attribute("UId");
                if (uid == null) continue;

                if (element.Name.LocalName == "Part")
                {
                    // The Part's Name (its instruction name) is stored rather than the literal
                    // "Part", and FlgNetPins.AccessFor uses it to look up each pin's fixed role.
                    instancePinOwner[uid] = (string)element.Attribute("Name");
                }
                else if (element.Name.LocalName == "Call")
                {
                    var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Descendants, not Elements, so parameters nested under interface sections are
                    // found too.
                    foreach (var parameter in element.Descendants().Where(x => x.Name.LocalName == "Parameter"))
                    {
                        var name = (string)parameter.Attribute("Name");
                        if (name != null) map[name] = (string)parameter.Attribute("Section");
                    }
                    callSections[uid] = map;
                }
            }

            var directions = new Dictionary<string, SymbolAccess>(StringComparer.Ordinal);

            var wires = flgNet.Elements().FirstOrDefault(e => e.Name.LocalName == "Wires");
            // A network without Wires reports nothing, even if it has Access elements.
            if (wires == null) return Array.Empty<SymbolAccess>();

            foreach (var wire in wires.Elements().Where(e => e.Name.LocalName == "Wire"))
            {
                var pts = wire.Elements().ToList();
                // A wire with fewer than two endpoints connects nothing, so it is skipped.
                if (pts.Count < 2) continue;

                // 1) Decide where this wire goes.
                //
                // A wire has no explicit direction. Every instance pin on the
                // wire contributes its role; pins that disagree make it readwrite.
                var wireDirection = default(string);
                foreach (var pt in pts.Where(x => x.Name.LocalName == "NameCon"))
                {
                    var uid = (string)pt.Attribute("UId");
                    var name = (string)pt.Attribute("Name");
                    string pin = null;
                    if (uid != null && instancePinOwner.TryGetValue(uid, out var owner))
                    {
                        pin = FlgNetPins.AccessFor(owner, name);
                    }
                    else if (uid != null && name != null && callSections.TryGetValue(uid, out var map) && map.TryGetValue(name, out var section))
                    {
                        pin = FlgNetPins.ForCallSection(section);
                    }
                    // The first known role sets the direction, a matching role keeps it, and any
                    // differing role turns it into readwrite for good.
                    if (pin != null) wireDirection = wireDirection == null || wireDirection == pin ? pin : ReadWrite;
                }

                for (var i = 0; i < pts.Count; i++)
                {
                    var pt = pts[i];
                    if (pt.Name.LocalName != "IdentCon") continue;
                    var identUid = (string)pt.Attribute("UId");
                    if (identUid == null || !access.TryGetValue(identUid, out var ident)) continue;

                    var symbol = BuildSymbolLabel(ident);
                    // Literals are wired like variables but are values, so they are never
                    // recorded.
                    if (string.IsNullOrEmpty(symbol) || IsLiteral(ident)) continue;

                    var baseSymbol = BuildSymbolLabel(ident, stripIndices: true);
                    // No part on the wire at all: plain source -> sink assignment.
                    var direction = wireDirection ?? (i == 0 ? Read : Write);
                    // Every ladder observation is recorded as high confidence; SCL observations
                    // are medium.
                    Merge(directions, symbol, baseSymbol, (string)ident.Attribute("Scope"), direction, "high", "flgnet");
                }
            }
            return directions.Values.ToList();
        }

        // ------------------------------------------------------------------
        // SCL (StructuredText). Direction follows from the grammar itself.
        // ------------------------------------------------------------------
        private static IReadOnlyList<SymbolAccess> FromStructuredText(System.Xml.Linq.XElement st)
        {
            var directions = new Dictionary<string, SymbolAccess>(StringComparer.Ordinal);
            Walk(st, directions, insideParameter: null);
            return directions.Values.ToList();
        }

        /// <summary>
        /// Walks the SCL element tree (Parameter / Access / Symbol / Component /
        /// Token) and derives direction from its structure:
        ///   - "name => #x" inside a call                                      -> write
        ///   - "name := #x" inside a call                                      -> the parameter's section,
        ///                                                                        else readwrite for in/out-looking names, else read
        ///   - Access followed by ":="                                         -> write
        ///   - any other Access                                                -> read
        ///   - symbols used as array indices                                   -> read
        /// </summary>
        private static void Walk(System.Xml.Linq.XElement parent, Dictionary<string, SymbolAccess> result, string insideParameter)
        {
            var siblings = parent.Elements().ToList();
            for (var si = 0; si < siblings.Count; si++)
            {
                var node = siblings[si];
                var kind = node.Name.LocalName;
                if (kind == "Parameter")
                {
                    // Inside a call, "name := #x" passes x in; "name => #x" copies
                    // the output out to x.
                    var sign = node.Elements().Where(t => t.Name.LocalName == "Token")
                        .Select(t => (string)t.Attribute("Text")).FirstOrDefault(t => t == ":=" || t == "=>");
                    // The project usually declares the section outright. When it doesn't,
                    // an in/out-looking name is taken as readwrite.
                    var sectionDirection = FlgNetPins.ForCallSection((string)node.Attribute("Section"))
                        ?? (FlgNetPins.LooksLikeInOutName((string)node.Attribute("Name")) ? ReadWrite : Read);
                    // "=>" always means write, whatever the declared section; only ":=" uses the
                    // section-based direction.
                    var write = sign == "=>";
                    // The direction passes down to every Access inside the parameter, and it
                    // overrides the ":=" lookahead used outside calls.
                    Walk(node, result, write ? Write : sectionDirection);
                    continue;
                }
                if (kind == "Access")
                {
                    // <Access Scope="Call"> is the call handle; only its contents are recorded.
                    if (string.Equals((string)node.Attribute("Scope"), "Call", StringComparison.OrdinalIgnoreCase))
                    {
                        // The call handle is not recorded itself, but its children keep the
                        // surrounding parameter direction.
                        Walk(node, result, insideParameter);
                        continue;
                    }
                    if (!IsLiteral(node))
                    {
                        var symbol = BuildSymbolLabel(node);
                        if (!string.IsNullOrEmpty(symbol))
                        {
                            var direction = insideParameter;
                            var confidence = "medium";
                            if (direction == null)
                            {
                                // Only the next non-blank sibling counts; anything other than a
                                // Token in that spot ends the lookahead, giving read.
                                if (NextSignificantToken(siblings, si) == ":=")
                                {
                                    // The assignment sign is a sibling Token that follows
                                    // the Access.
                                    direction = Write;
                                }
                                else
                                {
                                    direction = Read;
                                }
                            }
                            Merge(result, symbol, BuildSymbolLabel(node, stripIndices: true), (string)node.Attribute("Scope"), direction, confidence, "scl");
                            // Symbols used as indices inside this Access are extra reads.
                            RecordIndexReads(node, result);
                        }
                    }
                    continue;
                }
                Walk(node, result, insideParameter);
            }
        }

        /// <summary>The next significant token text after position <paramref name="fromIndex"/> among siblings, or <c>null</c>.</summary>
        private static string NextSignificantToken(List<System.Xml.Linq.XElement> siblings, int fromIndex)
        {
            for (var i = fromIndex + 1; i < siblings.Count; i++)
            {
                var nk = siblings[i].Name.LocalName;
                if (nk == "Blank" || nk == "NewLine" || nk == "Comment" || nk == "LineComment") continue;
                if (nk != "Token") return null;
                return (string)siblings[i].Attribute("Text");
            }
            return null;
        }

        /// <summary>
        /// Folds another observation in. Any read/write disagreement on the same
        /// symbol, in whichever order, is readwrite, not whichever observation
        /// happened to be seen first.
        /// </summary>
        private static void Merge(
            Dictionary<string, SymbolAccess> into, string symbol, string baseSymbol, string scope,
            string direction, string confidence, string source)
        {
            if (into.TryGetValue(symbol, out var existing))
            {
                // Once readwrite, a symbol stays readwrite. Scope, confidence, source and base
                // keep the values from the first observation.
                if (existing.Direction != direction && existing.Direction != ReadWrite)
                    existing.Direction = ReadWrite;
                return;
            }
            into[symbol] = new SymbolAccess
            {
                Symbol = symbol,
                Base = baseSymbol,
                Scope = scope,
                Direction = direction,
                Confidence = confidence,
                Source = source,
            };
        }

        /// <summary>
        /// Rebuilds the dotted symbol path from the AST's component list.
        /// For <c>#array[#i]</c> TIA emits:
        ///     Component "array"  AccessModifier="Array"
        ///       Access Scope="LocalVariable"
        ///         Component "i"
        /// which reconstructs as <c>#array[#i]</c>.
        /// With <paramref name="stripIndices"/> the bracketed parts become
        ///   "#array[]" to help group distinct datapoints.
        /// </summary>
        private static string BuildSymbolLabel(System.Xml.Linq.XElement access, bool stripIndices = false)
        {
            var symbol = access.Elements().FirstOrDefault(e => e.Name.LocalName == "Symbol");
            if (symbol == null) return null;

            var parts = new List<string>();
            foreach (var child in symbol.Elements())
            {
                if (child.Name.LocalName == "Component")
                {
                    var name = (string)child.Attribute("Name");
                    if (string.IsNullOrEmpty(name)) continue;

                    var kind = (string)child.Attribute("SliceAccessModifier");
                    var indices = RenderIndices(child, stripIndices);
                    // A slice (".%X5") is part of the symbol, unless indices are stripped.
                    var slice = stripIndices || string.IsNullOrEmpty(kind) ? ""
                        : ".%" + char.ToUpperInvariant(kind[0]) + kind.Substring(1);
                    parts.Add(name + indices + slice);
                }
                else if (child.Name.LocalName == "Token" && !stripIndices && parts.Count > 0)
                {
                    // A trailing Token can carry an element selector ("%Q0.0").
                    var text = (string)child.Attribute("Text");
                    // Only tokens starting with "%" are attached, and only to the last component.
                    if (text != null && text.StartsWith("%"))
                        parts[parts.Count - 1] += "." + text;
                }
            }
            if (parts.Count == 0) return null;

            var scope = (string)access.Attribute("Scope");
            var joined = string.Join(".", parts);
            // IndexOf, not Contains(string, StringComparison), which .NET Framework lacks.
            if (scope != null && scope.IndexOf("Local", StringComparison.OrdinalIgnoreCase) >= 0)
                return "#" + joined;
            return joined;
        }

        /// <summary>
        /// An Access can carry nested Accesses as indices of its components,
        /// so the value and the index it uses are SEPARATE symbols:
        ///   list[i] := 0;            writes list AND reads i
        /// </summary>
        private static void RecordIndexReads(System.Xml.Linq.XElement access, Dictionary<string, SymbolAccess> result)
        {
            // Indices are always read, whatever the parent's direction.
            var symbol = access.Elements().FirstOrDefault(e => e.Name.LocalName == "Symbol");
            if (symbol == null) return;

            foreach (var component in symbol.Elements().Where(e => e.Name.LocalName == "Component"))
                foreach (var nested in component.Elements().Where(e => e.Name.LocalName == "Access"))
                {
                    // Index reads ignore the parent's direction, so "list[i] := 0" records i as a
                    // read while list is recorded as a write.
                    if (IsLiteral(nested)) continue;
                    var label = BuildSymbolLabel(nested);
                    if (!string.IsNullOrEmpty(label))
                        Merge(result, label, BuildSymbolLabel(nested, stripIndices: true),
                              (string)nested.Attribute("Scope"), Read, "medium", "scl");
                }
        }

        private static string RenderIndices(System.Xml.Linq.XElement component, bool strip)
        {
            var modifier = (string)component.Attribute("AccessModifier");
            var indices = component.Elements().Where(e => e.Name.LocalName == "Access").ToList();

            // No index child at all: arrays still render as "[]".
            if (indices.Count == 0)
                return string.Equals(modifier, "Array", StringComparison.OrdinalIgnoreCase)
                    ? "[]" : "";

            if (strip) return "[]";
            var parts = indices.Select(RenderIndexValue).ToList();
            return "[" + string.Join(",", parts) + "]";
        }

        private static string RenderIndexValue(System.Xml.Linq.XElement idx)
        {
            // Indices render in full ("#list[i]" is not "#list[]").
            var constant = idx.Elements().FirstOrDefault(e => e.Name.LocalName == "Constant");
            if (constant != null)
            {
                var name = (string)constant.Attribute("Name");
                if (!string.IsNullOrEmpty(name)) return name;

                // Unnamed constants render their value.
                var value = constant.Elements()
                    .FirstOrDefault(e => e.Name.LocalName == "ConstantValue")?.Value?.Trim();
                if (!string.IsNullOrEmpty(value)) return value;
            }
            // "?" stands in for an index that is neither a constant nor a resolvable symbol, so
            // the brackets never come out empty.
            return BuildSymbolLabel(idx) ?? "?";
        }

        /// <summary>Literals are part of the evidence ("%B2 := 1") but they are data, not access to flag.</summary>
        private static bool IsLiteral(System.Xml.Linq.XElement access)
        {
            // Literal and typed constant scopes, or a Constant without a Symbol.
            var scope = (string)access.Attribute("Scope");
            if (scope != null && (scope.Equals("LiteralConstant", StringComparison.OrdinalIgnoreCase)
                || scope.Equals("TypedConstant", StringComparison.OrdinalIgnoreCase)))
                return true;

            // A Constant only counts as a literal when no Symbol sits beside it, so named symbolic
            // accesses still count as variables.
            var constant = access.Elements().Any(e => e.Name.LocalName == "Constant");
            var symbol = access.Elements().Any(e => e.Name.LocalName == "Symbol");
            return constant && !symbol;
        }
    }
}
