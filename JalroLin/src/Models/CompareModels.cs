/*
 * Three comparison enums whose members count from zero in order, except XmlDiffCategory.Other,
 * pinned at 99.
 */
namespace JalroLin.Models
{
    public enum CompareStatus
    {
        Removed,
        Added,
        Modified,
        Unchanged
    }

    public enum XmlDiffType
    {
        Changed,
        Added,
        Removed
    }

    public enum XmlDiffCategory
    {
        Header,
        Interface,
        Network,
        Tag,
        WatchEntry,
        Other = 99
    }
}
