/*
 * Keeps approval requests and their answers as JSON files in one folder, so a held tool call can
 * wait for a person acting from another process. A caller hashes the tool name and canonical
 * arguments with Hash, writes a request with Create, and finds it again with Pending or Find. The
 * person answers with Decide, which writes a decision file carrying the request's hash. The caller
 * then calls TryConsume, which accepts that decision only if both hashes equal its own and it wins
 * the rename of the decision file. Expiry is judged against the injectable UtcNow clock, and Prune
 * runs on every Create to delete expired or unreadable requests together with their decisions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Serialization;
using JalroLin.Core.Workspace;

namespace JalroLin.Core.Policy
{
    /// <summary>
    /// Out-of-band approval: a pending request for a held tool call is written to a file, and a
    /// human resolves it with <c>torvenex-agent approve &lt;id&gt;</c> / <c>deny &lt;id&gt;</c>.
    /// Each request is stored as <c>APR-….request.json</c> and answered by
    /// <c>APR-….decision.json</c>; the request's <c>tool</c> and canonical-arguments
    /// <c>arguments_sha256</c> bind the human's decision to the exact call, and consuming a decision
    /// removes both files, so it answers exactly one request. An expired request answers like no answer.
    /// </summary>
    public sealed class ApprovalStore
    {
        public const string DirVariable = "JALROLIN_APPROVALS";
        /// <summary>
        /// Each request expires this long after it is created. A request made at minute 0 is valid
        /// through minute 29:59 and gone at exactly minute 30.
        /// </summary>
        public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);

        private const string RequestSchema = "jalrolin.approval-request/1";
        private const string DecisionSchema = "jalrolin.approval-decision/1";
        /// <summary>
        /// NewId draws from these 32 characters. Because 256 is a multiple of 32, b % 32 gives each
        /// character an equal chance.
        /// </summary>
        private const string IdAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        /// <summary>
        /// Find checks ids against this pattern before building any path from them. ReadRequest
        /// drops any request whose stored id fails it.
        /// </summary>
        private static readonly Regex IdPattern =
            new Regex("^APR-[A-Z2-9]{8}$", RegexOptions.CultureInvariant);

        public string Dir { get; }

        /// <summary>Clock, injectable for tests.</summary>
        public Func<DateTime> UtcNow = () => DateTime.UtcNow;

        /// <summary>
        /// A null dir falls back to DefaultDir. The path is made absolute so Dir keeps its meaning
        /// if the current directory changes later.
        /// </summary>
        public ApprovalStore(string dir = null)
        {
            Dir = Path.GetFullPath(dir ?? DefaultDir());
        }

        public static string DefaultDir() => DefaultDir(PolicyEngine.OsMachinePath());

        // With a machine policy in place the folder is always the user's own data area; the
        // JALROLIN_APPROVALS override only applies when no machine policy exists.
        internal static string DefaultDir(string machinePolicyPath)
        {
            string env = Environment.GetEnvironmentVariable(DirVariable);
            // A blank or whitespace-only variable counts as unset.
            if (string.IsNullOrWhiteSpace(env) || File.Exists(machinePolicyPath))
                return Path.Combine(ProjectWorkspace.UserDataRoot(), "approvals");
            return env;
        }

        public static bool IsValidId(string id) => id != null && IdPattern.IsMatch(id);

        /// <summary>SHA-256 over "tool", a newline, and the canonical arguments.</summary>
        public static string Hash(string tool, string canonical)
        {
            // For tool a and canonical {} the hashed text is the UTF-8 of a, a newline, then {}.
            // The newline keeps the tool name from running into the arguments. The result is 64
            // lowercase hex characters.
            using (SHA256 sha = SHA256.Create())
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(tool + "\n" + canonical)));
        }

        internal static string Hex(byte[] bytes)
        {
            // Each byte becomes exactly two hex digits, so the capacity is exact. The invariant
            // culture keeps the digits the same in every locale.
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public sealed class Request
        {
            public string Id;
            public string Tool;
            public string Hash;
            public string Reason;
            public string Plan;
            public DateTime CreatedUtc;
            public DateTime ExpiresUtc;
            public JObject RequestedBy;
            public bool CoversSession;
        }

        public sealed class Decision
        {
            public string Id;
            public string Hash;
            public string OsUser;
            public string Host;
            public bool Approved;
            public DateTime AtUtc;
        }

        private string RequestPath(string id) => Path.Combine(Dir, id + ".request.json");
        private string DecisionPath(string id) => Path.Combine(Dir, id + ".decision.json");

        /// <summary>
        /// A new pending request. A request the human has not yet answered is left alone:
        /// calling again creates its own one.
        /// </summary>
        public Request Create(string tool, string hash, string reason, string plan,
            JObject requestedBy = null, bool coversSession = false)
        {
            Directory.CreateDirectory(Dir);
            // Pruning on every Create clears expired requests and their decisions without a
            // separate cleanup pass.
            Prune();
            // The clock is read once, so CreatedUtc and ExpiresUtc are exactly Lifetime apart.
            DateTime now = UtcNow();
            var r = new Request {
                Id = NewId(), Tool = tool, Hash = hash, Reason = reason, Plan = plan,
                CreatedUtc = now, ExpiresUtc = now + Lifetime, RequestedBy = requestedBy,
                CoversSession = coversSession
            };
            var j = new JObject {
                ["schema"] = RequestSchema,
                ["id"] = r.Id,
                ["tool"] = tool,
                ["arguments_sha256"] = hash,
                ["reason"] = reason,
                ["plan"] = plan,
                ["created"] = CacheJson.FormatUtc(now),
                ["expires"] = CacheJson.FormatUtc(r.ExpiresUtc),
                ["requested_by"] = requestedBy
            };
            // covers_session is only written when true. ReadRequest reads its absence as false.
            if (coversSession) j["covers_session"] = true;
            // The request is written through AtomicFile, so a reader in another process sees
            // either no file or the whole document.
            AtomicFile.WriteAllText(RequestPath(r.Id), j.ToString(Formatting.Indented) + "\n");
            return r;
        }

        /// <summary>The newest still-valid request for this call (or null).</summary>
        public Request Pending(string tool, string hash) => All()
            .Where(r => r.Tool == tool && r.Hash == hash)
            .OrderByDescending(r => r.CreatedUtc).FirstOrDefault();

        /// <summary>A still-valid request by id (or null).</summary>
        public Request Find(string id)
        {
            // A malformed id returns null before it is combined into a file path.
            if (!IsValidId(id)) return null;
            Request r = ReadRequest(RequestPath(id));
            // The strict comparison matches Prune's <=: at the exact expiry instant the request
            // already counts as gone.
            return r != null && r.ExpiresUtc > UtcNow() ? r : null;
        }

        /// <summary>All still-valid requests, newest first.</summary>
        public List<Request> All()
        {
            // A folder that was never created just means there are no requests.
            if (!Directory.Exists(Dir)) return new List<Request>();
            DateTime now = UtcNow();
            // The glob reads only request files, so decision and temp files in the same folder are
            // skipped.
            return Directory.GetFiles(Dir, "APR-*.request.json")
                .Select(ReadRequest).Where(r => r != null && r.ExpiresUtc > now)
                .OrderByDescending(r => r.CreatedUtc).ToList();
        }

        public Decision DecisionFor(Request r)
        {
            // A missing request or a missing decision file both mean no answer yet.
            if (r == null) return null;
            string path = DecisionPath(r.Id);
            if (!File.Exists(path)) return null;
            try {
                JObject j = CacheJson.ParseFile(path);
                // A decision whose schema or id does not match this request is treated as absent.
                if ((string)j["schema"] != DecisionSchema || (string)j["id"] != r.Id) return null;
                CacheJson.TryParseUtc((string)j["at"], out DateTime at);
                return new Decision {
                    Id = r.Id, Hash = (string)j["arguments_sha256"],
                    Approved = (string)j["decision"] == "approved",
                    AtUtc = at, OsUser = (string)j["os_user"], Host = (string)j["host"]
                };
            } catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException) {
                // A file that cannot be read or parsed is reported as no answer instead of
                // throwing.
                return null;
            }
        }

        /// <summary>Answer a pending request; resolving it twice is refused.</summary>
        public Decision Decide(string id, bool approve, string osUser, string host)
        {
            // Find refuses unknown, malformed and expired ids, so an answer can only be written
            // for a live request.
            Request r = Find(id) ?? throw new ArgumentException(
                $"no pending approval request '{id}' (unknown, already used or expired after {Lifetime.TotalMinutes:0} min).");
            // A second answer is refused while the first decision file exists. Once TryConsume has
            // removed both files, Find refuses the id instead.
            if (File.Exists(DecisionPath(id)))
                throw new ArgumentException($"request '{id}' has already been answered.");
            // The decision copies the request's hash, and TryConsume later compares that hash with
            // the caller's own.
            var d = new Decision {
                Id = id, Hash = r.Hash, Approved = approve,
                AtUtc = UtcNow(), OsUser = osUser, Host = host
            };
            var j = new JObject {
                ["schema"] = DecisionSchema,
                ["id"] = id,
                ["tool"] = r.Tool,
                ["arguments_sha256"] = r.Hash,
                ["decision"] = approve ? "approved" : "denied",
                ["at"] = CacheJson.FormatUtc(d.AtUtc),
                ["os_user"] = osUser,
                ["host"] = host
            };
            AtomicFile.WriteAllText(DecisionPath(id), j.ToString(Formatting.Indented) + "\n");
            return d;
        }

        /// <summary>
        /// Consume an answer that belongs to this request and these arguments (one-shot): the
        /// decision is renamed atomically, and only the rename's winner gets it.
        /// </summary>
        public bool TryConsume(Request r, string hash, out Decision decision)
        {
            // Both the decision's hash and the request's hash must equal the caller's. A decision
            // for arguments hashing to X, presented with arguments hashing to Y, is refused.
            decision = DecisionFor(r);
            if (decision == null || decision.Hash != hash || r.Hash != hash) { decision = null; return false; }
            string decisionPath = DecisionPath(r.Id);
            // The random suffix gives each caller its own target, for example
            // APR-ABCD2345.decision.json.1a2b3c4d.consumed.
            string graveyard = decisionPath + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".consumed";
            // Moving a file that another caller has already moved throws, so only the first caller
            // gets true.
            try { File.Move(decisionPath, graveyard); }
            catch (IOException) { decision = null; return false; }   // another holder consumed it first
            TryDelete(graveyard);
            // Deleting the request as well stops Pending and Find from returning it, so the
            // decision answers a single request.
            TryDelete(RequestPath(r.Id));
            return true;
        }

        /// <summary>Remove expired or unreadable requests (and their decisions). Returns how many.</summary>
        public int Prune()
        {
            if (!Directory.Exists(Dir)) return 0;
            int removed = 0;
            DateTime now = UtcNow();
            foreach (string file in Directory.GetFiles(Dir, "APR-*.request.json")) {
                Request r = ReadRequest(file);
                // A file that cannot be read, or has another schema or a bad id, comes back null
                // and is removed like an expired one.
                if (r == null || r.ExpiresUtc <= now) {
                    // The glob guarantees the name starts with APR-. Its first 12 characters are
                    // the id, so APR-ABCD2345.request.json gives APR-ABCD2345.
                    string id = Path.GetFileName(file).Substring(0, 12);
                    TryDelete(file);
                    // The decision is deleted together with its request, so no decision file is
                    // left without a request.
                    TryDelete(DecisionPath(id));
                    removed++;
                }
            }
            return removed;
        }

        private Request ReadRequest(string path)
        {
            if (!File.Exists(path)) return null;
            try {
                JObject j = CacheJson.ParseFile(path);
                if ((string)j["schema"] != RequestSchema || !IsValidId((string)j["id"])) return null;
                // The created and expires stamps are parsed from the stored strings. ExpiresUtc
                // taken from the file is what every validity check compares.
                CacheJson.TryParseUtc((string)j["created"], out DateTime c);
                CacheJson.TryParseUtc((string)j["expires"], out DateTime e);
                return new Request {
                    Id = (string)j["id"], Tool = (string)j["tool"], Hash = (string)j["arguments_sha256"],
                    Reason = (string)j["reason"], Plan = (string)j["plan"],
                    CreatedUtc = c, ExpiresUtc = e,
                    RequestedBy = j["requested_by"] as JObject,
                    CoversSession = (bool?)j["covers_session"] ?? false
                };
            } catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException) {
                return null;
            }
        }

        private static string NewId()
        {
            var bytes = new byte[8];
            // Eight random bytes from the cryptographic generator, one character each, give 32^8
            // possible ids.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var sb = new StringBuilder("APR-");
            foreach (byte b in bytes) sb.Append(IdAlphabet[b % IdAlphabet.Length]);
            return sb.ToString();
        }

        private static void TryDelete(string path)
        {
            // Errors are swallowed so one locked or protected file does not stop the cleanup of
            // the rest.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
