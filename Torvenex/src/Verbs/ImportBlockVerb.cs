/*
 * Imports a single edited SIMATIC ML export over a block or PLC data type in a project. Run reads
 * the export first, taking its object name and whether its document element is a type. That way a
 * missing file or unreadable name fails before TIA Portal is touched or a backup is written. It
 * then checks that TIA Portal is closed and backs up unless --no-backup is set. Inside one
 * OpennessSession it hands the file to one of four import methods, chosen by type versus block and
 * by whether --sibling-of was given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using JalroLin.Core.Runtime;

namespace Torvenex.Verbs
{
    public sealed class ImportBlockVerb : IVerb
    {
        public string Name { get { return "import-block"; } }
        public string Summary { get { return "Import one edited block XML back into a project (WRITES; needs TIA Portal)"; } }
        public string Usage
        {
            get
            {
                return
@"torvenex import-block <project.apXX> <block.xml> [options]

Overrides the existing block OR PLC data type (UDT) of the same name, in place, with
the given XML. The surgical writing verb: exactly one named block/type changes, nothing
else. Which tree (Program blocks vs PLC data types) is auto-detected from the XML's
root element, so FB/FC/DB/OB and PlcStruct exports both go through this same verb.
(For bulk generation from SCL sources use 'build'; for HMI content use 'hmi'.)

ARGUMENTS
  <project.apXX>   Target project. Its version must match an installed Openness version.
  <block.xml>      Edited SIMATIC ML block or PLC-data-type export.

OPTIONS
  --plc <name>     The PLC to import into (its name, device item or station). Without
                   it the block/type (or the --sibling-of object) must exist in exactly
                   one PLC: a name found in several PLCs (every PLC has a Main) fails
                   with AMBIGUOUS_TARGET and the list of PLCs, before anything changes.
                   An unknown name fails with NOT_FOUND.
  --sibling-of <name>
                   Import into the group that holds this EXISTING block or type, instead
                   of locating the target by the imported object's own name. Required for
                   anything that does not exist in the project yet -- both a new PLC data
                   type and a new block, e.g. a DB authored as SIMATIC ML because SCL
                   cannot express its exact layout or remanence. Naming a sibling keeps a
                   typo from dropping the object at the tree root.
  --no-backup      Skip the automatic zip backup. NOT recommended.
  --backup-dir <d> Where to write the backup zip (default: beside the project folder).
  --allow-tia-running
                   Proceed even though a TIA Portal process is running. Only for
                   deliberate attach scenarios; you own the coordination then.
  --timeout <min>  Abort if the operation exceeds this many minutes (default 20).
  --trace          Print full stack traces on failure.

WHAT IT DOES
  1. Zips the whole project folder to a timestamped backup (unless --no-backup).
  2. Opens the project headless, finds the group holding the block/type, imports with
     Override inside a transaction, saves, and closes.

  TIA Portal must be CLOSED (the project cannot be open in the UI).

EXIT CODES
  0  imported and saved      1  failed (project unchanged if it failed before save; else restore the backup)

EXAMPLE
  torvenex import-block ""...\MyProject.ap19"" ""...\DB_Settings.xml""
  torvenex import-block ""...\MyProject.ap19"" ""...\UDT_PumpStatus.xml"" --sibling-of UDT_PumpCommand
  torvenex import-block ""...\TwoLines.ap19"" ""...\Main.xml"" --plc PLC_Line2";
            }
        }

        public int Run(VerbArgs args, TextWriter log)
        {
            string projectPath = Path.GetFullPath(args.PositionalAt(0, "project.apXX"));
            string xmlPath = Path.GetFullPath(args.PositionalAt(1, "block.xml"));
            bool backup = !args.HasFlag("no-backup");
            // The default watchdog here is 20 minutes, against 30 in the clean-sources and hmi
            // verbs.
            TimeSpan watchdog = TimeSpan.FromMinutes(args.GetInt("timeout", 20));

            // Checked up front so a wrong path fails before the version lookup, the guard and the
            // backup.
            if (!File.Exists(xmlPath))
                throw new FileNotFoundException("Block XML not found", xmlPath);

            // The in-place imports use the name read from the XML to find the existing object, so
            // changing the name in the file changes the target.
            string blockName = ReadBlockName(xmlPath);
            if (blockName == null)
                throw new InvalidOperationException("Could not read the block name from " + xmlPath + ".");

            // A file with no document element would read as a block here, but ReadBlockName has
            // already returned null for it, so that case never gets this far.
            bool isPlcType = IsPlcTypeXml(xmlPath);
            // A name resolves to exactly one project object. One that exists in several PLCs
            // is ambiguous -- and a new type or block does not exist yet, so it could not be
            // located at all. --plc settles the first, a named sibling the second.
            string siblingOf = args.GetString("sibling-of", null);
            string plcName = args.GetString("plc", null);

            var version = OpennessSession.ResolveRequiredVersion(projectPath);

            log.WriteLine("Project : " + projectPath);
            log.WriteLine((isPlcType ? "Type    " : "Block   ") + ": " + blockName + "  (from " + Path.GetFileName(xmlPath) + ")");
            if (!string.IsNullOrWhiteSpace(plcName))
                log.WriteLine("PLC     : " + plcName);
            log.WriteLine("Openness: " + version.DisplayName);
            log.WriteLine();

            TiaGuard.EnsurePortalClosed(args.HasFlag("allow-tia-running"));

            // Every run of this verb writes, so the warning is printed whenever the backup is
            // skipped.
            if (backup)
            {
                string backupPath = BuildVerb.BackupProject(projectPath, args.GetString("backup-dir", null), log);
                log.WriteLine("Backup  : " + backupPath);
                log.WriteLine();
            }
            else
            {
                log.WriteLine("WARNING: --no-backup set. If this goes wrong there is no automatic way back.");
                log.WriteLine();
            }

            log.WriteLine("Opening project (TIA Portal must be closed). First run may show a security dialog.");
            log.WriteLine();

            Stopwatch sw = Stopwatch.StartNew();
            OpennessSession.WithProject(projectPath, delegate(string msg) { log.WriteLine(msg); },
                delegate(JalroLin.Services.TiaPortalService svc) {
                    // There are four cases: type with sibling, type in place, block with sibling,
                    // block in place. When --sibling-of is given it is used instead of the XML's
                    // name to locate the group; plcName, possibly null, is passed to every one.
                    if (isPlcType && siblingOf != null) svc.ImportTypeIntoGroupOf(xmlPath, siblingOf, plcName);
                    else if (isPlcType) svc.ImportTypeInPlace(xmlPath, blockName, plcName);
                    else if (siblingOf != null) svc.ImportBlockIntoGroupOf(xmlPath, siblingOf, plcName);
                    else svc.ImportBlockInPlace(xmlPath, blockName, plcName);
                    // The return value is the same on all four paths, and Run has no failure exit
                    // of its own: it returns 0 once the session call comes back.
                    return true;
                },
                watchdog);
            sw.Stop();

            log.WriteLine();
            log.WriteLine(string.Format("Done in {0:0.#}s. '{1}' was imported and the project saved.", sw.Elapsed.TotalSeconds, blockName));
            log.WriteLine("Re-export and scan to verify the register addresses before trusting it.");
            return 0;
        }

        /// <summary>
        /// Returns the object name from the first child of the root that is neither DocumentInfo
        /// nor Engineering. It returns null when that element, its AttributeList or a direct Name
        /// child is missing. Only direct children of AttributeList are searched, and the value is
        /// trimmed, so " Main " gives "Main".
        /// </summary>
        private static string ReadBlockName(string xmlPath)
        {
            // Block name lives at Document/<Type>/AttributeList/Name. The inner Name under
            // Constant or Parameter is different and must not be returned.
            XElement root = XDocument.Load(xmlPath).Root;
            // Children are matched by local name, so namespaced DocumentInfo or Engineering
            // elements are skipped as well.
            XElement document = root == null ? null : root.Elements()
                .FirstOrDefault(e => e.Name.LocalName != "DocumentInfo" && e.Name.LocalName != "Engineering");
            if (document == null) return null;

            XElement attrs = document.Element("AttributeList");
            if (attrs == null) return null;

            XElement name = attrs.Elements().FirstOrDefault(e => e.Name.LocalName == "Name");
            return name == null ? null : name.Value == null ? null : name.Value.Trim();
        }

        /// <summary>
        /// True only when the document element's local name begins with "SW.Types.", compared
        /// ordinally and so case-sensitively. For example, SW.Types.PlcStruct counts as a type and
        /// SW.Blocks.FB does not.
        /// </summary>
        private static bool IsPlcTypeXml(string xmlPath)
        {
            XElement root = XDocument.Load(xmlPath).Root;
            XElement document = root == null ? null : root.Elements()
                .FirstOrDefault(e => e.Name.LocalName != "DocumentInfo" && e.Name.LocalName != "Engineering");
            return document != null && document.Name.LocalName.StartsWith("SW.Types.", StringComparison.Ordinal);
        }
    }
}
