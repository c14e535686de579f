using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace JalroLin.Licensing
{
    /// <summary>
    /// A licence-server reply: the HTTP status, the reason phrase and the parsed JSON body.
    /// Transport failures arrive as an exception, not as a reply.
    /// </summary>
    internal sealed class ApiReply
    {
        /// <summary>0 if the request could not be made at all.</summary>
        public int Status;
        public string Reason;
        public JObject Json;
        public string Server;

        /// <summary>
        /// Any 2xx counts as success; 4xx replies are still valid API answers that callers inspect
        /// via Error.
        /// </summary>
        public bool IsSuccess => Status >= 200 && Status < 300;

        /// <summary>The server's own error code ("bad_request", "no_trial"...), only meaningful with a reply body.</summary>
        public string Error => Json != null && Json["error"]?.Type == JTokenType.String
            ? LicenseApi.Short((string)Json["error"])
            : null;
    }

    /// <summary>
    /// The licence server could not be reached, or answered with something other than the JSON API.
    /// Distinct from LicenseException so that the hard failures stay hard and reachability failures stay soft.
    /// </summary>
    public sealed class LicenseServerUnavailableException : LicenseException
    {
        /// <summary>
        /// Derives from LicenseException, so a catch of LicenseException also catches
        /// unreachability unless this type is caught first.
        /// </summary>
        public LicenseServerUnavailableException(string message) : base(message) { }
    }

    internal static class LicenseApi
    {
        /// <summary>
        /// Tries the configured base URLs in order, falling over only on a transport failure or a non-API reply.
        /// An application reply is final, even a 404 — the server answered.
        /// </summary>
        public static async Task<ApiReply> SendAsync(IReadOnlyList<string> servers, HttpMethod method, string pathAndQuery, JObject body, HttpClient http, CancellationToken ct = default(CancellationToken))
        {
            // An empty list is a configuration error, not a reachability one, so it throws the
            // hard exception.
            if (servers == null || servers.Count == 0)
            {
                throw new LicenseException("No license server configured.");
            }

            // Only a client created here is disposed here; a caller's client is left open for
            // reuse.
            bool own = http == null;
            http = http ?? LicenseHttp.CreateClient();
            try
            {
                // The first failure supplies the main message because it comes from the preferred
                // server.
                LicenseServerUnavailableException first = null;
                var tried = new List<string>();
                foreach (var server in servers)
                {
                    // Once at least one server has failed, a cancelled token ends the loop.
                    if (ct.IsCancellationRequested && first != null) break;
                    try
                    {
                        // Any reply that gets back here is a JSON API answer below 500, so the
                        // loop stops at the first server that produced one.
                        var reply = await SendOnceAsync(http, method, server, pathAndQuery, body, ct).ConfigureAwait(false);
                        reply.Server = server;
                        return reply;
                    }
                    catch (LicenseServerUnavailableException x)
                    {
                        if (first == null) first = x;
                        tried.Add(Host(server));
                    }
                }
                // With a single server the original message is rethrown unchanged.
                if (tried.Count <= 1) throw first;
                tried.RemoveAt(0);
                throw new LicenseServerUnavailableException(first.Message.TrimEnd('.') + ". Also tried: " + string.Join(", ", tried) + ".");
            }
            finally
            {
                if (own)
                {
                    http.Dispose();
                }
            }
        }

        /// <summary>The shared "the API answered badly" exception.</summary>
        public static LicenseException Failure(ApiReply r, string what = "License server")
        {
            // Example: "License server error: HTTP 403 Forbidden - trial_used text." Trailing dots
            // are trimmed so the sentence ends in exactly one.
            return new LicenseException(string.Format("{0} error: HTTP {1} {2}", what, r.Status, r.Reason) + (r.Error != null ? " - " + Explain(r.Error).TrimEnd('.') : "") + ".");
        }

        /// <summary>Turns a server error code into a sentence that says what to do next.</summary>
        public static string Explain(string error)
        {
            switch (error)
            {
                case "no_trial": return "JalroLin has no trial. Buy a licence at https://vendor.example/#pricing";
                case "trial_used": return "A trial was already used for this email address or this PC. Buy a licence at https://vendor.example/#pricing";
                case "offline_not_in_plan": return "Offline licence files are not part of this plan. Upgrade at https://vendor.example/#pricing";
                // Unknown codes pass through as the already shortened code text.
                default: return error;
            }
        }

        /// <summary>
        /// Parses text as a JSON object. Null means "the server did not answer with a JSON object" and every caller
        /// must treat that as a soft failure.
        /// </summary>
        internal static JObject TryParseObject(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var trimmed = text.TrimStart();
            // A reply that does not start with "{" (HTML, plain text, a JSON array) is rejected
            // without parsing.
            if (!trimmed.StartsWith("{")) return null;
            try { return JObject.Parse(trimmed); }
            catch { return null; }
        }

        /// <summary>What to show for a non-JSON reply.</summary>
        internal static string DescribeNonJson(string url, int code, string reason, string mediaType)
        {
            var asWhat = mediaType != null && mediaType.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0
                ? "a web page"
                : "a non-JSON reply" + (mediaType != null ? " (" + mediaType + ")" : "");
            return string.Format("{0} answered HTTP {1} {2} with {3}, not the JalroLin API. ", Host(url), code, reason, asWhat)
                + "Check the server address (default https://vendor.example; override with --server or JALROLIN_LICENSE_SERVER) and any proxy.";
        }

        internal static string Host(string url)
        {
            // A malformed URL is shown as given rather than failing the error message itself.
            try { return (new Uri(url)).GetLeftPart(UriPartial.Authority); }
            catch { return url; }
        }

        /// <summary>Unwraps the exception down to the one with the real wording.</summary>
        static Exception Innermost(Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            // HttpRequestException usually wraps socket or TLS errors whose message names the real
            // cause.
            return ex;
        }

        /// <summary>Replaces control characters with spaces, trims and caps the text at 200 characters.</summary>
        internal static string Short(string s)
        {
            if (s == null) return null;
            var t = new StringBuilder(s.Length);
            // Control characters are replaced so server text cannot break a single-line message.
            foreach (var ch in s) t.Append(char.IsControl(ch) ? ' ' : ch);
            s = t.ToString().Trim();
            // The 200-character cap is applied after trimming; "..." makes the result up to 203
            // characters.
            return s.Length <= 200 ? s : s.Substring(0, 200) + "...";
        }

        static async Task<ApiReply> SendOnceAsync(HttpClient http, HttpMethod method, string server, string pathAndQuery, JObject body, CancellationToken ct)
        {
            var url = server.TrimEnd('/') + pathAndQuery;
            try
            {
                using (var req = new HttpRequestMessage(method, url))
                {
                    if (body != null) req.Content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                    req.Headers.Accept.ParseAdd("application/json");
                    using (var resp = await http.SendAsync(req, ct).ConfigureAwait(false))
                    {
                        // The body is parsed before the status is checked, because a non-JSON body
                        // means a proxy or wrong host answered, whatever the status.
                        var json = TryParseObject(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                        var code = (int)resp.StatusCode;
                        if (json == null) throw new LicenseServerUnavailableException(DescribeNonJson(url, code, resp.ReasonPhrase, resp.Content.Headers.ContentType?.MediaType));
                        var r = new ApiReply { Status = code, Reason = resp.ReasonPhrase, Json = json };
                        // A 5xx with a JSON body is still treated as unavailable, so the next
                        // server is tried.
                        if (code >= 500) throw new LicenseServerUnavailableException(string.Format("License server error: HTTP {0} {1}", code, resp.ReasonPhrase) + (r.Error != null ? " - " + r.Error.TrimEnd('.') : "") + ".");
                        return r;
                    }
                }
            }
            catch (HttpRequestException ex) { throw new LicenseServerUnavailableException("Cannot reach the license server " + Host(url) + ": " + Short(Innermost(ex).Message)); }
            catch (OperationCanceledException) { throw new LicenseServerUnavailableException("The license server " + Host(url) + " did not answer in time."); }
        }
    }
}
