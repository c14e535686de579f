/*
 * Controls S7-PLCSIM Advanced instances from the command line and runs JSON test specs against
 * them. Run takes the action from the first positional argument: list needs no instance, and every
 * other action requires --instance and reaches the instance through PlcSimAdvanced.Open. read and
 * write go through EachTag, which reports each tag on its own line and folds the outcomes into
 * exit code 0, 1 or 2. test loads a spec file, runs it with SimHarness and prints the report
 * followed by the observed values. Bad or missing arguments are thrown as ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalroLin.Core.Simulation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torvenex.Verbs
{
    /// <summary>
    /// torvenex plcsim — drives S7-PLCSIM Advanced instances (PlcSimAdvanced) and runs SimHarness
    /// test specs against them. Needs PLCSIM Advanced, not TIA Portal.
    /// </summary>
    public sealed class PlcSimVerb : IVerb
    {
        public string Name => "plcsim";
        public string Summary => "Control S7-PLCSIM Advanced instances and run test specs (needs PLCSIM Advanced, not TIA)";
        public string Usage => @"torvenex plcsim list
torvenex plcsim start --instance <name>
torvenex plcsim stop  --instance <name> [--power-off]
torvenex plcsim read  --instance <name> --tags <a,b>
torvenex plcsim write --instance <name> --set <json>
torvenex plcsim test  --instance <name> --spec <file.json>

ACTIONS
  list     The registered instances with their operating state and controller IP.
  start    Registers the instance if it does not exist, powers it on and puts it in RUN.
  stop     Puts the instance in STOP; --power-off also powers it off.
  read     Reads symbolic tags: PLC tag names or ""DB"".member, comma-separated.
  write    Writes tags from a JSON object, e.g. {""Start"": true, ""Speed"": 1500}.
  test     Runs a test spec: per case set inputs, wait, compare the outputs read.
           {defaults?:{wait_ms,tolerance}, setup?:{tag:value}, stop_on_failure?,
            cases:[{name, set:{tag:value}, wait_ms?, expect:{tag:value|{min,max}}}]}

  The tags are the ones the downloaded program makes accessible from HMI/OPC UA.
  list and read need an active licence; start, stop, write and test need 'write'.

EXIT CODES
  0  done (test: every case passed)   2  some tags failed (test: some cases failed)
  1  failed                          64  bad arguments";

        public int Run(VerbArgs args, TextWriter log)
        {
            string action = args.PositionalAt(0, "list|start|stop|read|write|test");
            // list is handled before the instance check because it works on every registered
            // instance and takes no --instance.
            if (action == "list") return List(log);

            string instance = args.GetString("instance", null);
            // Whitespace-only names are rejected too, before any simulator call is made.
            if (string.IsNullOrWhiteSpace(instance)) throw new ArgumentException("plcsim " + action + ": --instance <name> is required.");

            switch (action)
            {
                case "start":
                {
                    // Only start passes true for both flags of Open, which matches the usage text:
                    // start registers a missing instance, powers it on and sets RUN.
                    var sim = PlcSimAdvanced.Open(instance, true, true, log.WriteLine);
                    log.WriteLine("Instance " + sim.Name + ": " + Describe(sim));
                    return 0;
                }
                case "stop":
                {
                    // stop opens with both flags false, then stops the instance. Powering off
                    // happens only with --power-off and only after the stop.
                    var sim = PlcSimAdvanced.Open(instance, false, false, log.WriteLine);
                    sim.Stop();
                    if (args.HasFlag("power-off")) sim.PowerOff();
                    log.WriteLine("Instance " + sim.Name + ": " + Describe(sim));
                    return 0;
                }
                case "read":
                {
                    // The list is split on commas, trimmed, and stripped of empty entries. For
                    // example " a, ,b" gives the two tags a and b, and an input left with no tags
                    // is rejected.
                    var tags = (args.GetString("tags", null) ?? "").Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
                    if (tags.Count == 0) throw new ArgumentException("plcsim read: --tags <a,b> is required.");
                    var sim = PlcSimAdvanced.Open(instance, false, false, log.WriteLine);
                    // Each value read is printed as compact JSON, for example Speed = 1500.
                    return EachTag(tags, log, tag => tag + " = " + sim.Read(tag).ToString(Formatting.None));
                }
                case "write":
                {
                    // --set must parse as a JSON object. Its property names are the tags, and its
                    // values are written as given.
                    var set = ParseObject(args.GetString("set", null), "--set");
                    var sim = PlcSimAdvanced.Open(instance, false, false, log.WriteLine);
                    // Tags are written one at a time in the object's property order, so earlier
                    // writes stay in place even when a later tag fails.
                    return EachTag(set.Properties().Select(p => p.Name), log, tag =>
                    {
                        sim.Write(tag, set[tag]);
                        return tag + " := " + set[tag].ToString(Formatting.None);
                    });
                }
                case "test":
                {
                    string specFile = args.GetString("spec", null);
                    if (string.IsNullOrWhiteSpace(specFile)) throw new ArgumentException("plcsim test: --spec <file.json> is required.");
                    // Both checks run before the instance is opened, so a bad spec path never
                    // touches the simulator.
                    if (!File.Exists(specFile)) throw new ArgumentException("plcsim test: spec file not found: " + specFile);
                    var spec = ParseObject(File.ReadAllText(specFile), specFile);
                    var sim = PlcSimAdvanced.Open(instance, false, false, log.WriteLine);
                    log.WriteLine("Instance " + sim.Name + ": " + Describe(sim));
                    // SimHarness performs the per-case set, wait and compare steps against the
                    // opened instance, logging as it goes, and returns one result per case.
                    var results = SimHarness.Run(spec, sim, log.WriteLine);
                    log.WriteLine();
                    log.Write(SimHarness.Report(results));
                    // The values each case read, passing cases included.
                    foreach (var r in results.Where(r => r.Observed.Count > 0))
                        log.WriteLine("  observed  " + r.Name + ": " +
                            string.Join(", ", r.Observed.Select(kv => kv.Key + " = " + kv.Value.ToString(Formatting.None))));
                    // 0 when every case passed, otherwise 2. A spec whose cases yield no results
                    // also passes, because All is true on an empty sequence.
                    return results.All(r => r.Passed) ? 0 : 2;
                }
                default:
                    throw new ArgumentException("Unknown action '" + action + "': list, start, stop, read, write or test.");
            }
        }

        /// <summary>
        /// Prints each registered instance with its state. Each one is opened with both flags false
        /// and no logger, only so that it can be described.
        /// </summary>
        private static int List(TextWriter log)
        {
            var names = PlcSimAdvanced.ListInstances();
            // An empty registry is not an error: it exits 0 with a hint on how to register an
            // instance.
            if (names.Count == 0)
            {
                log.WriteLine("No PLCSIM Advanced instances are registered. 'torvenex plcsim start --instance <name>' registers one.");
                return 0;
            }
            log.WriteLine(names.Count + " PLCSIM Advanced instance(s):");
            foreach (var name in names)
                log.WriteLine("  " + name + "  " + Describe(PlcSimAdvanced.Open(name, false, false, null)));
            return 0;
        }

        /// <summary>
        /// Gives the state, followed by two spaces and the controller IP when one is known;
        /// otherwise the state alone.
        /// </summary>
        private static string Describe(PlcSimAdvanced sim)
        {
            var ip = sim.ControllerIp;
            return sim.State + (string.IsNullOrEmpty(ip) ? "" : "  IP " + ip);
        }

        /// <summary>One line per tag; a tag that fails is reported and the others still run.
        /// 0 when all succeed, 2 when some fail, 1 when all fail.</summary>
        private static int EachTag(IEnumerable<string> tags, TextWriter log, Func<string, string> one)
        {
            // Example: with three tags where one fails, ok is 2 and failed is 1, which gives 2.
            // When all fail the result is 1, and with no tags (--set {}) it is 0.
            int ok = 0, failed = 0;
            foreach (var tag in tags)
            {
                try { log.WriteLine("  " + one(tag)); ok++; }
                catch (Exception ex)
                {
                    // A Write that fails in the simulator comes wrapped by reflection.
                    var e = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    // Each failure is logged on that tag's line, and the loop moves on to the next
                    // tag.
                    log.WriteLine("  " + tag + ": FAILED — " + e.Message);
                    failed++;
                }
            }
            return failed == 0 ? 0 : ok == 0 ? 1 : 2;
        }

        /// <summary>
        /// Parses a required JSON object. A reader error becomes an ArgumentException that names
        /// what was parsed: the option, or the spec file path.
        /// </summary>
        private static JObject ParseObject(string json, string what)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("plcsim: " + what + " <json object> is required.");
            try { return JObject.Parse(json); }
            catch (JsonReaderException ex) { throw new ArgumentException(what + " is not a JSON object: " + ex.Message); }
        }
    }
}
