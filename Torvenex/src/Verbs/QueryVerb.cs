/*
 * Answers questions about a scanned project by opening the cache folder as a TorvenexIndex and
 * dispatching on the first positional word to one query. Run reads the shared options first
 * (--torvenex, --json, --exact, --limit), prints any staleness warning, then each case asks the
 * index for records and either dumps them as indented JSON or prints an aligned table. The read,
 * write and both-direction questions go through TagQuery, and the four HMI queries first pass
 * through HmiGuard, which refuses to answer from a cache that lacks an HMI index. Exit code 1
 * means a named block, screen, project file or HMI index was missing; empty results still return
 * 0.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;

namespace Torvenex.Verbs
{
    /// <summary>
    /// Ask questions of a scanned project: "who writes TankLevel?" — the question
    /// that turns a debugging day into a five-minute task.
    /// </summary>
    public sealed class QueryVerb : IVerb
    {
        public string Name { get { return "query"; } }
        public string Summary { get { return "Ask questions about a scanned project (no TIA Portal needed)"; } }

        /// <summary>
        /// The help text lists the same query words that the switch in Run accepts, so a new query
        /// needs a case there, a line here and an entry in the default branch's error message.
        /// </summary>
        public string Usage
        {
            get
            {
                return
@"torvenex query <what> [argument] [options]

Runs against the .torvenex cache produced by 'torvenex scan'.

WHAT
  writes <symbol>    Every place a tag is WRITTEN — the question PLC work turns on
  reads <symbol>     Every place a tag is read
  tag <symbol>       Both directions
  block <name|id>    The full record for one block
  callers <block>    Which blocks call this one (from CallInfo, not name matching)
  calls <block>      Which blocks this one calls
  unreachable        Code blocks never reached from any OB — dead code
  search <text>      Free-text across names, titles, comments, logic and HMI content
  stats              Inventory and fidelity roll-up

WHAT (HMI — needs a cache scanned with torvenex >= 0.2.0)
  screens [filter]   HMI screens/templates/popups, optionally filtered by name
  screen <name>      The full record for one HMI screen
  hmi-map [filter]   Every HMI tag with its table, connection and the screens using it
  hmi-uses <symbol>  Where a PLC symbol appears on the HMI — matched by NAME (the
                     export does not carry the HMI→PLC tag link)

OPTIONS
  --torvenex <folder>    Cache location. Default: ./.torvenex, or a .torvenex beside the given path.
  --exact            Match the symbol exactly instead of by substring.
  --device <name>    (screens) Only this HMI device.
  --json             Emit raw JSON (the default is a readable table).
  --limit <n>        Cap results (default 50).

EXAMPLES
  torvenex query writes TankLevel --torvenex ""C:\Workspaces\MyProject\.torvenex""
  torvenex query callers FB_AlarmCollectable
  torvenex query unreachable
  torvenex query screens
  torvenex query hmi-uses SystemOn";
            }
        }

        /// <summary>
        /// Every answer is written to log. The only output sent elsewhere is the staleness warning
        /// in JSON mode, which goes to Console.Error.
        /// </summary>
        public int Run(VerbArgs args, TextWriter log)
        {
            // The first positional argument selects the query, and the switch lowercases it, so
            // "Writes" and "writes" pick the same case.
            string what = args.PositionalAt(0, "what");
            string torvenexDir = args.GetString("torvenex", null);
            // With no --torvenex, the current directory is passed in as is.
            if (torvenexDir == null) torvenexDir = Directory.GetCurrentDirectory();

            bool asJson = args.HasFlag("json");
            bool exact = args.HasFlag("exact");
            // The limit defaults to 50 and caps writes, reads, tag, search and hmi-map; callers,
            // calls, unreachable and screens print every result they get.
            int limit = args.GetInt("limit", 50);

            TorvenexIndex index = TorvenexIndex.Open(torvenexDir);

            // A null warning means there is nothing to report; otherwise the text is printed
            // before the answer.
            string warn = index.StalenessWarning();
            if (warn != null)
            {
                // In JSON mode the warning goes to standard error so the JSON text written to log
                // stays parseable; in table mode it appears above the table on the same writer.
                TextWriter warnOut = asJson ? Console.Error : log;
                warnOut.WriteLine(warn);
                warnOut.WriteLine();
            }

            switch (what.ToLowerInvariant())
            {
                case "writes":
                    // The three tag queries share TagQuery and differ only in direction: "write",
                    // "read", or null for both.
                    return TagQuery(index, args, log, "write", exact, limit, asJson);

                case "reads":
                    return TagQuery(index, args, log, "read", exact, limit, asJson);

                case "tag":
                    return TagQuery(index, args, log, null, exact, limit, asJson);

                case "block":
                {
                    string blockName = args.PositionalAt(1, "block-name");
                    // GetBlock accepts either a name or an id, per the usage text; a null result
                    // triggers the suggestion path below.
                    JObject block = index.GetBlock(blockName);
                    if (block == null)
                    {
                        log.WriteLine("No block matching '" + blockName + "'.");
                        // On a miss, up to five blocks found by FindBlocksByName are offered as
                        // suggestions, and the exit code is 1 so scripts can detect that nothing
                        // matched.
                        var near = index.FindBlocksByName(blockName).Take(5).ToList();
                        if (near.Count > 0)
                        {
                            log.WriteLine("Did you mean:");
                            foreach (var b in near) log.WriteLine("  " + b["name"] + "  (" + b["id"] + ")");
                        }
                        return 1;
                    }
                    // The full stored record is printed as indented JSON whether or not --json was
                    // given.
                    log.WriteLine(block.ToString(Formatting.Indented));
                    return 0;
                }

                case "callers":
                {
                    string callee = args.PositionalAt(1, "block-name");
                    var callers = index.WhoCalls(callee);
                    // In JSON mode an empty result still prints "[]", so a script always receives
                    // a valid array; the empty-table message is only for readers.
                    if (asJson)
                    {
                        log.WriteLine(new JArray(callers).ToString(Formatting.Indented));
                        return 0;
                    }
                    if (callers.Count == 0)
                    {
                        log.WriteLine("Nothing calls '" + callee + "'. (Method: CallInfo — authoritative, not name matching.)");
                        return 0;
                    }
                    log.WriteLine(callers.Count + " caller(s) of '" + callee + "':");
                    foreach (var c in callers)
                        log.WriteLine(string.Format("  {0,-40} {1}", c["caller"], c["instance"] != null ? "instance " + c["instance"] : ""));
                    return 0;
                }

                case "calls":
                {
                    string caller = args.PositionalAt(1, "block-name");
                    var calls = index.Calls(caller);
                    if (asJson)
                    {
                        log.WriteLine(new JArray(calls).ToString(Formatting.Indented));
                        return 0;
                    }
                    if (calls.Count == 0)
                    {
                        log.WriteLine("'" + caller + "' calls nothing.");
                        return 0;
                    }
                    log.WriteLine("'" + caller + "' calls " + calls.Count + " block(s):");
                    // Each row pads block_type to 6 characters, then prints the target name.
                    foreach (var c in calls)
                        log.WriteLine(string.Format("  {0,-6} {1}", c["block_type"], c["target"]));
                    return 0;
                }

                case "unreachable":
                {
                    var dead = index.UnreachableBlocks();
                    if (asJson)
                    {
                        log.WriteLine(new JArray(dead).ToString(Formatting.Indented));
                        return 0;
                    }
                    if (dead.Count == 0)
                    {
                        log.WriteLine("Every code block is reachable from an OB.");
                        return 0;
                    }
                    log.WriteLine(dead.Count + " code block(s) never reached from any OB:");
                    // Each entry is printed through its own ToString, without extra fields.
                    foreach (var d in dead) log.WriteLine("  " + d);
                    log.WriteLine();
                    log.WriteLine("Note: library blocks called only from unscanned PLCs will also appear here.");
                    return 0;
                }

                case "search":
                {
                    string text = args.PositionalAt(1, "text");
                    // The limit is handed to Search itself rather than applied with Take
                    // afterwards, as the other capped queries do.
                    var hits = index.Search(text, limit);
                    if (asJson)
                    {
                        log.WriteLine(new JArray(hits).ToString(Formatting.Indented));
                        return 0;
                    }
                    if (hits.Count == 0)
                    {
                        log.WriteLine("No match for '" + text + "'.");
                        return 0;
                    }
                    log.WriteLine(hits.Count + " match(es) for '" + text + "':");
                    foreach (var h in hits)
                        log.WriteLine(string.Format("  {0,-12} {1,-42} {2}", h["type"], h["name"], h["title"]));
                    return 0;
                }

                case "stats":
                    // stats simply prints the project record, and a cache without project.json
                    // returns 1 instead of an empty answer.
                    if (index.Project == null)
                    {
                        log.WriteLine("No project.json in the cache.");
                        return 1;
                    }
                    log.WriteLine(index.Project.ToString(Formatting.Indented));
                    return 0;

                // ---- HMI ------------------------------------------------------

                case "screens":
                {
                    // The guard runs before any HMI lookup, so a cache without the HMI index
                    // returns 1 with its warning instead of reporting zero screens.
                    if (HmiGuard(index, log)) return 1;
                    // The filter is optional: PositionalAt is only called when a second positional
                    // argument exists, and null means no filter; --device is likewise null when
                    // absent.
                    string filter = args.Positional.Count > 1 ? args.PositionalAt(1, "filter") : null;

                    var screens = index.ListScreens(args.GetString("device", null), filter);
                    if (asJson)
                    {
                        log.WriteLine(new JArray(screens).ToString(Formatting.Indented));
                        return 0;
                    }
                    if (screens.Count == 0)
                    {
                        log.WriteLine("No HMI screens in the cache.");
                        return 0;
                    }
                    log.WriteLine(screens.Count + " screen(s):");
                    foreach (var s in screens)
                        log.WriteLine(string.Format("  {0,-15} {1,-32} device {2,-12} ", s["type"], s["name"], s["plc"])
                            + string.Format("objects {0,4}  {1}", ((int?)s["objects"]).GetValueOrDefault(), s["fidelity"]));
                    return 0;
                }

                case "screen":
                {
                    if (HmiGuard(index, log)) return 1;
                    // Lookup and "Did you mean" suggestions work like the block case: up to five
                    // near names are offered, and a miss returns 1.
                    string screenName = args.PositionalAt(1, "screen-name");
                    JObject scr = index.GetScreen(screenName);
                    if (scr == null)
                    {
                        log.WriteLine("No screen matching '" + screenName + "'.");
                        var near = index.FindScreensByName(screenName).Take(5).ToList();
                        if (near.Count > 0)
                        {
                            log.WriteLine("Did you mean:");
                            foreach (var s in near) log.WriteLine("  " + s["name"] + "  (" + s["id"] + ")");
                        }
                        return 1;
                    }
                    log.WriteLine(scr.ToString(Formatting.Indented));
                    return 0;
                }

                case "hmi-map":
                {
                    if (HmiGuard(index, log)) return 1;
                    string filter = args.Positional.Count > 1 ? args.PositionalAt(1, "filter") : null;
                    // The cap is applied before both output modes, so --json output is limited to
                    // the same rows as the table.
                    var rows = index.HmiTagMap(filter).Take(limit).ToList();
                    if (asJson)
                    {
                        log.WriteLine(new JArray(rows).ToString(Formatting.Indented));
                        return 0;
                    }
                    if (rows.Count == 0)
                    {
                        log.WriteLine("No HMI tags match.");
                        return 0;
                    }
                    log.WriteLine(rows.Count + " HMI tag(s):");
                    foreach (var r in rows)
                    {
                        // The screens using each tag are joined into one comma list; an empty list
                        // prints "unused on screens", and a null connection is shown as
                        // "internal".
                        var used = string.Join(", ", ((JArray)r["screens_using"]).Select(v => (string)v));
                        log.WriteLine(string.Format("  {0,-36} {1,-24} ", r["hmi_tag"], r["table"])
                            + string.Format("{0,-18} ", (string)r["connection"] ?? "internal")
                            + (used.Length > 0 ? "screens: " + used : "unused on screens"));
                    }
                    return 0;
                }

                case "hmi-uses":
                {
                    if (HmiGuard(index, log)) return 1;
                    string sym = args.PositionalAt(1, "symbol");
                    // The result is a single object holding a note, a screens array and an
                    // hmi_tags array, and --exact is passed through to the name match.
                    JObject hit = index.WhereIsTagUsedOnHmi(sym, exact);
                    if (asJson)
                    {
                        log.WriteLine(hit.ToString(Formatting.Indented));
                        return 0;
                    }
                    // In table mode the note is always printed first, even when nothing was found.
                    log.WriteLine((string)hit["note"]);
                    log.WriteLine();
                    var screens = (JArray)hit["screens"];
                    var tags = (JArray)hit["hmi_tags"];
                    if (screens.Count == 0 && tags.Count == 0)
                    {
                        log.WriteLine("No HMI usage found for '" + sym + "' (by name).");
                        return 0;
                    }
                    if (screens.Count > 0)
                    {
                        log.WriteLine("── SCREENS (" + screens.Count + ") ──");
                        // OfType keeps only object entries, so any non-object element in the array
                        // is skipped rather than cast.
                        foreach (var s in screens.OfType<JObject>())
                            log.WriteLine(string.Format("  {0,-32} device {1,-12} tags: ", s["screen"], s["device"])
                                + string.Join(", ", ((JArray)s["tags"]).Select(v => (string)v)));
                        log.WriteLine();
                    }
                    if (tags.Count > 0)
                    {
                        log.WriteLine("── HMI TAG TABLES (" + tags.Count + ") ──");
                        foreach (var t in tags.OfType<JObject>())
                            log.WriteLine(string.Format("  {0,-36} {1,-24} ", t["tag"], t["table"])
                                + ((string)t["connection"] ?? "internal"));
                    }
                    return 0;
                }

                default:
                    // An unknown query word throws instead of returning an exit code; the message
                    // lists every query the switch accepts.
                    throw new ArgumentException("unknown query '" + what
                        + "'. Expected one of: writes, reads, tag, block, callers, calls, unreachable, search, stats, "
                        + "screens, screen, hmi-map, hmi-uses");
            }
        }

        /// <summary>
        /// True when the cache has no HMI index — by far the commonest HMI failure now
        /// that screens are always emitted. Say so instead of answering "0 screens".
        /// </summary>
        static bool HmiGuard(TorvenexIndex index, TextWriter log)
        {
            // A null warning means the HMI index is present and the caller may proceed; otherwise
            // the warning is printed and true tells the caller to return 1.
            string warn = index.HmiFormatWarning();
            if (warn == null) return false;
            log.WriteLine(warn);
            return true;
        }

        /// <summary>
        /// Reads the symbol from the second positional argument and asks the index for matching
        /// sites in the given direction, with null meaning both. The list is cut to the limit
        /// before anything is printed, so the header counts describe the capped list: for example,
        /// 80 matching sites with the default limit produce a header saying 50.
        /// </summary>
        static int TagQuery(TorvenexIndex index, VerbArgs args, TextWriter log, string direction, bool exact, int limit, bool asJson)
        {
            string sym = args.PositionalAt(1, "symbol");
            var sites = index.FindTagSites(sym, direction, exact).Take(limit).ToList();

            if (asJson)
            {
                // Each site is mapped explicitly to snake_case keys, so the JSON shape is fixed
                // here rather than by the site type's own serialization.
                var arr = new JArray(sites.Select(s => (object)new JObject
                {
                    ["block"] = s.BlockName,
                    ["block_id"] = s.BlockId,
                    ["network"] = s.Network,
                    ["network_title"] = s.NetworkTitle,
                    ["direction"] = s.Direction,
                    ["confidence"] = s.Confidence,
                    ["scl"] = s.Scl,
                }).ToArray());
                log.WriteLine(arr.ToString(Formatting.Indented));
                return 0;
            }

            if (sites.Count == 0)
            {
                // A null direction is shown as "read or write", which makes the message fit the
                // tag query.
                log.WriteLine("No " + (direction ?? "read or write") + " sites for '" + sym + "'.");
                log.WriteLine();
                log.WriteLine("Note: direction is only recorded for LAD/FBD (exact, from wire topology)");
                log.WriteLine("and SCL (from token order). STL and GRAPH report no edges rather than guesses.");
                return 0;
            }

            // Every site not marked "write" counts as a read in the header; for example, 5 sites
            // with 2 writes print "5 site(s): 2 write, 3 read".
            int writes = sites.Count(s => s.Direction == "write");
            log.WriteLine("'" + sym + "' — " + sites.Count + " site(s): " + writes + " write, " + (sites.Count - writes) + " read");
            log.WriteLine();

            // Groups are ordered by their direction string, so the READ section prints before the
            // WRITE section.
            foreach (var grp in sites.GroupBy(s => s.Direction).OrderBy(g => g.Key))
            {
                log.WriteLine("── " + grp.Key.ToUpperInvariant() + " ──");
                foreach (var s in grp)
                {
                    log.WriteLine("  " + s.BlockName + " · network " + s.Network + ": " + s.NetworkTitle
                        + "   [" + s.Confidence + "]");
                    if (!string.IsNullOrEmpty(s.Scl))
                    {
                        // Only the first non-blank line of the SCL is shown, trimmed; for example,
                        // "\n   Tank := 5;\n..." prints "Tank := 5;".
                        string snippet = s.Scl.Split('\n').FirstOrDefault(l => l.Trim().Length > 0);
                        if (snippet != null) log.WriteLine("      " + snippet.Trim());
                    }
                }
                log.WriteLine();
            }
            return 0;
        }
    }
}
