using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Siemens.Engineering;
using JalroLin.Scripting;

namespace JalroLin.Core.Scripting
{
    /// <summary>
    /// Executes a compiled <c>Script.Run(ctx)</c> and turns whatever it produced into something that can cross the MCP protocol.
    /// </summary>
    public static class ScriptRunner
    {
        /// <summary>How long the agent's engine call waits, in minutes.</summary>
        public const int AgentEngineCallMinutes = 45;
        /// <summary>A value this large goes back as <c>json_head</c> instead.</summary>
        public const int MaxValueChars = 1024 * 1024;
        /// <summary>Value nesting. The writer counts pushes itself.</summary>
        public const int MaxDepth = 32;
        /// <summary>Log lines returned.</summary>
        public const int MaxLogLines = 2000;
        /// <summary>Items serialised out of one collection of Openness objects.</summary>
        public const int MaxCompositionItems = 5000;

        /// <summary>
        /// The absolute deadline for one script run of <paramref name="minutes"/>, plus a grace period.
        /// </summary>
        public static TimeSpan SessionLimit(int minutes)
        {
            // sub-minute budgets appear in tests; the grace must not skip past the deadline.
            int grace = minutes <= 42 ? Math.Max(2, Math.Min(10, AgentEngineCallMinutes - 1 - minutes)) : 10;
            // Examples: 10 minutes gets the full 10-minute grace (limit 20); 40 minutes gets
            // max(2, min(10, 4)) = 4 (limit 44); 42 gets max(2, 2) = 2 (limit 44); above 42 the
            // grace is back to 10.
            return TimeSpan.FromMinutes((double)(minutes + grace));
        }

        /// <summary>
        /// The entry point: the single public static method named Run taking a <see cref="ScriptContext"/>
        /// on the one top-level class named Script.
        /// </summary>
        public static MethodInfo FindEntryPoint(Assembly asm)
        {
            if (asm == null) throw new ArgumentNullException(nameof(asm));

            // Check the whole assembly before choosing the conventional Script class.
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException rtle)
            {
                // A partly loadable assembly still yields the types that did load, so the Script
                // check runs on those instead of failing outright.
                types = rtle.Types.Where(t => t != null).ToArray();
            }

            // Only top-level types count, so a nested helper named Script neither satisfies nor
            // duplicates the entry class.
            var scripts = types.Where(t => t.Name == "Script" && !t.IsNested).ToList();
            if (scripts.Count == 0)
                throw new InvalidOperationException("The script has no class named 'Script'. Declare: public static class Script { public static object Run(ScriptContext ctx) { ... } }");
            if (scripts.Count > 1)
                throw new InvalidOperationException($"The script declares {scripts.Count} classes named 'Script' ({string.Join(", ", scripts.Select(t => t.FullName))}); keep one.");

            // Overloads with other parameters, and open generic Run methods, are skipped because
            // reflection could not call them with one ScriptContext.
            var run = scripts[0].GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "Run"
                                     && m.GetParameters().Length == 1
                                     && m.GetParameters()[0].ParameterType == typeof(ScriptContext)
                                     && !m.ContainsGenericParameters);
            if (run == null)
                throw new InvalidOperationException($"'{scripts[0].FullName}' has no public static Run(ScriptContext ctx).");
            return run;
        }

        /// <summary>Invoke Run and return whatever it produced, unserialised.</summary>
        public static object Invoke(MethodInfo entry, ScriptContext ctx)
        {
            // Reflection wraps whatever the script raises; rethrow the inner exception with its own stack.
            try { return entry.Invoke(null, new object[] { ctx }); }
            catch (TargetInvocationException tie) when (tie.InnerException != null)
            {
                // Capture().Throw() always throws; the bare throw only satisfies the compiler that
                // every path leaves the catch.
                ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
                throw;
            }
        }

        /// <summary>Run, fold whatever came back or whatever was raised into <paramref name="result"/>, flush the log, and say whether it succeeded.</summary>
        public static bool Execute(MethodInfo entry, ScriptContext ctx, ScriptResult result)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                object raw = Invoke(entry, ctx);
                string note;
                // Serialisation happens inside the try, so a failure while converting the value is
                // reported like a script failure and Ok stays false.
                result.Value = Serialize(raw, out note);
                if (note != null) ctx.Log("NOTE: " + note);
                result.Ok = true;
            }
            catch (Exception ex) { Fail(result, ex); }
            finally
            {
                sw.Stop();
                // Adds to any Seconds already on the result rather than replacing them, so time
                // spent before Execute still counts.
                result.Seconds = Math.Round(result.Seconds + sw.Elapsed.TotalSeconds, 3);
                // The log is copied in finally, so lines written before a failure still reach the
                // caller.
                CopyLog(ctx, result);
            }
            return result.Ok;
        }

        /// <summary>Record ex as the failure, unwrapped down to the exception that matters.</summary>
        public static void Fail(ScriptResult result, Exception ex)
        {
            Exception inner = Unwrap(ex);
            result.Ok = false;
            result.Value = null;
            result.Error = inner.Message;
            result.ErrorType = inner.GetType().Name;
            // The inner message is appended only when it adds something; an identical message
            // would just repeat.
            if (inner.InnerException != null && inner.InnerException.Message != inner.Message)
                result.Error += " (" + inner.InnerException.Message + ")";
        }

        /// <summary>Peel reflection/aggregation wrappers down to the exception that matters.</summary>
        private static Exception Unwrap(Exception ex)
        {
            Exception e = ex;
            // Loops so nested wrappers, for example an AggregateException around a
            // TargetInvocationException, are all peeled; a wrapper with no inner exception is kept
            // as is.
            while ((e is TargetInvocationException || e is AggregateException) && e.InnerException != null)
                e = e.InnerException;
            return e;
        }

        /// <summary>Fold the captured log into the result, capped.</summary>
        public static void CopyLog(ScriptContext ctx, ScriptResult result)
        {
            // Copy once, so the count and the returned lines agree.
            var captured = ctx.Lines.ToList();
            // Example: 2500 captured lines return the first 2000 plus one marker line reporting
            // 500 more.
            result.Log = captured.Take(MaxLogLines).ToList();
            if (captured.Count > MaxLogLines)
                result.Log.Add($"…({captured.Count - MaxLogLines} more log line(s) not returned)");
        }

        /// <summary>
        /// Turn a Run return value into something protocol-safe. The writer caps characters, the converter caps
        /// each collection of Openness objects, and the depth guard stops a deep chain.
        /// </summary>
        public static JToken Serialize(object value, out string note)
        {
            note = null;
            if (value == null) return JValue.CreateNull();

            // Already JSON: return it as-is when it fits under the cap.
            if (value is JToken jt && jt.ToString(Formatting.None).Length <= MaxValueChars)
                return jt;

            var serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                MaxDepth = MaxDepth,
                Converters = { new OpennessObjectConverter(), new StringEnumConverter() },
                // The size and depth limits must propagate; any other member error is skipped.
                Error = (s, e) =>
                {
                    // Leaving these two unhandled lets them leave Serialize and reach the catch
                    // filters below; marking them handled would skip the member and keep writing.
                    if (e.ErrorContext.Error is CappedWriter.LimitReachedException || e.ErrorContext.Error is DepthLimitException) return;
                    e.ErrorContext.Handled = true;
                },
            });

            // Cap the text itself, while it is being written.
            var capped = new CappedWriter(MaxValueChars);
            try
            {
                using (var jw = new DepthLimitedWriter(capped, MaxDepth))
                    serializer.Serialize(jw, value);
            }
            catch (Exception ex) when (Find<CappedWriter.LimitReachedException>(ex) != null)
            {
                // With the 1 MiB cap the note reads 1024 KiB.
                note = $"the return value is larger than {MaxValueChars / 1024} KiB of JSON and was cut; return less (filter, or page with ctx.Args).";
                return new JObject
                {
                    ["$truncated"] = note,
                    // A cut head: not valid JSON on its own.
                    ["json_head"] = capped.ToString(),
                };
            }
            catch (Exception ex) when (Find<DepthLimitException>(ex) != null)
            {
                note = $"the return value nests deeper than {MaxDepth} levels and was dropped; return a flatter object.";
                return new JObject { ["$truncated"] = note };
            }

            // The text is re-read so the result is a JToken tree. Dates are kept as strings so
            // they are not reinterpreted, and the reader's depth is set a little above the
            // writer's so text the writer accepted is never rejected here.
            using (var r = new JsonTextReader(new StringReader(capped.ToString())) { DateParseHandling = DateParseHandling.None, MaxDepth = MaxDepth + 2 })
                return JToken.ReadFrom(r);
        }

        private static T Find<T>(Exception ex) where T : Exception
        {
            // Walks the whole InnerException chain, because Json.NET can wrap the limit exceptions
            // before they arrive here.
            for (Exception e = ex; e != null; e = e.InnerException)
                if (e is T t) return t;
            return null;
        }

        /// <summary>
        /// Whether a type belongs to the Openness API. Such objects are summarised by type and name rather than
        /// serialised property by property.
        /// </summary>
        internal static bool IsOpennessType(Type t) =>
            t != null && !t.IsEnum && !t.IsPrimitive && (t.Namespace ?? "").StartsWith("Siemens.Engineering", StringComparison.Ordinal);

        /// <summary>Writes an Openness object as its type name and, when readable, its Name.</summary>
        private sealed class OpennessObjectConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => IsOpennessType(objectType);
            public override bool CanRead => false;
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) =>
                throw new NotSupportedException();

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // A collection of these can be thousands long; write at most MaxCompositionItems of them.
                if (value is System.Collections.IEnumerable seq && !(value is string))
                {
                    writer.WriteStartArray();
                    int written = 0;
                    foreach (var item in seq)
                    {
                        // The post-increment compares the count before this item, so exactly
                        // MaxCompositionItems items are written, then one marker string in place
                        // of the rest.
                        if (written++ == MaxCompositionItems)
                        {
                            writer.WriteValue($"…(cut at {MaxCompositionItems} items)");
                            break;
                        }
                        // Openness items get the summary directly; other items go back through the
                        // serializer, so they still pass through the converters and the depth and
                        // size limits.
                        if (item == null || IsOpennessType(item.GetType())) Summary(writer, item);
                        else serializer.Serialize(writer, item);
                    }
                    writer.WriteEndArray();
                    return;
                }
                Summary(writer, value);
            }

            private static void Summary(JsonWriter writer, object o)
            {
                if (o == null) { writer.WriteNull(); return; }
                writer.WriteStartObject();
                writer.WritePropertyName("$openness");
                writer.WriteValue(o.GetType().FullName);
                string name = null;
                // Reading Name on a live engineering object can throw; any failure just leaves the
                // summary without a name.
                try { name = o.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance)?.GetValue(o) as string; }
                catch { /* stays a type-only summary */ }
                if (name != null) { writer.WritePropertyName("name"); writer.WriteValue(name); }
                writer.WriteEndObject();
            }
        }

        /// <summary>
        /// Bounds nesting by counting opened objects and arrays.
        /// </summary>
        private sealed class DepthLimitedWriter : JsonTextWriter
        {
            private readonly int _max;
            public DepthLimitedWriter(System.IO.TextWriter w, int max) : base(w) { _max = max; }
            public override void WriteStartObject() { Check(); base.WriteStartObject(); }
            public override void WriteStartArray() { Check(); base.WriteStartArray(); }
            private void Check()
            {
                // Top is the current nesting count, checked before the push: with a max of 32, the
                // 33rd nested object or array throws.
                if (Top >= _max) throw new DepthLimitException("value nests deeper than " + _max + " levels");
            }
        }
        /// <summary>
        /// It derives from JsonWriterException so it passes through Json.NET as a writer error, and
        /// the serializer Error callback above re-raises it.
        /// </summary>
        private sealed class DepthLimitException : JsonWriterException { public DepthLimitException(string message) : base(message) { } }

        /// <summary>Throws the moment the serialised value would outgrow the cap.</summary>
        private sealed class CappedWriter : System.IO.StringWriter
        {
            private readonly int _cap;
            public CappedWriter(int cap) : base(new System.Text.StringBuilder(), System.Globalization.CultureInfo.InvariantCulture) { _cap = cap; }
            private void Guard(int adding)
            {
                // The check comes before the append, so the buffer never holds more than the cap
                // and json_head is at most MaxValueChars long.
                if (GetStringBuilder().Length + adding > _cap) throw new LimitReachedException();
            }
            public override void Write(char value) { Guard(1); base.Write(value); }
            public override void Write(string value) { Guard(value?.Length ?? 0); base.Write(value); }
            public override void Write(char[] buffer, int index, int count) { Guard(count); base.Write(buffer, index, count); }
            public sealed class LimitReachedException : Exception
            {
                public LimitReachedException() : base("value too large") { }
            }
        }
    }
}
