namespace JalroLin.Core.Serialization
{
    /// <summary>Options of a scan.</summary>
    public sealed class ScanOptions
    {
        /// <summary>
        /// Upper bound on work running at once during a scan; what zero or a negative value means
        /// is up to the caller.
        /// </summary>
        public int MaxParallelism { get; set; }

        /// <summary>Skip artifacts whose exported file is still current (on by default).</summary>
        public bool Incremental { get; set; } = true;
    }
}
