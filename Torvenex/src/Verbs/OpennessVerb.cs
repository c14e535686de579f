/*
 * Runs one Openness explorer action (browse, get, set or invoke) on a TIA Portal project and
 * reports the outcome as a JSON object with an "ok" flag. Run normalises the arguments and asks
 * LicensePolicy whether the action writes. It then checks for running Portal processes and, for
 * writes, makes a backup before the project is opened. Inside OpennessSession.WithProject an
 * ObjectExplorer over the project's object model does the work, and a writing action saves the
 * project only after the explorer call returned. Explorer and path errors are marked as refusals,
 * and any other exception becomes a plain error. The JSON is written to the log, and also to the
 * result file when one was named.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Openness;
using JalroLin.Core.Runtime;
using JalroLin.Core.Workspace;
using JalroLin.Licensing;

namespace Torvenex.Verbs
{
    /// <summary>
    /// The generic Openness explorer on a project: browse an object, read or set an attribute, run
    /// an action. The answer goes to a result file as JSON, which the MCP tools openness_* read,
    /// or without one to the output.
    /// </summary>
    public sealed class OpennessVerb : IVerb
    {
        public string Name { get { return "openness"; } }
        public string Summary { get { return "Browse, read, set or invoke any Openness object of a project (needs TIA Portal)"; } }

        public string Usage
        {
            get
            {
                return
@"torvenex openness <project.apXX> browse|get|set|invoke --path=<ObjectPath> [--result-file=<json>] [options]

Walks the project's Openness object model by path. browse lists an object (its attributes,
compositions and actions) or a composition; get reads one attribute; set writes one; invoke
runs an action. The answer is written to the result file as JSON: {""ok"": true, ...} or
{""ok"": false, ""error"": ...}; without --result-file it is written to the output.

PATH
  From the Project, segments separated by '/', one ['name'] or [0-based position] per segment,
  '@Attribute' last; plc:<name> starts at that PLC's software (plc: alone = the only PLC),
  hmi:<name> at that HMI's. Example: plc:PLC_1/BlockGroup/Blocks[""Main""]@Name

OPTIONS
  --path=<ObjectPath>     The object (required; empty = the project).
  --depth=0..3            browse: how many levels below the object (default 1).
  --name=<attr|action>    get/set: the attribute (or '@Attribute' in the path); invoke: the action.
  --value-json=<json>     set: the value, in the JSON shape get returns.
  --args-json=<json>      invoke: the arguments, a JSON array (by position) or object (by name).
  --result-file=<json>    Where the answer is written (default: the output).
  --no-backup             set/invoke: skip the backup zip (not recommended).
  --backup-dir=<dir>      set/invoke: where the backup zip goes (default: beside the project folder).
  --allow-tia-running     Proceed although a TIA Portal process is running.
  --timeout <min>         Abort after this many minutes (default 10).

A set, and an invoke of any action but GetAttributes, changes the project: it is backed up
first and saved only when Openness accepted the change.

EXIT CODES
  0  done (the result file holds the answer)   1  refused or failed (the result file says why)
 64  bad arguments";
            }
        }

        /// <summary>
        /// Argument errors thrown before the try block, such as an unknown action or JSON that does
        /// not parse, escape Run and are not written to the result file.
        /// </summary>
        public int Run(VerbArgs args, TextWriter log)
        {
            string projectPath = Path.GetFullPath(args.PositionalAt(0, "project.apXX"));
            string action = args.PositionalAt(1, "browse|get|set|invoke").ToLowerInvariant();
            if (action != "browse" && action != "get" && action != "set" && action != "invoke")
                throw new ArgumentException("unknown action '" + action + "' (browse, get, set or invoke)");
            string resultFile = args.GetString("result-file", null);
            // A blank value or the literal "true" counts as no result file, so the answer then
            // goes only to the log. Any other value is made absolute against the current
            // directory.
            resultFile = string.IsNullOrWhiteSpace(resultFile) || resultFile == "true" ? null : Path.GetFullPath(resultFile);
            string path = args.GetString("path", "");
            // The literal "true" is treated like an absent path and becomes empty, which addresses
            // the project itself.
            if (path == "true") path = "";
            string name = args.GetString("name", null);
            int depth = args.GetInt("depth", 1);
            // Only set requires --value-json: without it ParseJson throws ArgumentException. For
            // the other actions a missing value is simply null.
            JToken value = ParseJson(args, "value-json", action == "set");
            JToken invokeArgs = ParseJson(args, "args-json", false);
            // This one flag decides three things: how strictly the Portal guard runs, whether a
            // backup is made, and whether the project is saved after the explorer call.
            bool writes = LicensePolicy.IsWriteOpennessAction(action, name);
            // Whole minutes only, for example --timeout=3 gives a 3-minute limit handed to
            // WithProject; the default is 10.
            TimeSpan timeout = TimeSpan.FromMinutes(args.GetInt("timeout", 10));

            // "ok" starts false so that every failure path below leaves it false without setting
            // it.
            var result = new JObject { ["ok"] = false };
            string backup = null;
            try
            {
                TiaGuard.EnsurePortalClosed(args.HasFlag("allow-tia-running"), writes);
                if (writes && !args.HasFlag("no-backup"))
                {
                    // The backup is taken before the project is opened. Its path is kept outside
                    // the try so the result reports it even when the action later fails.
                    backup = BuildVerb.BackupProject(projectPath, args.GetString("backup-dir", null), log);
                    log.WriteLine("Backup  : " + backup);
                }
                // WithProject opens the project, runs the lambda with the session and returns the
                // lambda's JObject, logging each message and enforcing the timeout.
                JObject answer = OpennessSession.WithProject(projectPath, msg => log.WriteLine(msg), svc =>
                {
                    var explorer = new ObjectExplorer(new EngineeringObjectModel(svc.ProjectObject));
                    JObject done;
                    switch (action)
                    {
                        case "browse": done = explorer.Browse(path, depth); break;
                        case "get": done = explorer.Get(path, name); break;
                        case "set": done = explorer.Set(path, name, value); break;
                        // An invoke without --name throws ExplorerException inside the session, so
                        // it is reported as a refusal and the save below is never reached.
                        default: done = explorer.Invoke(path, name ?? throw new ExplorerException("invoke needs --name=<action>."), invokeArgs); break;
                    }
                    // Saved only once Openness accepted the change.
                    if (writes) svc.SaveProject();
                    return done;
                }, timeout);
                // The explorer's answer is merged in first and "ok" is set after it, so an "ok"
                // key in the answer cannot override success.
                foreach (var p in answer.Properties()) result[p.Name] = p.Value;
                result["ok"] = true;
            }
            catch (Exception ex) when (ex is ExplorerException || ex is ObjectPathException || Inner<ExplorerException>(ex) != null || Inner<ObjectPathException>(ex) != null)
            {
                // The explorer refused before anything was changed.
                result["error"] = (Inner<ExplorerException>(ex) ?? (Exception)Inner<ObjectPathException>(ex) ?? ex).Message;
                // Inner walks the InnerException chain, so a refusal wrapped by the session is
                // still recognised. The refused flag tells callers the explorer turned the request
                // down, as opposed to a failure.
                result["refused"] = true;
            }
            catch (Exception ex)
            {
                // Any other failure reports the message of the innermost exception, which
                // GetBaseException returns.
                result["error"] = ex.GetBaseException().Message;
            }
            // The backup path is reported whether the action succeeded or not, so a failed write
            // can still be traced to its restore point.
            if (backup != null) result["backup"] = backup;
            if (resultFile != null) AtomicFile.WriteAllText(resultFile, result.ToString(Formatting.Indented) + "\n");
            log.WriteLine(result.ToString(Formatting.Indented));
            // Exit 0 only when the explorer call completed; every caught failure gives 1.
            return (bool)result["ok"] ? 0 : 1;
        }

        /// <summary>
        /// Reads an option as JSON. An absent option or the literal "true" yields null, or throws
        /// when required. For example --args-json=[1,"a"] gives a JArray, while a parse error
        /// becomes an ArgumentException naming the option.
        /// </summary>
        private static JToken ParseJson(VerbArgs args, string option, bool required)
        {
            string text = args.GetString(option, null);
            if (text == null || text == "true")
            {
                if (required) throw new ArgumentException("--" + option + "=<json> is required");
                return null;
            }
            try { return JToken.Parse(text); }
            catch (JsonException ex) { throw new ArgumentException("--" + option + " is not JSON: " + ex.Message); }
        }

        /// <summary>
        /// Checks ex itself first and then each InnerException in turn, returning the first
        /// exception of type T, or null when the chain holds none.
        /// </summary>
        private static T Inner<T>(Exception ex) where T : Exception
        {
            for (Exception cur = ex; cur != null; cur = cur.InnerException)
                if (cur is T hit) return hit;
            return null;
        }
    }
}
