using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Simulation
{
    /// <summary>
    /// The reusable PLC test harness: run a SCENARIO, get a PASS/FAIL report.
    /// <para>
    /// Instead of hand-writing a bespoke test per function block, a block ships a
    /// small <c>*.scenarios.json</c> file naming its variables and its
    /// expectations, and the harness drives the PLC through it.
    /// </para>
    /// Scenario schema:
    /// <code>
    /// {
    ///   "defaults":   { "wait_ms": 300, "tolerance": 0.01 },
    ///   "setup":      { "Word[0]": 600 },                 // applied once, before the cases
    ///   "cases": [
    ///     { "name": "temp above MSL raises an alarm, page anchored",
    ///       "set":    { "Temperature": 300.04, "WarningMSL": 50.0 },
    ///       "expect": { "L01": true, "Error": false, "UserArg": 1 } }
    ///   ]
    /// }
    /// </code>
    /// </summary>
    public static class SimHarness
    {
        /// <returns>The per-case results; a failed case is reported there, so this
        /// method does not throw for a failed case</returns>
        public static List<CaseResult> Run(JObject spec, ISimTarget plc, Action<string> log = null)
        {
            if (log == null) log = _ => { };
            var defaults = spec["defaults"] as JObject ?? new JObject();
            // A missing wait_ms defaults to 200 ms and a missing tolerance to 0.0001.
            int waitMs = (int?)defaults["wait_ms"] ?? 200;
            double tol = (double?)defaults["tolerance"] ?? 0.0001;

            if (spec["setup"] is JObject setup)
            {
                // A setup failure is not caught here, so it throws out of Run before any case
                // runs.
                foreach (var kv in setup) plc.Write(kv.Key, kv.Value);
                plc.Wait((int?)spec["setup_wait_ms"] ?? waitMs);
            }

            var results = new List<CaseResult>();
            int i = 0;
            foreach (var cs in (spec["cases"] as JArray ?? new JArray()).OfType<JObject>())
            {
                i++;
                var r = new CaseResult { Name = (string)cs["name"] ?? $"case {i}" };
                try
                {
                    if (cs["set"] is JObject set)
                        foreach (var kv in set) plc.Write(kv.Key, kv.Value);
                    // The wait always runs, even for a case with no "set", so a case that only
                    // reads still gives the PLC time to settle.
                    plc.Wait((int?)cs["wait_ms"] ?? waitMs);
                    double ctol = (double?)cs["tolerance"] ?? tol;

                    if (cs["expect"] is JObject expect)
                    {
                        foreach (var kv in expect)
                        {
                            var actual = plc.Read(kv.Key);
                            r.Observed[kv.Key] = actual;
                            if (!Matches(kv.Value, actual, ctol))
                                r.Failures.Add($"{kv.Key}: expected {Fmt(kv.Value)}, got {Fmt(actual)}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A write or read exception fails only this case. Reads done before the
                    // exception stay in Observed.
                    r.Failures.Add("error: " + ex.Message);
                }
                r.Passed = r.Failures.Count == 0;
                log((r.Passed ? "PASS" : "FAIL") + "  " + r.Name);
                results.Add(r);

                // Stop_on_failure must be literally true; a missing or non-boolean value keeps
                // going through every case.
                if (!r.Passed && (bool?)spec["stop_on_failure"] == true) break;
            }
            return results;
        }

        public static bool Matches(JToken expected, JToken actual, double tolerance)
        {
            // A null actual passes only when null was expected.
            if (actual == null || actual.Type == JTokenType.Null) return expected == null || expected.Type == JTokenType.Null;
            if (expected.Type == JTokenType.Boolean)
            {
                // The PLC reports a bool as TRUE/FALSE or 0/1 depending on the
                // read path; normalise both sides.
                if (actual.Type != JTokenType.Boolean)
                    return actual.Type == JTokenType.Integer && ((long)actual != 0) == (bool)expected;
                return (bool)expected == (bool)actual;
            }
            if (expected.Type == JTokenType.Integer && actual.Type == JTokenType.Integer)
                return (long)expected == (long)actual;
            if (expected.Type == JTokenType.Integer && actual.Type == JTokenType.Boolean)
                return ((long)expected != 0) == (bool)actual;
            // Mixed int and float compare within the tolerance, e.g. 300 against 300.004 passes at
            // 0.01.
            if ((expected.Type == JTokenType.Float || expected.Type == JTokenType.Integer) &&
                (actual.Type == JTokenType.Float || actual.Type == JTokenType.Integer))
                return Math.Abs((double)expected - (double)actual) <= tolerance;
            // A {"min","max"} object checks an inclusive range; either bound can be left out. It
            // applies only to numeric reads.
            if (expected is JObject e && (e["min"] != null || e["max"] != null) &&
                (actual.Type == JTokenType.Float || actual.Type == JTokenType.Integer))
            {
                double v = (double)actual;
                return (e["min"] == null || v >= (double)e["min"])
                    && (e["max"] == null || v <= (double)e["max"]);
            }
            // Everything else compares by exact ordinal text, so a string expectation is
            // case-sensitive.
            return string.Equals(expected.ToString(), actual.ToString(), StringComparison.Ordinal);
        }

        private static string Fmt(JToken t) => t == null ? "null" : t.ToString(Newtonsoft.Json.Formatting.None);

        public static string Report(List<CaseResult> results)
        {
            var sb = new StringBuilder();
            int pass = results.Count(r => r.Passed);
            // An empty result list reports "0/0 case(s) passed.", the same as a full pass.
            sb.AppendLine($"{pass}/{results.Count} case(s) passed" + (pass == results.Count ? "." : " — FAILURES below."));
            foreach (var r in results)
            {
                sb.AppendLine($"  {(r.Passed ? "PASS" : "FAIL")}  {r.Name}");
                foreach (var f in r.Failures) sb.AppendLine("        " + f);
            }
            return sb.ToString();
        }

        public sealed class CaseResult
        {
            public string Name;
            public bool Passed;
            public List<string> Failures = new List<string>();
            public Dictionary<string, JToken> Observed = new Dictionary<string, JToken>();
        }
    }
}
