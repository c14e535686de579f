using System.Collections.Generic;

namespace JalroLin.Core.Serialization
{
    /// <summary>One source XML that scan-project could not read.</summary>
    public sealed class ScanFailure
    {
        public string File;
        public string Reason;
    }

    /// <summary>Per-HMI-device counts from a scan.</summary>
    public sealed class HmiDeviceSummary
    {
        public string Name;
        public int ArtifactCount;
        public int ScreenCount;
        public int TagTableCount;
        public int TagCount;
        /// <summary>
        /// Ordinal keys match the ordinal sort ProjectJson applies when writing.
        /// </summary>
        public readonly Dictionary<string, int> FidelityRollup = new Dictionary<string, int>(System.StringComparer.Ordinal);
    }

    /// <summary>
    /// What <c>jalrolin scan-project</c> found in an exported project tree: the basis of the
    /// project index written to .torvenex.json.
    /// </summary>
    public sealed class ScanReport
    {
        public string SourceFolder;           // as given, for display
        public string OutputFolder;
        public System.DateTime GeneratedUtc;
        public System.DateTime? SourceNewestUtc;

        public int ArtifactCount;             // source XML files examined
        public int ReusedCount;
        public int ParsedCount;
        public int PrunedCount;               // cache records whose source no longer exists
        public int HmiArtifactCount;          // of those, the HMI subsystem

        public readonly List<string> Plcs = new List<string>();
        public readonly List<HmiDeviceSummary> HmiDevices = new List<HmiDeviceSummary>();
        public readonly Dictionary<string, int> CountsByType = new Dictionary<string, int>(System.StringComparer.Ordinal);
        public readonly Dictionary<string, int> CountsByLanguage = new Dictionary<string, int>(System.StringComparer.Ordinal);
        public readonly Dictionary<string, int> FidelityRollup = new Dictionary<string, int>(System.StringComparer.Ordinal);
        public readonly List<ScanFailure> Failures = new List<ScanFailure>();
        public readonly List<string> Diagnostics = new List<string>();

        public int NetworkCount;
        public int EmptyNetworkCount;
        public int BlocksWithoutLogic;
        /// <summary>
        /// Native and derived artifacts count as readable. E.g. 40 + 27 of 80 gives 83.75, reported
        /// as 83.8; with no artifacts, 0.
        /// </summary>
        public double ReadablePercent => ArtifactCount == 0 ? 0.0
            : System.Math.Round((Get(FidelityRollup, "native") + Get(FidelityRollup, "derived")) * 100.0 / ArtifactCount, 1);
        /// <summary>
        /// A fidelity level the scan never saw counts as zero.
        /// </summary>
        private static int Get(Dictionary<string, int> d, string k) => d.TryGetValue(k, out var v) ? v : 0;
    }
}
