/*
 * Holds the data a self-test run produces and the settings it runs with, and renders the results
 * as JSON. Each SelftestStep records one check's outcome. SelftestReport keeps the steps in order,
 * recomputes the pass, fail and skip counts from their Status strings whenever they are read, and
 * nests each step's JSON under a fixed schema tag. SelftestOptions only carries inputs and has no
 * behaviour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Selftest
{
    // ---------------------------------------------------------------------
    public sealed class SelftestStep
    {
        public string Id;
        public string Name;
        /// <summary>
        /// Starts empty, so a step that declares no capabilities serialises as [].
        /// </summary>
        public string[] Capabilities = new string[0];
        public string Status;                 // pass | fail | skip
        public string Detail;
        public int? Exit;                     // the CLI exit class when the step ran the CLI
        public long DurationMs;

        public JObject ToJson()
        {
            var o = new JObject
            {
                ["id"] = Id,
                ["name"] = Name,
                ["status"] = Status,
                ["capabilities"] = new JArray(Capabilities)
            };
            o["detail"] = Detail ?? "";
            // The key is written even without a value, as JSON null, so a step that did not run
            // the CLI still has an "exit" field.
            o["exit"] = Exit.HasValue ? (JToken)Exit.Value : JValue.CreateNull();
            o["duration_ms"] = DurationMs;
            return o;
        }
    }

    // ---------------------------------------------------------------------
    public sealed class SelftestReport
    {
        public const string Schema = "jalrolin.selftest/1";

        public string Flavour;                // "V17" … "V21"
        public string Template;
        public string WorkDir;
        public string ToolVersion = ProductInfo.Version;
        public DateTime StartedUtc;
        public DateTime FinishedUtc;
        public List<SelftestStep> Steps = new List<SelftestStep>();

        /// <summary>
        /// A Status outside "pass", "fail" and "skip" is counted by none of these, and Ok only
        /// requires zero fails, so a report whose steps were all skipped is Ok.
        /// </summary>
        public int Passed { get { return Steps.Count(s => s.Status == "pass"); } }
        public int Failed { get { return Steps.Count(s => s.Status == "fail"); } }
        public int Skipped { get { return Steps.Count(s => s.Status == "skip"); } }
        public bool Ok { get { return Failed == 0; } }

        /// <summary>
        /// Returns the first step with a matching id, or null when none matches.
        /// </summary>
        public SelftestStep Step(string id) { return Steps.FirstOrDefault(s => s.Id == id); }

        public JObject ToJson()
        {
            // The trailing Z in the time format is written literally with no conversion, so
            // StartedUtc and FinishedUtc must already hold UTC times.
            return new JObject
            {
                ["schema"] = Schema,
                ["flavour"] = Flavour,
                ["template"] = Template,
                ["work_dir"] = WorkDir,
                ["tool_version"] = ToolVersion,
                ["started"] = StartedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["finished"] = FinishedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["summary"] = new JObject { ["pass"] = Passed, ["fail"] = Failed, ["skip"] = Skipped },
                ["steps"] = new JArray(Steps.Select(s => s.ToJson()))
            };
        }

        public static string FlavourOf(string projectPath)
        {
            string ext = Path.GetExtension(projectPath ?? "").ToLowerInvariant();
            // Example: "Plant.AP17" lowercases to ".ap17" and gives "V17"; a bare ".ap" or any
            // other extension gives "unknown".
            return ext.StartsWith(".ap") && ext.Length > 3 ? "V" + ext.Substring(3) : "unknown";
        }
    }

    // ---------------------------------------------------------------------
    public sealed class SelftestOptions
    {
        /// <summary>Where the throwaway, disposable copy of the project is made.</summary>
        public string WorkRoot;

        public string Template;               // directory holding the .zap and the .ts
        public string AmlFile;                // AML file override
        public bool IncludeRisky;             // compile + plantcheck (have left zombie TIA instances)
        public bool PlcsimAvailable;
        public bool AgentAvailable = true;    // .NET SDK present for the agent end-to-end step
        public string[] Languages = new[] { "en-US", "de-DE" };
    }
}
