using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalroLin.Licensing
{
    /// <summary>What a signed licence token states. Times are unix seconds in the token.</summary>
    public sealed class LicenseClaims
    {
        [JsonProperty("sub")]
        public string Subject { get; set; }

        [JsonProperty("plan")]
        public string Plan { get; set; }

        /// <summary>The PC the licence is bound to.</summary>
        [JsonProperty("mid")]
        public string MachineId { get; set; }

        [JsonProperty("seats")]
        public int Seats { get; set; }

        [JsonProperty("iat")]
        public long IssuedAt { get; set; }

        [JsonProperty("exp"), JsonConverter(typeof(UnixDateTimeConverter))]
        public DateTimeOffset ExpiresAtUtc { get; set; }

        /// <summary>End of the paid period.</summary>
        [JsonProperty("pe")]
        public long PeriodEnd { get; set; }

        [JsonIgnore]
        public DateTimeOffset PeriodEndUtc => DateTimeOffset.FromUnixTimeSeconds(PeriodEnd);

        /// <summary>Null for licences issued before 0.8, which carry every feature.</summary>
        [JsonProperty("features")]
        public string[] Features { get; set; }

        public bool HasFeature(string feature)
        {
            return Features == null || Array.IndexOf(Features, feature) >= 0;
        }
    }
}
