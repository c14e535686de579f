using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Serialization
{
    /// <summary>
    /// Cache of the JSON produced by the export script, keyed by content hash (plus a salt that changes
    /// when the script or the converter change).
    ///
    /// Edits normally rewrite only a few artifacts of a scan of hundreds or thousands, so skipping the
    /// unchanged ones is what makes a re-scan cheap. Writes are atomic, so scans may run in parallel.
    /// </summary>
    internal sealed class ParseCache
    {
        private readonly string _dir;
        private readonly string _salt;
        // The key is content-based, so artifacts that disappear (renames, deletions) simply stop
        // matching; unused entries are then pruned at the end of the export.
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _used
            = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();

        public ParseCache(string dir, string constantsHash)
        {
            _dir = dir;
            // The salt feeds every key, so changing any part of it (or the constants hash) orphans
            // all existing entries, which the next Prune then deletes.
            _salt = ProjectScanner.Version + "|" + ProjectScanner.CacheFormat + "|r" + ProjectScanner.RecordRevision + "|" + constantsHash;
            Directory.CreateDirectory(dir);
        }

        public static string Sha256Hex(byte[] data)
        {
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(data);
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        public string KeyFor(string file, string context)
        {
            // context identifies the call, independent of whatever name the file happens to carry.
            var content = Sha256Hex(File.ReadAllBytes(file));
            // Key = SHA-256 of salt, context and content hash, cut to 40 hex chars (160 bits); the
            // same bytes under another context give a different key.
            return Sha256Hex(Encoding.UTF8.GetBytes(_salt + "|" + context + "|" + content)).Substring(0, 40);
        }

        public JObject Get(string key)
        {
            var path = Path.Combine(_dir, key + ".json");
            if (!File.Exists(path)) return null;
            try
            {
                // A corrupt or non-object entry throws here and is reported as a miss; it is not
                // marked used, so Prune removes it.
                var value = CacheJson.ParseFile(path);
                // Only a successful read marks the entry used and protects it from Prune.
                _used[key] = true;
                return value;
            }
            catch
            {
                return null;
            }
        }

        public void Put(string key, JObject value)
        {
            // Marked used before the write, so even an entry that loses the race below survives
            // Prune.
            _used[key] = true;
            var path = Path.Combine(_dir, key + ".json");
            // Write atomically (rename), so Get never sees a half-written file — even when other
            // scans work in parallel.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, value.ToString(Newtonsoft.Json.Formatting.None), new UTF8Encoding(false));
            // The existence check and the move are not atomic; the File.Move below can still throw
            // if another scan publishes the same key in between.
            if (File.Exists(path))
            {
                // The same key was already published; its content is identical, so keep the existing
                // entry instead of failing.
                File.Delete(temp);
                return;
            }
            File.Move(temp, path);
        }

        // Deletes the entries this scan neither read nor wrote; they are keyed by stale content and
        // would never match again. Called once at the end of a scan.
        public void Prune()
        {
            foreach (var path in Directory.GetFiles(_dir, "*.json"))
            {
                // File name without ".json" is the key, so only entries touched by this instance
                // survive; temp files end in ".tmp" and are not matched by the pattern.
                if (!_used.ContainsKey(Path.GetFileNameWithoutExtension(path)))
                    try { File.Delete(path); } catch { /* leftover cache entry, harmless — next prune run */ }
            }
        }
    }

    /// <summary>Parsing helpers: no date parsing here (JSON has no date type) and canonical UTC formatting.</summary>
    public static class CacheJson
    {
        public static JToken ParseToken(string json)
        {
            // Dates stay strings so cached JSON round-trips byte for byte; floats are read as
            // double, not decimal.
            using (var reader = new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(json))
                { DateParseHandling = Newtonsoft.Json.DateParseHandling.None,
                  FloatParseHandling = Newtonsoft.Json.FloatParseHandling.Double })
            {
                return JToken.ReadFrom(reader);
            }
        }

        public static JObject Parse(string json)
        {
            // A valid JSON array or scalar is rejected the same way as malformed text.
            return ParseToken(json) as JObject
                   ?? throw new Newtonsoft.Json.JsonReaderException("Expected a JSON object.");
        }

        public static JObject ParseFile(string path)
        {
            return Parse(File.ReadAllText(path));
        }

        private static readonly string[] UtcFormats =
        {
            "yyyy-MM-ddTHH:mm:ssZ", "yyyy-MM-ddTHH:mm:ss.FFFFFFFZ",
            "yyyy-MM-ddTHH:mm:ssK", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK"
        };

        /// <summary>Parses the ISO timestamp written by the export (UTC; offsets tolerated).</summary>
        public static bool TryParseUtc(string text, out DateTime utc)
        {
            // On failure the out value is default(DateTime), not a partial result.
            utc = default;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // AssumeUniversal treats "Z"-less text as UTC; AdjustToUniversal converts "+02:00"
            // offsets, so "2024-01-15T12:30:00+02:00" yields 10:30:00 UTC with Kind Utc.
            return DateTime.TryParseExact(text.Trim(), UtcFormats,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal |
                System.Globalization.DateTimeStyles.AssumeUniversal, out utc);
        }

        /// <summary>UTC in ISO form ("2024-01-15T10:30:00Z"), without fractional seconds.</summary>
        public static string FormatUtc(DateTime utc)
        {
            // An Unspecified kind is treated as local by ToUniversalTime and shifted, so pass UTC
            // or Local values.
            return utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
