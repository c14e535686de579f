/*
 * Builds and writes the newline-delimited JSON messages between host and engine. Request, Log and
 * Done each return a JObject carrying the call id, and Write sends one of them as a single line.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Runtime
{
    /// <summary>
    /// Wire format between the GUI host and the engine. One JSON line per message.
    /// Out: {"id":N,"op":"..."[, ...]}
    /// In:  {"id":N,"log":"..."}  ...  {"id":N,"exit":0[,"result":{...}][,"error":"..."]}
    /// </summary>
    public static class EngineProtocol
    {
        public const int ProtocolVersion = 1;

        /// <summary>
        /// Per-user pipe name, so two users on the box can't reach each other's engine.
        /// </summary>
        public static string PipeNameFor(string flavour, string user = null)
        {
            // A null user falls back to the current user name, and to "user" if that is also null.
            user = user ?? Environment.UserName;
            var sanitized = new System.Text.StringBuilder();
            foreach (var ch in (user ?? "user").ToLowerInvariant())
            {
                // Any character that is not a letter or digit becomes '_', so "a.b-c" gives
                // "a_b_c".
                sanitized.Append(Char.IsLetterOrDigit(ch) ? ch : '_');
            }
            return $"torvenex-engine-{flavour.ToLowerInvariant()}-{sanitized}";
        }

        public static JObject Request(long id, string op, JObject extra = null)
        {
            var msg = new JObject { ["id"] = id, ["op"] = op };
            if (extra != null)
            {
                foreach (var p in extra.Properties())
                {
                    // Extra properties are copied in after id and op, so an extra named "id" or
                    // "op" overrides them.
                    msg[p.Name] = p.Value;
                }
            }
            return msg;
        }

        public static JObject Log(long id, string line)
        {
            return new JObject { ["id"] = id, ["log"] = line };
        }

        public static JObject Done(long id, int exit, JObject result = null, string error = null)
        {
            var msg = new JObject { ["id"] = id, ["exit"] = exit };
            if (result != null)
            {
                msg["result"] = result;
            }
            if (error != null)
            {
                msg["error"] = error;
            }
            return msg;
        }

        public static void Write(TextWriter w, JObject msg)
        {
            // Locking the writer keeps lines from concurrent callers from interleaving.
            // Formatting.None keeps the whole message on one line, which the line framing needs,
            // and Flush sends it at once.
            lock (w)
            {
                w.Write(msg.ToString(Formatting.None));
                w.Write('\n');
                w.Flush();
            }
        }
    }
}
