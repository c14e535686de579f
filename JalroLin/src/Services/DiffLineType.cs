namespace JalroLin.Services
{
    /// <summary>
    /// How a line of a diff came out.
    /// </summary>
    public enum DiffLineType
    {
        /// <summary>
        /// Line kind used when showing diffs.
        /// </summary>
        Unchanged,
        Added,
        Removed
    }
}
