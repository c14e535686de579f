using System.Diagnostics;
using Jint;
using Jint.Native;
using Jint.Native.Function;
using Jint.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;
using CJ = JalroLin.Core.Serialization.CacheJson;

namespace JalroLin.Agent.CacheQuery;

/// <summary>
/// The cache_query script sandbox.
///
/// The contract is an index query language: the agent writes a short script that
/// walks the index the way a developer walks TIA Portal, and only that script's
/// return value enters its context. No file, network or process access exists --
/// the engine is built with nothing but these limits and the tia object.
///
/// The limits, each answering a different worry:
///   · statements and recursion stop an infinite loop, but count no wall time;
///   · result size keeps a successful script from flooding the context;
///   · the wall-clock budget covers time spent inside index calls, which the
///     constraints cannot see;
///   · total allocation closes the remaining hole: a script can allocate a lot
///     in few statements and little time, so neither of those stops it;
///   · array length and string length bound what a single builtin may build.
/// </summary>
internal static class CacheQueryRunner
{
    /// <summary>
    /// Net allocation ceiling for the script's own work: bytes the index layer allocates inside
    /// Dispatch are subtracted first, so a large tia.* result does not count against it.
    /// </summary>
    internal const long ScriptMemoryBytes = 64L * 1024 * 1024;
    internal const int MaxStatements = 10_000_000;
    internal const int MaxRecursion = 256;
    internal const int MaxResultChars = 1_000_000;
    internal const int MaxLogLines = 200;
    /// <summary>
    /// Applied through Jint's MaxArraySize, so one builtin cannot create an array longer than this
    /// even within a single statement.
    /// </summary>
    internal const uint MaxArrayLength = 5_000_000;
    /// <summary>
    /// Ceiling enforced by the Limits prelude on repeat, padStart, padEnd, join and JSON.stringify.
    /// Strings are UTF-16, so a string at this length is about 32 MB, which still fits under
    /// ScriptMemoryBytes.
    /// </summary>
    internal const int MaxStringChars = 16_000_000;

    /// <summary>
    /// Bounds what one script may build, ahead of time.
    ///
    /// The memory budget samples the thread allocation counter from Jint's
    /// constraint hook, which runs once per statement and once per recursion
    /// level -- a builtin that makes one huge allocation and then returns
    /// trips neither, and by then the process is gone. A string that cannot be
    /// built below the ceiling has nothing to police afterwards.
    ///
    /// JSON.stringify never calls host code, so the script's own prototype is
    /// the only place to intercept it. It costs a second pass over the value;
    /// that is the price of stopping a string that would kill the process by
    /// being built.
    ///
    /// Everything that can manufacture a big string is covered: repeat,
    /// join, padStart/padEnd, and JSON.stringify. A script that makes a string
    /// another way must produce its result, which is measured on the way out.
    /// </summary>
    private const string Limits = @"
'use strict';
(function () {
  var MAX = __maxString;
  var repeat = String.prototype.repeat, padStart = String.prototype.padStart, padEnd = String.prototype.padEnd;
  var join = Array.prototype.join, stringify = JSON.stringify;
  function tooLong(n, what) { throw new RangeError(what + ' would build a string of ' + n + ' characters; cache_query allows ' + MAX + ' — filter, count or slice instead'); }
  function def(o, k, f) { Object.defineProperty(o, k, { value: f, writable: false, configurable: false, enumerable: false }); }
  def(String.prototype, 'repeat', function (count) {
    var s = String(this), c = Math.floor(Number(count)) || 0;
    if (c > 0 && s.length * c > MAX) tooLong(s.length * c, 'repeat');
    return repeat.call(s, count);
  });
  def(String.prototype, 'padStart', function (n, fill) { if (Number(n) > MAX) tooLong(Number(n), 'padStart'); return padStart.call(String(this), n, fill); });
  def(String.prototype, 'padEnd', function (n, fill) { if (Number(n) > MAX) tooLong(Number(n), 'padEnd'); return padEnd.call(String(this), n, fill); });
  def(Array.prototype, 'join', function (sep) {
    var o = Object(this), len = o.length >>> 0, s = sep === undefined ? ',' : String(sep);
    var total = len > 0 ? s.length * (len - 1) : 0;
    if (total > MAX) tooLong(total, 'join');
    var parts = [];
    for (var i = 0; i < len; i++) {
      var v = o[i], p = (v === undefined || v === null) ? '' : String(v);
      total += p.length;
      if (total > MAX) tooLong(total, 'join');
      parts.push(p);
    }
    return join.call(parts, s);
  });
  var special = /[\u0000-\u001f""\\\ud800-\udfff]/g;
  function str(s) { return s.search(special) < 0 ? s.length + 2 : s.length + 5 * (s.length - s.replace(special, '').length) + 2; }
  function size(v, budget, depth, calls) {
    if (v === null || v === undefined) return 4;
    var t = typeof v;
    if (t === 'string') return str(v);
    if (t === 'number' || t === 'boolean' || t === 'bigint') return 24;
    if (t === 'function' || t === 'symbol') return 0;
    if (typeof v.toJSON === 'function') return calls && depth <= 200 ? size(v.toJSON(''), budget, depth + 1, calls) : 64;
    if (depth > 200) return 2;
    var n = 2;
    if (Array.isArray(v)) {
      for (var i = 0; i < v.length; i++) { n += 1 + size(v[i], budget - n, depth + 1, calls); if (n > budget) return n; }
      return n;
    }
    var keys = Object.keys(v);
    for (var j = 0; j < keys.length; j++) { n += str(keys[j]) + 2 + size(v[keys[j]], budget - n, depth + 1, calls); if (n > budget) return n; }
    return n;
  }
  def(JSON, 'stringify', function (value, replacer, space) {
    var factor = space === undefined || space === null || space === 0 || space === '' ? 1 : 8;
    var n = size(value, MAX / factor, 0, Array.isArray(replacer)) * factor;
    if (n > MAX) tooLong(n, 'JSON.stringify');
    if (Array.isArray(replacer)) return stringify(value, replacer, space);
    var total = 0;
    return stringify(value, function (k, v) {
      if (typeof replacer === 'function') v = replacer.call(this, k, v);
      var c = typeof v === 'string' ? str(v) : v === null || v === undefined ? 4 : typeof v === 'object' ? 2 : 24;
      total += ((Array.isArray(this) ? 1 : str(k) + 2) + c) * factor;
      if (total > MAX) tooLong(total, 'JSON.stringify');
      return v;
    }, space);
  });
})();
";

    /// <summary>
    /// The surface a script sees. It maps calls and results to and from JSON.
    /// Apart from args and log, the only way in or out is the tia object, so
    /// containment is by construction.
    /// </summary>
    private const string Prelude = @"
'use strict';
var __call = function (op, a) { var r = __tia(op, JSON.stringify(a === undefined ? null : a)); return r === null ? null : JSON.parse(r); };
var tia = Object.freeze({
  project: function () { return __call('project'); },
  manifest: function () { return __call('manifest'); },
  blocks: function (filter) { return __call('blocks', filter || null); },
  block: function (name) { return __call('block', { name: name }); },
  record: function (id) { return __call('record', { id: id }); },
  tags: function (filter) { return __call('tags', filter || null); },
  constants: function (filter) { return __call('constants', filter || null); },
  edges: function (filter) { return __call('edges', filter || null); },
  whoWrites: function (symbol, exact) { return __call('whoWrites', { symbol: symbol, exact: !!exact }); },
  whoReads: function (symbol, exact) { return __call('whoReads', { symbol: symbol, exact: !!exact }); },
  callers: function (block) { return __call('callers', { block: block }); },
  calls: function (block) { return __call('calls', { block: block }); },
  unreachable: function () { return __call('unreachable'); },
  search: function (text, limit) { return __call('search', { text: text, limit: limit || 50 }); },
  screens: function (device) { return __call('screens', { device: device || null }); },
  screen: function (name) { return __call('screen', { name: name }); },
  hmiTags: function (filter) { return __call('hmiTags', { filter: filter || null }); },
  hmi: function (type, device) { return __call('hmi', { type: type || null, device: device || null }); }
});
var args = Object.freeze(JSON.parse(__args));
var log = function () { __log(Array.prototype.map.call(arguments, function (x) { return typeof x === 'string' ? x : JSON.stringify(x); }).join(' ')); };
var console = Object.freeze({ log: log });
var __result = function (v) { return v === undefined ? null : JSON.stringify(v); };
";

    /// <summary>
    /// Script time excludes time spent inside tia.* calls, while WallClock counts everything. A
    /// script that spends 25 s in index calls and 1 s of its own passes both; 6 s of its own fails
    /// at once.
    /// </summary>
    internal static readonly TimeSpan ScriptTime = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan WallClock = TimeSpan.FromSeconds(30);

    internal static CacheQueryResult Run(TorvenexIndex index, string code, JObject args, CancellationToken ct = default)
    {
        // Started before the argument checks, so Seconds is set on the early-error returns too.
        var sw = Stopwatch.StartNew();
        var r = new CacheQueryResult();
        if (index == null) { r.Error = "No scanned cache is loaded."; return r; }
        if (string.IsNullOrWhiteSpace(code)) { r.Error = "No code."; return r; }

        // The log is the result's own list, so lines logged before a failure still come back with
        // the error.
        var api = new HostApi(index, r.Log);
        // The budget's clock and allocation baseline start here, so engine construction and both
        // preludes count against the limits.
        var budget = new Budget(api, ct);
        var engine = new Engine(o =>
        {
            o.Strict(true)
                .DisableStringCompilation(true)
                .MaxStatements(MaxStatements)
                .LimitRecursion(MaxRecursion)
                .Constraint(budget);
            o.Constraints.MaxArraySize = MaxArrayLength;
        });
        try
        {
            // The order matters. __maxString must exist before Limits runs, because Limits reads
            // it. Limits must run before any script code, because its replacements are
            // non-writable and non-configurable, so a script cannot put the originals back.
            engine.SetValue("__tia", (Func<string, string, string>)api.Dispatch);
            engine.SetValue("__log", (Action<string>)api.Log);
            engine.SetValue("__args", (args ?? new JObject()).ToString(Formatting.None));
            engine.SetValue("__maxString", MaxStringChars);
            engine.Execute(Limits, "limits");
            engine.Execute(Prelude, "prelude");

            // A script either defines run, which is called with the frozen args, or ends with an
            // expression whose value is the result.
            var program = engine.Evaluate(code, "query.js");
            JsValue value;
            if (engine.GetValue("run") is Function)
                value = engine.Invoke("run", engine.GetValue("args")); // run(args)
            else
                value = program;                                       // the script's own value
            // __result goes through the guarded JSON.stringify, so the result string is already
            // capped at MaxStringChars before the smaller MaxResultChars check below.
            var json = engine.Invoke("__result", value);
            if (json.IsNull() || json.IsUndefined())
                r.Value = JValue.CreateNull();
            else
            {
                var text = json.AsString();
                // A result of 1,000,001 characters fails here even though the script itself
                // finished.
                if (text.Length > MaxResultChars)
                    throw new CacheQueryLimitException($"result too large ({text.Length:N0} characters, limit {MaxResultChars:N0}) — return a summary: filter, count or slice it");
                r.Value = CJ.ParseToken(text);
            }
            r.Ok = true;
        }
        catch (CacheQueryLimitException e) { r.Error = "limit: " + e.Message; }
        catch (JavaScriptException e) { r.Error = "JavaScript error: " + e.Message + Where(e); }
        catch (OperationCanceledException) { r.Error = "cancelled"; }
        catch (Exception e) { r.Error = Describe(e); }
        // The catch blocks swallow every exception, so this line runs on every path after the
        // early returns.
        r.Seconds = sw.Elapsed.TotalSeconds;
        return r;
    }

    internal static JObject RunJson(TorvenexIndex index, string code, JObject args) => Run(index, code, args).ToJson();

    private static string Where(JavaScriptException ex)
    {
        var l = ex.Location;
        // Line 0 means Jint gave no position. The column is shown one-based.
        return l.Start.Line > 0 ? $" (line {l.Start.Line}, column {l.Start.Column + 1})" : "";
    }

    /// <summary>
    /// Exceptions are matched by type name, so a type with any other name falls to the generic
    /// message.
    /// </summary>
    private static string Describe(Exception ex) => ex.GetType().Name switch
    {
        "StatementsCountOverflowException" => $"limit: more than {MaxStatements:N0} statements executed",
        "RecursionDepthOverflowException" => $"limit: recursion deeper than {MaxRecursion}",
        "MemoryLimitExceededException" => $"limit: {ex.Message}",
        "ParseErrorException" or "SyntaxErrorException" => $"syntax error: {ex.Message}",
        _ => $"{ex.GetType().Name}: {ex.Message}"
    };

    private sealed class CacheQueryLimitException : Exception
    {
        public CacheQueryLimitException(string message) : base(message) { }
    }

    /// <summary>
    /// The wall clock catches a script that burns time without burning
    /// statements: a single call into the index can be one statement but
    /// seconds of work, and the statement count cannot see it.
    /// </summary>
    private sealed class Budget : Constraint
    {
        private readonly HostApi _api;
        private readonly CancellationToken _ct;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly long _startBytes = GC.GetAllocatedBytesForCurrentThread();
        public Budget(HostApi api, CancellationToken ct) { _api = api; _ct = ct; }

        public override void Check()
        {
            // Checked once per statement and recursion step, so cancellation is noticed between
            // statements but not during a single index call.
            _ct.ThrowIfCancellationRequested();
            var elapsed = _clock.Elapsed;
            if (elapsed > WallClock) throw new CacheQueryLimitException($"wall clock over {WallClock.TotalSeconds:0} s");
            // Time spent inside tia.* calls is not the script's own; what remains
            // is checked against the script budget.
            if (elapsed - _api.HostTime > ScriptTime) throw new CacheQueryLimitException($"script time over {ScriptTime.TotalSeconds:0} s");
            // What the index layer allocated on the script's behalf is refunded to
            // the script; what the script builds from those results is still
            // measured here and on the way out.
            var used = GC.GetAllocatedBytesForCurrentThread() - _startBytes - _api.HostBytes;
            // For example, a script that allocates 70 MB of its own while its tia.* calls allocate
            // 200 MB fails here; the 200 MB is refunded.
            if (used > ScriptMemoryBytes) throw new CacheQueryLimitException($"script allocated over {ScriptMemoryBytes / 1024 / 1024} MB");
        }

        /// <summary>
        /// Left empty so the clock and byte baseline keep accumulating across Limits, Prelude, the
        /// script and run(), instead of restarting for each execution.
        /// </summary>
        public override void Reset() { }
    }

    // ------------------------------------------------------------------

    /// <summary>What a script may read, and nothing else: result rows only.</summary>
    private sealed class HostApi
    {
        private readonly TorvenexIndex _ix;
        private readonly List<string> _log;
        private List<JObject> _edges;
        private readonly Stopwatch _host = new();

        public HostApi(TorvenexIndex index, List<string> log) { _ix = index; _log = log; }

        /// <summary>
        /// Time spent inside index calls. The stopwatch stops whenever control
        /// returns to the script, so what is left over is script computation.
        /// </summary>
        public TimeSpan HostTime => _host.Elapsed;

        /// <summary>Bytes the index layer built while the script waited. Refundable.</summary>
        public long HostBytes { get; private set; }

        public void Log(string line)
        {
            // Keeps 200 lines, adds one marker as the 201st entry, and silently drops everything
            // after it, because the count is then past MaxLogLines.
            if (_log.Count < MaxLogLines) _log.Add(line ?? "");
            else if (_log.Count == MaxLogLines) _log.Add($"[log cut at {MaxLogLines} lines]");
        }

        public string Dispatch(string op, string argJson)
        {
            // Taken before the argument parse, so parsing the arguments and serializing the reply
            // are both refunded to the script. The JSON.parse of the reply inside the script is
            // not refunded.
            var before = GC.GetAllocatedBytesForCurrentThread();
            _host.Start();
            try
            {
                // A missing argument, a null argument or a non-object argument all become an empty
                // object, which means no filter.
                var a = string.IsNullOrEmpty(argJson) || argJson == "null"
                    ? new JObject()
                    : CJ.ParseToken(argJson) as JObject ?? new JObject();
                var r = Call(op, a);
                // A null reply is returned as null, and the prelude then hands the script null
                // without calling JSON.parse.
                return r == null || r.Type == JTokenType.Null ? null : r.ToString(Formatting.None);
            }
            finally
            {
                _host.Stop();
                HostBytes += GC.GetAllocatedBytesForCurrentThread() - before;
            }
        }

        /// <summary>
        /// Rows are deep-cloned before they go out, so nothing built for the reply is attached to
        /// the index's own tokens. An unknown op throws, and the error reaches the script.
        /// </summary>
        private JToken Call(string op, JObject a) => op switch
        {
            "project" => _ix.Project?.DeepClone(),
            "manifest" => new JArray(_ix.Manifest.Select(r => r.DeepClone())),
            "blocks" => new JArray(BlockRows(a).Select(r => r.DeepClone())),
            "block" => _ix.GetBlock(S(a, "name"))?.DeepClone(),
            "record" => Record(a),
            "tags" => new JArray(TagRows("tags", a)),
            "constants" => new JArray(TagRows("constants", a)),
            "edges" => new JArray(Edges().Where(e => Match(e, a)).Select(e => e.DeepClone())),
            "whoWrites" => Sites(S(a, "symbol"), "write", (bool?)a["exact"] == true),
            "whoReads" => Sites(S(a, "symbol"), "read", (bool?)a["exact"] == true),
            "callers" => new JArray(_ix.WhoCalls(S(a, "block")).Select(r => r.DeepClone())),
            "calls" => new JArray(_ix.Calls(S(a, "block")).Select(r => r.DeepClone())),
            "unreachable" => new JArray(_ix.UnreachableBlocks().Cast<object>().ToArray()),
            "search" => new JArray(_ix.Search(S(a, "text"), Math.Max(1, Math.Min(500, (int?)a["limit"] ?? 50))).Select(r => r.DeepClone())),
            "screens" => new JArray(_ix.ListScreens(S(a, "device")).Select(r => r.DeepClone())),
            "screen" => _ix.GetScreen(S(a, "name"))?.DeepClone(),
            "hmiTags" => new JArray(_ix.HmiTagMap(S(a, "filter")).Select(r => r.DeepClone())),
            "hmi" => new JArray(HmiRows(S(a, "type"), S(a, "device")).Select(r => r.DeepClone())),
            _ => throw new ArgumentException($"tia: unknown call '{op}'"),
        };

        /// <summary>
        /// A value that is not a string counts as absent. For example, { plc: 3 } filters nothing.
        /// </summary>
        private static string S(JObject a, string key) => a[key]?.Type == JTokenType.String ? (string)a[key] : null;

        private JObject Record(JObject a)
        {
            var id = S(a, "id");
            // Ids are compared case-insensitively and the first match wins.
            var rec = _ix.Manifest.FirstOrDefault(r => string.Equals((string)r["id"], id, StringComparison.OrdinalIgnoreCase));
            return rec == null ? null : _ix.LoadRecord(rec)?.DeepClone() as JObject;
        }

        private IEnumerable<JObject> HmiRows(string type, string device)
            => _ix.Manifest.Where(r => (string)r["kind"] == "hmi"
                && (type == null || Eq((string)r["type"], type))
                && (device == null || Eq((string)r["plc"], device)));

        private static bool Eq(string x, string y) => x != null && y != null && x.Equals(y, StringComparison.OrdinalIgnoreCase);
        private static bool Has(string x, string part) => x != null && part != null && x.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        private IEnumerable<JObject> BlockRows(JObject f)
        {
            var type = S(f, "type");
            // Accepts either key as a filter; lang takes precedence.
            var lang = S(f, "lang") ?? S(f, "language");
            var plc = S(f, "plc");
            var name = S(f, "name");
            // HMI rows are excluded here; they are reached only through HmiRows. The name filter
            // is a case-insensitive substring match, and the other filters are exact matches.
            return _ix.Manifest.Where(r => (string)r["kind"] != "hmi"
                && (type == null || Eq((string)r["type"], type))
                && (lang == null || Eq((string)r["lang"], lang))
                && (plc == null || Eq((string)r["plc"], plc))
                && (name == null || Has((string)r["name"], name)));
        }

        private IEnumerable<JObject> TagRows(string field, JObject f)
        {
            var table = S(f, "table");
            var name = S(f, "name");
            // The raw plc value is passed through, so a non-string plc falls back to every PLC
            // through S.
            foreach (var row in BlockRows(new JObject { ["type"] = "PlcTagTable", ["plc"] = f["plc"] }))
            {
                if (table != null && !Eq((string)row["name"], table)) continue;
                if (_ix.LoadRecord(row)?[field] is not JArray rows) continue;
                foreach (var t in rows.OfType<JObject>())
                {
                    if (name != null && !Has((string)t["name"], name)) continue;
                    // Cloned before table and plc are added, so the loaded record stays unchanged.
                    var c = (JObject)t.DeepClone();
                    c["table"] = row["name"];
                    c["plc"] = row["plc"];
                    yield return c;
                }
            }
        }

        private List<JObject> Edges()
        {
            // Built once per run, because HostApi lives for one Run. The first edges() call loads
            // every non-table record, and its cost counts as host time and bytes.
            if (_edges != null) return _edges;
            _edges = new List<JObject>();
            foreach (var row in BlockRows(new JObject()))
            {
                var type = (string)row["type"];
                if (type == "PlcTagTable") continue;
                var r = _ix.LoadRecord(row);
                if (r == null) continue;
                var nets = (r["networks"] as JArray ?? new JArray()).OfType<JObject>().ToList();
                _edges.Add(new JObject
                {
                    ["id"] = row["id"],
                    ["name"] = row["name"],
                    ["plc"] = row["plc"],
                    ["type"] = type,
                    ["lang"] = row["lang"],
                    ["fidelity"] = row["fidelity"],
                    ["networks"] = nets.Count,
                    ["scl_chars"] = nets.Sum(n => ((string)n["scl"] ?? "").Length),
                    ["members"] = CountMembers(r["interface"] as JArray),
                    ["writes"] = r["writes"]?.DeepClone() ?? new JArray(),
                    ["reads"] = r["reads"]?.DeepClone() ?? new JArray(),
                    ["calls"] = new JArray((r["calls"] as JArray ?? new JArray()).OfType<JObject>()
                        .Select(c => (string)c["target"]).Where(t => t != null).ToArray()),
                    ["uses_types"] = r["uses_types"]?.DeepClone() ?? new JArray(),
                });
            }
            return _edges;
        }

        /// <summary>
        /// Uses an explicit stack, so deep nesting cannot overflow the call stack. Every member at
        /// every level is counted: a section with 2 members, one of which has 3 children, gives 5.
        /// </summary>
        private static int CountMembers(JArray sections)
        {
            var n = 0;
            var stack = new Stack<JArray>();
            foreach (var s in (sections ?? new JArray()).OfType<JObject>())
                if (s["members"] is JArray m) stack.Push(m);
            while (stack.Count > 0)
                foreach (var m in stack.Pop().OfType<JObject>())
                {
                    n++;
                    if (m["members"] is JArray kids) stack.Push(kids);
                }
            return n;
        }

        /// <summary>
        /// Type and plc must match exactly, ignoring case; name is a substring match.
        /// </summary>
        private static bool Match(JObject e, JObject f)
            => (S(f, "type") == null || Eq((string)e["type"], S(f, "type")))
            && (S(f, "plc") == null || Eq((string)e["plc"], S(f, "plc")))
            && (S(f, "name") == null || Has((string)e["name"], S(f, "name")));

        private JArray Sites(string symbol, string direction, bool exact)
            => new(_ix.FindTagSites(symbol, direction, exact).Select(s => new JObject
            {
                ["block"] = s.BlockName, ["block_id"] = s.BlockId,
                ["network"] = s.Network, ["title"] = s.NetworkTitle,
                ["direction"] = s.Direction, ["confidence"] = s.Confidence,
                ["scl"] = s.Scl,
            }));
    }
}
