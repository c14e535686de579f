using System;
using System.Collections.Generic;

namespace JalroLin.Licensing
{
    /// <summary>
    /// Every URL compiled into this build, and the order in which the licence and update API is
    /// tried. `torvenex-agent privacy` lists each public static member here with its purpose.
    /// </summary>
    public static class ProductEndpoints
    {
        /// <summary>The product website; the licence and update API is served from its host.</summary>
        public const string Website = "https://vendor.example";
        /// <summary>The licence and update API.</summary>
        public const string LicenseServer = LicenseManager.DefaultServer;
        public const string Pricing = Website + "/#pricing";
        public const string Dashboard = Website + "/account/licenses";
        /// <summary>Second address of the same API, tried only after the website gave no answer.</summary>
        public const string PermanentAlias = "https://license.example";
        /// <summary>Names your own licence server, which is then tried before the compiled-in ones.</summary>
        public const string ServerOverrideVariable = "JALROLIN_LICENSE_SERVER";

        /// <summary>
        /// The base URLs to try, in order: the server that JALROLIN_LICENSE_SERVER names,
        /// <paramref name="server"/> (--server), <paramref name="recorded"/> (the server recorded at
        /// activation), then the licence server and its permanent alias. Blanks and repeats are
        /// left out.
        /// </summary>
        public static IReadOnlyList<string> LicenseServers(string server = null, string recorded = null)
        {
            var list = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var candidate in new[] { Environment.GetEnvironmentVariable(ServerOverrideVariable), server, recorded, LicenseServer, PermanentAlias })
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                var url = candidate.Trim().TrimEnd('/');
                if (seen.Add(Canonical(url))) list.Add(url);
            }
            return list;
        }

        /// <summary>
        /// True when both URLs reach the same licence store: the same address, or two addresses of
        /// the product's own API. A null URL stands for the licence server.
        /// </summary>
        public static bool SameBackend(string a, string b)
        {
            var x = Canonical(string.IsNullOrWhiteSpace(a) ? LicenseServer : a);
            var y = Canonical(string.IsNullOrWhiteSpace(b) ? LicenseServer : b);
            return x == y || (IsProductApi(x) && IsProductApi(y));
        }

        private static bool IsProductApi(string canonical) =>
            canonical == Canonical(LicenseServer) || canonical == Canonical(PermanentAlias);

        /// <summary>scheme://host:port/path in lower case, without a trailing slash.</summary>
        private static string Canonical(string url)
        {
            var text = url.Trim();
            if (Uri.TryCreate(text, UriKind.Absolute, out var uri))
                text = uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath;
            return text.TrimEnd('/').ToLowerInvariant();
        }
    }
}
