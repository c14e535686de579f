/*
 * Runs the self-test against a copy of a template project. Run builds SelftestOptions from the
 * arguments, including whether PLCSIM Advanced and torvenex-agent can be found. It then hands
 * SelftestRunner.Run the RunVerb callback, through which every step's command is executed. RunVerb
 * routes by argv[0]: "@tool" goes to an MCP tool call, "@agent" to the agent process, and anything
 * else to an in-process Runner.Dispatch whose output is captured. Each path Save returns is
 * logged, and the exit code is 0 or 2 from report.Ok.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Runtime;
using JalroLin.Core.Selftest;
using JalroLin.Core.Simulation;

namespace Torvenex.Verbs
{
    /// <summary>
    /// Runs the whole tool against a copy of a project the caller owns, step by step
    /// (SelftestRunner), and writes the report.
    /// </summary>
    public sealed class SelftestVerb : IVerb
    {
        public string Name { get { return "selftest"; } }
        public string Summary { get { return "Run every verb against a copy of a project and report each step (needs TIA Portal)"; } }

        public string Usage
        {
            get
            {
                return
@"torvenex selftest --live --template <project.apXX> [options]

Copies the project to a short work folder and runs the tool against the copy, step by step:
doctor, devices, backup, export, scan, generate, build, compile, import-block, clean-sources,
languages, pro actions, restore, templates, incremental export, project create/archive/retrieve,
the Openness explorer, the agent's scripts and scl-apply. Each step is reported pass, fail or
skip (with the reason); a step whose prerequisite did not pass is skipped. The template project
itself is never touched.

OPTIONS
  --template <project>  The project to copy (required).
  --work-root <dir>     Where the work folder goes (default: tiaxst at the root of the temp drive).
  --report <json>       Also write the report here.
  --aml <file>          The AML file for the CAx import step (with --include-risky).
  --include-risky       Run the steps that have left TIA Portal instances behind (CAx import).
  --languages <a,b>     Project languages for the language step (default en-US,de-DE).

The report (jalrolin.selftest/1) is also kept as latest-<version>.json in the selftest folder,
which feeds the capability status the MCP tools show.

EXIT CODES
  0  every step passed or was skipped   2  a step failed   64  bad arguments";
            }
        }

        public int Run(VerbArgs args, TextWriter log)
        {
            var template = args.GetString("template", null);
            // The literal value "true" is refused the same way as a missing or blank one.
            if (string.IsNullOrWhiteSpace(template) || template == "true")
                throw new ArgumentException("--template <project.apXX> is required");
            var options = new SelftestOptions
            {
                Template = Path.GetFullPath(template),
                WorkRoot = args.GetString("work-root", null),
                AmlFile = args.GetString("aml", null),
                IncludeRisky = args.HasFlag("include-risky"),
                PlcsimAvailable = PlcSimAdvanced.Locate() != null,
                AgentAvailable = AgentPath() != null,
            };
            var languages = args.GetString("languages", null);
            // Split on commas, trimmed, empty entries dropped: " en-US, ,de-DE" gives ["en-US",
            // "de-DE"]. Without --languages the default of SelftestOptions stays.
            if (!string.IsNullOrWhiteSpace(languages))
                options.Languages = languages.Split(',').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();

            SelftestReport report = SelftestRunner.Run(options, RunVerb, log);
            // A null --report is passed through to Save; every path it returns is logged.
            foreach (var written in SelftestRunner.Save(report, args.GetString("report", null)))
                log.WriteLine("Report  : " + written);
            log.WriteLine($"Selftest {report.Flavour}: {report.Passed} passed, {report.Failed} failed, {report.Skipped} skipped.");
            return report.Ok ? 0 : 2;
        }

        /// <summary>A step's command: a verb of this program, an MCP tool ("@tool name json cache")
        /// or a command of torvenex-agent ("@agent ...").</summary>
        private static (int rc, string stdout) RunVerb(string[] argv)
        {
            // "@tool" needs the tool name, JSON arguments and cache in argv[1..3]; with fewer
            // elements the command falls through to Dispatch as an ordinary verb.
            if (argv.Length >= 4 && argv[0] == "@tool")
            {
                var result = McpVerb.ForCache(argv[3]).InvokeTool(argv[1], JObject.Parse(argv[2]));
                // A missing isError counts as success (rc 0); stdout is the text of the first
                // content item, or null when there is none.
                return (((bool?)result["isError"] ?? false) ? 1 : 0, (string)result["content"]?[0]?["text"]);
            }
            if (argv.Length >= 1 && argv[0] == "@agent")
                return McpVerb.RunProcess(AgentPath(), argv.Skip(1), null);
            var output = new StringWriter();
            // allowDelegate is false, and the output goes to the StringWriter instead of the log,
            // so the runner can inspect it.
            int code = Runner.Dispatch(argv, output, allowDelegate: false);
            return (code, output.ToString());
        }

        /// <summary>torvenex-agent beside this program, or null.</summary>
        private static string AgentPath()
        {
            var dir = AppContext.BaseDirectory;
            // Tries the name with .exe first, then without; the first that exists in the program's
            // directory wins, and null comes back when neither does.
            return new[] { "torvenex-agent.exe", "torvenex-agent" }.Select(f => Path.Combine(dir, f)).FirstOrDefault(File.Exists);
        }
    }
}
