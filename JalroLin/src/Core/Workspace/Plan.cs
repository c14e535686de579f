using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Serialization;

namespace JalroLin.Core.Workspace
{
    /// <summary>Thrown when a task would enter a state it may not reach from where it stands.</summary>
    public sealed class IllegalTransitionException : InvalidOperationException
    {
        public IllegalTransitionException(string m) : base(m)
        {
        }
    }

    /// <summary>
    /// One task the AI was given, moving through a closed set of states.
    ///
    /// A move is allowed, or it throws: "built" without "approved" fails where it is called, not in a
    /// field someone forgot to fill in. Together with the change_set link on every build, the verified
    /// state and the revert operation, this is the chain auditors ask for. JalroLin enforces the order and
    /// keeps the record; approved means a named person signed it, which is not an input to this method.
    /// </summary>
    public sealed class Plan
    {
        public string Path { get; }
        public JObject Doc { get; private set; }

        /// <summary>Schema tag of a new plan document.</summary>
        public const string Schema = "jalrolin.plan/1";
        /// <summary>
        /// The closed set, in the order a task normally walks it.
        ///
        /// verify_failed and reverted cover a task whose new values did not match once read back, and
        /// a revert, which has to come from a state where the change is on the wire.
        ///
        /// verified means what the tool read back agrees with what it was asked to write, nothing more.
        /// </summary>
        public static readonly string[] States = { "proposed", "approved", "staged", "built", "verified", "done", "rejected", "blocked", "verify_failed", "reverted" };

        /// <summary>What may follow what. Every other move throws.</summary>
        private static readonly Dictionary<string, string[]> Allowed = new Dictionary<string, string[]>
        {
            ["proposed"]      = new[] { "approved", "rejected", "blocked" },
            ["approved"]      = new[] { "staged", "blocked", "rejected" },
            ["staged"]        = new[] { "built", "approved", "blocked", "rejected" },
            ["built"]         = new[] { "verified", "verify_failed", "reverted" },
            ["verify_failed"] = new[] { "staged", "reverted", "blocked" },
            ["verified"]      = new[] { "done", "reverted" },
            ["blocked"]       = new[] { "proposed", "approved", "rejected" },
            // The value left the wire: there is nothing built left to carry it with.
            ["reverted"]      = new[] { "approved", "rejected" },
            ["done"]          = new string[0],
            ["rejected"]      = new string[0],
        };

        /// <summary>Whether a task may move between two states, so a caller can explain before it acts.</summary>
        public static bool CanMove(string from, string to)
        {
            string[] next;
            // An unknown or null from-state allows nothing, and neither does a null target.
            return Allowed.TryGetValue(from ?? "", out next) && next.Contains(to);
        }

        /// <summary>Time source, injectable for tests.</summary>
        public Func<DateTime> UtcNow = () => DateTime.UtcNow;

        public Plan(string path)
        {
            // A file that exists but is not valid JSON fails here. Only a missing file gives an
            // empty plan.
            Path = path;
            // A missing file is an empty plan, not an error: a fresh workspace has no plan.json yet.
            Doc = File.Exists(path)
                ? CacheJson.ParseFile(path)
                : new JObject { ["schema"] = Schema, ["tasks"] = new JArray() };
        }

        /// <summary>
        /// A document without tasks gets an empty array attached on first access. It is persisted
        /// only by Save.
        /// </summary>
        public JArray Tasks { get { return (JArray)(Doc["tasks"] ?? (Doc["tasks"] = new JArray())); } }

        public JObject Find(string id)
        {
            // Ids match without regard to case, so t3 finds T3. If two tasks share an id, the
            // first one wins.
            return Tasks.OfType<JObject>().FirstOrDefault(t =>
                string.Equals((string)t["id"], id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A task enters as proposed (the AI's request) or approved (someone is recording a decision
        /// that has already been made). The caller says which: approved means a named person has signed
        /// off, so "approved" must never be the default.
        /// </summary>
        public JObject Add(string title, string detail = null, string status = "proposed")
        {
            if (string.IsNullOrWhiteSpace(title)) throw new ArgumentException("task title is required.");
            if (status != "proposed" && status != "approved")
                throw new IllegalTransitionException("a new task starts as proposed or approved, not " + status + ".");
            // The next id is the highest number after the T prefix, plus one. For example, T1 and
            // T7 give T8, so gaps are never reused. Ids that are not numeric count as 0.
            int next = Tasks.OfType<JObject>()
                .Select(t => { int n; return int.TryParse(((string)t["id"] ?? "").TrimStart('T'), out n) ? n : 0; })
                .DefaultIfEmpty(0).Max() + 1;
            // created, updated and the first history entry share one timestamp.
            var now = CacheJson.FormatUtc(UtcNow());
            var t = new JObject
            {
                ["id"] = "T" + next,
                ["title"] = title,
                ["detail"] = detail ?? "",
                ["status"] = status,
                ["created"] = now,
                ["updated"] = now,
                ["history"] = new JArray(new JObject { ["at"] = now, ["to"] = status }),
                ["change_sets"] = new JArray(),
            };
            Tasks.Add(t);
            return t;
        }

        /// <summary>Throws IllegalTransitionException on an illegal move or an unknown state, and
        /// ArgumentException on an unknown task.</summary>
        public JObject Move(string id, string to, string note = null)
        {
            var t = Find(id) ?? throw new ArgumentException("no task " + id + ".");
            var from = (string)t["status"];
            // Unknown targets are checked first, so the message lists every state rather than only
            // the allowed ones.
            if (Array.IndexOf(States, to) < 0)
                throw new IllegalTransitionException("unknown task state '" + to + "'. States: " + string.Join(", ", States) + ".");
            if (!CanMove(from, to))
                throw new IllegalTransitionException("task " + id + " cannot go " + from + " → " + to +
                    ". Allowed from " + from + ": " + string.Join(", ", Allowed[from].DefaultIfEmpty("none (final)")) + ".");
            var now = CacheJson.FormatUtc(UtcNow());
            // Move only changes the document in memory. Nothing is written until Save.
            t["status"] = to;
            t["updated"] = now;
            var h = new JObject { ["at"] = now, ["from"] = from, ["to"] = to };
            // An empty note is left out of the history entry, not stored as "".
            if (!string.IsNullOrEmpty(note)) h["note"] = note;
            ((JArray)t["history"]).Add(h);
            return t;
        }

        /// <summary>Records what one build staged on one task, stamped with its time.</summary>
        public JObject AddChangeSet(string id, JObject changeSet)
        {
            var t = Find(id) ?? throw new ArgumentException("no task " + id + ".");
            // The caller's own at is kept if it has one. The object passed in is changed and
            // stored as it is, not copied.
            changeSet["at"] = changeSet["at"] ?? CacheJson.FormatUtc(UtcNow());
            var sets = (JArray)(t["change_sets"] ?? (t["change_sets"] = new JArray()));
            sets.Add(changeSet);
            // updated takes the change set's time, which may be older than now when the caller
            // supplied it.
            t["updated"] = changeSet["at"];
            return t;
        }

        public Dictionary<string, int> Counts()
        {
            // The keys are the statuses actually present. A state that no task is in gets no
            // entry.
            return Tasks.OfType<JObject>().GroupBy(t => (string)t["status"])
                .ToDictionary(g => g.Key, g => g.Count());
        }

        public void Save()
        {
            // The whole document is replaced in one write, so a reader never sees half a plan. A
            // trailing line feed ends the file.
            AtomicFile.WriteAllText(Path, Doc.ToString(Formatting.Indented) + "\n");
        }
    }

    public sealed class AssumptionEntry
    {
        /// <summary>assumptions.md numbers.</summary>
        public string Number;
        public string Title;
        public string Status;
        public int Start;
        public int End;
        public string Body;
    }
}
