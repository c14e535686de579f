using JalroLin.Models;

namespace JalroLin.Services;

/// <summary>
/// Field write-back and batch editing for SimaticML XML files.
/// Supports safe write-back of HeaderAuthor, HeaderVersion, HeaderFamily
/// and general field editing.
/// </summary>
public static class XmlEditor
{
    // ══════════════════════════════════════════════════════════════════════
    //  VALIDATED WRITE-BACK — safe field updates
    // ══════════════════════════════════════════════════════════════════════

    /// <summary>Set a header field value. Returns true if file was modified.</summary>
    public static bool SetField(string filePath, string fieldName, string value)
    {
        // Loads and saves the whole file, so the write happens only when SetHeaderValue reports a
        // change; an unchanged value leaves the file and its timestamp untouched.
        var doc = SimaticMlDocument.Load(filePath);
        if (doc.SetHeaderValue(fieldName, value))
        {
            doc.Save();
            return true;
        }
        return false;
    }

    /// <summary>Get a header field value from an XML file.</summary>
    public static string? GetField(string filePath, string fieldName)
    {
        // Parse failures are not caught here and reach the caller, unlike the bulk methods below.
        var doc = SimaticMlDocument.Load(filePath);
        return doc.GetHeaderValue(fieldName);
    }

    /// <summary>Bulk-update a field across all XML files in a folder.</summary>
    public static int BulkSetFields(string folder, Dictionary<string, string> fieldValues)
    {
        // Recursive search, so every .xml file in subfolders is visited too, including files that
        // are not blocks; those fail to parse and are skipped.
        var xmlFiles = Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories);
        int modified = 0;

        foreach (var file in xmlFiles)
        {
            try
            {
                var doc = SimaticMlDocument.Load(file);
                bool changed = false;

                // Null or empty values are skipped rather than written, so an empty entry in the
                // dictionary never blanks a field.
                foreach (var (field, val) in fieldValues)
                {
                    if (!string.IsNullOrEmpty(val) && doc.SetHeaderValue(field, val))
                        changed = true;
                }

                // Counts files, not fields: a file with three changed fields adds one.
                if (changed)
                {
                    doc.Save();
                    modified++;
                }
            }
            catch
            {
                // Skip files that can't be parsed
            }
        }

        return modified;
    }

    /// <summary>Stamp HeaderAuthor and HeaderVersion on all XML files. Only fields already present.</summary>
    public static int StampAllXmlFiles(string folder, string author, string version)
    {
        var xmlFiles = Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories);
        int count = 0;

        foreach (var file in xmlFiles)
        {
            try
            {
                var doc = SimaticMlDocument.Load(file);
                bool changed = false;

                // Only overwrites an author that is already non-empty; blocks with no author or an
                // empty one stay as they are, so this never adds the field.
                if (!string.IsNullOrEmpty(author) && !string.IsNullOrEmpty(doc.HeaderAuthor))
                {
                    if (doc.SetHeaderValue("HeaderAuthor", author))
                        changed = true;
                }

                // Same rule as the author: only a non-empty existing version is replaced.
                if (!string.IsNullOrEmpty(version) && !string.IsNullOrEmpty(doc.HeaderVersion))
                {
                    if (doc.SetHeaderValue("HeaderVersion", version))
                        changed = true;
                }

                if (changed)
                {
                    doc.Save();
                    count++;
                }
            }
            catch
            {
                // Skip files that can't be parsed
            }
        }

        return count;
    }

    /// <summary>Remove a header field from all XML files that have it.</summary>
    public static int BulkRemoveField(string folder, string fieldName)
    {
        var xmlFiles = Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories);
        int count = 0;

        foreach (var file in xmlFiles)
        {
            try
            {
                var doc = SimaticMlDocument.Load(file);
                // The file is saved only when the field was actually found and removed.
                if (doc.RemoveHeaderField(fieldName))
                {
                    doc.Save();
                    count++;
                }
            }
            catch
            {
                // Skip
            }
        }

        return count;
    }

    // ══════════════════════════════════════════════════════════════════════
    //  BATCH EDIT — predicate-based block modification
    // ══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Apply a predicate + action to all XML blocks in a folder.
    /// A null predicate matches every block.
    /// Returns a list of (file, block name, action taken) for reporting.
    /// </summary>
    public static List<EditResult> BatchEdit(
        string folder,
        Func<SimaticMlDocument, bool>? predicate,
        Action<SimaticMlDocument> editAction)
    {
        var results = new List<EditResult>();
        // The result list gets one entry per file, whether it was modified, skipped, or failed to
        // parse.
        var xmlFiles = Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories);

        foreach (var file in xmlFiles)
        {
            var result = new EditResult { FilePath = file };
            try
            {
                var doc = SimaticMlDocument.Load(file);
                // Name and type are captured before the predicate runs, so skipped rows still show
                // which block they refer to.
                result.BlockName = doc.Name;
                result.BlockType = doc.BlockType;

                if (predicate == null || predicate(doc))
                {
                    editAction(doc);
                    // IsDirty decides the save, so an action that writes values equal to the
                    // current ones counts as "No changes needed".
                    if (doc.IsDirty)
                    {
                        doc.Save();
                        result.Modified = true;
                    }
                    else
                    {
                        result.Skipped = true;
                        result.Reason = "No changes needed";
                    }
                }
                else
                {
                    result.Skipped = true;
                    result.Reason = "Predicate not matched";
                }
            }
            catch (Exception ex)
            {
                // Errors from loading, from the predicate, or from the action all land here; the
                // file is left unsaved unless the error came after Save.
                result.Error = ex.Message;
            }
            results.Add(result);
        }

        return results;
    }

    // ══════════════════════════════════════════════════════════════════════
    //  INVENTORY & REPORTING
    // ══════════════════════════════════════════════════════════════════════

    /// <summary>Generate a block inventory report from exported XML files.</summary>
    public static List<BlockInventoryItem> GetInventory(string folder)
    {
        var items = new List<BlockInventoryItem>();

        // A missing folder gives an empty list instead of the exception Directory.GetFiles would
        // throw.
        if (!Directory.Exists(folder))
            return items;

        var xmlFiles = Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories);

        foreach (var file in xmlFiles)
        {
            try
            {
                var doc = SimaticMlDocument.Load(file);
                items.Add(new BlockInventoryItem
                {
                    FilePath = file,
                    RelativePath = GetRelativePath(folder, file),
                    BlockType = doc.BlockType,
                    Name = doc.Name,
                    Number = doc.Number,
                    Language = doc.Language,
                    Author = doc.HeaderAuthor,
                    Version = doc.HeaderVersion,
                    Family = doc.HeaderFamily,
                    NetworkCount = doc.Networks.Count,
                    InterfaceVarCount = doc.Sections.Sum(s => s.Variables.Count)
                });
            }
            catch
            {
                // Unparsable files still appear, with only the path and the error flag, so the
                // total count includes them.
                items.Add(new BlockInventoryItem
                {
                    FilePath = file,
                    RelativePath = GetRelativePath(folder, file),
                    ParseError = true
                });
            }
        }

        // Parse-error rows have a null BlockType and Name, so they sort ahead of real blocks.
        return items
            .OrderBy(i => i.BlockType)
            .ThenBy(i => i.Name)
            .ToList();
    }

    /// <summary>Generate a formatted text inventory report.</summary>
    public static string GetInventoryReport(string folder)
    {
        var items = GetInventory(folder);
        var lines = new List<string>();

        lines.Add($"Block Inventory: {folder}");
        // The total includes files that failed to parse, but the per-type summary below leaves
        // them out.
        lines.Add($"Total: {items.Count} blocks");
        lines.Add(new string('─', 80));

        // The header uses the same column widths as the rows; values longer than a column push the
        // later columns right rather than being cut off.
        lines.Add(string.Format("{0,-8} {1,-6} {2,-30} {3,-10} {4,-15} {5,-10}",
            "Type", "No.", "Name", "Language", "Author", "Version"));

        foreach (var item in items)
        {
            if (item.ParseError)
            {
                lines.Add($"  ERROR: {item.RelativePath}");
                continue;
            }

            lines.Add(string.Format("{0,-8} {1,-6} {2,-30} {3,-10} {4,-15} {5,-10}",
                item.BlockType, item.Number, item.Name, item.Language,
                item.Author ?? "", item.Version ?? ""));
        }

        // Summary by type
        var byType = items
            .Where(i => !i.ParseError)
            .GroupBy(i => i.BlockType)
            .OrderBy(g => g.Key);

        lines.Add(new string('─', 80));
        foreach (var grp in byType)
            lines.Add($"  {grp.Key}: {grp.Count()}");

        return string.Join(Environment.NewLine, lines);
    }

    // ══════════════════════════════════════════════════════════════════════
    //  NORMALIZE EXPORTED FILES — strip volatile TIA timestamps
    // ══════════════════════════════════════════════════════════════════════

    /// <summary>Fields that change on every export/save but have no semantic meaning.</summary>
    private static readonly HashSet<string> VolatileDateFields = VolatileFields.Names;

    /// <summary>
    /// Strip volatile fields from all XML files under <paramref name="folder"/> so they compare
    /// cleanly. Call this right after an export, before computing a content hash or diffing.
    ///
    /// Two transformations per file (the file is saved only when it actually changes):
    ///   1. <c>DocumentInfo</c> — volatile fields: value cleared to empty string.
    ///   2. <c>AttributeList</c> — volatile fields: whole element removed.
    ///      AutoNumber is left untouched.
    ///
    /// Returns the count of files that were actually modified.
    /// </summary>
    public static int NormalizeExportedFiles(string folder, Action<string>? log = null)
    {
        if (!Directory.Exists(folder)) return 0;

        var xmlFiles = Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories);
        int modified = 0;

        foreach (var file in xmlFiles)
        {
            try
            {
                // PreserveWhitespace keeps the original formatting, so a save changes only the
                // edited elements and the file diffs to just those lines.
                var doc = System.Xml.Linq.XDocument.Load(file, System.Xml.Linq.LoadOptions.PreserveWhitespace);
                bool changed = false;

                // Strip DocumentInfo volatile fields.
                // Blank the value rather than remove the element so the schema stays satisfied.
                var di = doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "DocumentInfo");
                if (di != null)
                {
                    // ToList takes a snapshot of the children before the loop runs.
                    foreach (var e in di.Elements().ToList())
                    {
                        // Only non-empty values count as a change, so a file that is already
                        // normalized is not saved again and running this twice gives the same
                        // result.
                        if (VolatileDateFields.Contains(e.Name.LocalName) && e.Value != "")
                        {
                            e.Value = "";
                            changed = true;
                        }
                    }
                }

                // Strip AttributeList volatile fields (AutoNumber is kept)
                var attrLists = doc.Descendants()
                    .Where(e => e.Name.LocalName == "AttributeList")
                    .ToList();
                foreach (var attrList in attrLists)
                {
                    // A snapshot is needed here because elements are removed while the loop runs.
                    foreach (var e in attrList.Elements().ToList())
                    {
                        if (e.Name.LocalName != "AutoNumber" && VolatileDateFields.Contains(e.Name.LocalName))
                        {
                            // Remove whole element.
                            // Preceding whitespace/newline node must also be removed to keep indentation tidy.
                            var prev = e.PreviousNode as System.Xml.Linq.XText;
                            // Only whitespace-only text is removed, so real text content next to
                            // the element is kept.
                            if (prev != null && string.IsNullOrWhiteSpace(prev.Value))
                                prev.Remove();
                            e.Remove();
                            changed = true;
                        }
                    }
                }

                if (changed)
                {
                    doc.Save(file);
                    modified++;
                }
            }
            catch
            {
                // Skip unparsable files.
            }
        }

        log?.Invoke($"Normalized {modified} files (volatile timestamps stripped)");
        return modified;
    }

    private static string GetRelativePath(string basePath, string fullPath)
    {
        // The trailing separator makes the base a directory URI; without it MakeRelativeUri would
        // treat the last folder as a file and leave it out of the result. For example, base C:\x
        // and file C:\x\a\b.xml give a\b.xml.
        var baseUri = new Uri(Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
        var fullUri = new Uri(Path.GetFullPath(fullPath));
        // UnescapeDataString restores characters the URI escaped, such as %20 for a space.
        return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fullUri).ToString()
            .Replace('/', Path.DirectorySeparatorChar));
    }
}

/// <summary>Result of a batch edit operation on one file.</summary>
public class EditResult
{
    public string FilePath { get; set; } = "";
    public string BlockName { get; set; } = "";
    public string BlockType { get; set; } = "";
    public bool Modified { get; set; }
    public bool Skipped { get; set; }
    public string? Reason { get; set; }
    public string? Error { get; set; }

    /// <summary>
    /// Error takes priority over every other status; a result with no flags set shows "OK".
    /// </summary>
    public string StatusText => Error != null ? $"ERROR: {Error}"
        : Modified ? "Modified"
        : Skipped ? $"Skipped: {Reason}"
        : "OK";
}

/// <summary>Inventory item for a SimaticML block file.</summary>
public class BlockInventoryItem
{
    public string FilePath { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string? BlockType { get; set; }
    public string? Name { get; set; }
    public string? Number { get; set; }
    public string? Language { get; set; }
    public string? Author { get; set; }
    public string? Version { get; set; }
    public string? Family { get; set; }
    public int NetworkCount { get; set; }
    public int InterfaceVarCount { get; set; }
    public bool ParseError { get; set; }
}
