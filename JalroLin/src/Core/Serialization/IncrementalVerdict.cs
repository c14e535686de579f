namespace JalroLin.Core.Serialization
{
    /// <summary>
    /// What the incremental re-export decided for a block, including dependency-aware staleness.
    /// </summary>
    public enum IncrementalVerdict
    {
        /// <summary>YAML present and no tracking evidence that anything changed — leave it alone.</summary>
        Keep,
        /// <summary>No tracking record and no YAML.</summary>
        New,
        /// <summary>The block itself was modified in TIA Portal.</summary>
        Modified,
        /// <summary>Tracking has no usable timestamp for it.</summary>
        NoDate,
        /// <summary>The artifact vanished on disk.</summary>
        FileMissing,
        /// <summary>The artifact was edited outside the tool.</summary>
        FileChanged,
        /// <summary>Clean itself, but something it depends on was modified.</summary>
        DependencyChanged
    }
}
