/*
 * Full-text search over an index's manifest, kept in an SQLite FTS5 table stored as search.db in
 * the index root and queried with bm25 ranking. Search takes the lock, calls Ensure to make sure
 * the connection and table match the index's current stamp, then runs one MATCH query. Ensure
 * rebuilds the table only when the stamp saved in the meta table differs, so a database left on
 * disk is reused. Rebuild fills the table from each manifest entry's loaded record using Body.
 * Search and Dispose share one lock, so a query never runs on a connection that is being disposed.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;

namespace JalroLin.Agent;

public sealed class FtsSearch : IDisposable
{
    /// <summary>
    /// Guards the connection, the cached stamp and the id lookup, which Ensure may replace during
    /// any search.
    /// </summary>
    private readonly object _gate = new object();
    private SqliteConnection _db;
    private string _root;
    private string _stamp;
    /// <summary>
    /// Manifest entries keyed by id, used to turn FTS hits back into manifest objects.
    /// </summary>
    private Dictionary<string, JObject> _rows;

    public int Rebuilds { get; private set; }

    public IReadOnlyList<JObject> Search(TorvenexIndex idx, string text, int limit)
    {
        if (idx == null || string.IsNullOrWhiteSpace(text)) return Array.Empty<JObject>();
        string[] words = text.Split(new[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
        // The trigram tokenizer cannot match terms shorter than three characters, so any short
        // word sends the whole query to the index's own search.
        if (words.Any(w => w.Length < 3)) return idx.Search(text, limit);
        lock (_gate)
        {
            Ensure(idx);
            // Each word becomes a quoted phrase with embedded quotes doubled, so input such as
            // pump "a" gives "pump" AND """a""" and FTS syntax in user text is never interpreted.
            string q = string.Join(" AND ", words.Select(w => "\"" + w.Replace("\"", "\"\"") + "\""));
            using var cmd = _db.CreateCommand();
            // bm25 weights follow the column order id, name, title, body; lower scores rank first.
            cmd.CommandText = "SELECT id FROM docs WHERE docs MATCH $q ORDER BY bm25(docs, 0, 10.0, 5.0, 1.0) LIMIT $n";
            cmd.Parameters.AddWithValue("$q", q);
            cmd.Parameters.AddWithValue("$n", limit);
            var rows = new List<JObject>();
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                if (_rows.TryGetValue(rd.GetString(0), out JObject m)) rows.Add(m);
            return rows;
        }
    }

    private static string Stamp(TorvenexIndex idx)
    {
        var fi = new FileInfo(Path.Combine(idx.Root, "index.jsonl"));
        // For a 1200-byte index.jsonl with 40 manifest entries this gives "1200:<write
        // ticks>:40:v1"; a size, time or count change alters the stamp.
        return !fi.Exists ? "none:" + idx.Manifest.Count + ":v1"
                          : fi.Length + ":" + fi.LastWriteTimeUtc.Ticks + ":" + idx.Manifest.Count + ":v1";
    }

    private void Ensure(TorvenexIndex idx)
    {
        string stamp = Stamp(idx);
        // Reuses the open connection only when root, stamp and lookup all match.
        if (_db != null && _root == idx.Root && _stamp == stamp && _rows != null) return;
        _db?.Dispose();
        _root = idx.Root;
        string file = Path.Combine(idx.Root, "search.db");
        _db = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = file, Mode = SqliteOpenMode.ReadWriteCreate }.ToString());
        _db.Open();
        Exec("CREATE TABLE IF NOT EXISTS meta(k TEXT PRIMARY KEY, v TEXT)");
        string prev = null;
        using (var cmd = _db.CreateCommand())
        { cmd.CommandText = "SELECT v FROM meta WHERE k='stamp'"; prev = cmd.ExecuteScalar() as string; }
        // Duplicate ids keep their first entry; a missing id is keyed as the empty string.
        _rows = idx.Manifest.GroupBy(m => (string)m["id"] ?? "")
                            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Comparing with the stamp persisted in the database, not the in-memory one, lets a new
        // process skip the rebuild.
        if (prev != stamp) Rebuild(idx, stamp);
        // Set only after a successful rebuild, so a failed one is retried on the next search.
        _stamp = stamp;
    }

    private void Rebuild(TorvenexIndex idx, string stamp)
    {
        Rebuilds++;
        Exec("DROP TABLE IF EXISTS docs");
        Exec("CREATE VIRTUAL TABLE docs USING fts5(id UNINDEXED, name, title, body, " +
             "tokenize='trigram case_sensitive 0')");
        // The stamp is written in the same transaction as the rows, so an interrupted rebuild
        // leaves the old stamp and forces a new rebuild.
        using var tx = _db.BeginTransaction();
        using var cmd = _db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO docs(id, name, title, body) VALUES ($i, $n, $t, $b)";
        var pi = cmd.Parameters.Add("$i", SqliteType.Text);
        var pn = cmd.Parameters.Add("$n", SqliteType.Text);
        var pt = cmd.Parameters.Add("$t", SqliteType.Text);
        var pb = cmd.Parameters.Add("$b", SqliteType.Text);
        foreach (JObject m in idx.Manifest)
        {
            JObject rec = idx.LoadRecord(m);
            pi.Value = (string)m["id"] ?? "";
            pn.Value = (string)m["name"] ?? "";
            // The loaded record's title wins over the manifest's; a record that fails to load
            // still indexes id, name and manifest title.
            pt.Value = (string)rec?["title"] ?? (string)m["title"] ?? "";
            pb.Value = rec == null ? "" : Body(rec);
            cmd.ExecuteNonQuery();
        }
        using (var meta = _db.CreateCommand())
        {
            meta.Transaction = tx;
            meta.CommandText = "INSERT OR REPLACE INTO meta(k, v) VALUES ('stamp', $s)";
            meta.Parameters.AddWithValue("$s", stamp);
            meta.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>Body text of a record: code titles/comments, network comments, tags/UDT content.</summary>
    internal static string Body(JObject rec)
    {
        var sb = new StringBuilder();
        // Only non-empty string tokens are kept, each followed by a newline; numbers, objects and
        // nulls are ignored.
        void Add(JToken t) { string s = t?.Type == JTokenType.String ? (string)t : null; if (!string.IsNullOrEmpty(s)) sb.Append(s).Append('\n'); }
        Add(rec["comment"]);
        foreach (JObject n in (rec["networks"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
        { Add(n["scl"]); Add(n["title"]); Add(n["comment"]); }
        foreach (JToken t in rec["tags_used"] as JArray ?? new JArray()) Add(t);
        foreach (JToken t in rec["navigations"] as JArray ?? new JArray()) Add(t);
        foreach (JObject o in (rec["objects"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
        {
            Add(o["name"]);
            if (o["texts"] is JObject texts) foreach (JProperty p in texts.Properties()) Add(p.Value);
            foreach (JObject ev in (o["events"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>()) { Add(ev["target"]); Add(ev["action"]); }
            foreach (JObject b in (o["bindings"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>()) Add(b["tag"]);
        }
        foreach (JObject t in (rec["tags"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>()) { Add(t["name"]); Add(t["comment"]); }
        foreach (JObject e in (rec["entries"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            if (e["texts"] is JObject p) foreach (JProperty t in p.Properties()) Add(t.Value);
        return sb.ToString();
    }

    private void Exec(string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        lock (_gate) { _db?.Dispose(); _db = null; }
    }
}
