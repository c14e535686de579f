/*
 * Supplies the assistant with ready-made task prompts and the knowledge documents they draw on.
 * Each Workflow pairs a declared argument list with a Render delegate. Render interpolates the
 * caller's argument dictionary into fixed prompt text through A, which substitutes a fallback for
 * any missing or blank value. Defaults derives project, old_cache and output_file values from a
 * ProjectWorkspace, using the same argument names that several recipes declare. KnowledgeResources
 * lazily walks the bundled knowledge folder and then each learned root, yielding a URI, name,
 * title-based description and file path for every Markdown file.
 */
using Newtonsoft.Json.Linq;
using JalroLin.Core.Workspace;

namespace JalroLin.Agent;

/// <summary>
/// Built-in workflow recipes: curated prompts that string tools together for common engineering
/// tasks. Missing {arg} values are filled with the recipe's fallback text ("?" when none is given).
/// </summary>
internal static class Workflows
{
    /// <summary>
    /// A single recipe: Name and Title identify it, Description summarises it, Args lists the
    /// arguments it accepts and Render builds the prompt. Required is metadata only here. Render
    /// never checks it, so an absent required value still renders as its fallback text.
    /// </summary>
    internal sealed class Workflow
    {
        public string Name, Title, Description;
        /// <summary>
        /// Each tuple holds an argument name, a human-readable hint and a required flag. The name
        /// must match the key that Render reads through A; renaming one side without the other
        /// makes that value silently fall back.
        /// </summary>
        public (string Name, string Description, bool Required)[] Args;
        /// <summary>
        /// Takes the argument dictionary, which may be null or partial, and returns the finished
        /// prompt. Every recipe in the catalogue reads values only through A, so a missing key
        /// never throws.
        /// </summary>
        public Func<IDictionary<string, string>, string> Render;
    }

    /// <summary>
    /// Returns the value for key k only when the dictionary exists, contains k and the value has
    /// non-whitespace content; otherwise it returns fallback. Key matching follows the dictionary's
    /// own comparer. Example: {tag: "P101"} gives "P101" for tag, while {tag: "  "} or a null
    /// dictionary gives "?". A(a, "kind", "pump") gives "pump" when kind is absent. Values are
    /// returned untrimmed, so " P101" keeps its leading space.
    /// </summary>
    static string A(IDictionary<string, string> a, string k, string fallback = "?") =>
        a != null && a.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) ? v : fallback;

    /// <summary>Defaults for the common arguments, taken from the workspace configuration
    /// (empty when no workspace exists).</summary>
    internal static IDictionary<string, string> Defaults(ProjectWorkspace ws)
    {
        var d = new Dictionary<string, string>();
        // A null workspace yields an empty, still writable dictionary rather than null. Otherwise
        // only the keys whose source exists are added, so callers must expect any subset of
        // project, old_cache and output_file.
        if (ws == null) return d;
        // Copied only when the workspace has a project path; otherwise the key stays absent and A
        // falls back for it.
        if (ws.ProjectPath != null) d["project"] = ws.ProjectPath;
        var b = ws.ActiveBaseline;
        // Takes the first object in the config's baselines array whose name string equals the
        // active baseline name. If baselines is missing or is not an array, the as-cast gives null
        // and old_cache is left out. OfType skips array items that are not objects.
        var e = (ws.Config["baselines"] as JArray)?.OfType<JObject>().FirstOrDefault(x => (string)x["name"] == b);
        // The stored cache path is resolved against the workspace root and normalised. Example:
        // Root C:\ws with cache "..\scans\old.torvenex" gives C:\scans\old.torvenex. An already
        // absolute cache path replaces the root in Path.Combine and is kept as it is.
        if (e != null) d["old_cache"] = Path.GetFullPath(Path.Combine(ws.Root, (string)e["cache"]));
        // Set whenever a workspace exists, as Root combined with docs and Name plus ".md". The
        // docs folder is not checked for existence. The key matches the output_file argument of
        // document_project.
        d["output_file"] = Path.Combine(ws.Root, "docs", ws.Name + ".md");
        return d;
    }

    /// <summary>Folder with the offline engineering knowledge, resolved by KnowledgePaths;
    /// null = not found.</summary>
    internal static string KnowledgeDir() => Core.Knowledge.KnowledgePaths.KnowledgeDir();

    /// <summary>Knowledge documents served as jalrolin://knowledge/…, together with their file
    /// path: the repository bundle AND, marked 'learned', what earlier sessions learned
    /// (KnowledgePaths.LearnedRoots). Bundle first.</summary>
    internal static IEnumerable<(string Uri, string Name, string Description, string Content)> KnowledgeResources()
    {
        // Each root carries the prefix placed in front of its relative paths and whether its
        // documents get the learned marker. Because this method is an iterator, none of it runs
        // until the caller starts enumerating, and it runs again on every enumeration.
        var roots = new List<(string Root, string Prefix, bool Learned)>();
        var dir = KnowledgeDir();
        // A null bundle folder is skipped, and the learned roots are still listed.
        if (dir != null) roots.Add((dir, "", false));
        foreach (var (root, prefix) in Core.Knowledge.KnowledgePaths.LearnedRoots())
            roots.Add((root, prefix, true));

        // Files are collected recursively per root and sorted ordinally by full path, so the order
        // is stable and independent of culture. For example, "B.md" sorts before "a.md" because
        // uppercase letters have lower code points.
        foreach (var (root, prefix, learned) in roots)
        foreach (var file in Directory.GetFiles(root, "*.md", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            var rel = prefix + Path.GetRelativePath(root, file).Replace('\\', '/');
            string title = null;
            // Reads the file lazily and stops at the first line that starts with "# ", so only
            // top-level headings count. "## Intro" does not match, and neither does a heading with
            // a leading space. Example: "# Timers  " yields the title "Timers". A file without
            // such a heading is read to the end.
            foreach (var line in File.ReadLines(file))
                if (line.StartsWith("# ")) { title = line.Substring(2).Trim(); break; }
            // Without a "# " heading the relative path is used as the title. Content is the full
            // path on disk, while Name is the URI-relative name.
            yield return ("jalrolin://knowledge/" + rel, rel, (title ?? rel)
                + (learned ? " (learned, not reviewed)" : ""), file);
        }
    }

    /// <summary>
    /// The recipe catalogue. Render output is plain prompt text handed to the assistant, so the
    /// literal {{ }} in extend_jalrolin are escaped braces that render as { }, not placeholders.
    /// </summary>
    internal static readonly Workflow[] All =
    {
        new Workflow
        {
            // Prompt text comes from verbatim interpolated strings, where "" renders a single
            // quote character, so ""FC_Equipment"" appears as "FC_Equipment" in the prompt. Here
            // kind falls back to "pump" and io falls back to a request for the addresses; tag and
            // project fall back to "?". Example: {tag: "P101", project: "D:\Line1"} renders "Add
            // pump P101 to D:\Line1. I/O: ask me for the addresses." Each A call is evaluated
            // separately, but the same key always yields the same text in every step.
            Name = "add_pump", Title = "Add a pump (or valve/motor)",
            Description = "Generate equipment code from the template, preview it, build it into the project, compile and optionally test on PLCSIM.",
            Args = new[] {
                ("tag", "Equipment tag, e.g. P101", true),
                ("io", "Addresses, e.g. running %I0.0, thermal %I0.1, run %Q0.0", false),
                ("project", "Path to the .apXX project", true),
                ("kind", "pump | valve | motor (default pump)", false)},
            Render = a =>
$@"Add {A(a, "kind", "pump")} {A(a, "tag")} to {A(a, "project")}. I/O: {A(a, "io", "ask me for the addresses")}.

Work through these steps and report the result of each as you go:
1. search_project for ""{A(a, "tag")}"" and who_writes_tag for the output address — make sure the tag and addresses are not already used.
2. generate_equipment with kind={A(a, "kind", "pump")}, tag={A(a, "tag")} and the io map, output_folder next to the project (e.g. <project folder>\JalroLin\{A(a, "tag")}). Read every ⚠ warning to me — an unwired input stays FALSE forever.
3. build_from_source with that folder and dry_run=true. Fix anything the plan flags.
4. build_from_source without dry_run (it backs up the project first), then compile_project.
5. Remind me to call ""FC_Equipment"" from Main if it is not called yet (who_calls FC_Equipment).
6. Offer a plcsim_test spec: start → Q_{A(a, "tag")}_Run true; no feedback within the timeout → FaultFeedback true."
        },
        new Workflow
        {
            Name = "commission_io", Title = "Commission I/O from an I/O list",
            Description = "I/O list → validated tags + hardware → build → compile → (optionally) download → I/O check.",
            Args = new[] {
                ("io_list", "Path to the CSV/XLSX I/O list", true),
                ("project", "Path to the .apXX project", true)},
            Render = a =>
$@"Commission the I/O in {A(a, "io_list")} into {A(a, "project")}.

1. io_list_import with dry_run=true. List every error and warning; stop if there are errors and help me fix the list.
2. io_list_import for real (output_folder beside the project). Summarise: tag tables, modules, AML.
3. If the stations do not exist yet: hardware_import with the AML (mode parking). If they exist: build_from_source (tags + hardware.json) with dry_run first.
4. compile_project. Any compiler error → explain it with the knowledge base before changing anything.
5. If I want to test online: plc_online to pick the PC interface, then plc_download (it runs straight away). Set allow_stop or allow_reinit only when I asked for it.
6. Produce an I/O check sheet (markdown table: tag, address, comment, checked ☐) from the tag tables."
        },
        new Workflow
        {
            Name = "explain_block", Title = "Explain a block",
            Description = "What a block does, who calls it, what it writes, risks.",
            Args = new[] { ("block", "Block name", true) },
            Render = a =>
$@"Explain block {A(a, "block")} for a commissioning engineer.
Use get_block, who_calls and what_block_calls. For every output the block writes, say where it goes (who_reads_tag). Point out: unconnected inputs at the call sites, latched states without a reset, magic numbers, and anything the knowledge base (resources jalrolin://knowledge/…) warns about. Keep it to one page."
        },
        new Workflow
        {
            Name = "trace_signal", Title = "Trace a signal end to end",
            Description = "From sensor/HMI to actuator: every write and read of a tag, across PLC and HMI.",
            Args = new[] { ("symbol", "Tag or variable", true) },
            Render = a =>
$@"Trace {A(a, "symbol")} end to end: who_writes_tag, who_reads_tag (recurse one level into what those blocks write), where_is_tag_used_on_hmi. Draw the chain as a short list: source → logic → destination, with block/network references. Flag multiple writers."
        },
        new Workflow
        {
            Name = "review_changes", Title = "Review changes since a previous version",
            Description = "Diff two scans and review the changes like a code review.",
            Args = new[] { ("old_cache", "Previous .torvenex cache", true) },
            Render = a =>
$@"Run project_diff with old_cache={A(a, "old_cache")}. Group the result by PLC and by risk: safety blocks, interface changes (break callers), logic changes, cosmetic. For every interface change, list the callers (who_calls) that must be checked. End with a release-notes paragraph."
        },
        new Workflow
        {
            Name = "setup_alarms", Title = "Set up alarms",
            Description = "Alarm list → alarm words + FC + HMI alarms (Comfort CSV or Unified).",
            Args = new[] {
                ("project", "Path to the .apXX project", true),
                ("panel", "comfort | unified", false)},
            Render = a =>
$@"Help me set up alarms in {A(a, "project")} for a {A(a, "panel", "comfort")} panel.
1. Propose the alarm list from the equipment faults (search_project for Fault, FaultOut), with classes and texts in the project languages. List it for me and carry on with it; I will correct it if needed.
2. generate_alarms. Show the bit map.
3. build_from_source for the generated .scl (dry_run first), compile_project.
4. {(A(a, "panel", "comfort") == "unified" ? "unified_build with spec_file = HMI/unified-alarms.json, what_if=true first." : "Tell me to import HMI/DiscreteAlarms.csv in WinCC (HMI alarms → Import) and create the AlarmWord tags listed in HMI/AlarmTags.txt.")}"
        },
        new Workflow
        {
            Name = "test_on_plcsim", Title = "Test the program on PLCSIM Advanced",
            Description = "Start an instance, download, run an input→output test spec, report.",
            Args = new[] {
                ("project", "Path to the .apXX project", true),
                ("plc", "PLC name", true),
                ("instance", "PLCSIM instance name (default JalroLin)", false)},
            Render = a =>
$@"Test {A(a, "plc")} of {A(a, "project")} on PLCSIM Advanced instance {A(a, "instance", "JalroLin")}.
1. compile_project. 2. plcsim action=start. 3. plc_online → pick the PLCSIM virtual adapter; plc_download to the instance IP.
4. Write a plcsim_test spec from the equipment/alarm logic (cases with set/wait_ms/expect). Run it and show PASS/FAIL with observed values; for a FAIL, find the cause with get_block before suggesting a fix."
        },
        new Workflow
        {
            Name = "campaign_batch", Title = "Run one change batch",
            Description = "One concern per batch: task → stage → verify gate → build → evidence, tracked in the workspace plan.",
            Args = new[] {
                ("concern", "The one thing this batch changes", true),
                ("project", "Path to the .apXX project (default: the workspace project)", true),
                ("pass_gate", "Pass gate, e.g. no new compile warnings attributable to this batch", false)},
            Render = a =>
$@"Run ONE change batch on {A(a, "project")}: {A(a, "concern")}. One concern per batch — if this touches two unrelated things, stop and split it.

1. workspace_status. If there is no active baseline, baseline_set name=as-found first. Refresh a stale cache (refresh_scan) before reading anything.
2. task action=add status=approved title=""{A(a, "concern")}"" with the detail: blocks/tags meant to change and the pass gate ""{A(a, "pass_gate", "no new compile warnings attributable to this batch")}"". Prove pre-existing warnings from the previous build log now, not afterwards.
3. Summarise the plan for me in a few lines and carry on.
4. Stage the SCL: match on a unique anchor string (assert exactly one hit), never on line numbers; preserve line endings byte-for-byte. Every guess goes into the register (assumption action=add).
5. build_from_source dry_run=true, then for real with task=<id> (it backs up first and the journal records the backup). compile_project task=<id>.
6. Verify gate: export_project + refresh_scan, then verify_change against the baseline — blast radius (only the intended blocks changed), block attributes, interfaces, scan shape, per-member External*/Remanence. A failure → task status=verify_failed and stop; never paper over it.
7. Pass → task status=verified, then done; record any decision with decision_add. Finish with workspace_status."
        },
        new Workflow
        {
            Name = "build_from_model", Title = "Build the PLC program from the equipment model",
            Description = "validate → generate → review → build dry-run → build → verify_change → plcsim_test, each step a plan task.",
            Args = new[] {
                ("project", "Path to the .apXX project (default: the workspace project)", true),
                ("model", "Model file (default model/equipment.json)", false)},
            Render = a =>
$@"Build {A(a, "project")} from the equipment model {A(a, "model", "model/equipment.json")}. Track every step as a plan task (task action=add status=approved, then update) and stop at the first failure.

1. workspace_status; baseline_set name=as-found if there is no active baseline. No model yet? model_from_io_list from the I/O list, then list every 'to confirm' assumption for me and carry on with the drafted values.
2. task: model_validate — fix every ERROR; read the warnings to me (unwired inputs, missing translations).
3. task: model_generate — then summarise for me: docs/equipment-list.md, docs/io-list.md, docs/alarm-list.md (ISA-18.2 fields), docs/hmi-interface.md. A REFUSED regeneration means the HMI contract would break: never edit the lock to get past it; stop and tell me which members would change.
4. task: build_from_source source_folder=<build/batch> dry_run=true and fix anything the plan flags; then build for real with task=<id>, then compile_project task=<id>.
5. task: export_project + refresh_scan, verify_change against the baseline (targets: the generated blocks). FAIL → task verify_failed and stop.
6. task: plcsim_test with the tests/*.json specs of the batch (PLCSIM Advanced). Report PASS/FAIL per case with observed values.
7. Open assumptions (assumption action=list) and compliance notes stay 'to confirm' — list them for me; nothing here is an approval. Finish with workspace_status."
        },
        new Workflow
        {
            Name = "extend_jalrolin", Title = "Teach JalroLin something new (self-extension loop)",
            Description = "No tool does it yet? Search the extension library, explore the Openness object model, script it (read first, then write), verify, save it as an extension and record what was learned.",
            Args = new[] {
                ("goal", "What JalroLin should be able to do, e.g. 'list the PROFINET device names of every IO device'", true),
                ("project", "Path to the .apXX project (default: the workspace project)", false)},
            Render = a =>
$@"Goal: {A(a, "goal")}. Project: {A(a, "project", "the workspace project (ask me if there is none)")}.
Teach JalroLin to do this the safe way — report the result of each step as you go:

1. Reuse first. extension_list query=""<key words of the goal>"" (also try kind=cache). If an extension does it, extension_show it, run it (extension_run, or cache_query extension=<id> for offline ones) and stop here. If the question can be answered from the scanned cache, write a cache_query instead of a live script.
2. Explore. openness_browse the objects the goal touches (start at the project or plc:<name>, follow the compositions); note the exact attribute, composition and action names and types. Never guess an Openness member name.
3. Write the script (public static class Script {{ public static object Run(ScriptContext ctx) }}; cast ctx.Project to Siemens.Engineering.Project; read arguments with ctx.Require/ctx.Arg; return plain data). script_check it until it compiles without errors.
4. script_run mode=read on {A(a, "project", "the project")}. Check the output against what TIA Portal shows; fix and repeat. A read run never commits or saves.
5. Only if the goal changes the project: call ctx.RequireWrite(""<what>"") before the first change, then script_run mode=write. It runs straight away: the project is backed up first, the script runs in a transaction and the run is journaled.
6. Verify: re-run the read script (or export_project + refresh_scan + verify_change) and show that exactly the intended change happened. A failed verify → stop and tell me; never paper over it.
7. Promote: extension_save with a precise description, JSON-schema parameters, mode read/write and min_tia, so the next session finds it with extension_list. It stays 'unverified' until a live selftest ran it.
8. Learn: for every pitfall on the way (an Openness error, a missing member, a wrong assumption) call knowledge_add with the VERBATIM error text, the proven cause and the fix that worked."
        },
        new Workflow
        {
            Name = "document_project", Title = "Document the project",
            Description = "Generate documentation (Markdown/HTML/PDF) and a summary.",
            Args = new[] { ("output_file", "Target .md/.html/.pdf", true) },
            Render = a =>
$@"export_docs to {A(a, "output_file")}. Then write a one-page overview: architecture (OBs → layers → equipment), the PLCs and HMIs, dead code (unreachable_blocks), and the five blocks a new engineer should read first."
        },
    };
}
