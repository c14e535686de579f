// STAND-IN (see Engineering.cs): a PLC's alarm text lists, kept under Software/<PLC>/TextLists/ one
// file per list, and their export to and import from an Excel workbook (MiniExcel does the .xlsx).
// A list file:
//   <Document><SW.TextLists.PlcTextList ID="0"><AttributeList><Name>ValveState</Name></AttributeList><ObjectList>
//     <Entry From="0" To="0"><Text Culture="en-US">Closed</Text><Text Culture="de-DE">Zu</Text></Entry>
//   </ObjectList></SW.TextLists.PlcTextList></Document>
// The workbook has two sheets: "Lists" (column Name: one row per list) and "Entries" (columns
// Text list, From, To and one column per language, named by its culture, e.g. en-US).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MiniExcelLibs;

namespace Siemens.Engineering.SW.TextLists
{
    public sealed class PlcTextListSystemGroup : StoredFolder
    {
        internal PlcTextListSystemGroup(PlcSoftware plc) : base(plc, "Text lists") { TextLists = new PlcTextListComposition(this); }

        public PlcTextListComposition TextLists { get; }

        internal override string[] Accepts => new[] { "SW.TextLists.PlcTextList" };
        internal override IEnumerable<StoredObject> Objects => TextLists;
        internal override StoredObject Add(string content, DateTime modified, string name) => TextLists.Add(new PlcTextList(this, content, modified));
        internal override void Remove(object item) => TextLists.Items.Remove(item as PlcTextList);
    }

    public sealed class PlcTextListComposition : StoredComposition<PlcTextList>
    {
        internal PlcTextListComposition(StoredFolder owner) : base(owner) { }
    }

    public sealed class PlcTextList : StoredObject
    {
        internal PlcTextList(StoredFolder folder, string content, DateTime modified) : base(folder, content, modified) { }

        internal IEnumerable<XElement> Entries => SimaticML.Descendants(Root, "Entry");

        internal static string Document(string name, IEnumerable<XElement> entries) =>
            SimaticML.Document(new XElement("SW.TextLists.PlcTextList", new XAttribute("ID", 0),
                new XElement("AttributeList", new XElement("Name", name)), new XElement("ObjectList", entries)));
    }
}

namespace Siemens.Engineering.SW.Alarm
{
    public sealed class AlarmTextImportResult : OperationResult
    {
        internal AlarmTextImportResult(IEnumerable<OperationMessage> messages, string logFilePath) : base(messages) { LogFilePath = logFilePath; }
        public string LogFilePath { get; }
    }

    /// <summary>The alarm text lists of one PLC, as an Excel workbook.</summary>
    public sealed class PlcAlarmTextListProvider : IEngineeringService
    {
        const string ListsSheet = "Lists", EntriesSheet = "Entries", ListColumn = "Text list";

        readonly PlcSoftware _plc;

        internal PlcAlarmTextListProvider(PlcSoftware plc)
        {
            _plc = plc;
            Dependencies.Ensure();
        }

        TextLists.PlcTextListComposition Lists => _plc.TextListGroup.TextLists;

        /// <summary>Writes every list and its entries, with a text column for each project language and each language an entry has.</summary>
        public void ExportToXlsx(FileInfo path)
        {
            if (path.Exists) throw new IOException("The file " + path.FullName + " already exists.");
            var languages = _plc.ProjectOf.LanguageSettings.ActiveLanguages.Select(l => l.Culture.Name)
                .Concat(Lists.SelectMany(l => l.Entries).SelectMany(e => e.Elements("Text")).Select(t => (string)t.Attribute("Culture")))
                .Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList();
            var lists = new DataTable(ListsSheet);
            lists.Columns.Add("Name");
            var entries = new DataTable(EntriesSheet);
            entries.Columns.Add(ListColumn);
            entries.Columns.Add("From", typeof(int));
            entries.Columns.Add("To", typeof(int));
            foreach (var c in languages) entries.Columns.Add(c);
            foreach (var list in Lists)
            {
                lists.Rows.Add(list.Name);
                foreach (var e in list.Entries)
                {
                    var row = entries.NewRow();
                    row[ListColumn] = list.Name;
                    row["From"] = (int)e.Attribute("From");
                    row["To"] = (int?)e.Attribute("To") ?? (int)e.Attribute("From");
                    foreach (var t in e.Elements("Text")) row[(string)t.Attribute("Culture")] = t.Value;
                    entries.Rows.Add(row);
                }
            }
            Directory.CreateDirectory(path.DirectoryName);
            MiniExcel.SaveAs(path.FullName, new Dictionary<string, object> { [ListsSheet] = lists, [EntriesSheet] = entries });
        }

        /// <summary>
        /// Each list the workbook names gets the entries the workbook holds for it (a new list is made);
        /// an existing list is replaced only with <see cref="ImportOptions.Override"/>. Rows that cannot be
        /// read are left out with a warning, a range whose To is below its From with an error; every step
        /// is written to a log beside the workbook.
        /// </summary>
        public AlarmTextImportResult ImportFromXlsx(FileInfo path, ImportOptions importOptions)
        {
            if (!path.Exists) throw new FileNotFoundException("The workbook does not exist.", path.FullName);
            var sheets = MiniExcel.GetSheetNames(path.FullName);
            if (!sheets.Contains(ListsSheet) && !sheets.Contains(EntriesSheet))
                throw new InvalidOperationException(path.Name + " has neither a '" + ListsSheet + "' nor an '" + EntriesSheet + "' sheet.");
            IList<IDictionary<string, object>> Rows(string sheet) => sheets.Contains(sheet)
                ? MiniExcel.Query(path.FullName, useHeaderRow: true, sheetName: sheet).Cast<IDictionary<string, object>>().ToList()
                : new List<IDictionary<string, object>>();
            string Cell(IDictionary<string, object> row, string column) =>
                row.TryGetValue(column, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture).Trim() : null;

            var log = new List<OperationMessage>();
            var rows = Rows(EntriesSheet);
            var languages = rows.SelectMany(r => r.Keys).Distinct().Where(k => k != ListColumn && k != "From" && k != "To").ToList();
            foreach (var column in languages.Where(c => !IsCulture(c)).ToList())
            {
                log.Add(new OperationMessage(OperationState.Warning, "Column '" + column + "' of " + EntriesSheet + " is not a language (such as en-US); ignored."));
                languages.Remove(column);
            }
            var names = Rows(ListsSheet).Select(r => Cell(r, "Name")).Concat(rows.Select(r => Cell(r, ListColumn)))
                .Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var name in names)
            {
                var entries = new List<XElement>();
                foreach (var r in rows.Where(r => string.Equals(Cell(r, ListColumn), name, StringComparison.OrdinalIgnoreCase)))
                {
                    if (!int.TryParse(Cell(r, "From"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var from))
                    {
                        log.Add(new OperationMessage(OperationState.Warning, name + ": a row whose From is not a whole number ('" + Cell(r, "From") + "'); left out."));
                        continue;
                    }
                    var to = int.TryParse(Cell(r, "To"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var t) ? t : from;
                    if (to < from) { log.Add(new OperationMessage(OperationState.Error, name + ": a row whose To (" + to + ") is below its From (" + from + "); left out.")); continue; }
                    entries.Add(new XElement("Entry", new XAttribute("From", from), new XAttribute("To", to),
                        languages.Where(c => !string.IsNullOrEmpty(Cell(r, c))).Select(c => new XElement("Text", new XAttribute("Culture", c), Cell(r, c)))));
                }
                var existing = Lists.Find(name);
                if (existing != null && (importOptions & ImportOptions.Override) == 0)
                {
                    log.Add(new OperationMessage(OperationState.Warning, name + ": the PLC has this list; it is kept (import with Override to replace it)."));
                    continue;
                }
                var content = TextLists.PlcTextList.Document(existing?.Name ?? name, entries);
                if (existing != null) existing.Replace(content);
                else _plc.TextListGroup.Add(content, DateTime.UtcNow, null);
                log.Add(new OperationMessage(OperationState.Success, name + ": " + entries.Count + " entr" + (entries.Count == 1 ? "y" : "ies") + (existing != null ? " (replaced)" : " (new list)") + "."));
            }
            if (names.Count == 0) log.Add(new OperationMessage(OperationState.Warning, path.Name + " names no text list."));

            var logFile = Path.Combine(path.DirectoryName, Path.GetFileNameWithoutExtension(path.Name) + ".import-log.txt");
            File.WriteAllLines(logFile, log.Select(m => "[" + m.State + "] " + m.Message));
            return new AlarmTextImportResult(log.Where(m => m.State != OperationState.Success), logFile);
        }

        static bool IsCulture(string name) =>
            CultureInfo.GetCultures(CultureTypes.SpecificCultures).Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
