using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Openness
{
    /// <summary>
    /// The value rule shared by every shell: how a value leaves as JSON
    /// (<see cref="ToJson"/>) and how JSON converts back to a declared type
    /// (<see cref="FromJson"/>). Traversable objects travel as a POINTER.
    /// </summary>
    public static class OpennessValues
    {
        /// <summary>
        /// At most this many members of a collection are serialized.
        /// </summary>
        public const int CollectionItems = 20;

        /// <summary>
        /// Beyond this, a collection read reports <c>count</c> as "at least"
        /// instead of enumerating it whole — a guard for streams and readers, not
        /// a figure a tool should compute on.
        /// </summary>
        public const int CountCap = 10000;

        /// <summary>
        /// How deep PLAIN nesting may go before a further compound becomes
        /// type-plus-text.
        /// </summary>
        private const int MaxNesting = 3;

        /// <summary>
        /// Direction one: the value leaves as a JSON member (primitives as
        /// themselves), traversables as pointers and collections as a summary
        /// with their first members.
        /// </summary>
        /// <param name="wrap">
        /// Allocates the POINTER for a traversable — the client owns identity, so
        /// it is the client's function. <c>null</c> ⇒ non-simple values fall back
        /// to the same TypeName-plus-text as an unserializable one.
        /// </param>
        public static JToken ToJson(object value, Func<object, IObjectNode> wrap, Func<IObjectNode, string> pathOf = null,
            int nesting = 0)
        {
            // Null is checked first, so wrap and pathOf are never called with null.
            if (value == null)
            {
                return JValue.CreateNull();
            }

            // Simple types pass through as themselves.
            if (value is string s)
            {
                return new JValue(s);
            }
            if (value is bool b)
            {
                return new JValue(b);
            }
            if (value is char c)
            {
                return new JValue(c.ToString());
            }
            // An enum is written by name, and FromJson reads it back only by name. A flags value
            // is written as comma-separated names, which ToEnum accepts.
            if (value is Enum e)
            {
                return new JValue(e.ToString());
            }
            // All signed integers and the unsigned ones up to uint fit in a long; ulong cannot, so
            // it gets its own branch.
            if (value is sbyte || value is short || value is int || value is long ||
                value is byte || value is ushort || value is uint)
            {
                // Values are widened to long, so FromJson sees a JSON Integer whatever the source
                // width was.
                return new JValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            if (value is ulong ul)
            {
                return new JValue(ul);
            }
            if (value is float || value is double)
            {
                // NaN/Infinity are not JSON numbers — text keeps the member valid.
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // A non-finite double is written as text, e.g. "NaN" or "Infinity". FromJson will
                // not read such text back into a number.
                return double.IsNaN(d) || double.IsInfinity(d) ? new JValue(d.ToString(CultureInfo.InvariantCulture)) : new JValue(d);
            }
            if (value is decimal dec)
            {
                return new JValue(dec);
            }
            if (value is DateTime dt)
            {
                // The "o" and "c" formats round-trip with the invariant parsing in To.
                return new JValue(dt.ToString("o", CultureInfo.InvariantCulture));
            }
            if (value is DateTimeOffset dto)
            {
                return new JValue(dto.ToString("o", CultureInfo.InvariantCulture));
            }
            if (value is TimeSpan ts)
            {
                return new JValue(ts.ToString("c", CultureInfo.InvariantCulture));
            }
            if (value is Guid || value is Version)
            {
                return new JValue(value.ToString());
            }
            if (value is CultureInfo ci)
            {
                return new JValue(ci.Name);
            }
            if (value is Type ty)
            {
                return new JValue(ty.FullName);
            }
            if (value is FileSystemInfo fs)
            {
                return new JValue(fs.FullName);
            }
            // Byte arrays are caught here, before the IEnumerable branch, so only their length is
            // written, not their items.
            if (value is byte[] bytes)
            {
                return new JObject { ["type"] = "System.Byte[]", ["length"] = bytes.Length };
            }

            // A traversable object nested inside other data becomes a pointer.
            var node = wrap?.Invoke(value);
            if (node != null)
            {
                return Reference(node, pathOf);
            }

            string typeName = value.GetType().FullName;
            // The depth check comes before the dictionary and enumerable branches, so a collection
            // at MaxNesting becomes type and text, and the recursion is bounded.
            if (nesting >= MaxNesting)
            {
                return new JObject { ["type"] = typeName, ["text"] = SafeText(value) };
            }

            // A plain dictionary keeps its keys.
            if (value is IDictionary dict)
            {
                var items = new JObject();
                int i = 0;
                // The cut-off is counted in entries; dict.Count still reports the full size.
                foreach (DictionaryEntry entry in dict)
                {
                    // Keys are converted with the invariant culture. A null key becomes "". Keys
                    // that convert to the same text overwrite each other, so the last one wins.
                    if (i++ >= CollectionItems)
                    {
                        break;
                    }
                    items[Convert.ToString(entry.Key, CultureInfo.InvariantCulture) ?? ""] = ToJson(entry.Value, wrap, pathOf, nesting + 1);
                }
                return Summary(typeName, dict.Count, false, items);
            }

            if (value is IEnumerable enumerable)
            {
                var items = new JArray();
                int i = 0;
                int total = 0;
                bool capped = false;
                foreach (object item in enumerable)
                {
                    if (i < CollectionItems)
                    {
                        items.Add(ToJson(item, wrap, pathOf, nesting + 1));
                    }
                    i++;
                    total = i;
                    // An ICollection already knows its count — stop enumerating at
                    // the first few items; only an unsized stream earns the cap.
                    if (i >= CountCap && !(value is ICollection))
                    {
                        capped = true;
                        break;
                    }
                    if (i >= CollectionItems && value is ICollection)
                    {
                        break;
                    }
                }
                // If the sequence ends before CountCap, total is exact and capped stays false.
                int count = value is ICollection col ? col.Count : total;
                return Summary(typeName, count, capped, items);
            }

            return new JObject { ["type"] = typeName, ["text"] = SafeText(value) };
        }

        /// <summary>
        /// Direction two — the inverse of <see cref="ToJson"/>: a PRIMITIVE JSON
        /// token converts to the declared scalar (an Enum by NAME, not ordinal), an
        /// <c>{"path": "..."}</c> object resolves through <paramref name="resolvePath"/>
        /// to an INSTANCE — null ⇒ null.
        /// </summary>
        /// <param name="types">
        /// What the target declares, most specific first. Empty ⇒ infer from the
        /// token alone.
        /// </param>
        /// <param name="resolvePath">
        /// Walks a path to the instance it names; may return anything — the caller
        /// verifies the kind. Null ⇒ object references are not supported here.
        /// </param>
        public static object FromJson(JToken token, IReadOnlyList<Type> types, Func<string, object> resolvePath, string what)
        {
            token = token ?? JValue.CreateNull();
            var options = (types ?? new Type[0]).Where(t => t != null).ToList();
            // Declaring only object gives no more information than declaring nothing, so both
            // cases infer from the token.
            if (options.Count == 0 || options.All(t => t == typeof(object)))
            {
                return Infer(token, resolvePath, what);
            }

            var problems = new List<string>();
            // Types are tried in the given order and the first one that converts wins. The
            // problems are gathered only to report a failure when every type fails.
            foreach (var t in options)
            {
                try
                {
                    return To(token, t, resolvePath);
                }
                catch (ExplorerException ex)
                {
                    problems.Add(ex.Message);
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException ||
                                           ex is InvalidCastException)
                {
                    problems.Add(Short(t) + ": " + ex.Message);
                }
            }
            throw new ExplorerException(what + ": " + token.ToString(Newtonsoft.Json.Formatting.None) + " does not convert to " +
                string.Join(" or ", options.Select(Short)) + " — " + string.Join("; ", problems.Distinct()));
        }

        /// <summary>
        /// The no-type-to-go-on conversion: the JSON token decides — a number is a
        /// number, text is text, a reference object is an instance.
        /// </summary>
        private static object Infer(JToken token, Func<string, object> resolvePath, string what)
        {
            switch (token.Type)
            {
                case JTokenType.Null:
                    return null;
                case JTokenType.String:
                    return (string)token;
                case JTokenType.Boolean:
                    return (bool)token;
                case JTokenType.Integer:
                    // Ints stay ints; only a genuinely large number is a long.
                    long lng = (long)token;
                    // Integers within int range come back as int, e.g. 5 gives an int and
                    // 3000000000 gives a long. A value outside long range fails on the long cast.
                    return lng < int.MinValue || lng > int.MaxValue ? (object)lng : (int)lng;
                case JTokenType.Float:
                    return (double)token;
                case JTokenType.Object:
                    if (token["path"] != null)
                    {
                        return ResolveObject(token, resolvePath);
                    }
                    // An object without a "path" member falls through to the error below.
                    break;
            }
            throw new ExplorerException(string.Format(
                "{0}: cannot infer a value from {1} (pass a string, number, boolean, null or {{\"path\": \"...\"}}).",
                what, token.Type));
        }

        /// <summary>One conversion to ONE type.</summary>
        private static object To(JToken token, Type t, Func<string, object> resolvePath)
        {
            var u = Nullable.GetUnderlyingType(t);
            if (token.Type == JTokenType.Null)
            {
                // Null is rejected only for a non-nullable value type. References and Nullable<T>
                // accept it.
                if (t.IsValueType && u == null)
                {
                    throw new ExplorerException(Short(t) + " cannot be null");
                }
                return null;
            }
            var b = u ?? t;

            // Enum — BY NAME. A flags enum takes comma-separated names.
            if (b.IsEnum)
            {
                return ToEnum(token, b);
            }
            if (b == typeof(string))
            {
                if (token.Type != JTokenType.String)
                {
                    throw new ExplorerException(Short(b) + " expects a JSON string");
                }
                return (string)token;
            }
            if (b == typeof(bool))
            {
                if (token.Type == JTokenType.Boolean)
                {
                    return (bool)token;
                }
                // The strings "true" and "false" are also accepted, case-insensitively, as
                // bool.TryParse parses them.
                if (token.Type == JTokenType.String && bool.TryParse((string)token, out var parsed))
                {
                    return parsed;
                }
                throw new ExplorerException("Boolean expects true or false");
            }

            // Primitives — JSON numbers convert to the DECLARED type exactly; a
            // fractional number never silently floors into an integer.
            if (IsNumber(b))
            {
                if (token.Type != JTokenType.Integer && token.Type != JTokenType.Float)
                {
                    throw new ExplorerException(Short(b) + " expects a JSON number");
                }
                if (IsInteger(b) && token.Type == JTokenType.Float)
                {
                    double d = (double)token;
                    // An integer type accepts a float only when it is whole, e.g. 3.0 converts to
                    // 3 and 3.5 is rejected, instead of being rounded by ChangeType.
                    if (Math.Floor(d) != d)
                    {
                        throw new ExplorerException(Short(b) + " expects a whole number");
                    }
                }
                // ChangeType still throws OverflowException for values out of range, e.g. 300 into
                // a byte; FromJson counts that as a failure for this type.
                return Convert.ChangeType(((JValue)token).Value, b, CultureInfo.InvariantCulture);
            }

            // Well-known structs — the same round-trippable text ToJson writes.
            if (b == typeof(char))
            {
                return char.Parse(Str(token, b));
            }
            if (b == typeof(DateTime))
            {
                return DateTime.Parse(Str(token, b), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            if (b == typeof(DateTimeOffset))
            {
                return DateTimeOffset.Parse(Str(token, b), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            if (b == typeof(TimeSpan))
            {
                return TimeSpan.Parse(Str(token, b), CultureInfo.InvariantCulture);
            }
            if (b == typeof(Guid))
            {
                return Guid.Parse(Str(token, b));
            }
            if (b == typeof(Version))
            {
                return Version.Parse(Str(token, b));
            }
            if (b == typeof(CultureInfo))
            {
                return CultureInfo.GetCultureInfo(Str(token, b));
            }
            if (b == typeof(FileInfo))
            {
                return new FileInfo(Str(token, b));
            }
            if (b == typeof(DirectoryInfo))
            {
                return new DirectoryInfo(Str(token, b));
            }

            // An exact object — only by reference.
            if (b == typeof(object))
            {
                // A type declared as object inside a list of options falls back to inference from
                // the token.
                return Infer(token, resolvePath, "value");
            }
            if (token.Type == JTokenType.Object && token["path"] != null)
            {
                var value = ResolveObject(token, resolvePath);
                // A resolved null passes as it is. Any other value must be assignable to the
                // declared type.
                if (value != null && !b.IsInstanceOfType(value))
                {
                    throw new ExplorerException(string.Format("{0} is a {1}, not a {2}", token["path"],
                        value.GetType().FullName, b.FullName));
                }
                return value;
            }
            throw new ExplorerException(b.FullName + " is passed as {\"path\": \"<object path>\"}");
        }

        /// <summary>
        /// An object reference: resolves the <c>path</c> member to an instance.
        /// </summary>
        private static object ResolveObject(JToken token, Func<string, object> resolvePath)
        {
            if (resolvePath == null)
            {
                throw new ExplorerException("object references are not supported here");
            }
            var path = token["path"];
            if (path.Type != JTokenType.String)
            {
                throw new ExplorerException("\"path\" must be a string");
            }
            return resolvePath((string)path);
        }

        /// <summary>Enum BY NAME — one name, or comma-separated for a flags enum.</summary>
        private static object ToEnum(JToken token, Type u)
        {
            var names = Enum.GetNames(u);
            if (token.Type != JTokenType.String)
            {
                throw new ExplorerException(Short(u) + " is set by name, one of: " + string.Join(", ", names));
            }
            // Surrounding whitespace on the whole string and on each part is ignored. An empty
            // string yields one empty part, which matches no name.
            var parts = ((string)token).Trim().Split(',').Select(p => p.Trim()).ToList();
            var values = new List<string>();
            foreach (var part in parts)
            {
                var exact = names.FirstOrDefault(n => n == part);
                if (exact == null)
                {
                    // Exact first, then case-insensitive — but only when EXACTLY ONE
                    // name matches: enums can differ by casing alone,
                    // and a silent pick between them would change meaning.
                    var ci = names.Where(n => string.Equals(n, part, StringComparison.OrdinalIgnoreCase)).ToList();
                    exact = ci.Count == 1 ? ci[0] : null;
                }
                if (exact == null)
                {
                    throw new ExplorerException("'" + part + "' is not a " + Short(u) + "; one of: " + string.Join(", ", names));
                }
                values.Add(exact);
            }
            // Several names are checked only after each one is validated, so an unknown name is
            // reported before "takes a single name".
            if (values.Count > 1 && !u.IsDefined(typeof(FlagsAttribute), false))
            {
                throw new ExplorerException(Short(u) + " takes a single name");
            }
            // Only names from GetNames are passed to Enum.Parse, so it sees exactly the casing of
            // the declared names.
            return Enum.Parse(u, string.Join(", ", values));
        }

        private static string Str(JToken token, Type u)
        {
            if (token.Type != JTokenType.String)
            {
                throw new ExplorerException(Short(u) + " expects a JSON string");
            }
            return (string)token;
        }

        private static bool IsInteger(Type t) =>
            t == typeof(sbyte) || t == typeof(byte) || t == typeof(short) || t == typeof(ushort) ||
            t == typeof(int) || t == typeof(uint) || t == typeof(long) || t == typeof(ulong);

        private static bool IsNumber(Type t) => IsInteger(t) || t == typeof(float) || t == typeof(double) || t == typeof(decimal);

        /// <summary>
        /// May STAY a JSON member when nested: primitives, enums, string, decimal,
        /// DateTime, DateTimeOffset, TimeSpan, Guid, Version and CultureInfo.
        /// </summary>
        public static bool IsSimple(Type t)
        {
            if (t == null)
            {
                return false;
            }
            var u = Nullable.GetUnderlyingType(t) ?? t;
            // This lists value types, not what ToJson does. For example, char counts as primitive
            // here and ToJson writes it as text.
            return u.IsPrimitive || u.IsEnum || u == typeof(string) || u == typeof(decimal) ||
                   u == typeof(DateTime) || u == typeof(DateTimeOffset) || u == typeof(TimeSpan) ||
                   u == typeof(Guid) || u == typeof(Version) || u == typeof(CultureInfo);
        }

        /// <summary>
        /// A traversable object as a POINTER: its type, name and path.
        /// </summary>
        public static JObject Reference(IObjectNode node, Func<IObjectNode, string> pathOf)
        {
            var obj = new JObject { ["type"] = node.TypeName };
            if (node.DisplayName != null)
            {
                obj["name"] = node.DisplayName;
            }
            var path = pathOf != null ? pathOf(node) : null;
            if (path != null)
            {
                obj["path"] = path;
            }
            return obj;
        }

        /// <summary>The summary of a collection: its type, count and first members.</summary>
        private static JObject Summary(string type, int count, bool capped, JToken items)
        {
            var obj = new JObject
            {
                ["type"] = type,
                ["count"] = count
            };
            if (capped)
            {
                obj["count_is_at_least"] = true;
            }
            obj["items"] = items;
            return obj;
        }

        /// <summary>The opinion-free text fallback — ToString() may throw on plugin code.</summary>
        private static string SafeText(object value)
        {
            try
            {
                return value.ToString();
            }
            catch (Exception e)
            {
                // Only the exception's type name is written, so one failing value does not abort
                // the whole serialization.
                return "<" + e.GetType().Name + ">";
            }
        }

        /// <summary>
        /// Short display form for a type.
        /// </summary>
        public static string Short(Type t)
        {
            if (t == null)
            {
                return "?";
            }
            var u = Nullable.GetUnderlyingType(t);
            if (u != null)
            {
                return Short(u) + "?";
            }
            // Types in the System namespace are shortened, e.g. Int32 and Int32?; other types keep
            // their full name.
            return t.Namespace == "System" ? t.Name : t.FullName;
        }
    }
}
