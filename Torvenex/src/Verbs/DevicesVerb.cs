/*
 * Implements the devices command, which has three modes chosen by priority: a hardware-catalog
 * search when --catalog is given, else an attribute dump of one HMI tag when --hmi-tag is given,
 * else the device tree. Each mode sends its single service call through Run_, which either reads
 * via the running Portal (--attach) or opens a headless session. Tree mode either serializes the
 * DeviceNode list as JSON or prints it with branch glyphs through the recursive PrintNode and
 * Describe. It then tallies the tree with Summarize and returns 2 when WinCC Unified devices are
 * present.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using JalroLin.Core.Runtime;
using JalroLin.Services;

namespace Torvenex.Verbs
{
    /// <summary>
    /// List a project's devices, their plugged modules, and the I/O address ranges each occupies.
    /// Alternatively search the hardware catalog or dump one HMI tag's attributes. Nothing is
    /// written to the project.
    /// </summary>
    public sealed class DevicesVerb : IVerb
    {
        public string Name { get { return "devices"; } }
        public string Summary { get { return "List a project's devices, modules and I/O addresses (needs TIA Portal)"; } }

        public string Usage
        {
            get
            {
                return
@"torvenex devices <project.apXX> [options]

Opens the project read-only and prints its hardware tree: every device, every plugged
module with its article number, and the I/O address ranges each module occupies.

ARGUMENTS
  <project.apXX>   Target project. Its version must match an installed Openness version.

OPTIONS
  --json           Emit JSON instead of a tree, for scripting.
  --catalog <text> Instead of the tree, list hardware-catalog entries matching <text>,
                   with the firmware versions this TIA release offers for them.
  --hmi-tag <name> Instead of the tree, dump every Openness attribute of one HMI tag.
                   Use this to find out how a link (e.g. to a PLC tag) is represented,
                   since the Simatic ML export only writes a subset of the attributes.
  --attach         Read through the TIA Portal UI that has this project open instead of
                   refusing because a Portal is running (read-only; detaches afterwards,
                   the UI and the project stay open). Headless as usual when no Portal runs.
  --allow-tia-running
                   Proceed even though a TIA Portal process is running. Read-only,
                   but opening a project the UI holds locked still fails or hangs.
  --timeout <min>  Abort if the operation exceeds this many minutes (default 10).
  --trace          Print full stack traces on failure.

WHAT IT DOES
  Opens the project headless, walks Devices -> DeviceItems recursively, and closes.
  Nothing is written to the project.

  TIA Portal must be CLOSED (the project cannot be open in the UI).

EXIT CODES
  0  the tree was printed      1  the project could not be opened or read

EXAMPLE
  torvenex devices ""...\MyProject.ap21""";
            }
        }

        public int Run(VerbArgs args, TextWriter log)
        {
            // attach decides HOW the project is opened, for the tree, the catalog
            // search and the HMI tag dump alike.
            string projectPath = Path.GetFullPath(args.PositionalAt(0, "project.apXX"));
            bool attach = args.HasFlag("attach");
            TimeSpan timeout = TimeSpan.FromMinutes(args.GetInt("timeout", 10));
            // Search the hardware catalogue instead of printing the tree.
            string catalog = args.GetString("catalog", null);
            // Dump the attributes of one HMI tag instead of printing the tree.
            string hmiTag = args.GetString("hmi-tag", null);
            // --json only changes tree mode; the catalog and tag modes print plain lines whatever
            // it is set to.
            bool asJson = args.HasFlag("json");

            // Attaching reads through the running Portal. It is the ordinary headless
            // call that must not run beside one.
            OpennessVersion version = OpennessSession.ResolveRequiredVersion(projectPath);
            if (!attach)
                TiaGuard.EnsurePortalClosed(args.HasFlag("allow-tia-running"), false);

            // The catalog search takes priority over --hmi-tag and the tree when several are
            // given. Each early branch prints the returned lines and returns 0, even when the list
            // is empty.
            if (!string.IsNullOrEmpty(catalog))
            {
                log.WriteLine("Project : " + projectPath);
                log.WriteLine("Catalog : searching for \"" + catalog + "\"");
                log.WriteLine();
                List<string> matches = Run_<List<string>>(attach, projectPath, log.WriteLine, delegate(TiaPortalService svc)
                {
                    return svc.SearchCatalog(catalog);
                }, timeout);
                log.WriteLine();
                foreach (string match in matches) log.WriteLine(match);
                return 0;
            }
            // Reached only without --catalog; like the catalog branch it never reaches the tree
            // code and has no JSON form.
            if (!string.IsNullOrEmpty(hmiTag))
            {
                log.WriteLine("Project : " + projectPath);
                log.WriteLine("HMI tag : " + hmiTag);
                log.WriteLine();
                List<string> attrs = Run_<List<string>>(attach, projectPath, log.WriteLine, delegate(TiaPortalService svc)
                {
                    return svc.DescribeHmiTagAttributes(hmiTag);
                }, timeout);
                log.WriteLine();
                foreach (string line in attrs) log.WriteLine(line);
                return 0;
            }

            // In JSON mode every human-readable header is left out, so the output holds only the
            // serialized document.
            if (!asJson)
            {
                log.WriteLine("Project : " + projectPath);
                log.WriteLine(string.Format("Openness: {0} (API {1})", version.DisplayName, version.ApiVersion));
                log.WriteLine();
                log.WriteLine("Opening project (TIA Portal must be closed). First run may show a security dialog.");
                log.WriteLine();
            }

            Stopwatch sw = Stopwatch.StartNew();
            // The logger lambda drops the session's progress messages in JSON mode, for the same
            // reason the headers are skipped.
            List<DeviceNode> roots = Run_<List<DeviceNode>>(attach, projectPath, delegate(string msg) { if (!asJson) log.WriteLine(msg); }, delegate(TiaPortalService svc)
            {
                return svc.DescribeDevices();
            }, timeout);
            // The timing covers only the tree read, and the summary line reports it.
            sw.Stop();

            if (asJson)
            {
                log.WriteLine(JsonConvert.SerializeObject(roots, Formatting.Indented));
                return 0;
            }

            log.WriteLine();
            // Each root's isLast comes from comparing references with the final element, and
            // PrintNode works it out for children. With no roots the loop body never runs, so the
            // last-element index is never read.
            foreach (DeviceNode root in roots)
                PrintNode(root, log, "", root == roots[roots.Count - 1]);

            var counts = Summarize(roots);
            log.WriteLine();
            log.WriteLine(string.Format("{0} device(s), {1} item(s), ", counts.Devices, counts.Items)
                          + string.Format("{0} PLC target(s), {1} HMI target(s), {2} unsupported Unified HMI(s), in {3:0.#}s.",
                              counts.Plc, counts.Hmi, counts.UnifiedHmi, sw.Elapsed.TotalSeconds));
            // This line is added only when at least one PLC and at least one classic HMI were both
            // counted.
            if (counts.Hmi > 0 && counts.Plc > 0)
                log.WriteLine("Both a PLC and an HMI target are present and readable.");
            // Unified devices still appear in the printed tree, but the run ends with 2 after the
            // warning instead of 0.
            if (counts.UnifiedHmi > 0)
            {
                log.WriteLine();
                log.WriteLine(string.Format("WARNING: {0} WinCC Unified HMI device(s) found. torvenex cannot export, import", counts.UnifiedHmi));
                log.WriteLine("         or edit Unified panels yet; they are listed above but not counted as HMI targets.");
                return 2;
            }
            return 0;
        }

        private static void PrintNode(DeviceNode node, TextWriter log, string indent, bool isLast)
        {
            // Roots (empty indent) get no glyph, and their children start two spaces in. Below
            // that, a non-last node's children continue under a vertical bar and a last node's
            // under blanks. So root R with children A and B, where A has child X, prints "R", "
            // ├─ A", "  │  └─ X", "  └─ B".
            string branch = indent.Length == 0 ? "" : (isLast ? "└─ " : "├─ ");
            log.WriteLine(indent + branch + Describe(node));
            string childIndent = indent.Length == 0 ? "  " : indent + (isLast ? "   " : "│  ");
            for (int i = 0; i < node.Children.Count; i++)
                PrintNode(node.Children[i], log, childIndent, i == node.Children.Count - 1);
        }

        /// <summary>
        /// Builds "Name  [article, FW x, Kind: software, addresses]". Blank fields and zero-length
        /// address ranges are left out, and when nothing remains only the name is printed.
        /// </summary>
        private static string Describe(DeviceNode node)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(node.ArticleNumber)) parts.Add(node.ArticleNumber);
            if (!string.IsNullOrWhiteSpace(node.FirmwareVersion)) parts.Add("FW " + node.FirmwareVersion);
            if (!string.IsNullOrWhiteSpace(node.SoftwareKind))
                parts.Add(node.SoftwareKind + ": " + node.SoftwareName);
            foreach (DeviceAddress a in node.Addresses.Where(a => a.Length > 0))
                parts.Add(a.ToString());

            return parts.Count == 0 ? node.Name : node.Name + "  [" + string.Join(", ", parts) + "]";
        }

        /// <summary>
        /// Tally the tree: devices, items below them, and PLC, HMI and Unified HMI software.
        /// </summary>
        /// <remarks>
        /// WinCC Unified reports a software kind beginning "HMI-Unified"; it is not counted
        /// as an HMI target but separately as UnifiedHmi, and warned about.
        /// </remarks>
        private static (int Devices, int Items, int Plc, int Hmi, int UnifiedHmi) Summarize(List<DeviceNode> roots)
        {
            // Roots count as devices and are not walked themselves; every node below them counts
            // as an item. A root holding a rack with two modules therefore gives 1 device and 3
            // items.
            int items = 0, plc = 0, hmi = 0, unified = 0;
            void Walk(DeviceNode n)
            {
                items++;
                // Kinds are compared exactly and case-sensitively. A kind starting "HMI-Unified"
                // does not equal "HMI", so it falls through to the prefix test. Any other kind, or
                // null, counts only as an item.
                if (n.SoftwareKind == "PLC") plc++;
                else if (n.SoftwareKind == "HMI") hmi++;
                else if (n.SoftwareKind != null && n.SoftwareKind.StartsWith("HMI-Unified")) unified++;
                foreach (DeviceNode c in n.Children) Walk(c);
            }
            foreach (DeviceNode r in roots) foreach (DeviceNode item in r.Children) Walk(item);
            return (roots.Count, items, plc, hmi, unified);
        }

        /// <summary>
        /// Every read opens the project either way. Attach goes through the running Portal's
        /// own UI; headless opens the project itself and closes it when done. Neither writes
        /// the project.
        /// </summary>
        private T Run_<T>(bool attach, string projectPath, Action<string> logger, Func<TiaPortalService, T> body, TimeSpan timeout)
        {
            // T is given explicitly to both helpers, so the delegate's result comes back unchanged
            // to the caller whichever way the project was opened.
            return attach
                ? AttachSession.WithProjectForRead<T>(projectPath, logger, body, timeout)
                : OpennessSession.WithProject<T>(projectPath, logger, body, timeout);
        }
    }
}
