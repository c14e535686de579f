using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace JalroLin.Licensing
{
    /// <summary>
    /// Asks the licence/update API for the newest release of a channel. It only reads: nothing is
    /// downloaded or installed, and nothing but the channel name is sent.
    /// </summary>
    public static class UpdateChecker
    {
        /// <summary>GET /api/releases/latest?channel=... on the licence servers, in their usual order.</summary>
        /// <exception cref="LicenseException">No server answered, or the answer holds no release.</exception>
        public static async Task<UpdateCheckResult> CheckAsync(string current, string channel, HttpClient http = null,
                                                               CancellationToken ct = default(CancellationToken))
        {
            channel = string.IsNullOrWhiteSpace(channel) ? "stable" : channel.Trim().ToLowerInvariant();
            var r = await LicenseApi.SendAsync(ProductEndpoints.LicenseServers(), HttpMethod.Get,
                "/api/releases/latest?channel=" + Uri.EscapeDataString(channel), null, http, ct).ConfigureAwait(false);
            if (!r.IsSuccess) throw LicenseApi.Failure(r, "Update server");

            ReleaseInfo latest;
            try { latest = r.Json.ToObject<ReleaseInfo>(); }
            catch (JsonException) { latest = null; }
            if (string.IsNullOrWhiteSpace(latest?.Version))
                throw new LicenseException("The update server " + LicenseApi.Host(r.Server) + " named no release for the " + channel + " channel.");

            return new UpdateCheckResult
            {
                Latest = latest,
                UpdateAvailable = Compare(latest.Version, current) > 0,
                BelowMinimum = !string.IsNullOrWhiteSpace(latest.MinSupported) && Compare(current, latest.MinSupported) < 0,
            };
        }

        /// <summary>
        /// Orders versions such as "2.7.1", "v2.7" and "2.8.0-beta.1": numeric parts first (a
        /// missing part is 0), then a release ranks above its pre-releases.
        /// </summary>
        internal static int Compare(string a, string b)
        {
            Split(a, out var numbersA, out var preA);
            Split(b, out var numbersB, out var preB);
            for (var i = 0; i < Math.Max(numbersA.Length, numbersB.Length); i++)
            {
                var c = (i < numbersA.Length ? numbersA[i] : 0).CompareTo(i < numbersB.Length ? numbersB[i] : 0);
                if (c != 0) return c;
            }
            if (preA == null || preB == null) return preA == preB ? 0 : preA == null ? 1 : -1;
            return string.CompareOrdinal(preA, preB);
        }

        private static void Split(string version, out int[] numbers, out string pre)
        {
            var text = (version ?? "").Trim().TrimStart('v', 'V');
            var plus = text.IndexOf('+');
            if (plus >= 0) text = text.Substring(0, plus);
            var dash = text.IndexOf('-');
            pre = dash >= 0 ? text.Substring(dash + 1) : null;
            var parts = (dash >= 0 ? text.Substring(0, dash) : text).Split('.');
            numbers = new int[parts.Length];
            for (var i = 0; i < parts.Length; i++) int.TryParse(parts[i], out numbers[i]);
        }
    }
}
