/*
 * Holds one difference between two XML documents and derives display text from it: a category
 * name, a bracketed symbol for the kind of change, and a one-line description. DiffType decides
 * which of OldValue and NewValue the description shows.
 */
namespace JalroLin.Models;

public class XmlDifference
{
    public string Label { get; set; }
    public string OldValue { get; set; }
    public string NewValue { get; set; }
    public XmlDiffType DiffType { get; set; }
    public XmlDiffCategory Category { get; set; }
    public string Detail { get; set; }
    public string DetailA { get; set; }
    public string DetailB { get; set; }

    public string CategoryName
    {
        get
        {
            // Any category not listed, including ones added to the enum later, is shown as
            // "Other".
            return Category switch
            {
                XmlDiffCategory.Header => "Header",
                XmlDiffCategory.Interface => "Interface",
                XmlDiffCategory.Network => "Networks",
                XmlDiffCategory.Tag => "Tags",
                XmlDiffCategory.WatchEntry => "Watch Entries",
                _ => "Other"
            };
        }
    }

    /// <summary>
    /// Everything other than Added or Removed is shown as a change.
    /// </summary>
    public string DiffTypeSymbol => DiffType switch
    {
        XmlDiffType.Added => "[+]",
        XmlDiffType.Removed => "[-]",
        _ => "[~]"
    };

    public string DisplayText
    {
        get
        {
            switch (DiffType)
            {
                case XmlDiffType.Added:
                    return $"{Label}: {NewValue}";
                case XmlDiffType.Removed:
                    return $"{Label}: {OldValue}";
                default:
                    // A changed entry without a new value shows only the old one, e.g. Label
                    // "Author", OldValue "A" and an empty NewValue give "Author: A".
                    if (!string.IsNullOrEmpty(NewValue))
                        return $"{Label}: \"{OldValue}\"  →  \"{NewValue}\"";
                    return $"{Label}: {OldValue}";
            }
        }
    }
}
