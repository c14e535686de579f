using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalroLin.Licensing
{
    /// <summary>
    /// Local licence state and entitlement decisions. Network operations are limited to
    /// activation, refresh, deactivation and trial start.
    /// Offline licences are imported from files and never call a licence endpoint.
    /// </summary>
    public sealed class LicenseManager
    {
        /// <summary>Offline grace period.</summary>
        public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);
        /// <summary>Token refresh cadence.</summary>
        public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(24);
        /// <summary>
        /// Fallback backend host; RefreshAsync names it in its error text when the licence file
        /// records no server.
        /// </summary>
        public const string DefaultServer = "https://vendor.example";

        /// <summary>
        /// Format tags are compared by exact ordinal equality in ParseOfflineLicense, so changing
        /// either string makes existing request or licence files unrecognised.
        /// </summary>
        public const string OfflineRequestFormat = "jalrolin.offline-request/1";
        public const string OfflineLicenseFormat = "jalrolin.offline-license/1";
        /// <summary>
        /// Production verification key as text, turned into bytes by LicenseKeys.Decode in
        /// ResolvePublicKey.
        /// </summary>
        public const string ProductionPublicKey = "ksU7qNKgyoezlDQcglnCDzRzQNRIL-Hh5hjrsbl7cEk";

        private readonly string _path;
        private readonly IReadOnlyDictionary<string, byte[]> _keys;
        private readonly Func<DateTimeOffset> _clock;
        private readonly string _machineId;

        /// <summary>
        /// Four groups of five characters after "TT-". The character class leaves out 0, 1 and all
        /// letters outside A-Z. IsKeyFormat trims and upper-cases before matching, so lower-case
        /// input still passes.
        /// </summary>
        private static readonly Regex KeyFormat = new Regex("^TT-[A-Z2-9]{5}(-[A-Z2-9]{5}){3}$", RegexOptions.CultureInvariant);

        // ----- constructors / state ---------------------------------------------------

        /// <param name="path">license.json location; null = default user location</param>
        /// <param name="publicKey">null = production verification key</param>
        public LicenseManager(string path = null, byte[] publicKey = null, Func<DateTimeOffset> clock = null, string machineId = null)
            : this(publicKey != null ? LicenseKeys.Single(publicKey, "k1") : LicenseKeys.Resolve(), path, clock, machineId)
        {
        }

        /// <param name="keys">verification keys by kid (see LicenseKeys)</param>
        public LicenseManager(IReadOnlyDictionary<string, byte[]> keys, string path = null,
                              Func<DateTimeOffset> clock = null, string machineId = null)
        {
            // A null path falls back to DefaultPath, so the environment variable override is read
            // once per instance.
            _path = path ?? DefaultPath();
            _keys = keys;
            // An injectable clock keeps expiry, grace and refresh decisions testable without
            // waiting real time.
            _clock = clock ?? (() => DateTimeOffset.UtcNow);
            _machineId = machineId ?? MachineId.Current();
        }

        public string MachineIdValue => _machineId;
        public string FilePath => _path;
        internal DateTimeOffset Now => _clock();

        /// <summary>Transport used when no HttpClient is passed.</summary>
        public HttpClient Http { get; set; }

        /// <summary>
        /// %APPDATA%\JalroLin\license.json, overridable via JALROLIN_LICENSE_FILE.
        /// </summary>
        public static string DefaultPath()
        {
            // A non-blank override wins outright and is used as the full file path, not as a
            // directory.
            var overridePath = Environment.GetEnvironmentVariable("JALROLIN_LICENSE_FILE");
            if (!string.IsNullOrWhiteSpace(overridePath)) return overridePath;
            var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // ApplicationData can come back empty on some platforms; ~/.config is used then.
            if (string.IsNullOrEmpty(baseDir))
                baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            return Path.Combine(baseDir, "JalroLin", "license.json");
        }

        /// <summary>The build's production verification key.</summary>
        public static byte[] ResolvePublicKey()
        {
            return LicenseKeys.Decode(ProductionPublicKey);
        }

        /// <summary>recognised licence key format, e. g. for argument parsing</summary>
        public static bool IsKeyFormat(string key) => key != null && KeyFormat.IsMatch(key.Trim().ToUpperInvariant());

        // ----- local state -------------------------------------------------------------

        public LicenseFile Load()
        {
            // Up to three reads. The first two IOExceptions wait 25 ms and retry, because a
            // concurrent Save may hold the file. A third IOException, or any parse error, yields
            // null, the same as no licence.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try {
                    return File.Exists(_path) ? JsonConvert.DeserializeObject<LicenseFile>(File.ReadAllText(_path)) : null;
                } catch (IOException) when (attempt < 2) {
                    Thread.Sleep(25);
                } catch {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes a temp file in the same directory and then swaps it in, so readers see either the
        /// old or the new document and never a half-written one.
        /// </summary>
        public void Save(LicenseFile f)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(_path));
            Directory.CreateDirectory(directory);
            // The random 12-hex suffix keeps concurrent writers from sharing a temp file. The
            // leading dot hides it on Unix.
            var temp = Path.Combine(directory, "." + Path.GetFileName(_path) + "." +
                Guid.NewGuid().ToString("N").Substring(0, 12) + ".tmp");
            File.WriteAllText(temp, JsonConvert.SerializeObject(f, Formatting.Indented));
            try {
                // Retries the replace up to 40 times with a growing back-off (10, 15, 20 ms ...),
                // so a reader holding the file briefly does not fail the save. At attempt 40 the
                // exception escapes.
                for (var attempt = 0; ; attempt++) {
                    try {
                        if (IsWindows) {
                            // MoveFileEx replaces the target in one step and flushes it before
                            // returning. Error 5 (access denied) is mapped to
                            // UnauthorizedAccessException so it takes the retry path below.
                            if (!MoveFileEx(temp, _path, MoveFileReplaceExisting | MoveFileWriteThrough)) {
                                var error = Marshal.GetLastWin32Error();
                                if (error == 5) throw new UnauthorizedAccessException($"license.json is in use (Win32 error {error})");
                                throw new IOException($"Could not replace license.json (Win32 error {error})");
                            }
                        } else if (File.Exists(_path)) {
                            // File.Replace needs an existing target, hence the separate Move
                            // branch when none exists yet.
                            File.Replace(temp, _path, null);
                        } else try {
                            File.Move(temp, _path);
                        } catch (IOException) when (File.Exists(_path)) {
                            // A previous writer won the race after our existence check.
                            continue;
                        }
                        return;
                    } catch (FileNotFoundException) when (File.Exists(temp) && attempt < 40) {
                        // A FileNotFoundException while the temp file still exists means the
                        // target vanished between the check and the replace; retrying takes the
                        // Move branch.
                        Thread.Sleep(5);
                    } catch (IOException) when (attempt < 40) {
                        Thread.Sleep(10 + attempt * 5);
                    } catch (UnauthorizedAccessException) when (attempt < 40) {
                        Thread.Sleep(10 + attempt * 5);
                    }
                }
            } finally {
                // Runs after both success and final failure. Cleanup errors are swallowed so they
                // never hide the real outcome.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        const int MoveFileReplaceExisting = 0x1, MoveFileWriteThrough = 0x8;
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

        static readonly bool IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        /// <summary>
        /// Exclusive cross-process lock around one license refresh operation. Returns null
        /// after <paramref name="wait"/> if another process keeps working on the same file,
        /// or if the lock file can not be accessed.
        /// </summary>
        internal IDisposable TryLockRefresh(TimeSpan wait)
        {
            // The lock is an OS share-none handle on a sibling file. It is released by disposing
            // the returned stream, or by process exit, so a crash leaves no stale lock.
            var lockPath = _path + ".lock";
            var deadline = DateTime.UtcNow + wait;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(lockPath)));
            while (true)
            {
                try {
                    return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                } catch (IOException) when (DateTime.UtcNow < deadline) {
                    // Polls every 50 ms until the deadline. After that a busy lock yields null
                    // instead of an exception.
                    Thread.Sleep(50);
                } catch (IOException) {
                    return null;
                } catch (UnauthorizedAccessException) {
                    return null;
                }
            }
        }

        // ----- status --------------------------------------------------------------------

        public LicenseStatus Evaluate() => Evaluate(Load());

        /// <summary>
        /// Local verdict only, no network. A licence that has not been verified within
        /// RefreshInterval is in offline grace; once the token expires the tools refuse
        /// until it is refreshed or a key is activated again.
        /// </summary>
        public LicenseStatus Evaluate(LicenseFile f)
        {
            // Appended to every failure message. NoLicenseMessage cuts it off at " Activate a key
            // with:", so that prefix must stay the same.
            const string howToGet = " Activate a key with: torvenex-agent license activate <key> — or buy a license (EUR 99.99/month or EUR 999.99/year) at https://vendor.example/#pricing.";
            if (f == null || string.IsNullOrWhiteSpace(f.Token))
                return new LicenseStatus { Mode = LicenseMode.Unlicensed, Message = "No license activated." + howToGet };
            // Checked before the signature so a build without keys reports Invalid instead of
            // throwing.
            if (_keys == null)
                return new LicenseStatus { Mode = LicenseMode.Invalid,
                    Message = "This build has no license public key configured." + howToGet };

            var failure = Check(f.Token, out var claims);
            if (failure != null)
                return new LicenseStatus { Mode = LicenseMode.Invalid, Claims = claims, Offline = f.Offline,
                    Message = failure + howToGet + (claims != null ? " Re-activate on this PC." : "") };

            var now = _clock();
            var trial = string.Equals(claims.Plan, "trial", StringComparison.OrdinalIgnoreCase);
            // Expiry is checked before offline handling, so offline files also stop at their own
            // ExpiresAtUtc.
            if (now >= claims.ExpiresAtUtc)
            {
                var message = f.Offline
                    ? $"Offline licence expired on {claims.ExpiresAtUtc:yyyy-MM-dd HH:mm} UTC." + howToGet +
                      " Request a new licence file: torvenex-agent license request-offline --key <KEY>"
                    : trial
                    ? $"Trial ended on {claims.ExpiresAtUtc:yyyy-MM-dd HH:mm} UTC." + howToGet +
                      " Buy a licence at https://vendor.example/#pricing, then: torvenex-agent license activate <KEY>"
                    : $"License expired on {claims.ExpiresAtUtc:yyyy-MM-dd HH:mm} UTC (offline grace used up or subscription ended)." + howToGet +
                      " Connect to the internet and run: torvenex-agent license refresh";
                return new LicenseStatus { Mode = LicenseMode.Expired, Claims = claims, Offline = f.Offline,
                    Message = message };
            }

            var writeNote = claims.HasFeature("write")
                ? ""
                : " This licence does not include project writes (feature 'write'): tools that modify a TIA project stay disabled.";

            // An offline licence file carries no server to re-check against; its own expiry
            // is the licence period.
            if (f.Offline)
                return new LicenseStatus
                {
                    Mode = LicenseMode.Licensed, Claims = claims, Offline = true,
                    Message = $"Licensed to {claims.Subject} ({claims.Plan}, {claims.Seats} seat(s)) by an offline licence file; " +
                              $"valid until {claims.ExpiresAtUtc:yyyy-MM-dd} UTC." + writeNote
                };

            // Counts from whichever is later, the last refresh or the token issue time. Example:
            // refreshed 30 h ago with a token issued 2 h ago gives 2 h, so the licence is not in
            // grace.
            var sinceRefresh = now - DateTimeOffset.FromUnixTimeSeconds(Math.Max(f.LastRefresh, claims.IssuedAt));
            var left = claims.ExpiresAtUtc - now;
            // Grace is still an active mode; the tools only stop once ExpiresAtUtc passes.
            if (sinceRefresh > RefreshInterval)
                return new LicenseStatus
                {
                    Mode = LicenseMode.Grace, Claims = claims,
                    Message = $"Licensed ({claims.Plan}, {claims.Seats} seat(s)) — OFFLINE GRACE: not verified for {sinceRefresh.TotalDays:0.#} day(s); " +
                              $"{left.TotalDays:0.#} day(s) left before the tools stop until it is verified." + writeNote
                };
            if (trial)
                return new LicenseStatus
                {
                    Mode = LicenseMode.Licensed, Claims = claims,
                    Message = $"Trial licence for {claims.Subject}: full features until {claims.ExpiresAtUtc:yyyy-MM-dd} UTC; " +
                              $"after that the tools refuse until a license is activated." + writeNote
                };
            return new LicenseStatus
            {
                Mode = LicenseMode.Licensed, Claims = claims,
                Message = $"Licensed to {claims.Subject} ({claims.Plan}, {claims.Seats} seat(s)); valid offline until {claims.ExpiresAtUtc:yyyy-MM-dd} UTC." + writeNote
            };
        }

        /// <summary>Local verification: signature and machine id.</summary>
        private string Check(string token, out LicenseClaims claims)
        {
            claims = null;
            // Repeated here because RefreshAsync and ImportOffline call Check without going
            // through Evaluate.
            if (_keys == null) return "This build has no license public key configured.";
            try { claims = LicenseToken.Verify(token, _keys); }
            catch (LicenseException e) { return e.Message; }
            // The machine id match is case-insensitive, matching the comparison in ImportOffline.
            if (!string.Equals(claims.MachineId, _machineId, StringComparison.OrdinalIgnoreCase))
                return "License token belongs to another machine.";
            return null;
        }

        /// <summary>True once the last refresh is older than RefreshInterval; never for offline licences.</summary>
        public bool RefreshDue(LicenseFile f) =>
            f != null && !f.Offline && !string.IsNullOrEmpty(f.LicenseKey) &&
            _clock() - DateTimeOffset.FromUnixTimeSeconds(f.LastRefresh) > RefreshInterval;

        // ----- server operations -------------------------------------------------------

        /// <summary>Redeem a key for this machine. Throws LicenseException if the server refuses.</summary>
        public async Task<LicenseStatus> ActivateAsync(string licenseKey, string server = null, HttpClient http = null)
        {
            var body = new JObject
            {
                ["licenseKey"] = licenseKey,
                ["machineId"] = _machineId,
                ["machineName"] = Environment.MachineName
            };
            // A 403 or 404 from activation surfaces as LicenseRevokedException, because of
            // PostLicenseAsync.
            var r = await PostLicenseAsync(ProductEndpoints.LicenseServers(server), "/api/license/activate", body, http).ConfigureAwait(false);
            var f = new LicenseFile { LicenseKey = licenseKey, Token = TokenOf(r),
                Server = r.Server, LastRefresh = _clock().ToUnixTimeSeconds() };
            // The token is verified before saving, so a bad server reply never replaces the
            // existing licence file.
            var status = Evaluate(f);
            if (status.Mode == LicenseMode.Invalid)
                throw new LicenseException("Server returned a token this client cannot verify: " + status.Message);
            Save(f);
            return status;
        }

        /// <summary>
        /// Start (or re-enter) the trial for <paramref name="email"/>. The server
        /// returns a trial key and a token for this machine; after this the rest of
        /// the local logic treats it like a paid licence plus a trial note.
        /// </summary>
        public async Task<LicenseStatus> StartTrialAsync(string email, string name = null,
                                                         string server = null, HttpClient http = null)
        {
            email = email?.Trim();
            // Only a rough shape check: non-empty, at most 254 chars, an '@' that is neither first
            // nor last, and no spaces.
            if (string.IsNullOrEmpty(email) || email.Length > 254 ||
                email.IndexOf('@') <= 0 || email.IndexOf('@') == email.Length - 1 || email.IndexOf(' ') >= 0)
                throw new ArgumentException("license trial needs --email <you@company.com>");

            var existing = Evaluate();
            // A running trial may be re-entered, but an active paid licence is never overwritten
            // silently.
            if (existing.IsActive && !string.Equals(existing.Claims?.Plan, "trial", StringComparison.OrdinalIgnoreCase))
                throw new LicenseException("This PC already has an active " + existing.Claims?.Plan +
                    " licence; a trial would replace it. To switch anyway: torvenex-agent license deactivate, then start the trial.");

            var body = new JObject { ["email"] = email, ["mid"] = _machineId };
            if (!string.IsNullOrWhiteSpace(name)) body["name"] = name.Trim().Length > 100 ? name.Trim().Substring(0, 100) : name.Trim();

            // Sent directly rather than through PostLicenseAsync, so a 403 or 404 here is a
            // generic failure and not a revocation.
            var r = await LicenseApi.SendAsync(ProductEndpoints.LicenseServers(server), HttpMethod.Post, "/api/license/trial", body, http ?? Http).ConfigureAwait(false);
            if (!r.IsSuccess) throw LicenseApi.Failure(r, "License server");
            var key = r.Json["key"]?.Type == JTokenType.String ? ((string)r.Json["key"]).Trim() : null;
            if (string.IsNullOrEmpty(key)) throw new LicenseException("License server returned no trial key.");

            var f = new LicenseFile { LicenseKey = key, Token = TokenOf(r),
                Server = r.Server, LastRefresh = _clock().ToUnixTimeSeconds() };
            var status = Evaluate(f);
            if (status.Mode == LicenseMode.Invalid)
                throw new LicenseException("Server returned a token this client cannot verify: " + status.Message);
            Save(f);
            return status;
        }

        /// <summary>
        /// Refresh the token. Returns the new status. A revocation by the licence's own backend
        /// clears the local token so the tools stop immediately rather than at token expiry; a
        /// refusal from any other server keeps the current token.
        /// </summary>
        public async Task<LicenseStatus> RefreshAsync(HttpClient http = null)
        {
            var f = Load();
            if (f == null || f.Offline || string.IsNullOrEmpty(f.LicenseKey))
                return Evaluate(f); // offline licences have no server to check; nothing to refresh

            var body = new JObject { ["licenseKey"] = f.LicenseKey, ["machineId"] = _machineId };
            ApiReply r;
            try
            {
                // Servers are tried starting from the one recorded at activation.
                r = await PostLicenseAsync(ProductEndpoints.LicenseServers(null, f.Server), "/api/license/refresh", body, http).ConfigureAwait(false);
            }
            catch (LicenseRevokedException e) when (ProductEndpoints.SameBackend(e.Server, f.Server))
            {
                // The authoritative store says revoked: stop working immediately.
                f.Token = null;
                // Saved before rethrowing, so the cleared token persists even if the caller
                // swallows the exception.
                Save(f);
                throw;
            }
            catch (LicenseRevokedException e)
            {
                // A refusal from a fallback server is not authoritative; it is reported as
                // unavailable and the token is kept.
                throw new LicenseServerUnavailableException(
                    LicenseApi.Host(e.Server) + " does not know this licence and its own server " + LicenseApi.Host(f.Server ?? DefaultServer) +
                    " did not answer; the current token stays in use until it expires.");
            }

            // Keeps the originally recorded server so later refreshes still go to the licence's
            // own backend.
            var updated = new LicenseFile { LicenseKey = f.LicenseKey, Token = TokenOf(r), Server = f.Server ?? r.Server, LastRefresh = _clock().ToUnixTimeSeconds() };

            // never overwrite a working local token with one this client cannot verify —
            // that would strand the agent instead of just keeping the old token
            var failure = Check(updated.Token, out _);
            if (failure != null)
                throw new LicenseException($"The license server returned a token this client cannot use ({failure.TrimEnd('.')}); the current token stays in use. Update JalroLin: torvenex-agent update --check");

            Save(updated);
            return Evaluate(updated);
        }

        /// <summary>Refresh only when the 24 h interval has passed, then evaluate.
        /// Any refresh failure is swallowed here — the normal offline grace logic
        /// inside Evaluate applies.</summary>
        public async Task<LicenseStatus> RefreshIfDueAsync(HttpClient http = null)
        {
            try
            {
                // Any failure falls through to Evaluate on the stored file, so grace continues to
                // apply.
                if (RefreshDue(Load())) return await RefreshAsync(http).ConfigureAwait(false);
            }
            catch (LicenseRevokedException) { /* token cleared inside RefreshAsync */ }
            catch { /* keep offline grace from the last good refresh */ }
            return Evaluate();
        }

        /// <summary>Release the machine seat and forget the token. Remote failures are ignored.</summary>
        public async Task DeactivateAsync(HttpClient http = null)
        {
            // The local file is deleted even when the server call fails, so the seat may stay
            // taken remotely.
            var f = Load();
            if (f != null && !string.IsNullOrEmpty(f.LicenseKey))
            {
                try
                {
                    await PostLicenseAsync(ProductEndpoints.LicenseServers(null, f.Server), "/api/license/deactivate",
                            new JObject { ["licenseKey"] = f.LicenseKey, ["machineId"] = _machineId }, http)
                        .ConfigureAwait(false);
                }
                catch { }
            }
            // Deleting only the licence file; the .lock sibling is left in place.
            if (File.Exists(_path)) File.Delete(_path);
        }

        // ----- offline licences ------------------------------------------------------------

        /// <summary>
        /// The public request document for an offline licence: the licence key plus this
        /// PC's machine id and hostname.
        /// </summary>
        public JObject CreateOfflineRequest(string licenseKey, string client = null)
        {
            // The key is normalised to upper case in the request, so lower-case input produces the
            // same document.
            if (!IsKeyFormat(licenseKey))
                throw new ArgumentException("license request-offline needs --key <LICENSE-KEY> in the form TT-XXXXX-XXXXX-XXXXX-XXXXX");
            var doc = new JObject
            {
                ["format"] = OfflineRequestFormat,
                ["key"] = licenseKey.Trim().ToUpperInvariant(),
                ["mid"] = _machineId,
                ["name"] = Environment.MachineName,
                ["created"] = _clock().ToUnixTimeSeconds()
            };
            // The optional client tag is added only when given, so requests without it carry no
            // empty field.
            if (!string.IsNullOrWhiteSpace(client)) doc["client"] = client;
            return doc;
        }

        /// <summary>
        /// Install an offline licence file on this PC. Accepts the file's JSON document
        /// or a bare "TT1." token. The licence is refused unless it verifies cryptographically
        /// and was issued for THIS machine id.
        /// </summary>
        public LicenseStatus ImportOffline(string content)
        {
            var token = ParseOfflineLicense(content);
            var failure = Check(token, out var claims);
            // Checked before the failure, so a licence for another PC gets the specific hint with
            // both machine ids instead of the generic mismatch text.
            if (claims != null && !string.Equals(claims.MachineId, _machineId, StringComparison.OrdinalIgnoreCase))
                throw new LicenseException($"This licence file is for another PC (machine id {claims.MachineId}); this PC is {_machineId}. Create the request on this PC: torvenex-agent license request-offline --key <KEY>");
            if (failure != null) throw new LicenseException(failure);
            // Offline files store no key or server, so RefreshDue and RefreshAsync skip them.
            var f = new LicenseFile { Token = token, Offline = true, LastRefresh = _clock().ToUnixTimeSeconds() };
            var status = Evaluate(f);
            // Must be Licensed; Grace is impossible for offline files, and an expired file is
            // refused here.
            if (status.Mode != LicenseMode.Licensed) throw new LicenseException(status.Message);
            Save(f);
            return status;
        }

        /// <summary>Returns the licence token inside an offline licence document (or bare token).</summary>
        internal static string ParseOfflineLicense(string content)
        {
            // A leading UTF-8 byte order mark from editors is removed before the prefix check.
            var text = (content ?? "").Trim().TrimStart('\uFEFF');
            if (text.StartsWith("TT1.", StringComparison.Ordinal)) return text;
            var j = LicenseApi.TryParseObject(text);
            var format = j?["format"]?.Type == JTokenType.String ? (string)j["format"] : null;
            // A request file pasted by mistake gets a specific hint instead of the generic format
            // error.
            if (format == OfflineRequestFormat)
                throw new LicenseException("This is the offline licence REQUEST. Upload it at https://vendor.example/account/licenses from a PC with internet access, then import the licence file you get back.");
            if (format != OfflineLicenseFormat)
                throw new LicenseException("Not a JalroLin offline licence file (expected format " + OfflineLicenseFormat + ").");
            var t = j["token"]?.Type == JTokenType.String ? ((string)j["token"]).Trim() : null;
            if (string.IsNullOrEmpty(t)) throw new LicenseException("The offline licence file holds no token.");
            return t;
        }

        private async Task<ApiReply> PostLicenseAsync(IReadOnlyList<string> servers, string path, JObject body, HttpClient http)
        {
            var r = await LicenseApi.SendAsync(servers, HttpMethod.Post, path, body, http ?? Http).ConfigureAwait(false);
            // Both 403 and 404 count as a refusal of the licence. Callers decide by Server whether
            // that refusal is authoritative.
            if (r.Status == 403 || r.Status == 404)
                throw new LicenseRevokedException(r.Error != null ? LicenseApi.Explain(r.Error) : $"License not valid (HTTP {r.Status}).") { Server = r.Server };
            if (!r.IsSuccess) throw LicenseApi.Failure(r, "License server");
            return r;
        }

        private static string TokenOf(ApiReply r)
        {
            var t = r.Json["token"]?.Type == JTokenType.String ? (string)r.Json["token"] : null;
            if (string.IsNullOrEmpty(t)) throw new LicenseException("License server returned no token.");
            return t;
        }
    }
}
