/*
 * Turns an operator's I/O list into typed rows in two stages. First, a reader produces raw rows of
 * cell strings: the CSV reader is used for any file not ending in .xlsx, and the XLSX reader reads
 * the first worksheet of the zip package. Then FromTable treats the first row as the header and
 * maps its columns onto IoRow fields through the alias table. Rows carry their 1-based position,
 * counting the header as row 1, so later checks can point back at the source row.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace JalroLin.Core.Generation;

/// <summary>
/// Reads an operator's I/O list (.xlsx or delimited text). Header names are matched
/// case-insensitively, synonyms allowed — this file comes out of operators' spreadsheets:
/// <c>name|tag|symbol</c>, <c>address|addr|adres|operand</c>, optional <c>type|datatype</c>,
/// optional <c>comment|description</c>. The delimiter is taken from the header line: tab,
/// semicolon or comma.
/// </summary>
public static class IoListReader
{
    /// <summary>
    /// Headers are lowercased and trimmed before lookup, so aliases must be lowercase and match
    /// exactly, spaces included: "tag name" and "tagname" are separate entries.
    /// </summary>
    static readonly Dictionary<string, string[]> Aliases = new()
    {
        ["name"]     = ["name", "tag", "tagname", "symbol", "signal", "tag name", "symbool", "variable"],
        ["address"]  = ["address", "addr", "adres", "adresse", "io address", "logicaladdress", "logical address", "operand"],
        ["type"]     = ["type", "datatype", "data type", "datentyp"],
        ["comment"]  = ["comment", "description", "desc", "omschrijving", "kommentar", "text"],
        // EPLAN column names
        ["table"]    = ["table", "tagtable", "tag table"],
        ["station"]  = ["station", "device", "plc", "cabinet"],
        ["module"]   = ["module", "module name", "card"],
        ["order"]    = ["order", "ordernumber", "order number", "article", "articlenumber", "article number", "mlfb"],
        ["firmware"] = ["firmware", "fw", "version"],
        ["slot"]     = ["slot", "position", "positionnumber"],
    };

    public static List<IoRow> Read(string path)
    {
        // Any other extension, including none, is read as UTF-8 delimited text.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var rows = ext == ".xlsx"
            ? ReadXlsx(path)
            : ReadCsv(File.ReadAllText(path, Encoding.UTF8));
        return FromTable(rows);
    }

    /// <summary>Rows of cells → typed I/O-list rows. Split out so PLC-native formats reuse the mapping.</summary>
    public static List<IoRow> FromTable(List<string[]> table)
    {
        var list = new List<IoRow>();
        if (table.Count == 0) return list;
        // Trimming U+FEFF removes a byte-order mark stuck to the first header cell; otherwise that
        // column would match no alias.
        var header = table[0].Select(h => (h ?? "").Trim().Trim('\uFEFF').ToLowerInvariant()).ToArray();
        // FindIndex returns the leftmost matching column, or -1 when no header matches, so a
        // duplicate header for the same key is ignored.
        int Col(string key) => Array.FindIndex(header, h => Aliases[key].Contains(h));
        int name = Col("name"), address = Col("address"), type = Col("type"), comment = Col("comment"),
            tagTable = Col("table"), station = Col("station"), module = Col("module"), order = Col("order"),
            firmware = Col("firmware"), slot = Col("slot");
        if (name < 0 || address < 0)
            throw new InvalidDataException(
                "The I/O list needs at least a name column (Name/Tag/Symbol) and an address column (Address/Operand). " +
                "Found: " + string.Join(", ", header));
        for (int i = 1; i < table.Count; i++)
        {
            var r = table[i];
            // Absent columns (-1) and rows shorter than the header both read as "", and null cells
            // from sparse XLSX rows do too.
            string Get(int c) => c < 0 || c >= r.Length ? "" : (r[c] ?? "").Trim();
            // Blank rows are dropped but still advance i, so later line numbers stay aligned with
            // the table.
            if (r.All(string.IsNullOrWhiteSpace)) continue;
            list.Add(new IoRow { Line = i + 1, Name = Get(name), Address = Get(address), DataType = Get(type), Comment = Get(comment),
                Table = Get(tagTable), Station = Get(station), Module = Get(module), OrderNumber = Get(order), Firmware = Get(firmware),
                Slot = int.TryParse(Get(slot), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null });
        }
        return list;
    }

    // ---- CSV, with quoting (TIA exports use "name","addr","type" quoted) ----
    public static List<string[]> ReadCsv(string text)
    {
        // Each line is parsed on its own, so quoting state resets at every line break.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        // delimiter from the header line: most chars win
        var first = lines.FirstOrDefault(l => l.Trim().Length > 0) ?? "";
        // OrderByDescending is stable, so ties keep the order ; tab , and a header with none of
        // them picks ';'. For example, "Name,Address;Type" ties at one each and picks ';'.
        var sep = new[] { ';', '\t', ',' }.OrderByDescending(d => first.Count(c => c == d)).First();
        var rows = new List<string[]>();
        foreach (var raw in lines)
        {
            if (raw.Trim().Length == 0) continue;
            var cells = new List<string>();
            var cur = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (quoted)
                {
                    // Inside quotes, a doubled quote is a literal quote: "a""b" yields a"b. A
                    // quote anywhere outside quotes opens quoting, even mid-cell.
                    if (c == '"' && i + 1 < raw.Length && raw[i + 1] == '"') { cur.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else cur.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == sep) { cells.Add(cur.ToString()); cur.Clear(); }
                else cur.Append(c);
            }
            // The last cell is added after the loop, so "a;b" gives two cells and "a;" gives a
            // trailing empty one.
            cells.Add(cur.ToString());
            rows.Add(cells.ToArray());
        }
        return rows;
    }

    // ---- XLSX: first worksheet, inline strings or shared strings (Excel, LibreOffice) ----
    public static List<string[]> ReadXlsx(string path)
    {
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        using var zip = ZipFile.OpenRead(path);
        var shared = new List<string>();
        // Shared strings are optional; each si concatenates all its t descendants, so rich-text
        // runs come out as one string.
        if (zip.GetEntry("xl/sharedStrings.xml") is { } sst)
        {
            using var s = sst.Open();
            shared.AddRange(XDocument.Load(s).Root!.Elements(ns + "si")
                .Select(si => string.Concat(si.Descendants(ns + "t").Select(t => t.Value))));
        }
        // first worksheet: xl/worksheets/sheet1.xml, falling back to lowest sheet number
        var sheet = zip.Entries.Where(e => e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.FullName.Length).ThenBy(e => e.FullName).FirstOrDefault()
            ?? throw new InvalidDataException("No worksheet in " + path);
        var rows = new List<string[]>();
        using (var s = sheet.Open())
            foreach (var row in XDocument.Load(s).Descendants(ns + "row"))
            {
                var cells = new SortedDictionary<int, string>();
                int fallback = 0;
                foreach (var c in row.Elements(ns + "c"))
                {
                    var r = (string?)c.Attribute("r");
                    // A cell without an r reference takes the column after the previous cell.
                    int idx = r != null ? ColumnIndex(r) : fallback;
                    fallback = idx + 1;
                    var t = (string?)c.Attribute("t");
                    var v = c.Element(ns + "v")?.Value;
                    // For t="s", v is an index into the shared-string list.
                    if (t == "s" && v != null) v = shared[int.Parse(v, System.Globalization.CultureInfo.InvariantCulture)];
                    else if (t == "inlineStr")
                        v = string.Concat(c.Descendants(ns + "t").Select(x => x.Value));
                    cells[idx] = v ?? "";
                }
                // Sized to the highest column + 1, so cells in A and C give length 3 with index 1
                // left null.
                var arr = new string[cells.Count == 0 ? 0 : cells.Keys.Max() + 1];
                foreach (var kv in cells) arr[kv.Key] = kv.Value;
                rows.Add(arr);
            }
        return rows;
    }

    /// <summary>"C7" → 2 (zero-based). Letters only before digits.</summary>
    static int ColumnIndex(string cellRef)
    {
        // Bijective base 26 with A=1: "AB12" gives 1*26+2 = 28, returned as 27; digits stop the
        // loop.
        int col = 0;
        foreach (char c in cellRef)
        {
            if (!char.IsLetter(c)) break;
            col = col * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
        }
        return col - 1;
    }
}
