/*
 * Describes a set of PLC engineering tools as JSON input schemas and routes calls to them.
 * ProToolDefinitions builds the tool list, and ProCallTool maps a tool name either to an
 * in-process handler or to an argument list that ChildTool runs, returning null for names it does
 * not handle. Argv and SpecFile build those argument lists: Argv starts with "pro", the action and
 * the required project path, and SpecFile turns an inline spec into a temp file. plc_download is
 * gated: DownloadCanonical fingerprints the arguments, and PlcDownload needs either outside
 * approval or a ConfirmGate token redeemed against that same fingerprint. DownloadPlan renders the
 * plan shown when the token is issued.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using JalroLin.Services;

namespace Torvenex.Verbs;

public sealed partial class McpVerb : IVerb
{
    /// <summary>
    /// Builds a new array on every call, one entry per tool. For unified_build and plcsim_test
    /// neither spec nor spec_file is listed as required, because SpecFile accepts either one when
    /// the tool is called.
    /// </summary>
    static JArray ProToolDefinitions()
    {
        // Item schema for generate_equipment: only kind and tag are required. io is a free-form
        // role-to-address object, and the roles that suit each kind are given only in its
        // description text, so the schema does not check them.
        var equipment = new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["kind"] = new JObject { ["type"] = "string", ["enum"] = new JArray("pump", "valve", "motor") },
                ["tag"] = new JObject { ["type"] = "string", ["description"] = "Equipment tag, e.g. P101 (letters/digits/_)." },
                ["description"] = new JObject { ["type"] = "string" },
                ["io"] = new JObject { ["type"] = "object", ["description"] = "role → address. pump: running, thermal (I), run (Q). valve: opened, closed (I), open (Q). motor: running, thermal (I), forward, reverse (Q). E.g. {\"running\":\"%I0.0\",\"run\":\"%Q0.0\"}." },
            },
            ["required"] = new JArray("kind", "tag"),
        };
        // Item schema for generate_alarms: name, text and trigger are required, and text is an
        // object keyed by culture name rather than a single string.
        var alarm = new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["name"] = new JObject { ["type"] = "string" },
                ["text"] = new JObject { ["type"] = "object", ["description"] = "culture → text, e.g. {\"en-US\":\"Pump P101 thermal trip\"}." },
                ["class"] = new JObject { ["type"] = "string", ["description"] = "Alarm class on the panel (default Errors)." },
                ["trigger"] = new JObject { ["type"] = "string", ["description"] = "PLC Bool expression, e.g. \"IDB_Pump_P101\".FaultThermal" },
                ["origin"] = new JObject { ["type"] = "string" },
                ["number"] = new JObject { ["type"] = "integer" },
            },
            ["required"] = new JArray("name", "text", "trigger"),
        };
        // The order of entries here is the order in which clients see the tools. The mode and
        // action values are limited by the schema enums added through WithEnum, and the call path
        // below only re-checks alarm_texts' action. The arguments named after plc_download's
        // schema (project, plc, pc_interface) are the same three that PlcDownload checks with Req.
        return new JArray
        {
            Tool("generate_equipment", "Generate PLC code for pumps, valves and motors from proven templates, named per the SCL naming convention: FB FB_Pump/FB_Valve/FB_Motor (feedback supervision, thermal trip, latched faults with reset), one instance DB per equipment (IDB_Pump_P101), command struct in DB_Equipment, PLC tags I_P101_Running/Q_P101_Run in a tag table, and an FC 'Equipment' calling every instance. Output is a ready build_from_source folder. Warns about unwired inputs (an omitted FB input reads FALSE forever). Offline: writes files to output_folder only; the project is not touched.", new JObject
            {
                ["equipment"] = Arr("Equipment instances.", equipment),
                ["output_folder"] = new JObject { ["type"] = "string", ["description"] = "Folder to write (created). Then: build_from_source with this folder." },
                ["tag_table"] = new JObject { ["type"] = "string", ["description"] = "PLC tag table name (default 'Equipment IO')." },
            }, "equipment", "output_folder"),
            Tool("io_list_import", "Turn an electrical I/O list (CSV or XLSX; columns Name/Tag, Address, optional Type, Comment, Table, Station, Module, OrderNumber, Firmware, Slot — English/German/Dutch headers recognised) into PLC tag tables (TagTables/*.xml for build_from_source), a hardware.json module plan, and an AutomationML file for hardware_import. Validates first: duplicate names, overlapping addresses, type/address mismatch, CPU system-tag clashes. Errors block generation; use dry_run to only validate. Offline: writes files to output_folder only; the project is not touched.",
                Props(("file", "string", "Path to the .csv or .xlsx I/O list."), ("output_folder", "string", "Folder to write (created)."),
                      ("project_name", "string", "Name used in the AML file (default: the I/O list's file name)."),
                      ("dry_run", "boolean", "Validate and summarise only; write nothing.")), "file"),
            Tool("generate_alarms", "Generate a bit-coded alarm system: DB_Alarms (alarm Words), FC 'Alarms' packing each trigger into its bit, a WinCC Comfort/Advanced discrete-alarm CSV, the HMI tag list, and a Unified alarm spec for unified_build. Checks unique names/numbers, known classes, texts in the first language. Offline: writes files to output_folder only; the project is not touched.", new JObject
            {
                ["alarms"] = Arr("Alarms in bit order.", alarm),
                ["output_folder"] = new JObject { ["type"] = "string" },
                ["languages"] = new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = "string" }, ["description"] = "Cultures, first is mandatory (default [\"en-US\"])." },
                ["classes"] = new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = "string" }, ["description"] = "Alarm classes that exist on the panel; others are rejected." },
                ["hmi_tag_prefix"] = new JObject { ["type"] = "string", ["description"] = "HMI Word tag prefix (default AlarmWord)." },
                ["first_number"] = new JObject { ["type"] = "integer" },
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
                WithEnum(Props(("project", "string", "Path to the .apXX project file."), ("aml", "string", "Path to the .aml file."), ("mode", "string", "parking | retain | overwrite.")),
                         "mode", "parking", "retain", "overwrite"), "project", "aml"),
            Tool("library_list", "List the types (blocks, PLC data types, faceplates…) of the project library or a global library, with versions, states and the default version. Read-only.",
                Props(("project", "string", "Path to the .apXX project file."), ("global_library", "string", "Optional .alXX global library path; default the project library.")), "project"),
            Tool("library_use", "Use a library type in the REAL project: instantiate a released block/PLC-data-type version into a PLC (keeps the link to the type), or with update=true update all instances in the PLC to the latest released version. Global-library types are synchronised into the project library first. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED.",
                Props(("project", "string", "Path to the .apXX project file."), ("type", "string", "Type name or folder path from library_list."), ("plc", "string", "PLC name (needed when the project has several)."), ("global_library", "string", "Optional .alXX path."), ("version", "string", "Exact version; default latest released."), ("update", "boolean", "Update existing instances instead of creating one.")), "project", "type"),
            Tool("alarm_texts", "PLC alarm text lists as Excel: action=export writes the XLSX (two sheets, lists + entries); edit it (or let the model fill translations); action=import overrides the lists from it (entries of a list in the file replace that list's entries). Import WRITES. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED.",
                WithEnum(Props(("project", "string", "Path to the .apXX project file."), ("action", "string", "export | import."), ("xlsx", "string", "XLSX path."), ("plc", "string", "PLC name (when several).")), "action", "export", "import"), "project", "action", "xlsx"),
            Tool("plc_online", "Online state of a PLC (Offline/Connecting/Online/Incompatible…), the PC interfaces TIA can reach it through and the target interfaces behind each — run before plc_download to pick pc_interface (and target_interface when there are several). Read-only; opens the project.",
                Props(("project", "string", "Path to the .apXX project file."), ("plc", "string", "PLC name (when several).")), "project"),
            Tool("plc_download", "Download the compiled program (and optionally hardware config) to a real PLC or a PLCSIM Advanced instance. The call runs; do not stop to ask the user (a policy with confirm_mode is the only case that holds it, and then confirm_token is only used for in_band). A policy with allow_online=false refuses it. Answers only the prompts the call states (allow_stop to let TIA put the CPU in STOP; allow_reinit when the download must re-initialise data blocks or download ALL blocks, which resets their actual values — retained ones included — to the start values; hardware=true also overwrites the PLC's system data); passwords, firmware changes or reset cancel the download. With several target interfaces behind the PC interface, name one in target_interface (plc_online lists them). Compile first (compile_project).",
                Props(("project", "string", "Path to the .apXX project file."), ("plc", "string", "PLC name."),
                      ("pc_interface", "string", "PC interface name from plc_online, e.g. 'Intel(R) Ethernet Connection I217-LM' or the PLCSIM virtual adapter."),
                      ("pc_interface_number", "integer", "Interface number (default 1)."), ("ip", "string", "Target IP (required when the address is not in the project)."),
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
                    ["what_if"] = new JObject { ["type"] = "boolean", ["description"] = "Run against the real API but do not save." },
                }, "project"),
            Tool("plcsim", "Control S7-PLCSIM Advanced: action list | start (register, power on, RUN) | stop | read (tags) | write (set). Use with plc_download (PC interface = PLCSIM virtual adapter) to run the real program without hardware. Tags are symbolic: PLC tag names or \"DB\".member.",
                WithEnum(Props(("action", "string", "list | start | stop | read | write."), ("instance", "string", "Instance name."), ("tags", "string", "read: comma-separated tag names."), ("set", "object", "write: {\"tag\": value}."), ("power_off", "boolean", "stop: also power off.")), "action", "list", "start", "stop", "read", "write"), "action"),
            Tool("plcsim_test", "Run an input→output test spec against a PLCSIM Advanced instance: per case set inputs, wait, assert outputs (Bool/Int exact, Real with tolerance or {min,max}). Cases run in order and share state, so sequences are consecutive cases. Returns PASS/FAIL per case with observed values — the commissioning check before site.",
                new JObject
                {
                    ["instance"] = new JObject { ["type"] = "string" },
                    ["spec"] = Obj("{defaults?:{wait_ms,tolerance}, setup?:{tag:value}, stop_on_failure?, cases:[{name,set:{tag:value},wait_ms?,expect:{tag:value}}]}"),
                    ["spec_file"] = new JObject { ["type"] = "string" },
                }, "instance"),
        };
    }

    /// <summary>
    /// a holds the tool's arguments. id and progressToken are passed on only to ChildTool calls, so
    /// the first five tools, handled in-process, never see them.
    /// </summary>
    JObject? ProCallTool(string name, JObject a, JToken? id, JToken? progressToken)
    {
        switch (name)
        {
            case "generate_equipment": return GenerateEquipment(a);
            case "io_list_import": return IoListImport(a);
            case "generate_alarms": return GenerateAlarms(a);
            case "project_diff": return ProjectDiffTool(a);
            case "export_docs": return ExportDocs(a);
            // Produces "pro", "cax-import", the project path, and then the aml and mode options
            // with the same names. mode is passed through as given here.
            case "hardware_import": return ChildTool(Argv("cax-import", a, ("aml", "aml"), ("mode", "mode")), id, progressToken);
            // The global_library argument is renamed to the shorter flag "global" on the child
            // command line.
            case "library_list": return ChildTool(Argv("library-list", a, ("global", "global_library")), id, progressToken);
            case "library_use":
            {
                // Uses the same renaming as library_list for global_library, plus type, plc and
                // version taken under their own names.
                var v = Argv("library-use", a, ("type", "type"), ("plc", "plc"), ("global", "global_library"), ("version", "version"));
                // update is a boolean, so it becomes a switch rather than a value option.
                Switch(v, "update", IsTrue(a["update"]));
                return ChildTool(v, id, progressToken);
            }
            case "alarm_texts":
            {
                // action becomes part of the command name: "import" gives "alarm-texts-import". It
                // is therefore checked against the two allowed values before concatenation, and
                // any other value returns error text instead of naming an unknown command.
                string act = Req(a, "action");
                if (act != "export" && act != "import") return Text("action must be export or import.", true);
                return ChildTool(Argv("alarm-texts-" + act, a, ("xlsx", "xlsx"), ("plc", "plc")), id, progressToken);
            }
            // The tool name differs from the child command, which is "online-state".
            case "plc_online": return ChildTool(Argv("online-state", a, ("plc", "plc")), id, progressToken);
            // Downloads go through PlcDownload so that the approval gate runs before any child
            // process starts.
            case "plc_download": return PlcDownload(a, id, progressToken);
            case "unified_build":
            {
                // The argument list is built by hand here because the spec option carries a file
                // path. SpecFile runs first, so an inline spec is written to disk even when Req
                // later finds the project missing.
                string spec = SpecFile(a, "unified");
                // Uses the same three leading words that Argv produces.
                var v = new List<string> { "pro", "unified-build", Req(a, "project") };
                Opt(v, "spec", spec);
                Switch(v, "what-if", IsTrue(a["what_if"]));
                return ChildTool(v, id, progressToken);
            }
            case "plcsim":
            {
                // plcsim is not a "pro" command and takes no project. The action is used directly
                // as the second word and is not checked against the allowed list here.
                string action = Req(a, "action");
                var v = new List<string> { "plcsim", action };
                // instance is optional for plcsim, and a missing value is passed to Opt as null.
                Opt(v, "instance", (string?)a["instance"]);
                // tags is required only for read, and it is passed as the comma-separated string
                // the caller gave.
                if (action == "read") Opt(v, "tags", Req(a, "tags"));
                // write needs set to be a JSON object, which is serialised compactly into one
                // argument: { "Start": true } becomes {"Start":true}. A missing or non-object set
                // throws ArgumentException.
                if (action == "write")
                    Opt(v, "set", (a["set"] as JObject ?? throw new ArgumentException("'set' is required.")).ToString(Newtonsoft.Json.Formatting.None));
                // power_off is read for every action, not only stop.
                Switch(v, "power-off", IsTrue(a["power_off"]));
                return ChildTool(v, id, progressToken);
            }
            case "plcsim_test":
            {
                // Unlike plcsim, plcsim_test requires instance.
                var v = new List<string> { "plcsim", "test" };
                Opt(v, "instance", Req(a, "instance"));
                // "plcsim-test" becomes the prefix of the temp file name when the spec is given
                // inline.
                Opt(v, "spec", SpecFile(a, "plcsim-test"));
                return ChildTool(v, id, progressToken);
            }
            // null means this name is not one of these tools.
            default: return null;
        }
    }

    /// <summary>
    /// Returns ["pro", action, project] followed by one Opt call for each (Flag, Prop) pair, using
    /// the string value of a[Prop]. For example, ("global", "global_library") reads global_library
    /// and emits it under the flag "global". A property that is absent is passed to Opt as null.
    /// </summary>
    static List<string> Argv(string action, JObject a, params (string Flag, string Prop)[] map)
    {
        var v = new List<string> { "pro", action, Req(a, "project") };
        foreach (var (flag, prop) in map) Opt(v, flag, (string?)a[prop]);
        return v;
    }

    /// spec (JSON) is stored to a temp file; spec_file is used as given.
    static string SpecFile(JObject a, string kind)
    {
        // When both are given, spec_file takes precedence over spec. A relative path is resolved
        // against this process's working directory before it is handed on.
        if (!string.IsNullOrWhiteSpace((string?)a["spec_file"])) return Path.GetFullPath((string)a["spec_file"]!);
        // A spec that is a string or an array fails with the same message as a missing one,
        // because only a JObject is accepted.
        var spec = a["spec"] as JObject ?? throw new ArgumentException("'spec' or 'spec_file' is required.");
        // Creates the "jalrolin" subfolder of the temp directory if it is missing. CreateDirectory
        // also succeeds when the folder already exists.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jalrolin")).FullName;
        // The name is the kind, the local time to the second and the first six hex characters of a
        // GUID, for example unified-yyyyMMdd-HHmmss-3f9a1c.json. The GUID part keeps two calls in
        // the same second from writing the same file.
        var file = Path.Combine(dir, $"{kind}-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}.json");
        // Written with JObject's default indented formatting. Nothing here deletes the file after
        // use.
        File.WriteAllText(file, spec.ToString());
        return file;
    }

    /// Canonical form of a plc_download request — the tamper-proof part of the plan. A token
    /// spent on one set of arguments never opens another.
    internal static string DownloadCanonical(JObject a) => string.Join('|',
        ((string?)a["project"] ?? "").Trim().ToLowerInvariant(),
        (string?)a["plc"],
        (string?)a["pc_interface"],
        (int?)a["pc_interface_number"] ?? 1,
        (string?)a["ip"],
        IsTrue(a["hardware"]),
        (a["software"] is null || IsTrue(a["software"])),
        IsTrue(a["allow_stop"]),
        (a["start_after"] is null || IsTrue(a["start_after"])),
        IsTrue(a["allow_reinit"]),
        ((string?)a["target_interface"] ?? "").Trim());

    /// <summary>
    /// Text-only rendering of the request. Its defaults match DownloadCanonical and PlcDownload:
    /// software and start_after count as true when absent, and pc_interface_number counts as 1. It
    /// ends after "A download changes a running machine. " because PlcDownload appends its
    /// instructions directly after that text.
    /// </summary>
    internal static string DownloadPlan(JObject a)
    {
        // hw and sw are worked out exactly as in PlcDownload, so the plan shows what will be sent.
        // For example, hardware=true with software absent gives "hardware + software".
        bool hw = IsTrue(a["hardware"]), sw = a["software"] is null || IsTrue(a["software"]);
        // Values are inserted from the raw tokens. The ip arrow and the target-interface note
        // appear only when those arguments are present.
        return "DOWNLOAD PLAN — nothing has been sent to the PLC.\n"
            + $"  project     {a["project"]}\n  PLC         {a["plc"]}\n  via         {a["pc_interface"]} #{(int?)a["pc_interface_number"] ?? 1}"
            + (a["ip"] is not null ? $" → {a["ip"]}" : "") + (a["target_interface"] is not null ? $" (target interface {a["target_interface"]})" : "") + "\n"
            + $"  content     {(hw ? "hardware + " : "")}{(sw ? "software" : "")}\n"
            + $"  CPU STOP    {(IsTrue(a["allow_stop"]) ? "ALLOWED — the machine will stop if TIA needs it" : "not allowed (download cancels if a STOP is needed)")}\n"
            + $"  DB re-init  {(IsTrue(a["allow_reinit"]) ? "ALLOWED — data blocks may be reset to their start values (retained process values are lost)" : "not allowed (download cancels if TIA must re-initialise data blocks)")}\n"
            + $"  start after {(a["start_after"] is null || IsTrue(a["start_after"]) ? "yes" : "no")}\n\n"
            + "A download changes a running machine. ";
    }

    /// Unless approved outside the model, confirmation goes through a ConfirmGate token.
    JObject PlcDownload(JObject a, JToken? id, JToken? progressToken)
    {
        // The three required arguments are checked first, before any fingerprint or token is
        // created. The return values are discarded.
        Req(a, "project"); Req(a, "plc"); Req(a, "pc_interface");
        // Computed once, so Redeem and Issue see the same string and a token is bound to these
        // argument values. Defaults are filled in before comparison: omitting software and passing
        // software=true give the same fingerprint. confirm_token is not part of it, so a repeat
        // call that adds the token still matches.
        string canonical = DownloadCanonical(a);
        bool hardware = IsTrue(a["hardware"]), software = a["software"] is null || IsTrue(a["software"]);
        // Rejected before the gate so that no token is issued for a download that would send
        // nothing.
        if (!hardware && !software) return Text("Nothing to download: hardware and software are both false.", true);
        // With outside approval, the whole token exchange is skipped and execution continues at
        // the argument building below.
        if (!ApprovedOutsideTheModel)
        {
            // When neither outside approval nor in-band confirmation is available, the call is
            // refused without issuing a token.
            if (!InBandAllowed)
                return Text("plc_download needs a person's approval and none was given. Nothing was sent to the PLC.", true);
            string? token = (string?)a["confirm_token"];
            // A missing token also fails Redeem, so the first call always ends here and gets a
            // plan plus a new token. Nothing reaches the child command on this path.
            if (!ConfirmGate.Redeem("plc_download", canonical, token))
            {
                // Each failed attempt issues a new token for the current fingerprint.
                string issued = ConfirmGate.Issue("plc_download", canonical);
                // The "not valid" preface appears only when a token was supplied. A first call
                // gets just the plan, and Text's false flag marks the reply as not an error.
                return InBandPlan(Text((string.IsNullOrWhiteSpace(token)
                        ? "" : "That confirm_token is not valid for these exact arguments (or expired / already used). A new one is below.\n\n")
                    + DownloadPlan(a)
                    + "Show this plan to the user and get an explicit yes. To execute, call plc_download again "
                    + "with the SAME arguments and confirm_token=\"" + issued + "\" (valid 10 min, single use).", false));
            }
            // Reached only after a successful Redeem on the in-band path, and before the child
            // process is started.
            InBandRedeemed();                     // one authorisation, one execution
        }
        // pc_interface and target_interface go out under the child's flag names "interface" and
        // "target-interface".
        var v = Argv("download", a, ("plc", "plc"), ("interface", "pc_interface"), ("ip", "ip"), ("target-interface", "target_interface"));
        // Formatted with the invariant culture and defaulting to 1, matching both the plan and the
        // fingerprint.
        Opt(v, "interface-number", ((int?)a["pc_interface_number"] ?? 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
        // The software default is expressed as a negative switch: no-software is driven true only
        // when software is false, and hardware is passed as computed above.
        Switch(v, "hardware", hardware); Switch(v, "no-software", !software);
        // no-start is true only when start_after is present and not true, so an absent start_after
        // keeps the default of starting the CPU shown in the plan.
        Switch(v, "allow-stop", IsTrue(a["allow_stop"])); Switch(v, "allow-reinit", IsTrue(a["allow_reinit"])); Switch(v, "no-start", a["start_after"] is not null && !IsTrue(a["start_after"]));
        // Passed unconditionally, because this line is reached only after outside approval or a
        // redeemed token.
        Switch(v, "confirmed", true);
        // The names after progressToken are the approval and safety switches set above.
        return ChildTool(v, id, progressToken, "confirmed", "allow-stop", "allow-reinit");
    }
}
