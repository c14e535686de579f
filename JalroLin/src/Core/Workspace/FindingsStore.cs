using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Serialization;

namespace JalroLin.Core.Workspace
{
    /// <summary>
    /// Findings accumulate across runs, fixes and agent reviews (spec §8.7, §10). One
    /// store, one JSON document, every writer goes through here, and every write is a
    /// whole-file replace: two runs must be able to interleave without ever leaving a
    /// half-written document behind.
    /// </summary>
    public sealed class FindingsStore
    {
        public const string Schema = "jalrolin.findings/1";

        public string Path { get; }
        public JObject Doc { get; private set; }

        public Func<DateTime> UtcNow = () => DateTime.UtcNow;

        public FindingsStore(string path)
        {
            Path = path;
            Doc = File.Exists(path) ? CacheJson.ParseFile(path) : NewDoc();
        }

        static JObject NewDoc()
        {
            var d = new JObject();
            d["schema"] = Schema;
            d["findings"] = new JArray();
            return d;
        }

        /// <summary>
        /// A document without a findings array gets an empty one added, so Merge and Find also work
        /// on older or hand-made files.
        /// </summary>
        public JArray Items => (JArray)(Doc["findings"] ?? (Doc["findings"] = new JArray()));

        /// <summary>
        /// A fingerprint is what lets a finding found again be recognised as the same
        /// finding. The verdict hangs off it, so it must survive a re-import of the
        /// same source and never depend on where in the list the finding sits.
        /// </summary>
        public static string Fingerprint(string rule, string subject, string key = null)
        {
            // Basis is lower-cased and trimmed, so case changes in rule or subject keep the same
            // fingerprint; a null key joins as empty, so a missing key and an empty key give the
            // same value.
            string basis = (rule + "|" + subject + "|" + key).Trim().ToLowerInvariant();
            using (var sha = SHA1.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(basis));
                // Only the first 8 bytes of the SHA-1 are kept, which gives a 16-hex-character
                // fingerprint.
                return string.Concat(h.Take(8).Select(b => b.ToString("x2")));
            }
        }

        public JObject Find(string fingerprint) =>
            Items.OfType<JObject>().FirstOrDefault(f => (string)f["fingerprint"] == fingerprint);

        /// <summary>
        /// Merges one run into the store. Returns <c>(added, reopened, resolved)</c>.
        ///
        /// A finding the run no longer reports is marked <c>fixed</c> — but only inside
        /// <paramref name="scope"/> when one is given (the diff report covers the
        /// changed slice, and a finding that was never looked at again is not a fixed
        /// finding). A finding whose verdict was <c>fixed</c> and which comes back is
        /// reopened: the check says it is still present, and that outranks a verdict
        /// somebody set on an earlier occurrence.
        /// </summary>
        public (int added, int reopened, int resolved) Merge(
            IEnumerable<JObject> run, string scope = null)
        {
            string now = CacheJson.FormatUtc(UtcNow());
            var seen = new HashSet<string>();
            int added = 0, reopened = 0, resolved = 0;

            foreach (var f in run)
            {
                // A fingerprint supplied by the run wins over the computed one, so importers can
                // keep their own identity for a finding.
                string fp = (string)f["fingerprint"]
                    ?? Fingerprint((string)f["rule"], (string)f["subject"], (string)f["key"]);
                seen.Add(fp);
                var existing = Find(fp);
                if (existing == null)
                {
                    var add = (JObject)f.DeepClone();
                    add["fingerprint"] = fp;
                    add["verdict"] = "open";
                    add["first_seen"] = now;
                    add["last_seen"] = now;
                    if (scope != null) add["scope"] = scope;
                    Items.Add(add);
                    added++;
                }
                else
                {
                    // A new occurrence replaces every reported field except verdict and
                    // first_seen. A verdict of accepted, false_positive or wont_fix therefore
                    // stays as it is; only fixed is reopened.
                    foreach (var p in f.Properties())
                        if (p.Name != "verdict" && p.Name != "first_seen")
                            existing[p.Name] = p.Value.DeepClone();
                    existing["last_seen"] = now;
                    if ((string)existing["verdict"] == "fixed")
                    {
                        existing["verdict"] = "open";
                        reopened++;
                    }
                }
            }

            // This pass runs after the whole run has been added, so findings added in this run are
            // in seen and are never marked fixed.
            foreach (var item in Items.OfType<JObject>())
            {
                if (seen.Contains((string)item["fingerprint"])) continue;
                // Findings stored with no scope never match a given scope, so a scoped run leaves
                // them alone.
                if (scope != null && (string)item["scope"] != scope) continue;
                // Only open findings become fixed; any verdict set by a person is never
                // overwritten here.
                if ((string)item["verdict"] != "open") continue;
                item["verdict"] = "fixed";
                item["fixed_at"] = now;
                resolved++;
            }
            return (added, reopened, resolved);
        }

        /// <summary>
        /// The five verdicts of spec §8.7.
        /// </summary>
        public static readonly string[] Verdicts =
            { "open", "accepted", "false_positive", "wont_fix", "fixed" };

        public JObject SetVerdict(string fingerprint, string verdict, string note = null)
        {
            if (Array.IndexOf(Verdicts, verdict) < 0)
                throw new ArgumentException("verdict must be one of " + string.Join(", ", Verdicts) + ".");
            var f = Find(fingerprint) ?? throw new ArgumentException("no finding " + fingerprint + ".");
            f["verdict"] = verdict;
            if (note != null) f["verdict_note"] = note;
            f["verdict_at"] = CacheJson.FormatUtc(UtcNow());
            return f;
        }

        public IEnumerable<JObject> Open() => Items.OfType<JObject>().Where(f => (string)f["verdict"] == "open");

        /// <summary>The stored verdict of a finding, or null when the store does not know it.</summary>
        public string VerdictOf(string fingerprint) => (string)Find(fingerprint)?["verdict"];

        /// <summary>A person has given the finding a verdict; audits still list it, marked settled.</summary>
        public bool IsSettled(string fingerprint) => VerdictOf(fingerprint) is string v && v != "open";

        /// <summary>
        /// The trailing newline keeps the file ending the way text tools expect after each
        /// whole-file replace.
        /// </summary>
        public void Save() => AtomicFile.WriteAllText(
            Path, Doc.ToString(Formatting.Indented) + "\n");
    }
}
