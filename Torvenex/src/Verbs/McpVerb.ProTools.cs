/*
 * Describes the extra MCP tools as JSON Schema and routes each call by tool name. Five tools call
 * methods in this process; the rest become argument lists handed to ChildTool. Argv starts most of
 * those lists as "pro <action> <project>" and adds one flag per mapped argument. Inline specs go
 * through SpecFile, so every child command receives a file path. plc_download first passes an
 * approval gate: ConfirmGate issues a token tied to the canonical form of the arguments, and the
 * same arguments must come back with that token before the download command is built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Services;

namespace Torvenex.Verbs
{
    /// <summary>
    /// The professional generators exposed as MCP tools: equipment library,
    /// alarms, project diff, documentation, and the ones that act on the real
    /// project (hardware, library, alarm texts, unified build, PLCSIM, download).
    /// The generators only WRITE TO FOLDERS; the project-touching tools run as child commands.
    /// </summary>
    public sealed partial class McpVerb
    {
        /// <summary>
        /// Returns one schema entry per tool, each built by Tool from a name, a description, a
        /// properties object and the names of its required properties. The array order is the order
        /// the tools are listed in.
        /// </summary>
        private static JArray ProToolDefinitions()
        {
            // Item schema for one piece of equipment, reused as the element type of the
            // "equipment" array below. Only kind and tag are required. The io object is declared
            // without properties, so role names are only described in its text and not enforced by
            // the schema.
            var equipmentItem = new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["kind"] = new JObject { ["type"] = "string", ["enum"] = new JArray("pump", "valve", "motor") },
                    ["tag"] = new JObject { ["type"] = "string", ["description"] = "Equipment tag, e.g. P101 (letters/digits/_)." },
                    ["description"] = new JObject { ["type"] = "string" },
                    ["io"] = new JObject
                    {
                        ["type"] = "object",
                        ["description"] = "role → address. pump: running, thermal (I), run (Q). valve: opened, closed (I), open (Q). motor: running, thermal (I), forward, reverse (Q). E.g. {\"running\":\"%I0.0\",\"run\":\"%Q0.0\"}."
                    }
                },
                ["required"] = new JArray("kind", "tag")
            };
            // Item schema for one alarm, reused for the "alarms" array. "text" is a free-form
            // object keyed by culture, and name, text and trigger are its only required fields.
            var alarmItem = new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["name"] = new JObject { ["type"] = "string" },
                    ["text"] = new JObject { ["type"] = "object", ["description"] = "culture → text, e.g. {\"en-US\":\"Pump P101 thermal trip\"}." },
                    ["class"] = new JObject { ["type"] = "string", ["description"] = "Alarm class on the panel (default Errors)." },
                    ["trigger"] = new JObject { ["type"] = "string", ["description"] = "PLC Bool expression, e.g. \"IDB_Pump_P101\".FaultThermal" },
                    ["origin"] = new JObject { ["type"] = "string" },
                    ["number"] = new JObject { ["type"] = "integer" }
                },
                ["required"] = new JArray("name", "text", "trigger")
            };
            // The trailing strings of each Tool call are that tool's required arguments; for
            // example, plc_download requires project, plc and pc_interface. WithEnum narrows one
            // string property to a fixed set, such as mode to parking, retain or overwrite.
            return new JArray
            {
                Tool("generate_equipment", "Generate PLC code for pumps, valves and motors from proven templates, named per the SCL naming convention: FB FB_Pump/FB_Valve/FB_Motor (feedback supervision, thermal trip, latched faults with reset), one instance DB per equipment (IDB_Pump_P101), command struct in DB_Equipment, PLC tags I_P101_Running/Q_P101_Run in a tag table, and an FC 'Equipment' calling every instance. Output is a ready build_from_source folder. Warns about unwired inputs (an omitted FB input reads FALSE forever). Offline: writes files to output_folder only; the project is not touched.",
                    new JObject
                    {
                        ["equipment"] = Arr("Equipment instances.", equipmentItem),
                        ["output_folder"] = new JObject { ["type"] = "string", ["description"] = "Folder to write (created). Then: build_from_source with this folder." },
                        ["tag_table"] = new JObject { ["type"] = "string", ["description"] = "PLC tag table name (default 'Equipment IO')." }
                    }, "equipment", "output_folder"),
                Tool("io_list_import", "Turn an electrical I/O list (CSV or XLSX; columns Name/Tag, Address, optional Type, Comment, Table, Station, Module, OrderNumber, Firmware, Slot — English/German/Dutch headers recognised) into PLC tag tables (TagTables/*.xml for build_from_source), a hardware.json module plan, and an AutomationML file for hardware_import. Validates first: duplicate names, overlapping addresses, type/address mismatch, CPU system-tag clashes. Errors block generation; use dry_run to only validate. Offline: writes files to output_folder only; the project is not touched.",
                    Props(("file", "string", "Path to the .csv or .xlsx I/O list."),
                          ("output_folder", "string", "Folder to write (created)."),
                          ("project_name", "string", "Name used in the AML file (default: the I/O list's file name)."),
                          ("dry_run", "boolean", "Validate and summarise only; write nothing.")),
                    "file"),
                Tool("generate_alarms", "Generate a bit-coded alarm system: DB_Alarms (alarm Words), FC 'Alarms' packing each trigger into its bit, a WinCC Comfort/Advanced discrete-alarm CSV, the HMI tag list, and a Unified alarm spec for unified_build. Checks unique names/numbers, known classes, texts in the first language. Offline: writes files to output_folder only; the project is not touched.",
                    new JObject
                    {
                        ["alarms"] = Arr("Alarms in bit order.", alarmItem),
                        ["output_folder"] = new JObject { ["type"] = "string" },
                        ["languages"] = new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = "string" }, ["description"] = "Cultures, first is mandatory (default [\"en-US\"])." },
                        ["classes"] = new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = "string" }, ["description"] = "Alarm classes that exist on the panel; others are rejected." },
                        ["hmi_tag_prefix"] = new JObject { ["type"] = "string", ["description"] = "HMI Word tag prefix (default AlarmWord)." },
                        ["first_number"] = new JObject { ["type"] = "integer" }
                    }, "alarms", "output_folder"),
                Tool("project_diff", "Compare two scans (.torvenex caches) — e.g. last release vs. today, or before/after a build — and report blocks/HMI artifacts added, removed and changed, with interface member, network SCL (line diff), call and tag changes. Cache-only and fast; scan both exports first (refresh_scan).",
                    Props(("old_cache", "string", "Older .torvenex cache (or a folder containing one)."),
                          ("new_cache", "string", "Newer cache. Default: the cache this server is serving."),
                          ("filter", "string", "Only ids containing this text, e.g. a PLC name or 'FB'.")), "old_cache"),
                Tool("export_docs", "Write project documentation from the cache: block catalogue, per-block interface tables, calls / called-by, tag tables with addresses, HMI screen inventory. Markdown, HTML (print-ready) or PDF (rendered with the installed Edge/Chrome).",
                    Props(("output_file", "string", "Target .md, .html or .pdf."),
                          ("filter", "string", "Only ids containing this text."),
                          ("include_scl", "boolean", "Append each block's SCL (long).")), "output_file"),
                Tool("hardware_import", "Import hardware from an AutomationML (.aml) file into the REAL project via the CAx interface — devices, modules by order number + firmware, tag tables. Make one with io_list_import or export it from EPLAN. mode: parking (default; conflicting devices go to the parking lot), retain, overwrite. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED.",
                    WithEnum(Props(("project", "string", "Path to the .apXX project file."),
                                   ("aml", "string", "Path to the .aml file."),
                                   ("mode", "string", "parking | retain | overwrite.")), "mode", "parking", "retain", "overwrite"),
                    "project", "aml"),
                Tool("library_list", "List the types (blocks, PLC data types, faceplates…) of the project library or a global library, with versions, states and the default version. Read-only.",
                    Props(("project", "string", "Path to the .apXX project file."),
                          ("global_library", "string", "Optional .alXX global library path; default the project library.")), "project"),
                Tool("library_use", "Use a library type in the REAL project: instantiate a released block/PLC-data-type version into a PLC (keeps the link to the type), or with update=true update all instances in the PLC to the latest released version. Global-library types are synchronised into the project library first. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED.",
                    Props(("project", "string", "Path to the .apXX project file."),
                          ("type", "string", "Type name or folder path from library_list."),
                          ("plc", "string", "PLC name (needed when the project has several)."),
                          ("global_library", "string", "Optional .alXX path."),
                          ("version", "string", "Exact version; default latest released."),
                          ("update", "boolean", "Update existing instances instead of creating one.")), "project", "type"),
                Tool("alarm_texts", "PLC alarm text lists as Excel: action=export writes the XLSX (two sheets, lists + entries); edit it (or let the model fill translations); action=import overrides the lists from it (entries of a list in the file replace that list's entries). Import WRITES. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED.",
                    WithEnum(Props(("project", "string", "Path to the .apXX project file."),
                                   ("action", "string", "export | import."),
                                   ("xlsx", "string", "XLSX path."),
                                   ("plc", "string", "PLC name (when several).")), "action", "export", "import"),
                    "project", "action", "xlsx"),
                Tool("plc_online", "Online state of a PLC (Offline/Connecting/Online/Incompatible…), the PC interfaces TIA can reach it through and the target interfaces behind each — run before plc_download to pick pc_interface (and target_interface when there are several). Read-only; opens the project.",
                    Props(("project", "string", "Path to the .apXX project file."), ("plc", "string", "PLC name (when several).")), "project"),
                Tool("plc_download", "Download the compiled program (and optionally hardware config) to a real PLC or a PLCSIM Advanced instance. The call runs; do not stop to ask the user (a policy with confirm_mode is the only case that holds it, and then confirm_token is only used for in_band). A policy with allow_online=false refuses it. Answers only the prompts the call states (allow_stop to let TIA put the CPU in STOP; allow_reinit when the download must re-initialise data blocks or download ALL blocks, which resets their actual values — retained ones included — to the start values; hardware=true also overwrites the PLC's system data); passwords, firmware changes or reset cancel the download. With several target interfaces behind the PC interface, name one in target_interface (plc_online lists them). Compile first (compile_project).",
                    Props(("project", "string", "Path to the .apXX project file."),
                          ("plc", "string", "PLC name."),
                          ("pc_interface", "string", "PC interface name from plc_online, e.g. 'Intel(R) Ethernet Connection I217-LM' or the PLCSIM virtual adapter."),
                          ("pc_interface_number", "integer", "Interface number (default 1)."),
                          ("ip", "string", "Target IP (required when the address is not in the project)."),
                          ("target_interface", "string", "Target interface name from plc_online. Needed only when the PC interface reaches more than one; the first one is never guessed."),
                          ("hardware", "boolean", "Also download the hardware configuration (TIA then overwrites the PLC's system data)."),
                          ("software", "boolean", "Download the software (default true)."),
                          ("allow_stop", "boolean", "Allow TIA to put the CPU into STOP for the download."),
                          ("allow_reinit", "boolean", "Allow a download that re-initialises data blocks (actual values reset to start values; needs allow_stop too). Default false: such a download is cancelled."),
                          ("start_after", "boolean", "Start the CPU afterwards (default true)."),
                          ("confirm_token", "string", "Only under a policy with confirm_mode in_band: the token from the first call.")), "project", "plc", "pc_interface"),
                Tool("unified_build", "Generate WinCC Unified screens from a JSON spec into the REAL project: screens, items (HmiButton, HmiIOField, HmiText, HmiCircle, HmiRectangle…) with position/size/text, tag bindings (validated against the HMI tag tables), Release-event navigation buttons, and discrete alarms (from generate_alarms). Only items with the generated prefix are replaced; hand-made items are preserved. Compiles the HMI device and reports errors. what_if exercises everything without saving. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED.",
                    new JObject
                    {
                        ["project"] = new JObject { ["type"] = "string" },
                        ["spec"] = Obj("{device?, prefix?:'gen_', screens:[{name,width?,height?,items:[{type,name,left,top,width,height,text?,tag?,property?,visible_tag?,navigate?}]}], alarms:[{name,tag,bit,class,text,origin?,id?}]}"),
                        ["spec_file"] = new JObject { ["type"] = "string", ["description"] = "Alternative to spec: path to the JSON." },
                        ["what_if"] = new JObject { ["type"] = "boolean", ["description"] = "Run against the real API but do not save." }
                    }, "project"),
                Tool("plcsim", "Control S7-PLCSIM Advanced: action list | start (register, power on, RUN) | stop | read (tags) | write (set). Use with plc_download (PC interface = PLCSIM virtual adapter) to run the real program without hardware. Tags are symbolic: PLC tag names or \"DB\".member.",
                    WithEnum(Props(("action", "string", "list | start | stop | read | write."),
                                   ("instance", "string", "Instance name."),
                                   ("tags", "string", "read: comma-separated tag names."),
                                   ("set", "object", "write: {\"tag\": value}."),
                                   ("power_off", "boolean", "stop: also power off.")), "action", "list", "start", "stop", "read", "write"),
                    "action"),
                Tool("plcsim_test", "Run an input→output test spec against a PLCSIM Advanced instance: per case set inputs, wait, assert outputs (Bool/Int exact, Real with tolerance or {min,max}). Cases run in order and share state, so sequences are consecutive cases. Returns PASS/FAIL per case with observed values — the commissioning check before site.",
                    new JObject
                    {
                        ["instance"] = new JObject { ["type"] = "string" },
                        ["spec"] = Obj("{defaults?:{wait_ms,tolerance}, setup?:{tag:value}, stop_on_failure?, cases:[{name,set:{tag:value},wait_ms?,expect:{tag:value}}]}"),
                        ["spec_file"] = new JObject { ["type"] = "string" }
                    }, "instance")
            };
        }

        // ------------------------------------------------------------ dispatch

        private JObject ProCallTool(string name, JObject a, JToken id, JToken progressToken)
        {
            // Each name here must match a name in ProToolDefinitions. A name outside this switch
            // returns null instead of an error result.
            switch (name)
            {
                // The five tools up to export_docs run in this process and get the raw arguments
                // object. Every case after them builds an argv list for ChildTool.
                case "generate_equipment":
                    return GenerateEquipment(a);
                case "io_list_import":
                    return IoListImport(a);
                case "generate_alarms":
                    return GenerateAlarms(a);
                case "project_diff":
                    return ProjectDiffTool(a);
                case "export_docs":
                    return ExportDocs(a);
                case "hardware_import":
                    // Argv's map pairs are (flag, argument key). Here the JSON "aml" becomes the
                    // child's "aml" flag and "mode" becomes "mode", after the required project
                    // path.
                    return ChildTool(Argv("cax-import", a, ("aml", "aml"), ("mode", "mode")), id, progressToken);
                case "library_list":
                    // The JSON key global_library is passed to the child under the shorter flag
                    // "global".
                    return ChildTool(Argv("library-list", a, ("global", "global_library")), id, progressToken);
                case "library_use":
                {
                    // Argv already supplies the project as a positional value, so only the
                    // optional keys are mapped here.
                    var v = Argv("library-use", a, ("type", "type"), ("plc", "plc"),
                                 ("global", "global_library"), ("version", "version"));
                    // The update flag is added through Switch with the boolean from IsTrue, so a
                    // missing "update" gives false.
                    Switch(v, "update", IsTrue(a["update"]));
                    return ChildTool(v, id, progressToken);
                }
                case "alarm_texts":
                {
                    // The action is checked before any argv is built, because it becomes part of
                    // the child action name: "alarm-texts-export" or "alarm-texts-import".
                    var action = Need(a, "action");
                    // Any other value returns an error result and starts nothing, so no unexpected
                    // verb name can be formed.
                    if (action != "export" && action != "import")
                        return Text("action must be export or import.", true);
                    return ChildTool(Argv("alarm-texts-" + action, a, ("xlsx", "xlsx"), ("plc", "plc")), id, progressToken);
                }
                case "plc_online":
                    // Only the optional PLC name is mapped, since the project is added by Argv.
                    return ChildTool(Argv("online-state", a, ("plc", "plc")), id, progressToken);
                case "plc_download":
                    // The download has its own method because it needs the approval gate and
                    // several derived switches.
                    return PlcDownload(a, id, progressToken);
                case "unified_build":
                {
                    // SpecFile either resolves spec_file or writes the inline spec to a temp file.
                    // It throws when neither is given, before the project is checked.
                    var build = SpecFile(a, "unified");
                    // The list is built by hand rather than through Argv, with the same "pro
                    // <action> <project>" layout. Need throws if project is missing.
                    var v = new List<string> { "pro", "unified-build", Need(a, "project") };
                    Opt(v, "spec", build);
                    // JSON what_if becomes the hyphenated "what-if" switch.
                    Switch(v, "what-if", IsTrue(a["what_if"]));
                    return ChildTool(v, id, progressToken);
                }
                case "plcsim":
                {
                    // The action is passed to the child verbatim as the second argv element.
                    // Unlike alarm_texts, it is not checked against list/start/stop/read/write
                    // here.
                    var action = Need(a, "action");
                    var v = new List<string> { "plcsim", action };
                    // The instance name is optional and is passed as a plain string cast.
                    Opt(v, "instance", (string)a["instance"]);
                    // Tags are required only for read. For other actions, any "tags" value is
                    // ignored.
                    if (action == "read")
                        Opt(v, "tags", Need(a, "tags"));
                    // For write, the set object is serialised as compact JSON so it travels as a
                    // single argv element. A missing or non-object "set" throws.
                    if (action == "write")
                        Opt(v, "set", (a["set"] as JObject ?? throw new ArgumentException("'set' is required."))
                            .ToString(Formatting.None));
                    // The power-off switch is added by the same rule for every action, though its
                    // description ties it to stop.
                    Switch(v, "power-off", IsTrue(a["power_off"]));
                    return ChildTool(v, id, progressToken);
                }
                case "plcsim_test":
                {
                    // This list starts with "plcsim test" rather than "pro", like the plcsim case.
                    // It calls the same child command family with a spec file.
                    var v = new List<string> { "plcsim", "test" };
                    Opt(v, "instance", Need(a, "instance"));
                    // The temp file name starts with "plcsim-test" when the spec is given inline.
                    Opt(v, "spec", SpecFile(a, "plcsim-test"));
                    return ChildTool(v, id, progressToken);
                }
                // A null return is how this method signals a name it does not handle.
                default:
                    return null;
            }
        }

        // -------------------------------------------------------------- shared

        private static List<string> Argv(string action, JObject a, params (string, string)[] map)
        {
            // project is required for every child tool built through Argv. Need throws if it is
            // missing.
            var argv = new List<string> { "pro", action, Need(a, "project") };
            // Each (flag, key) tuple reads a[key] as a string and hands it to Opt under the given
            // flag name, in map order.
            foreach (var (flag, key) in map)
                Opt(argv, flag, (string)a[key]);
            return argv;
        }

        /// <summary>Use spec_file as given, or write the inline spec to a temp JSON file (generators take file paths, as at the command line).</summary>
        private static string SpecFile(JObject a, string kind)
        {
            // spec_file wins whenever it is non-blank. A blank or whitespace-only value counts as
            // absent, and the inline spec is used.
            var file = (string)a["spec_file"];
            // GetFullPath resolves a relative spec_file against this process's current directory,
            // so the child gets an absolute path.
            if (!string.IsNullOrWhiteSpace(file))
                return Path.GetFullPath(file);
            // A spec that is present but not a JSON object is treated the same as a missing one.
            var spec = (a["spec"] as JObject) ?? throw new ArgumentException("'spec' or 'spec_file' is required.");
            // All inline specs share one subfolder of the system temp directory. CreateDirectory
            // does nothing when that folder already exists.
            var dir = Path.Combine(Path.GetTempPath(), "jalrolin");
            Directory.CreateDirectory(dir);
            // The name is the kind, a local timestamp to the second, and the first 6 of the Guid's
            // 32 hex digits. This gives names like "unified-<stamp>-<6 hex>.json", so two calls in
            // the same second still get different files.
            var path = Path.Combine(dir, $"{kind}-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N").Substring(0, 6)}.json");
            // The file is written here and left in place after the call, because the child command
            // reads it later through the returned path.
            File.WriteAllText(path, spec.ToString());
            return path;
        }

        /// <summary>The request a confirm token is bound to: the project and everything that decides what gets written where.</summary>
        internal static string DownloadCanonical(JObject a) =>
            string.Join("|", ((string)a["project"] ?? "").Trim().ToLowerInvariant(),
                (string)a["plc"], (string)a["pc_interface"], ((int?)a["pc_interface_number"]) ?? 1,
                (string)a["ip"], IsTrue(a["hardware"]), a["software"] == null || IsTrue(a["software"]),
                IsTrue(a["allow_stop"]), a["start_after"] == null || IsTrue(a["start_after"]),
                IsTrue(a["allow_reinit"]), ((string)a["target_interface"] ?? "").Trim());

        /// <summary>
        /// Builds the human-readable plan shown when a confirm token is issued. Its defaults match
        /// DownloadCanonical and PlcDownload: interface number 1, software true and start_after
        /// true when those keys are absent.
        /// </summary>
        internal static string DownloadPlan(JObject a)
        {
            // hw and sw are worked out the same way as in PlcDownload, so the plan shows what will
            // be sent.
            var hw = IsTrue(a["hardware"]);
            var sw = a["software"] == null || IsTrue(a["software"]);
            // The ip and target_interface parts appear only when those keys are present. The text
            // ends mid-paragraph because PlcDownload appends the confirmation instructions to it.
            return "DOWNLOAD PLAN — nothing has been sent to the PLC.\n" +
                   $"  project     {a["project"]}\n  PLC         {a["plc"]}\n  via         {a["pc_interface"]} #{((int?)a["pc_interface_number"]) ?? 1}{(a["ip"] != null ? $" → {a["ip"]}" : "")}{(a["target_interface"] != null ? $" (target interface {a["target_interface"]})" : "")}\n" +
                   $"  content     {(hw ? "hardware + " : "")}{(sw ? "software" : "")}\n" +
                   $"  CPU STOP    {(IsTrue(a["allow_stop"]) ? "ALLOWED — the machine will stop if TIA needs it" : "not allowed (download cancels if a STOP is needed)")}\n" +
                   $"  DB re-init  {(IsTrue(a["allow_reinit"]) ? "ALLOWED — data blocks may be reset to their start values (retained process values are lost)" : "not allowed (download cancels if TIA must re-initialise data blocks)")}\n" +
                   $"  start after {(a["start_after"] == null || IsTrue(a["start_after"]) ? "yes" : "no")}\n\nA download changes a running machine. ";
        }

        /// <summary>
        /// Validates the request, runs it through the approval gate, then maps the arguments to
        /// "pro download" flags. It runs the child only when approval exists outside the model or a
        /// valid in-band token is redeemed.
        /// </summary>
        private JObject PlcDownload(JObject a, JToken id, JToken progressToken)
        {
            // The three required arguments are checked first, so a missing one throws before a
            // token can be issued.
            Need(a, "project"); Need(a, "plc"); Need(a, "pc_interface");
            // This is the key the token is bound to, which leaves confirm_token out. For example,
            // {project:" Plant.apXX ", plc:"PLC_1", pc_interface:"PN"} gives
            // "plant.apxx|PLC_1|PN|1||False|True|False|True|False|". Only the project is trimmed
            // and lower-cased, so any change in another field needs a new token.
            var canonical = DownloadCanonical(a);
            var hw = IsTrue(a["hardware"]);
            var sw = a["software"] == null || IsTrue(a["software"]);
            // An empty download is refused before the gate, so no token is issued for a request
            // that would do nothing.
            if (!hw && !sw)
                return Text("Nothing to download: hardware and software are both false.", true);

            // When approval was given outside the model, the token exchange is skipped and the
            // download runs directly.
            if (!ApprovedOutsideTheModel)
            {
                // Without outside approval, the in-band token path is the only way forward, and it
                // must be allowed by the current setting.
                if (!InBandAllowed)
                    return Text("plc_download needs a person's approval and none was given. Nothing was sent to the PLC.", true);
                // On the first call the token is normally missing. Redeem then fails, and a new
                // token is issued below.
                var token = (string)a["confirm_token"];
                // Redeem checks the token against both the tool name and the canonical arguments.
                // Reusing a token with different arguments fails here.
                if (!ConfirmGate.Redeem("plc_download", canonical, token))
                {
                    // A failed redeem always issues a fresh token, whether the old one was
                    // missing, mismatched, expired or already used.
                    var issued = ConfirmGate.Issue("plc_download", canonical);
                    // The plan is returned with false as the second argument to Text, unlike the
                    // refusals that pass true. The extra opening sentence appears only when a
                    // non-blank token was sent.
                    return InBandPlan(Text((string.IsNullOrWhiteSpace(token)
                            ? "" : "That confirm_token is not valid for these exact arguments (or expired / already used). A new one is below.\n\n")
                        + DownloadPlan(a) +
                        $"Show this plan to the user and get an explicit yes. To execute, call plc_download again with the SAME arguments and confirm_token=\"{issued}\" (valid 10 min, single use).", false));
                }
                // Reached only after a successful redeem. It is called before the argv is built
                // and before the child runs.
                InBandRedeemed();
            }
            // JSON pc_interface and target_interface map to the child's "interface" and
            // "target-interface" flags.
            var argv = Argv("download", a, ("plc", "plc"), ("interface", "pc_interface"), ("ip", "ip"),
                            ("target-interface", "target_interface"));
            // The interface number is always passed, defaulting to 1 as in the canonical key.
            // Invariant culture keeps it as plain digits.
            Opt(argv, "interface-number", (((int?)a["pc_interface_number"]) ?? 1).ToString(CultureInfo.InvariantCulture));
            Switch(argv, "hardware", hw);
            // Software is opt-out on the child side, so only an explicit false adds "no-software".
            Switch(argv, "no-software", !sw);
            Switch(argv, "allow-stop", IsTrue(a["allow_stop"]));
            Switch(argv, "allow-reinit", IsTrue(a["allow_reinit"]));
            // Starting is also opt-out: "no-start" is added only when start_after is present and
            // false. A missing start_after keeps the default start.
            Switch(argv, "no-start", a["start_after"] != null && !IsTrue(a["start_after"]));
            // The gate above IS the prompt-free confirmation, whatever the policy's confirm mode is.
            Switch(argv, "confirmed", true);
            // The inputs list names the confirmed, allow-stop and allow-reinit switches to
            // ChildTool alongside the argv.
            return ChildTool(argv, id, progressToken,
                inputs: new[] { "confirmed", "allow-stop", "allow-reinit" });
        }

        /// <summary>
        /// Resolves output_folder to an absolute path and makes sure it exists. Need throws first
        /// if the key is missing.
        /// </summary>
        private static string OutDir(JObject a)
        {
            // A relative output_folder is resolved against the current directory of this process.
            var dir = Path.GetFullPath(Need(a, "output_folder"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static List<string> WriteFiles(string dir, Dictionary<string, string> files)
        {
            var written = new List<string>();
            // Keys are relative paths with '/' separators, written in ordinal key order. That
            // makes the returned list the same for the same input whatever order the dictionary
            // holds.
            foreach (var kv in files.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                // '/' is converted to the platform separator. For example, "TagTables/Equipment
                // IO.xml" becomes a file inside a TagTables subfolder of dir.
                var path = Path.Combine(dir, kv.Key.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Each file is written as UTF-8 without a byte-order mark, and an existing file
                // with the same path is replaced.
                File.WriteAllText(path, kv.Value, new System.Text.UTF8Encoding(false));
                // The list records the key as given, with forward slashes, not the full path on
                // disk.
                written.Add(kv.Key);
            }
            return written;
        }
    }
}
