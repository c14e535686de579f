/*
 * Drives licence status, activation, trial, refresh, offline request, import and update checks
 * through LicenseCommands and LicenseManager, with server calls answered by the in-process Api
 * handler. Manager fixes the clock at Now and the machine id at Mid, and uses the public half of
 * the test's random Ed25519 key. As a result, tokens made by Sign pass or fail only as each test
 * arranges. The constructor points the licence file and server environment variables into the temp
 * folder and Dispose restores them, which is why the class sits in the Process collection.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using JalroLin.Agent;
using JalroLin.Licensing;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Torvenex;

namespace JalroLin.Tests.Licensing;

/// <summary>
/// The licence commands through LicenseCommands' own entry points, with the test's own Ed25519 key
/// pair passed through LicenseManager's constructor seam. Servers are answered in-process.
/// </summary>
[Collection("Process")]
public sealed class LicenseTests : IDisposable
{
    /// <summary>
    /// A machine id of 32 lowercase hex digits, the same shape the status test expects from the
    /// real machine id.
    /// </summary>
    const string Mid = "0123456789abcdef0123456789abcdef";
    const string Key = "TT-ABCDE-FGHJK-LMNPQ-RSTUV";
    /// <summary>
    /// Loopback port 9. Tests that make requests give the manager an Api handler, so the URL only
    /// shows up in Requests and nothing is sent.
    /// </summary>
    const string Server = "http://127.0.0.1:9";
    /// <summary>
    /// The fixed clock handed to the manager. The claims' iat, exp and pe, the expiry message and
    /// the offline request's created field all derive from it.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    readonly TempDir _dir = new();
    readonly Ed25519PrivateKeyParameters _key = new(new SecureRandom());
    /// <summary>
    /// The previous values are kept so Dispose can put them back, including null when a variable
    /// was unset.
    /// </summary>
    readonly string? _file = Environment.GetEnvironmentVariable("JALROLIN_LICENSE_FILE");
    readonly string? _server = Environment.GetEnvironmentVariable("JALROLIN_LICENSE_SERVER");

    public LicenseTests()
    {
        // Nothing reaches the user's own licence file, and every server list starts on this machine.
        Environment.SetEnvironmentVariable("JALROLIN_LICENSE_FILE", Path.Combine(_dir.Path, "default", "license.json"));
        Environment.SetEnvironmentVariable("JALROLIN_LICENSE_SERVER", Server);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("JALROLIN_LICENSE_FILE", _file);
        Environment.SetEnvironmentVariable("JALROLIN_LICENSE_SERVER", _server);
        _dir.Dispose();
    }

    /// <summary>
    /// The licence file lives in the temp folder, the public key is derived from _key, and the
    /// clock and machine id are fixed. The outcome therefore depends only on the token and file
    /// passed in.
    /// </summary>
    LicenseManager Manager() =>
        new(Path.Combine(_dir.Path, "license.json"), _key.GeneratePublicKey().GetEncoded(), () => Now, Mid);

    /// <summary>
    /// Base64url without padding: + becomes -, / becomes _, and trailing = signs are dropped. For
    /// example, bytes FB FF give "+/8=" in Base64 and "-_8" here.
    /// </summary>
    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The claims are issued three days before Now and expire the given number of days after it,
    /// with exp and pe set to the same instant. days -1 makes an expired token, mid a foreign
    /// machine, and kid an unknown key id.
    /// </summary>
    static JObject Claims(string mid = Mid, int days = 30, string kid = "k1") => new()
    {
        ["kid"] = kid, ["sub"] = "buyer@example.com", ["plan"] = "pro", ["mid"] = mid, ["seats"] = 1,
        ["iat"] = Now.AddDays(-3).ToUnixTimeSeconds(), ["exp"] = Now.AddDays(days).ToUnixTimeSeconds(),
        ["pe"] = Now.AddDays(days).ToUnixTimeSeconds(), ["features"] = new JArray("write", "scripts"),
    };

    /// <summary>
    /// The token is "TT1", the compact JSON payload and the Ed25519 signature over exactly those
    /// payload bytes, each Base64url-encoded and joined by dots. Changing any payload byte
    /// therefore breaks the signature.
    /// </summary>
    static string Sign(Ed25519PrivateKeyParameters key, JObject claims)
    {
        var payload = Encoding.UTF8.GetBytes(claims.ToString(Newtonsoft.Json.Formatting.None));
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(payload, 0, payload.Length);
        return "TT1." + B64(payload) + "." + B64(signer.GenerateSignature());
    }

    /// <summary>
    /// Parses argv from index 0 and passes a StringWriter, so the exit code comes back together
    /// with everything the command printed.
    /// </summary>
    static async Task<(int Code, string Out)> License(LicenseManager m, params string[] argv)
    {
        var o = new StringWriter();
        var code = await LicenseCommands.License(VerbArgs.Parse(argv, 0), o, m);
        return (code, o.ToString());
    }

    /// <summary>Answers every request with (status, JSON) and keeps the requested URLs.</summary>
    sealed class Api(Func<HttpRequestMessage, (HttpStatusCode, string)> answer) : HttpMessageHandler
    {
        public readonly List<string> Requests = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Requests records each full URL in order, so tests can check which server and path
            // were tried first.
            Requests.Add(request.RequestUri!.ToString());
            var (status, json) = answer(request);
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// A 403 with an error body. Whether it revokes the licence depends on which server sent it, as
    /// the refresh test shows.
    /// </summary>
    static Api Refusing() =>
        new(_ => (HttpStatusCode.Forbidden, """{"error":"Refused: this server issues no licence."}"""));

    [Fact]
    public async Task A_token_signed_by_the_known_key_is_Licensed()
    {
        var m = Manager();
        // Saves a file shaped as activation would leave it, with LastRefresh at Now; status then
        // reads it back through the manager.
        m.Save(new LicenseFile { LicenseKey = Key, Token = Sign(_key, Claims()), Server = Server, LastRefresh = Now.ToUnixTimeSeconds() });

        var (code, output) = await License(m, "status");

        Assert.Equal(0, code);
        Assert.Contains("Mode:       Licensed", output);
        Assert.Contains("Licensed to buyer@example.com (pro, 1 seat(s))", output);
        Assert.Contains("Features:   write, scripts", output);
    }

    [Fact]
    public void Tampered_foreign_expired_and_unknown_key_tokens_are_refused_with_their_reason()
    {
        var m = Manager();
        LicenseStatus Of(string token) =>
            m.Evaluate(new LicenseFile { LicenseKey = Key, Token = token, LastRefresh = Now.ToUnixTimeSeconds() });

        // Keeps the header and signature of a good token but swaps in a payload claiming 50 seats.
        // Only the signature check can catch this.
        var good = Sign(_key, Claims()).Split('.');
        var more = Claims();
        more["seats"] = 50;
        var tampered = Of(good[0] + "." + B64(Encoding.UTF8.GetBytes(more.ToString(Newtonsoft.Json.Formatting.None))) + "." + good[2]);
        Assert.Equal(LicenseMode.Invalid, tampered.Mode);
        Assert.Contains("signature does not match", tampered.Message);

        var foreign = Of(Sign(_key, Claims(mid: "fedcba9876543210fedcba9876543210")));
        Assert.Equal(LicenseMode.Invalid, foreign.Mode);
        Assert.Contains("belongs to another machine", foreign.Message);

        // Expiry falls one day before Now. The mode is Expired rather than Invalid, the message
        // names that day, and the licence is no longer active.
        var expired = Of(Sign(_key, Claims(days: -1)));
        Assert.Equal(LicenseMode.Expired, expired.Mode);
        Assert.Contains("License expired on 2026-12-13", expired.Message);
        Assert.False(expired.IsActive);

        var unknownKid = Of(Sign(_key, Claims(kid: "k9")));
        Assert.Equal(LicenseMode.Invalid, unknownKid.Mode);
        Assert.Contains("key this version does not know", unknownKid.Message);

        // A token with only two dot-separated parts is Invalid as well.
        Assert.Equal(LicenseMode.Invalid, Of("TT1.not-a-token").Mode);
    }

    [Fact]
    public async Task Status_without_a_licence_file_says_no_licence_is_active()
    {
        // The production key and this machine's own id, as the program builds its manager.
        var m = new LicenseManager(Path.Combine(_dir.Path, "none", "license.json"));

        var (code, output) = await License(m, "status");

        // With no licence file, status exits with 2.
        Assert.Equal(2, code);
        Assert.Contains("Mode:       Unlicensed", output);
        Assert.Contains("No license activated.", output);
        Assert.Matches("Machine:    [0-9a-f]{32}", output);
    }

    [Fact]
    public async Task Activate_and_trial_end_with_the_servers_refusal()
    {
        var api = Refusing();
        var m = Manager();
        // Replacing Http sends both the activate and the trial request to the refusing handler.
        m.Http = new HttpClient(api);

        // The same 403 surfaces in two ways. activate throws LicenseRevokedException carrying just
        // the server's text, while trial throws LicenseException with the HTTP status added.
        var activate = await Assert.ThrowsAsync<LicenseRevokedException>(() => License(m, "activate", Key));
        Assert.Equal("Refused: this server issues no licence.", activate.Message);
        var trial = await Assert.ThrowsAsync<LicenseException>(() => License(m, "trial", "--email", "me@example.com", "--server", "http://127.0.0.1:8"));
        Assert.Equal("License server error: HTTP 403 Forbidden - Refused: this server issues no licence.", trial.Message);

        // JALROLIN_LICENSE_SERVER comes before --server.
        Assert.Equal(new[] { Server + "/api/license/activate", Server + "/api/license/trial" }, api.Requests);
        Assert.False(File.Exists(m.FilePath));
    }

    [Fact]
    public async Task A_refresh_refused_by_the_licences_own_server_clears_the_token_and_one_by_another_keeps_it()
    {
        var m = Manager();
        m.Http = new HttpClient(Refusing());
        var token = Sign(_key, Claims());

        // Activated elsewhere: JALROLIN_LICENSE_SERVER answers first, and its refusal is not authoritative.
        m.Save(new LicenseFile { LicenseKey = Key, Token = token, Server = "http://127.0.0.1:7", LastRefresh = Now.AddDays(-2).ToUnixTimeSeconds() });
        // The environment server's refusal becomes LicenseServerUnavailableException and the token
        // stays saved. Two days after the last refresh, RefreshIfDueAsync then leaves the licence
        // in Grace.
        await Assert.ThrowsAsync<LicenseServerUnavailableException>(() => m.RefreshAsync());
        Assert.Equal(token, m.Load().Token);
        Assert.Equal(LicenseMode.Grace, (await m.RefreshIfDueAsync()).Mode);

        // Activated on the server that refuses: the licence is revoked at once.
        m.Save(new LicenseFile { LicenseKey = Key, Token = token, Server = Server, LastRefresh = Now.AddDays(-2).ToUnixTimeSeconds() });
        await Assert.ThrowsAsync<LicenseRevokedException>(() => m.RefreshAsync());
        // Revocation clears the token from the saved file, so a plain Evaluate afterwards reads
        // Unlicensed.
        Assert.Null(m.Load().Token);
        Assert.Equal(LicenseMode.Unlicensed, m.Evaluate().Mode);
    }

    [Fact]
    public async Task Request_offline_writes_the_request_file()
    {
        var file = Path.Combine(_dir.Path, "out", "request.json");

        // The key is passed in lower case, but the request file holds it in the upper case of Key.
        var (code, output) = await License(Manager(), "request-offline", "--key", Key.ToLowerInvariant(), "--out", file);

        Assert.Equal(0, code);
        Assert.Contains("Offline licence request written: " + file, output);
        var request = JObject.Parse(File.ReadAllText(file));
        Assert.Equal("jalrolin.offline-request/1", (string?)request["format"]);
        Assert.Equal(Key, (string?)request["key"]);
        Assert.Equal(Mid, (string?)request["mid"]);
        Assert.Equal(Now.ToUnixTimeSeconds(), (long)request["created"]!);
    }

    [Fact]
    public async Task Import_takes_a_licence_file_signed_by_the_known_key_and_refuses_one_signed_by_another()
    {
        var m = Manager();
        // Writes an offline licence file with the format tag and a token. The two imports differ
        // only in which key signed the token.
        string Written(string name, string token)
        {
            var path = Path.Combine(_dir.Path, name);
            File.WriteAllText(path, new JObject { ["format"] = "jalrolin.offline-license/1", ["token"] = token }.ToString());
            return path;
        }

        // A key pair the manager does not know. Import refuses its token and creates no licence
        // file.
        var other = new Ed25519PrivateKeyParameters(new SecureRandom());
        var refused = await Assert.ThrowsAsync<LicenseException>(() => License(m, "import", Written("foreign.json", Sign(other, Claims()))));
        Assert.Contains("signature does not match", refused.Message);
        Assert.False(File.Exists(m.FilePath));

        var (code, output) = await License(m, "import", Written("own.json", Sign(_key, Claims())));
        Assert.Equal(0, code);
        Assert.Contains("Mode:       Licensed", output);
        Assert.Contains("by an offline licence file", output);
        Assert.True(m.Load().Offline);
    }

    [Fact]
    public async Task Update_check_prints_the_newest_release_of_the_channel()
    {
        // Answers by query string: channel=beta gets a beta release, and anything else gets a
        // stable 1.1.0 that also declares minSupported 0.9.0.
        var api = new Api(r => (HttpStatusCode.OK, r.RequestUri!.Query.Contains("channel=beta")
            ? """{"version":"1.2.0-beta.1","channel":"beta","publishedAt":"2026-12-01T00:00:00Z","url":"https://vendor.example/b.msi"}"""
            : """{"version":"1.1.0","channel":"stable","url":"https://vendor.example/s.msi","sha256":"ab12","minSupported":"0.9.0"}"""));
        var http = new HttpClient(api);
        // Runs Update with the given current version over the Api-backed client, returning the
        // exit code and the printed text.
        async Task<(int, string)> Update(string current, params string[] argv)
        {
            var o = new StringWriter();
            return (await LicenseCommands.Update(VerbArgs.Parse(argv, 0), o, http, current), o.ToString());
        }

        var (code, output) = await Update("1.0.0", "--check", "--channel", "beta");
        // Current 1.0.0 against 1.2.0-beta.1 is an available update, which exits with 2.
        Assert.Equal(2, code);
        Assert.Contains("Latest:     1.2.0-beta.1 (beta, published 2026-12-01)", output);
        Assert.Contains("Download:   https://vendor.example/b.msi", output);
        Assert.Contains("An update is available.", output);
        // The release URL is built on the environment server Server, with the channel as a query
        // parameter.
        Assert.Equal(Server + "/api/releases/latest?channel=beta", api.Requests[0]);

        (code, output) = await Update("1.1.0", "--check");
        // Current 1.1.0 equals the stable release, which exits with 0.
        Assert.Equal(0, code);
        Assert.Contains("Up to date.", output);

        (code, output) = await Update("0.8.5", "--check");
        // Current 0.8.5 is below minSupported 0.9.0, which also exits with 2.
        Assert.Equal(2, code);
        Assert.Contains("no longer supported (oldest supported: 0.9.0)", output);

        // Without --check, Update throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Update("1.0.0"));
    }
}
