using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace JalroLin.Core.Capabilities
{
    /// <summary>
    /// Machine-readable what-works registry — <c>jalrolin.capabilities/1</c>, embedded as a resource, and
    /// merged with <c>%LOCALAPPDATA%\JalroLin\selftest\latest-*.json</c> when present. Each entry says what
    /// a capability has been shown to do.
    ///
    /// <para>Statuses are ranked from strongest to weakest evidence: <c>proven · selftest_verified ·
    /// unit_tested · unverified · not_implemented · impossible</c>. A passing selftest can raise an entry's
    /// status to <c>selftest_verified</c>; a failing one marks it as a regression and appends a caveat,
    /// and never removes existing caveats.</para>
    /// </summary>
    public sealed class CapabilityRegistry
    {
        /// <summary>
        /// Reports whose schema field differs from this exact string are rejected by the
        /// constructor, so the embedded resource and any parsed registry must carry it verbatim.
        /// </summary>
        public const string Schema = "jalrolin.capabilities/1";
        public const string ResourceName = "JalroLin.capabilities.json";

        /// <summary>Statuses from strongest to weakest evidence.</summary>
        public static readonly string[] Statuses = { "proven", "selftest_verified", "unit_tested", "unverified",
            "not_implemented", "impossible" };

        public JObject Document { get; }
        public string SelftestSource { get; private set; }
        public List<string> Regressions { get; } = new List<string>();

        public CapabilityRegistry(JObject doc)
        {
            Document = doc ?? throw new ArgumentNullException("doc");
            // The check is ordinal and exact, so a missing schema also throws, with empty quotes
            // in the message.
            if ((string)doc["schema"] != Schema)
            {
                throw new InvalidDataException("Unknown capability schema '" + (string)doc["schema"] + "'.");
            }
        }

        public IEnumerable<JObject> Capabilities
        {
            // A document without a capabilities array yields an empty sequence rather than null,
            // and non-object entries are skipped silently.
            get { return (Document["capabilities"] as JArray ?? new JArray()).OfType<JObject>(); }
        }

        public JObject Find(string id)
        {
            // Returns the first entry with a matching id; later duplicates are never seen, and an
            // unknown id yields null.
            return Capabilities.FirstOrDefault(c => (string)c["id"] == id);
        }

        public static CapabilityRegistry Parse(string json)
        {
            return new CapabilityRegistry(JObject.Parse(json));
        }

        public static CapabilityRegistry LoadEmbedded()
        {
            // A missing resource returns null instead of throwing, so Current can also be null and
            // callers must check it.
            using (Stream stream = typeof(CapabilityRegistry).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                {
                    return null;
                }
                using (var reader = new StreamReader(stream))
                {
                    return Parse(reader.ReadToEnd());
                }
            }
        }

        private static readonly object Gate = new object();
        private static CapabilityRegistry _current;

        /// <summary>
        /// The embedded registry with every persisted selftest report merged on top, in ordinal filename
        /// order. Built once per process and cached; see <see cref="Reset"/> for tests.
        /// </summary>
        public static CapabilityRegistry Current
        {
            get
            {
                // The whole build runs under the lock, so concurrent first readers share one
                // instance and the report files are read once per process.
                lock (Gate)
                {
                    if (_current != null)
                    {
                        return _current;
                    }
                    CapabilityRegistry registry = LoadEmbedded();
                    // Without an embedded registry no selftest is applied; there is nothing to
                    // merge into.
                    if (registry != null)
                    {
                        // Reports apply in ordinal filename order, so a failure in any report adds
                        // its regression and caveat regardless of later passes.
                        foreach (string file in LatestReports())
                        {
                            try
                            {
                                registry.ApplySelftest(JObject.Parse(File.ReadAllText(file)), file);
                            }
                            catch
                            {
                                // a corrupt report is skipped, never fatal — this is only advisory metadata
                            }
                        }
                    }
                    // A null result is cached only as null, so every later call retries the load
                    // until one succeeds.
                    return _current = registry;
                }
            }
        }

        public static void Reset()
        {
            lock (Gate)
            {
                _current = null;
            }
        }

        public static string SelftestDir
        {
            get
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // On machines with no local application data folder the selftest directory is null
                // and no reports are read.
                return string.IsNullOrEmpty(local) ? null : Path.Combine(local, "JalroLin", "selftest");
            }
        }

        private static IEnumerable<string> LatestReports()
        {
            string dir = SelftestDir;
            if (dir == null || !Directory.Exists(dir))
            {
                return Enumerable.Empty<string>();
            }
            // Ordinal ordering keeps the merge order identical across cultures, for example
            // "latest-A.json" before "latest-a.json".
            return Directory.GetFiles(dir, "latest-*.json")
                .OrderBy(f => f, StringComparer.Ordinal);
        }

        public void ApplySelftest(JObject report, string source = null)
        {
            if (report == null)
            {
                return;
            }

            var passed = new HashSet<string>(StringComparer.Ordinal);
            var failure = new Dictionary<string, string>(StringComparer.Ordinal);
            // Steps without a capabilities array, or a report without steps, contribute nothing.
            foreach (JObject step in (report["steps"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string outcome = (string)step["status"];
                foreach (string cap in (step["capabilities"] as JArray ?? new JArray()).Select(x => (string)x))
                {
                    // Every capability listed by a passing step goes into this set, even if
                    // another step in the same report fails it.
                    if (outcome == "pass")
                    {
                        passed.Add(cap);
                    }
                    else if (outcome == "fail" && !failure.ContainsKey(cap))
                    {
                        failure[cap] = (string)step["name"] + ": " + (string)step["detail"];
                    }
                }
            }

            string flavour = (string)report["flavour"] ?? "?";
            foreach (JObject cap in Capabilities)
            {
                string id = (string)cap["id"];
                string detail;
                // A failure takes precedence over a pass in the same report, and the loop skips
                // the status upgrade for it.
                if (failure.TryGetValue(id, out detail))
                {
                    Regressions.Add(id);
                    cap["regression"] = true;
                    // Existing caveats are appended to, never replaced; a non-array caveats value
                    // is overwritten with a fresh array.
                    JArray caveats = cap["caveats"] as JArray;
                    if (caveats == null)
                    {
                        cap["caveats"] = caveats = new JArray();
                    }
                    caveats.Add("Selftest " + flavour + " FAILED on this machine — " + detail);
                    continue;
                }
                // Proven and impossible are never changed by a pass, so a selftest cannot lower
                // the strongest status or revive an impossible one.
                if (passed.Contains(id) && (string)cap["status"] != "proven" && (string)cap["status"] != "impossible")
                {
                    cap["status"] = "selftest_verified";
                    // The note is appended on each applied report; with an empty prior evidence
                    // the leading space is trimmed on the next line.
                    cap["evidence"] = (string)cap["evidence"] + " Selftest " + flavour + " passed on this machine ("
                                      + (string)report["finished"] + ").";
                    cap["evidence"] = ((string)cap["evidence"]).Trim();
                }
            }

            // A null source keeps the previous source, so the last report that named a file wins.
            SelftestSource = source ?? SelftestSource;
        }

        /// <summary>0 (strongest) … <see cref="Statuses"/>.Length (unknown).</summary>
        public static int Rank(string status)
        {
            // Any status outside the list, including null, ranks as Statuses.Length, which is 6,
            // weaker than every known status.
            int i = Array.IndexOf(Statuses, status);
            return i >= 0 ? i : Statuses.Length;
        }

        /// <summary>
        /// The weakest status any capability touching <paramref name="tool"/> has. A tool listed under
        /// a capability that a selftest marked as a regression is reported as <c>regression</c>, whatever
        /// its build-time status says.
        /// </summary>
        public string StatusForTool(string tool)
        {
            string best = null;
            foreach (JObject cap in Capabilities)
            {
                // Tools are matched by exact ordinal string equality.
                bool listed = (cap["tools"] as JArray ?? new JArray()).Any(t => (string)t == tool);
                if (!listed)
                {
                    continue;
                }
                // A missing regression flag counts as false, so only an entry a failing selftest
                // marked overrides its status.
                string status = ((bool?)cap["regression"] ?? false) ? "regression" : (string)cap["status"];
                if (status == "regression")
                {
                    // A regression ends the scan at once because nothing can be weaker.
                    return status;
                }
                // A higher rank is weaker evidence, so this keeps the weakest status; for example
                // unit_tested (2) replaces selftest_verified (1).
                if (best == null || Rank(status) > Rank(best))
                {
                    best = status;
                }
            }
            // Null when no capability lists the tool.
            return best;
        }

        /// <summary>
        /// One short caveat line for a tool description or instruction, so an agent sees how much each
        /// tool has actually been proven before trusting it. An unknown tool yields "".
        /// </summary>
        public string StatusLine(string tool)
        {
            string status = StatusForTool(tool);
            switch (status)
            {
            // Unknown tools and fully proven tools both get no caveat.
            case null:
            case "proven":
                return "";
            case "regression":
                return " [Status: REGRESSION — the last live selftest failed this; see jalrolin://capabilities.]";
            case "selftest_verified":
                return " [Status: selftest-verified on this machine.]";
            case "unit_tested":
                return " [Status: unit-tested; not yet proven on a live TIA project.]";
            case "unverified":
                return " [Status: UNVERIFIED — never run against TIA Portal; prefer a dry run and confirm results.]";
            // Not_implemented, impossible and any unlisted status are printed as their raw text.
            default:
                return " [Status: " + status + ".]";
            }
        }
    }
}
