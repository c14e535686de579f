using System;
using Newtonsoft.Json;

namespace JalroLin.Licensing
{
    /// <summary>One release as GET /api/releases/latest describes it.</summary>
    public sealed class ReleaseInfo
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("channel")]
        public string Channel { get; set; }

        [JsonProperty("publishedAt")]
        public DateTimeOffset? PublishedAt { get; set; }

        /// <summary>Where the installer is downloaded.</summary>
        [JsonProperty("url")]
        public string Url { get; set; }

        /// <summary>SHA-256 of the installer, hex.</summary>
        [JsonProperty("sha256")]
        public string Sha256 { get; set; }

        [JsonProperty("notesUrl")]
        public string NotesUrl { get; set; }

        /// <summary>The oldest version that is still supported.</summary>
        [JsonProperty("minSupported")]
        public string MinSupported { get; set; }
    }
}
