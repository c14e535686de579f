/*
 * Holds the user's saved licence state as an object that serialises to JSON under fixed camelCase
 * keys.
 */
using Newtonsoft.Json;

namespace JalroLin.Licensing
{
    /// <summary>
    /// The persisted user licence state.
    /// </summary>
    public sealed class LicenseFile
    {
        [JsonProperty("licenseKey")]
        public string LicenseKey { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("server")]
        public string Server { get; set; }

        [JsonProperty("lastRefresh")]
        public long LastRefresh { get; set; }

        /// <summary>
        /// The offline key is written only when true, because the default false is left out when
        /// serialising.
        /// </summary>
        [JsonProperty("offline", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Offline { get; set; }
    }
}
