using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;

namespace JalroLin.Services {
    /// <summary>
    /// Static helpers that load XML files through SimaticMlDocument, or as raw XDocument in
    /// NormalizeExportedFiles, and change or strip fields; a file is written only when something
    /// changed, and folder methods search every subfolder.
    /// </summary>
    public static class XmlEditor {
        /// <summary>
        /// When SetHeaderValue returns false, the file is not rewritten and false is returned.
        /// </summary>
        public static bool SetField(string filePath, string fieldName, string value) { var doc = Models.SimaticMlDocument.Load(filePath); if (doc.SetHeaderValue(fieldName, value)) { doc.Save(); return true; } return false; }
        public static string GetField(string filePath, string fieldName) { return Models.SimaticMlDocument.Load(filePath).GetHeaderValue(fieldName); }
        /// <summary>
        /// Pairs with a null or empty value are skipped, so this cannot clear a field. Each file is
        /// saved once after all pairs are tried, and the count is of saved files, not fields; for
        /// example, 10 files with 3 unreadable and 5 changed returns 5, because exceptions are
        /// swallowed.
        /// </summary>
        public static int BulkSetFields(string folder, Dictionary<string, string> fieldValues) { var files = Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories); int ok = 0; foreach (var f in files) { try { var doc = Models.SimaticMlDocument.Load(f); bool mod = false; foreach (var kv in fieldValues) { if (!string.IsNullOrEmpty(kv.Value) && doc.SetHeaderValue(kv.Key, kv.Value)) mod = true; } if (mod) { doc.Save(); ok++; } } catch { } } return ok; }
        /// <summary>
        /// A field is overwritten only where the file already has a non-empty value, so blocks
        /// without an author or version stay without one; an empty argument leaves that field
        /// alone.
        /// </summary>
        public static int StampAllXmlFiles(string folder, string author, string version) { var files = Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories); int ok = 0; foreach (var f in files) { try { var doc = Models.SimaticMlDocument.Load(f); bool mod = false; if (!string.IsNullOrEmpty(author) && !string.IsNullOrEmpty(doc.HeaderAuthor) && doc.SetHeaderValue("HeaderAuthor", author)) mod = true; if (!string.IsNullOrEmpty(version) && !string.IsNullOrEmpty(doc.HeaderVersion) && doc.SetHeaderValue("HeaderVersion", version)) mod = true; if (mod) { doc.Save(); ok++; } } catch { } } return ok; }
        /// <summary>
        /// Counts files where RemoveHeaderField reported a removal and the save succeeded; files
        /// that throw are skipped silently.
        /// </summary>
        public static int BulkRemoveField(string folder, string fieldName) { var files = Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories); int ok = 0; foreach (var f in files) { try { var doc = Models.SimaticMlDocument.Load(f); if (doc.RemoveHeaderField(fieldName)) { doc.Save(); ok++; } } catch { } } return ok; }
        /// <summary>
        /// Unlike the bulk methods, records one EditResult per file, failures included. A null
        /// predicate matches every file. Saving depends on IsDirty after editAction, so edits must
        /// go through document members that set it. Any exception's message lands in Error, with
        /// BlockName and BlockType already filled if loading worked.
        /// </summary>
        public static List<EditResult> BatchEdit(string folder, Func<Models.SimaticMlDocument, bool> predicate, Action<Models.SimaticMlDocument> editAction) { var results = new List<EditResult>(); foreach (var f in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories)) { var r = new EditResult { FilePath = f }; try { var doc = Models.SimaticMlDocument.Load(f); r.BlockName = doc.Name; r.BlockType = doc.BlockType; if (predicate == null || predicate(doc)) { editAction(doc); if (doc.IsDirty) { doc.Save(); r.Modified = true; } else { r.Skipped = true; r.Reason = "No changes needed"; } } else { r.Skipped = true; r.Reason = "Predicate not matched"; } } catch (Exception ex) { r.Error = ex.Message; } results.Add(r); } return results; }
        /// <summary>
        /// A missing folder yields an empty list instead of the exception GetFiles would throw.
        /// Unloadable files still appear, flagged ParseError with a null BlockType, so the default
        /// ordering sorts them first. InterfaceVarCount sums variables over all interface sections.
        /// </summary>
        public static List<BlockInventoryItem> GetInventory(string folder) { var items = new List<BlockInventoryItem>(); if (!Directory.Exists(folder)) return items; foreach (var f in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories)) { try { var doc = Models.SimaticMlDocument.Load(f); items.Add(new BlockInventoryItem { FilePath = f, RelativePath = GetRelativePath(folder, f), BlockType = doc.BlockType, Name = doc.Name, Number = doc.Number, Language = doc.Language, Author = doc.HeaderAuthor, Version = doc.HeaderVersion, Family = doc.HeaderFamily, NetworkCount = doc.Networks.Count, InterfaceVarCount = doc.Sections.Sum(s => s.Variables.Count) }); } catch { items.Add(new BlockInventoryItem { FilePath = f, RelativePath = GetRelativePath(folder, f), ParseError = true }); } } return items.OrderBy(i => i.BlockType).ThenBy(i => i.Name).ToList(); }
        /// <summary>
        /// Values wider than their column push later columns right rather than being cut. Total
        /// includes parse errors, while the per-type summary leaves them out.
        /// </summary>
        public static string GetInventoryReport(string folder) { var items = GetInventory(folder); var lines = new List<string>(); lines.Add($"Block Inventory: {folder}"); lines.Add($"Total: {items.Count} blocks"); lines.Add(new string('─', 80)); lines.Add($"{"Type",-8} {"No.",-6} {"Name",-30} {"Language",-10} {"Author",-15} {"Version",-10}"); foreach (var item in items) { if (item.ParseError) { lines.Add($"  ERROR: {item.RelativePath}"); continue; } lines.Add($"{item.BlockType,-8} {item.Number,-6} {item.Name,-30} {item.Language,-10} {item.Author ?? "",-15} {item.Version ?? "",-10}"); } var byType = items.Where(i => !i.ParseError).GroupBy(i => i.BlockType).OrderBy(g => g.Key); lines.Add(new string('─', 80)); foreach (var g in byType) lines.Add($"  {g.Key}: {g.Count()}"); return string.Join(Environment.NewLine, lines); }
        /// <summary>
        /// One set of volatile element names serves both DocumentInfo children and AttributeList
        /// entries below.
        /// </summary>
        private static readonly HashSet<string> VolatileDateFields = VolatileFields.Names;
        /// <summary>
        /// Loads with whitespace preserved so untouched markup is written back as it was. Volatile
        /// DocumentInfo children are kept but emptied, while matching AttributeList entries are
        /// removed together with the preceding whitespace node, leaving no blank line; AutoNumber
        /// is always kept. ToList copies each child list so removal does not disturb enumeration.
        /// </summary>
        public static int NormalizeExportedFiles(string folder, Action<string> log = null) { if (!Directory.Exists(folder)) return 0; var files = Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories); int ok = 0; foreach (var f in files) { try { var doc = XDocument.Load(f, LoadOptions.PreserveWhitespace); bool mod = false; var docInfo = doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "DocumentInfo"); if (docInfo != null) { foreach (var el in docInfo.Elements().ToList()) { if (VolatileDateFields.Contains(el.Name.LocalName) && el.Value != "") { el.Value = ""; mod = true; } } } foreach (var al in doc.Descendants().Where(e => e.Name.LocalName == "AttributeList")) { foreach (var attr in al.Elements().ToList()) { if (attr.Name.LocalName == "AutoNumber") continue; if (VolatileDateFields.Contains(attr.Name.LocalName)) { var prevText = attr.PreviousNode as XText; if (prevText != null && string.IsNullOrWhiteSpace(prevText.Value)) prevText.Remove(); attr.Remove(); mod = true; } } } if (mod) { doc.Save(f); ok++; } } catch { } } if (log != null) log($"Normalized {ok} files (volatile timestamps stripped)"); return ok; }
        /// <summary>
        /// The trailing separator makes Uri treat the base as a directory; otherwise
        /// MakeRelativeUri would drop its last folder. Base C:\Exports with C:\Exports\FB\Motor.xml
        /// gives FB\Motor.xml, and unescaping turns %20 back into spaces.
        /// </summary>
        private static string GetRelativePath(string basePath, string fullPath) { var baseUri = new Uri(Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar); var fullUri = new Uri(Path.GetFullPath(fullPath)); return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fullUri).ToString().Replace('/', Path.DirectorySeparatorChar)); }
    }

    /// <summary>
    /// StatusText checks Error first, then Modified, then Skipped; with none set it reads OK.
    /// </summary>
    public class EditResult { public string FilePath { get; set; } public string BlockName { get; set; } public string BlockType { get; set; } public bool Modified { get; set; } public bool Skipped { get; set; } public string Reason { get; set; } public string Error { get; set; } public string StatusText => Error != null ? $"ERROR: {Error}" : Modified ? "Modified" : Skipped ? $"Skipped: {Reason}" : "OK"; }
    /// <summary>
    /// With ParseError set, only FilePath and RelativePath carry values.
    /// </summary>
    public class BlockInventoryItem { public string FilePath { get; set; } public string RelativePath { get; set; } public string BlockType { get; set; } public string Name { get; set; } public string Number { get; set; } public string Language { get; set; } public string Author { get; set; } public string Version { get; set; } public string Family { get; set; } public int NetworkCount { get; set; } public int InterfaceVarCount { get; set; } public bool ParseError { get; set; } }
}
