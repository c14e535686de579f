namespace JalroLin.Licensing
{
    /// <summary>What an update check found for the installed version.</summary>
    public sealed class UpdateCheckResult
    {
        public ReleaseInfo Latest { get; set; }

        /// <summary>The latest release of the channel is newer than the installed version.</summary>
        public bool UpdateAvailable { get; set; }

        /// <summary>The installed version is older than the latest release's MinSupported.</summary>
        public bool BelowMinimum { get; set; }
    }
}
