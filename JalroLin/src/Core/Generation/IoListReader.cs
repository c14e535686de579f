/*
 * Turns an I/O list file into IoRow records in two stages. Read chooses a parser by file
 * extension: the XLSX reader opens the workbook zip and reads the first worksheet's XML, and
 * everything else is read as UTF-8 text and split by the CSV reader. Both parsers produce a list
 * of string arrays whose first entry is the header. FromTable maps the header cells to fields
 * through the alias table and copies each data row as trimmed text. Addresses and types are not
 * checked at this stage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace JalroLin.Core.Generation
{
    /// <summary>One row of the I/O list spreadsheet.</summary>
    public sealed class IoRow
    {
        /// <summary>
        /// Counts entries in the table passed to FromTable, where table[0] is 1, so whitespace-only
        /// lines dropped by ReadCsv are not counted.
        /// </summary>
        public int Line;                 // 1-based, header = 1
        /// <summary>
        /// FromTable fills every string with trimmed text and never null; a column the header lacks
        /// gives "".
        /// </summary>
        public string Name, Address, DataType, Comment;
        public string Table, Station, Module, OrderNumber, Firmware;
        /// <summary>
        /// Null when there is no slot column or the cell is not a plain integer, e.g. "3.0" or "A".
        /// </summary>
        public int? Slot;
    }

    /// <summary>
    /// Reads the I/O list: CSV (';', ',' or TAB separated) or a real .xlsx workbook (OOXML read via the framework's
    /// System.IO.Compression — no COM, no third-party NuGet).
    ///
    /// Expected columns (header row, case-insensitive, any order):
    ///   Name | Address | Type? | Comment? | Table? | Station? | Module? | Order number? | Firmware? | Slot?
    /// “Name” accepts Tag/Tagname/Symbol; “Address” accepts Addr/Adres/Adresse/IO address/Logical address/Operand.
    /// </summary>
    public static class IoListReader
    {
        /// <summary>
        /// A header cell matches only when, trimmed and lower-cased, it equals an alias exactly, so
        /// "Address (hex)" matches nothing.
        /// </summary>
        static readonly Dictionary<string, string[]> Aliases = new Dictionary<string, string[]>
        {
            ["name"]      = new[] { "name", "tag", "tagname", "symbol", "signal", "tag name", "symbool", "variable" },
            ["address"]   = new[] { "address", "addr", "adres", "adresse", "io address", "logicaladdress", "logical address", "operand" },
            ["type"]      = new[] { "type", "datatype", "data type", "datentyp" },
            ["comment"]   = new[] { "comment", "description", "desc", "omschrijving", "kommentar", "text" },
            ["table"]     = new[] { "table", "tagtable", "tag table" },
            ["station"]   = new[] { "station", "device", "plc", "cabinet" },
            ["module"]    = new[] { "module", "module name", "card" },
            ["order"]     = new[] { "order", "ordernumber", "order number", "article", "articlenumber", "article number", "mlfb" },
            ["firmware"]  = new[] { "firmware", "fw", "version" },
            ["slot"]      = new[] { "slot", "position", "positionnumber" },
        };

        public static List<IoRow> Read(string path)
        {
            // Any other extension, including .xls or none, goes to the CSV parser.
            bool xlsx = Path.GetExtension(path).ToLowerInvariant() == ".xlsx";
            var rows = xlsx ? ReadXlsx(path) : ReadCsv(File.ReadAllText(path, Encoding.UTF8));
            return FromTable(rows);
        }

        /// <summary>First row = header. Exposed separately so the GUI can preview / fix a list.</summary>
        public static List<IoRow> FromTable(List<string[]> table)
        {
            var result = new List<IoRow>();
            // An empty table returns no rows and skips the required-column check.
            if (table.Count == 0) return result;

            // Null cells become "", and U+FEFF is trimmed so a byte-order mark left in the first
            // header cell does not hide "name".
            var header = table[0].Select(h => (h ?? "").Trim().Trim('\uFEFF').ToLowerInvariant()).ToArray();
            // Gives the leftmost matching column, or -1 when none matches.
            int Col(string key) =>
                Array.FindIndex(header, h => Aliases[key].Contains(h));

            int cName = Col("name"), cAddress = Col("address"), cType = Col("type"), cComment = Col("comment");
            int cTable = Col("table"), cStation = Col("station"), cModule = Col("module");
            int cOrder = Col("order"), cFw = Col("firmware"), cSlot = Col("slot");

            // Only name and address are required; any other missing column stays -1, and Get turns
            // that into "".
            if (cName < 0 || cAddress < 0)
                throw new InvalidDataException(
                    "The I/O list needs at least a name column (Name/Tag/Symbol) and an address column " +
                    "(Address/Operand). Found: " + string.Join(", ", header));

            for (int i = 1; i < table.Count; i++)
            {
                var r = table[i];
                // Tolerates short rows: a column index of -1 or one beyond this row's length
                // yields "" instead of throwing.
                string Get(int c) => c >= 0 && c < r.Length ? (r[c] ?? "").Trim() : "";
                if (r.All(string.IsNullOrWhiteSpace)) continue;   // blank template row

                result.Add(new IoRow
                {
                    Line        = i + 1,
                    Name        = Get(cName),
                    Address     = Get(cAddress),
                    DataType    = Get(cType),
                    Comment     = Get(cComment),
                    Table       = Get(cTable),
                    Station     = Get(cStation),
                    Module      = Get(cModule),
                    OrderNumber = Get(cOrder),
                    Firmware    = Get(cFw),
                    Slot        = int.TryParse(Get(cSlot), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s : (int?)null,
                });
            }
            return result;
        }

        // ---------- CSV ----------

        public static List<string[]> ReadCsv(string text)
        {
            // delimiter sniff: the separator that occurs most often in the first non-empty line
            var lines = text.Replace("\r\n", "\n").Split('\n');
            // Uses the first non-blank line, normally the header; empty text gives "", and every
            // delimiter count is then zero.
            string first = lines.FirstOrDefault(l => l.Trim().Length > 0) ?? "";
            // The ordering is stable, so ties keep the order ';', TAB, ','. "Name;Address,Type"
            // has one of each and picks ';', and a line with none of them also gives ';'.
            char delim = new[] { ';', '\t', ',' }.OrderByDescending(d => first.Count(c => c == d)).First();

            var rows = new List<string[]>();
            foreach (var line in lines)
            {
                // Whitespace-only lines are dropped, not kept as empty rows.
                if (line.Trim().Length == 0) continue;
                var cells = new List<string>();
                var cur = new StringBuilder();
                // Quote state starts fresh on each line, because the text was already split at
                // newlines.
                bool quoted = false;
                for (int i = 0; i < line.Length; i++)
                {
                    char ch = line[i];
                    if (quoted)
                    {
                        // Inside quotes, a doubled quote is a literal quote: "a""b" gives a"b.
                        // Quote characters are never copied, so ab"c;d"e is the single cell
                        // abc;de.
                        if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                        else if (ch == '"') quoted = false;
                        else cur.Append(ch);
                    }
                    else if (ch == '"') quoted = true;
                    else if (ch == delim) { cells.Add(cur.ToString()); cur.Clear(); }
                    else cur.Append(ch);
                }
                // The cell after the last delimiter is always added, so "a;b;" yields three cells,
                // the last empty.
                cells.Add(cur.ToString());
                rows.Add(cells.ToArray());
            }
            return rows;
        }

        // ---------- XLSX (OOXML, no COM) ----------

        /// <summary>First worksheet, all cells as strings (shared strings / inline strings / numbers).</summary>
        public static List<string[]> ReadXlsx(string path)
        {
            // Elements are found only in the SpreadsheetML main namespace; unqualified names would
            // match nothing.
            XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            // All strings are copied into lists before the zip is disposed.
            using (var zip = ZipFile.OpenRead(path))
            {
                var shared = new List<string>();
                // The shared-string part is optional; cells of type "s" store an index into it.
                var ssEntry = zip.GetEntry("xl/sharedStrings.xml");
                if (ssEntry != null)
                    using (var s = ssEntry.Open())
                    {
                        var doc = XDocument.Load(s);
                        // Concatenates every t descendant, so rich-text runs within one string are
                        // joined.
                        foreach (var si in doc.Root.Elements(ns + "si"))
                            shared.Add(string.Concat(si.Descendants(ns + "t").Select(t => t.Value)));
                    }

                // first worksheet: shortest entry name first, then alphabetical
                var sheet = zip.Entries
                               .Where(e => e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase))
                               .OrderBy(e => e.FullName.Length).ThenBy(e => e.FullName)
                               .FirstOrDefault();
                if (sheet == null) throw new InvalidDataException("No worksheet in " + path);

                var rows = new List<string[]>();
                using (var s = sheet.Open())
                {
                    var doc = XDocument.Load(s);
                    // Each row element adds one array in document order; the row's own r attribute
                    // is not read, so rows absent from the XML leave no gap.
                    foreach (var rowEl in doc.Descendants(ns + "row"))
                    {
                        var cells = new SortedDictionary<int, string>();
                        // A cell without an r attribute takes the column after the previous cell,
                        // e.g. one following A1 becomes column 1.
                        int fallback = 0;
                        foreach (var c in rowEl.Elements(ns + "c"))
                        {
                            string r = (string)c.Attribute("r");
                            int col = r != null ? ColumnIndex(r) : fallback;
                            fallback = col + 1;

                            string type = (string)c.Attribute("t");
                            string v = (string)c.Element(ns + "v");
                            // "s" is resolved through the shared strings and inlineStr through its
                            // t text; any other type keeps the raw v text, so numbers and dates
                            // arrive as stored numbers.
                            if (type == "s" && v != null)
                                v = shared[int.Parse(v, CultureInfo.InvariantCulture)];
                            else if (type == "inlineStr")
                                v = string.Concat(c.Descendants(ns + "t").Select(x => x.Value));
                            // A cell with no value becomes "".
                            cells[col] = v ?? "";
                        }

                        // dense row up to the last present column, so header aliases line up
                        int width = cells.Count == 0 ? 0 : cells.Keys.Max() + 1;
                        // Unfilled columns stay null, which Get in FromTable turns into "": cells
                        // in A and C give ["x", null, "y"].
                        var arr = new string[width];
                        foreach (var kv in cells) arr[kv.Key] = kv.Value;
                        rows.Add(arr);
                    }
                }
                return rows;
            }
        }

        /// <summary>“C12” → 2.</summary>
        static int ColumnIndex(string cellRef)
        {
            // Letters are read as base 26 with A=1 and stop at the first digit, so "C12" gives 3
            // and then 2, and "AA7" gives 1*26+1=27 and then 26.
            int idx = 0;
            foreach (char ch in cellRef.TakeWhile(char.IsLetter))
                idx = idx * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
            return idx - 1;
        }
    }
}
