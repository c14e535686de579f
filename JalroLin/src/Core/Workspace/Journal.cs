using System;
using System.Collections.Generic;
using System.Globalization;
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
    /// The workspace journal: an append-only log of what was inspected, changed, built and verified,
    /// and with what consequence. Every line is one JSON object.
    ///
    /// This is a log JalroLin *informs*, not a notarised record. It lives in the workspace JalroLin wrote,
    /// so anything that can edit the workspace can edit or delete it. Every entry carries seq + at +
    /// kind; newer entries also carry prev_hash, which turns the file into an ordered hash chain.
    /// Verify() checks that chain and reports precisely where it is broken.
    /// </summary>
    public sealed class Journal
    {
        public string Path { get; }
        public string LockPath { get { return Path + ".lock"; } }

        /// <summary>Time source, a seam for tests.</summary>
        public Func<DateTime> UtcNow = () => DateTime.UtcNow;

        public Journal(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Append one entry. Never throws on a missing file (it creates it), and never writes a partial
        /// line: a crash mid-append can at worst leave a truncated final line, which the reader skips.
        /// </summary>
        public JObject Append(string kind, JObject data = null)
        {
            // seq + prev_hash must be read and the line appended as one act, or two concurrent writers
            // can claim the same seq or both name the same predecessor.
            using (FileLock.Acquire(LockPath, TimeSpan.FromSeconds(30)))
            {
                // Read the tail inside the lock, so the seq and predecessor it returns are still
                // the newest when the line below is written.
                var tail = ReadTail();
                var prev = tail.line;
                var seq = tail.seq + 1;
                var terminated = tail.terminated;

                var entry = new JObject
                {
                    ["seq"] = seq,
                    ["at"] = CacheJson.FormatUtc(UtcNow()),
                    ["kind"] = kind,
                };
                if (data != null)
                {
                    // Caller-supplied data may not overwrite the fixed fields.
                    foreach (var p in data.Properties())
                        if (entry[p.Name] == null) entry[p.Name] = p.Value.DeepClone();
                }
                // The acting client and user, from the scope the connection set.
                foreach (var p in JournalActor.Current().Properties())
                    if (entry[p.Name] == null) entry[p.Name] = p.Value.DeepClone();

                // Last, so a caller or the actor can never overwrite it. Chaining from the raw previous
                // line means a verifier re-hashes exactly what is on disk.
                entry["prev_hash"] = prev == null ? Genesis : LineHash(prev);

                // If the file does not end in a line break (a torn last line), a break goes first
                // so the new entry starts its own line. The torn text stays in the file, and this
                // entry's prev_hash names it.
                var line = (prev != null && !terminated ? "\n" : "")
                    + entry.ToString(Formatting.None)
                    + "\n";
                // Append mode writes at the current end. FileShare.Read lets readers and Verify
                // open the file during the write, but no second writer.
                using (var fs = new FileStream(Path, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    // UTF-8 without BOM.
                    var bytes = new UTF8Encoding(false).GetBytes(line);
                    fs.Write(bytes, 0, bytes.Length);
                    // Flush(true) asks the OS to write through to disk before the lock is
                    // released. The next writer then reads a tail that is really there.
                    fs.Flush(true);
                }
                // The returned object is the entry as written, including prev_hash and the actor
                // fields.
                return entry;
            }
        }

        /// <summary>prev_hash of the first entry: 64 zeros, so the first link is constant.</summary>
        public const string Genesis = "0000000000000000000000000000000000000000000000000000000000000000";

        /// <summary>
        /// The fingerprint of one entry line: SHA-256 of its UTF-8 bytes, lower-case hex, carriage
        /// return stripped first.
        ///
        /// Hashing the raw bytes is what makes the journal checkable. Both ends of the chain rely on it:
        /// Append stores this in the next entry's prev_hash, and Verify recomputes it later.
        /// </summary>
        public static string LineHash(string line)
        {
            // A new SHA256 instance on each call, because these instances are not safe to share
            // across threads.
            using (var sha = SHA256.Create())
            {
                // Stripping a trailing carriage return lets a file with CRLF line ends hash the
                // same as one with LF. A null line hashes like an empty one.
                var bytes = sha.ComputeHash(new UTF8Encoding(false).GetBytes((line ?? "").TrimEnd('\r')));
                var sb = new StringBuilder(64);
                foreach (var b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Last line and the seq of the last well-formed line, read from the tail only, plus whether the
        /// file ends in a line break. A journal grows without bound, and Append is on the path of every
        /// mutating tool call, so reading the whole file for this is not an option. Starting from the
        /// end, the last line that parses is the head of the chain by construction: it is the newest
        /// line, and Append only ever appends, so anything unparsable is a torn tail or garbage from
        /// elsewhere. Everything older is never opened, so appending costs the same at ten entries and
        /// at a million.
        /// </summary>
        private (string line, long seq, bool terminated) ReadTail()
        {
            // With no file there is no predecessor: seq 0, so the first entry gets seq 1. It
            // counts as terminated, so no leading break is written.
            if (!File.Exists(Path)) return (null, 0, true);

            using (var fs = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var length = fs.Length;
                // An empty file is treated the same as a missing one.
                if (length == 0) return (null, 0, true);

                // Grow the window until it holds a complete line: a single read could end mid-line, and
                // then the part being kept would not be a line at all.
                var buf = new List<byte>();
                var pos = length;
                var terminated = false;
                string line = null;
                long? seq = null;
                var lines = new List<string>();
                // Stop once both the raw last line and a parsed seq are known. They can come from
                // different lines when the tail is torn.
                while (pos > 0 && (line == null || !seq.HasValue))
                {
                    // Read backwards in windows of at most 64 KiB. For example, a 150 KiB file is
                    // read as 64, 64 and then 22 KiB.
                    int want = (int)Math.Min(64 * 1024, pos);
                    pos -= want;
                    fs.Seek(pos, SeekOrigin.Begin);
                    var chunk = new byte[want];
                    int got = 0;
                    while (got < want)
                    {
                        var n = fs.Read(chunk, got, want - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    // Each chunk goes in front of what was already read, so buf always holds the
                    // file from pos to its end.
                    buf.InsertRange(0, chunk.Take(got));

                    // Only the chunk that reaches the end of the file can tell whether the file
                    // ends in a break. Later iterations keep that answer.
                    if (pos + got == length)
                        terminated = buf.Count > 0 && buf[buf.Count - 1] == '\n';

                    // Decoding the whole window each time also joins a UTF-8 character that was
                    // split across a chunk boundary.
                    var text = new UTF8Encoding(false).GetString(buf.ToArray());
                    var all = text.Split('\n').ToList();
                    // Split leaves an empty element after a final break. For example, "a\nb\n"
                    // gives a, b and "", and the "" is dropped.
                    if (terminated && all.Count > 0 && all[all.Count - 1].Length == 0)
                        all.RemoveAt(all.Count - 1);
                    // The window starts inside a line unless it reaches the start of the file, so
                    // that first piece is not treated as a line.
                    if (pos > 0) all.RemoveAt(0); // its first element is cut off and unverifiable
                    lines = all;

                    // The raw last line is kept even if it does not parse. Append chains from
                    // exactly that text.
                    if (lines.Count > 0) line = lines[lines.Count - 1].TrimEnd('\r');

                    // Down from the end to the last that parses.
                    for (int i = lines.Count - 1; i >= 0 && !seq.HasValue; i--)
                    {
                        if (string.IsNullOrWhiteSpace(lines[i])) continue;
                        // A line that parses but has no seq, or whose seq is not a number, does
                        // not stop the search.
                        try { seq = (long?)CacheJson.Parse(lines[i])["seq"]; }
                        catch (JsonException) { /* torn or garbage: keep looking back */ }
                        catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException) { /* seq not a number: keep looking back */ }
                    }
                    // The window is capped near 64 MiB. If no line parses within it, seq falls
                    // back to 0.
                    if (pos == 0 || buf.Count > 64 * 1024 * 1024) break;
                }
                // seq is 0 when nothing parsed, so the next entry restarts at 1.
                return (line, seq ?? 0, terminated);
            }
        }

        /// <summary>
        /// Every entry in order, for reading and export. Tolerant of a bad line mid-file: a journal that
        /// grows forever must not turn one broken line into an error with no way to reach the rest.
        /// Writing never uses this; only Append writes, and it reads the tail alone. Verify reads the raw
        /// lines instead, because a verdict over the surviving ones would call a journal with one removed
        /// intact.
        /// </summary>
        public IEnumerable<JObject> Read()
        {
            foreach (var line in RawLines())
            {
                // Blank lines are skipped silently here. Verify reports them.
                if (string.IsNullOrWhiteSpace(line)) continue;
                JObject entry = null;
                try { entry = CacheJson.Parse(line); }
                catch (JsonException) { /* torn trailing partial or hand-damage: one bad line, not the log */ }
                if (entry != null) yield return entry;
            }
        }

        /// <summary>
        /// Last n entries, for display and export. A corrupt line is skipped, not fatal.
        /// The value is never consumed for a write. Append reads the tail window itself.
        /// </summary>
        public List<JObject> Tail(int n)
        {
            // This reads and parses the whole file, unlike Append.
            var all = Read().ToList();
            // n of zero or less gives an empty list, and n above the count gives every entry.
            return all.Skip(Math.Max(0, all.Count - n)).ToList();
        }

        private IEnumerable<string> RawLines()
        {
            if (!File.Exists(Path)) yield break;
            string text;
            using (var fs = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs, new UTF8Encoding(false)))
                text = sr.ReadToEnd();
            // Split on the line feed only. The carriage return is trimmed per line below, matching
            // LineHash.
            string[] lines = text.Split('\n');
            // Only the empty element after a final break is dropped. An empty file gives no lines,
            // and "a\nb" gives two.
            int count = lines.Length != 0 && lines[lines.Length - 1].Length == 0 ? lines.Length - 1 : lines.Length;
            for (int i = 0; i < count; i++) yield return lines[i].TrimEnd('\r');
        }

        /// <summary>Checks every line of the file: seq order, the prev_hash chain and lines that do not
        /// parse. The result reports what the verifiable part covers and lists every problem found.</summary>
        public Verification Verify()
        {
            // Every count starts at zero, and LastSeq stays 0 if no line has a seq.
            var result = new Verification { Path = Path };

            // prev_hash is chained among lines that carry it: a legacy prefix without prev_hash is
            // indistinguishable from one with the lines that made it meaningful taken out, so the link
            // is enforced only from where it begins.
            string prevLine = null;        // raw text of the previous line, exactly as it is in the file
            // prevSeq is the last seq seen. A line without a seq neither breaks nor resets the
            // sequence check.
            long? prevSeq = null;          // their seqs must then be consecutive.
            // Once a line carries prev_hash, every later line must carry it too.
            var chained = false;

            var lineNo = 0;
            foreach (var raw in RawLines())
            {
                lineNo++;
                if (string.IsNullOrWhiteSpace(raw))
                {
                    result.Problems.Add(new Problem { Line = lineNo, Message = "blank line (JalroLin never writes one)" });
                    // A bad line still becomes the predecessor, so the next prev_hash is compared
                    // against its hash, just as Append would have chained it.
                    prevLine = raw; continue;
                }

                JObject entry = null;
                try { entry = CacheJson.Parse(raw); } catch (JsonException) { }
                if (entry == null)
                {
                    result.Problems.Add(new Problem { Line = lineNo, Message = "not a JSON object (corrupt or edited)" });
                    prevLine = raw; continue;
                }
                // Entries counts parsed objects only, so it can be lower than the number of lines.
                result.Entries++;

                // A seq that is not an integer, such as a string or an object, is reported as "no
                // seq".
                long? seq = null; try { seq = (long?)entry["seq"]; } catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException) { }
                if (seq == null) result.Problems.Add(new Problem { Line = lineNo, Message = "no seq" });
                else if (prevSeq.HasValue && seq != prevSeq + 1)
                    result.Problems.Add(new Problem { Line = lineNo, Seq = seq,
                        Message = $"seq {seq} follows {prevSeq} (an entry was removed, inserted or reordered)" });
                // LastSeq is the seq of the last line that has one, not the highest seq seen.
                if (seq != null) { prevSeq = seq; result.LastSeq = seq.Value; }

                var pv = entry["prev_hash"];
                if (pv == null || pv.Type == JTokenType.Null)
                {
                    if (chained) result.Problems.Add(new Problem { Line = lineNo, Seq = seq,
                        Message = "prev_hash missing after the chain started (line inserted or edited)" });
                    else result.Legacy++;
                }
                else
                {
                    // ChainStartsAt is the seq of the first chained line. It stays null if that
                    // line has no seq.
                    if (!chained) { chained = true; result.ChainStartsAt = seq; }
                    // Only the first line of the file links to Genesis. A chain that starts after
                    // legacy lines links to the last legacy line. The comparison ignores case.
                    var want = prevLine == null ? Genesis : Journal.LineHash(prevLine);
                    if (!string.Equals((string)pv, want, StringComparison.OrdinalIgnoreCase))
                        result.Problems.Add(new Problem { Line = lineNo, Seq = seq,
                            Message = prevLine == null
                                ? "first line does not start the chain (lines before it were removed)"
                                : "prev_hash does not match the line before (that line was edited, or one was inserted or removed)" });
                }
                prevLine = raw;
            }
            // HeadHash is the hash of the last raw line, the value the next Append would store as
            // prev_hash. It is null for an empty or missing file.
            result.HeadHash = prevLine == null ? null : Journal.LineHash(prevLine);
            return result;
        }

        public sealed class Verification
        {
            public string Path;
            public int Entries;
            public int Legacy;
            public long? ChainStartsAt;
            public string HeadHash;
            public long LastSeq;
            public readonly List<Problem> Problems = new List<Problem>();
            /// <summary>
            /// Intact means no problem at all, including blank lines and lines with no seq.
            /// </summary>
            public bool Intact { get { return Problems.Count == 0; } }

            public JObject ToJson()
            {
                return new JObject
                {
                    ["journal"] = Path,
                    ["intact"] = Intact,
                    ["entries"] = Entries,
                    ["legacy_entries"] = Legacy,
                    ["chain_starts_at"] = ChainStartsAt.HasValue ? (JToken)ChainStartsAt.Value : JValue.CreateNull(),
                    ["last_seq"] = LastSeq,
                    ["head_hash"] = HeadHash,
                    ["problems"] = new JArray(Problems.Select(p => (object)new JObject
                    {
                        // seq is written as a null JSON value when the problem line had none.
                        ["line"] = p.Line, ["seq"] = p.Seq, ["problem"] = p.Message,
                    }).ToArray()),
                };
            }
        }

        public sealed class Problem
        {
            public int Line;
            public long? Seq;
            public string Message;
            public override string ToString()
                => string.Format("line {0}{1}: {2}", Line, Seq == null ? "" : " (#" + Seq + ")", Message);
        }

        /// <summary>The columns of the CSV export, in order. data holds everything else.</summary>
        public static readonly string[] CsvColumns = new[]
        {
            "seq", "at", "kind", "tool", "ok", "task", "verdict",
            "os_user", "host", "mcp_client", "approval", "approver",
            "backup", "prev_hash", "data",
        };

        /// <summary>
        /// The same journal the JSONL file holds, for auditors who speak spreadsheets. An export, not the
        /// format of record: the file stays the record, and re-hashing the chain needs the JSONL lines
        /// exactly as written.
        ///
        /// Columns: <see cref="CsvColumns"/>. data is whatever the entry carried beyond those, as one
        /// cell of compact JSON, so nothing is dropped. Cells are escaped per RFC 4180.
        /// </summary>
        public string ToCsv()
        {
            var sb = new StringBuilder();
            // Rows end in LF only. RFC 4180 names CRLF, but common readers accept either.
            sb.Append(string.Join(",", CsvColumns)).Append('\n');
            foreach (var e in Read())
            {
                var client = e["mcp_client"] as JObject;
                var approval = e["approval"] as JObject;
                var rest = new JObject();
                foreach (var p in e.Properties())
                    if (Array.IndexOf(CsvColumns, p.Name) < 0) rest[p.Name] = p.Value;
                var cells = new[]
                {
                    Scalar(e["seq"]), Scalar(e["at"]), Scalar(e["kind"]), Scalar(e["tool"]),
                    Scalar(e["ok"]), Scalar(e["task"]), Scalar(e["verdict"]),
                    Scalar(e["os_user"]), Scalar(e["host"]),
                    client == null ? Scalar(e["mcp_client"]) : (string)client["name"] + (client["version"] != null ? " " + (string)client["version"] : ""),
                    approval == null ? Scalar(e["approval"]) : Scalar(approval["channel"]),
                    approval == null ? "" : Scalar(approval["approver"]),
                    Scalar(e["backup"]), Scalar(e["prev_hash"]),
                    rest.Count == 0 ? "" : rest.ToString(Formatting.None),
                };
                sb.Append(string.Join(",", cells.Select(Cell))).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>Booleans as JSON would read them, so verdict=false stays a value rather than an empty
        /// cell a reader might take for "not recorded". Null is the empty cell.</summary>
        private static string Scalar(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return "";
            // Booleans are spelled out explicitly, so the output does not depend on culture or on
            // how bool is printed.
            if (t.Type == JTokenType.Boolean) return (bool)t ? "true" : "false";
            var v = t as JValue;
            // Objects and arrays become compact JSON. Other values use the invariant culture, so a
            // number never gets a comma as its decimal mark.
            return v != null ? Convert.ToString(v.Value, CultureInfo.InvariantCulture) : t.ToString(Formatting.None);
        }

        /// <summary>RFC 4180: quote a cell holding a comma, a quote, or a line break, doubling quotes
        /// inside. A cell starting with =, +, -, @, a tab or a carriage return gets an apostrophe first:
        /// spreadsheets read such a cell as a formula, and these cells mirror arbitrary captured values.</summary>
        private static string Cell(string s)
        {
            s = s ?? "";
            // The apostrophe goes first, so it ends up inside any quotes. For example, -1,2
            // becomes "'-1,2".
            if (s.Length > 0 && "=+-@\t\r".IndexOf(s[0]) >= 0) s = "'" + s;
            if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return s;
            // Each quote is doubled. For example, a"b becomes "a""b".
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
    }

    /// <summary>
    /// Who is acting right now, for the journal entry being written on this thread.
    ///
    /// A scope, not a parameter: carrying the client down every path that ends in a journal entry
    /// would mean widening a signature on every call site. The MCP layer opens a scope around a tool
    /// call; Journal.Append reads it.
    /// </summary>
    public static class JournalActor
    {
        /// <summary>
        /// AsyncLocal follows the logical call across awaits. A scope set in one tool call is not
        /// seen by calls on other flows.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<JObject> Client
            = new System.Threading.AsyncLocal<JObject>();

        /// <summary>The connected MCP client, or null outside an MCP session.</summary>
        public static JObject McpClient { get { return Client.Value; } set { Client.Value = value; } }

        /// <summary>os_user and host always; mcp_client only while an MCP session is in scope, so
        /// client/version are absent rather than guessed when there is none.</summary>
        public static JObject Current()
        {
            var e = new JObject
            {
                ["os_user"] = Safe(() => Environment.UserName),
                ["host"] = Safe(() => Environment.MachineName),
            };
            var client = Client.Value;
            // A client object without a name counts as no session. Only name and version are
            // copied.
            if (client != null && !string.IsNullOrEmpty((string)client["name"]))
                e["mcp_client"] = new JObject { ["name"] = (string)client["name"], ["version"] = (string)client["version"] };
            return e;
        }

        private static string Safe(Func<string> f)
        {
            // Only these two exception types become null, and any other exception propagates.
            try { return f(); } catch (Exception e) when (e is InvalidOperationException || e is PlatformNotSupportedException) { return null; }
        }
    }
}
