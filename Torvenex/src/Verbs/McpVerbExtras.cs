/*
 * Tool handlers that each take a JSON argument object, check it, run a generator or analysis, and
 * return a text report built with Text. Equipment and alarm generation turn argument arrays into
 * generator inputs and stop before writing anything if the generator reports problems. I/O list
 * import reads and validates a file, then writes tag tables and, when hardware is planned, an AML
 * file and hardware.json. Project diff and doc export work on index caches, with the instance
 * field _index acting as the loaded cache. FindBrowser supplies the executable that turns exported
 * HTML into PDF.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Generation;
using JalroLin.Core.Runtime;
using Analysis = JalroLin.Core.Analysis;

namespace Torvenex.Verbs
{
    public sealed partial class McpVerb
    {
        // ------------------------------------------------------------------
        // Equipment
        // ------------------------------------------------------------------
        internal static JObject GenerateEquipment(JObject a)
        {
            // A missing or non-array 'equipment' throws, while elements that are not JSON objects
            // are skipped silently by OfType.
            var eqs = (a["equipment"] as JArray) ?? throw new ArgumentException("'equipment' (array) is required.");
            // Io lookups ignore case, and an entry without an 'io' object gets an empty map; the
            // tag table name defaults to "Equipment IO".
            var res = BlockTemplates.Generate(eqs.OfType<JObject>().Select(e => new BlockTemplates.Instance
            {
                Kind = (string)e["kind"],
                Tag = (string)e["tag"],
                Description = (string)e["description"],
                Io = (e["io"] as JObject)?.Properties().ToDictionary(p => p.Name, p => (string)p.Value, StringComparer.OrdinalIgnoreCase)
                     ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            }).ToList(), (string)a["tag_table"] ?? "Equipment IO", "V21");

            var log = new System.Text.StringBuilder();
            // Any generator problem returns here, before OutDir or WriteFiles run, so a failed
            // generation leaves the output folder untouched.
            if (res.Problems.Count > 0)
            {
                log.AppendLine("NOT generated — " + res.Problems.Count + " problem(s):");
                foreach (var x in res.Problems) log.AppendLine("  ✗ " + x);
                return Text(log.ToString(), true);
            }
            var dir = OutDir(a);
            // The report lists what WriteFiles returns rather than the keys of res.Files.
            var written = WriteFiles(dir, res.Files);
            log.AppendLine($"Generated {res.Blocks.Count} block(s) and {res.Tags.Count} PLC tag(s) in {dir}:");
            foreach (var w in written) log.AppendLine("  " + w);
            foreach (var w in res.Warnings) log.AppendLine("  ⚠ " + w);
            log.AppendLine();
            log.AppendLine("Next: build_from_source(project, source_folder=\"" + dir + "\", dry_run=true) to preview, then without dry_run. Call \"FC_Equipment\" from Main (OB1). The HMI writes commands to \"DB_Equipment\".<tag>.");
            return Text(log.ToString(), false);
        }

        // ------------------------------------------------------------------
        // I/O list
        // ------------------------------------------------------------------
        internal static JObject IoListImport(JObject a)
        {
            // Need pulls the required 'file' argument, and GetFullPath resolves a relative path
            // against the current directory.
            var path = Path.GetFullPath(Need(a, "file"));
            if (!File.Exists(path)) return Text("File not found: " + path, true);
            List<IoRow> rows;
            // Reader exceptions become a report with the error flag set instead of propagating to
            // the caller.
            try { rows = IoListReader.Read(path); }
            catch (Exception e) { return Text("Could not read the I/O list: " + e.Message, true); }

            var issues = IoListValidator.Validate(rows);
            var errs = issues.Where(i => i.IsError).ToList();
            var log = new System.Text.StringBuilder();
            // Addresses that IoAddress.Parse rejects are dropped from the area counts but still
            // counted in rows.Count. For example, 10 rows with 8 parsable addresses report 10
            // signals while the inputs, outputs and memory together show at most 8.
            var byArea = rows.Select(r => IoAddress.Parse(r.Address)).Where(x => x != null).GroupBy(x => x.Area)
                .ToDictionary(g => g.Key, g => g.Count());
            log.AppendLine($"{rows.Count} signal(s): {DictExt.GetValueOrDefault(byArea, 'I')} inputs, {DictExt.GetValueOrDefault(byArea, 'Q')} outputs, " +
                           $"{DictExt.GetValueOrDefault(byArea, 'M')} memory; {errs.Count} error(s), {issues.Count - errs.Count} warning(s).");
            // At most 80 issues are listed; with 95 issues the report shows 80 and then "… 15
            // more".
            foreach (var i in issues.Take(80)) log.AppendLine("  " + i);
            if (issues.Count > 80) log.AppendLine($"  … {issues.Count - 80} more");
            // Only issues marked IsError block generation; warnings are reported and the import
            // continues.
            if (errs.Count > 0) { log.AppendLine("Nothing generated — fix the errors first."); return Text(log.ToString(), true); }

            // A dry run stops after validation and before OutDir, so no directory is resolved or
            // written.
            if (IsTrue(a["dry_run"])) { log.AppendLine("dry_run: valid. Nothing written."); return Text(log.ToString(), false); }

            var dir = OutDir(a);
            var files = new Dictionary<string, string>();
            // Rows with a blank Table share one "IO list" table, and each table becomes one XML
            // file named after the table.
            foreach (var tab in rows.GroupBy(r => string.IsNullOrWhiteSpace(r.Table) ? "IO list" : r.Table))
                files[$@"TagTables/{tab.Key}.xml"] = SimaticMlWriter.PlcTagTable(tab.Key, tab, "V21", null);
            var stations = AmlWriter.Plan(rows, "S71500/ET200MP station_1");
            var projectName = (string)a["project_name"] ?? Path.GetFileNameWithoutExtension(path);
            // The AML and hardware.json are produced only if some planned station has modules or a
            // CPU order number; otherwise only tag tables are written.
            if (stations.Any(s => s.Modules.Count > 0 || s.CpuOrderNumber != null))
            {
                files[projectName + ".aml"] = AmlWriter.Write(projectName, stations, null);
                // hardware.json describes only the first such station, even when Plan returns
                // several.
                var st = stations.First(s => s.Modules.Count > 0 || s.CpuOrderNumber != null);
                var hw = new JObject { ["station"] = st.Name, ["modules"] = new JArray(st.Modules.Select(m =>
                {
                    // A module's start bytes come from the lowest byte among its rows with the
                    // same station and slot; rows at I 4.0 and I 5.3 give inputStartByte 4.
                    var addrs = rows.Where(r => r.Station == m.Station && r.Slot == m.Slot).Select(r => IoAddress.Parse(r.Address)).Where(x => x != null).ToList();
                    // Spaces are removed from the order number, an unnamed module becomes
                    // Module_<slot>, and a null slot is placed at position 2.
                    var j = new JObject { ["articleNumber"] = m.OrderNumber.Replace(" ", ""), ["name"] = string.IsNullOrWhiteSpace(m.Module) ? $"Module_{m.Slot}" : m.Module, ["position"] = m.Slot ?? 2 };
                    if (addrs.Any(x => x.Area == 'I')) j["inputStartByte"] = addrs.Where(x => x.Area == 'I').Min(x => x.Byte);
                    if (addrs.Any(x => x.Area == 'Q')) j["outputStartByte"] = addrs.Where(x => x.Area == 'Q').Min(x => x.Byte);
                    return j;
                })) };
                files["hardware.json"] = hw.ToString();
            }
            var written = WriteFiles(dir, files);
            log.AppendLine("Wrote to " + dir + ":");
            foreach (var w in written) log.AppendLine("  " + w);
            log.AppendLine("Next: build_from_source(project, source_folder) for tags (+ hardware.json into an existing station), or hardware_import(project, aml) to create the stations from the AML.");
            return Text(log.ToString(), false);
        }

        // ------------------------------------------------------------------
        // Discrete alarms
        // ------------------------------------------------------------------
        internal static JObject GenerateAlarms(JObject a)
        {
            var items = (a["alarms"] as JArray) ?? throw new ArgumentException("'alarms' (array) is required.");
            // Without 'languages' the list is just en-US, and its first entry is the language that
            // receives plain-string texts.
            var langs = (a["languages"] as JArray)?.Select(x => (string)x).ToList() ?? new List<string> { "en-US" };
            var alarms = items.OfType<JObject>().Select(o =>
            {
                var al = new AlarmGenerator.Alarm
                {
                    Name = (string)o["name"],
                    Class = (string)o["class"] ?? "Errors",
                    Trigger = (string)o["trigger"],
                    Origin = (string)o["origin"],
                    Number = (int?)o["number"]
                };
                // An object maps language codes to texts; a plain string is stored under langs[0],
                // so an empty 'languages' array makes this indexing throw.
                if (o["text"] is JObject t) al.Text = t.Properties().ToDictionary(p => p.Name, p => (string)p.Value);
                else al.Text = new Dictionary<string, string> { [langs[0]] = (string)o["text"] };
                return al;
            }).ToList();

            // Classes are optional and passed as null when absent; the HMI tag prefix defaults to
            // "AlarmWord" and numbering starts at 1.
            var res = AlarmGenerator.Generate(alarms, langs, (a["classes"] as JArray)?.Select(x => (string)x).ToList(),
                (string)a["hmi_tag_prefix"] ?? "AlarmWord", (int?)a["first_number"] ?? 1);
            if (res.Problems.Count > 0) return Text("NOT generated:\n" + string.Join("\n", res.Problems.Select(p => "  ✗ " + p)), true);

            var dir = OutDir(a);
            var written = WriteFiles(dir, res.Files);
            // The word count rounds up at 16 alarm bits per word: 17 alarms give (17 + 15) / 16 =
            // 2 words.
            var log = new System.Text.StringBuilder($"{alarms.Count} alarm(s) in {(alarms.Count + 15) / 16} Word(s). Wrote to {dir}:\n");
            foreach (var w in written) log.AppendLine("  " + w);
            log.AppendLine("Bit map:");
            // Only the first 64 map entries are listed, with the number right-aligned in five
            // columns.
            foreach (var m in res.Map.Take(64)) log.AppendLine($"  {m.Num,5}  Words[{m.Word}].%X{m.Bit}  {m.Name}");
            log.AppendLine("Next: build_from_source for the two .scl files (call \"Alarms\" after the equipment layer); Comfort: import HMI/DiscreteAlarms.csv; Unified: unified_build with spec_file=HMI/unified-alarms.json.");
            return Text(log.ToString(), false);
        }

        // ------------------------------------------------------------------
        // diff / docs
        // ------------------------------------------------------------------
        JObject ProjectDiffTool(JObject a)
        {
            // The old cache is required; the new one falls back to the cache this server already
            // holds.
            var old = Analysis.TorvenexIndex.Open(Need(a, "old_cache"));
            var neu = string.IsNullOrWhiteSpace((string)a["new_cache"]) ? _index : Analysis.TorvenexIndex.Open((string)a["new_cache"]);
            if (neu == null) return Text("No new_cache given and this server has no cache loaded.", true);
            var changes = Analysis.ProjectDiff.Compare(old, neu, (string)a["filter"]);
            // An empty change list yields a fixed message; otherwise the rendered diff is wrapped
            // by Untrusted.
            var r = Text(changes.Count == 0 ? "No differences." : Untrusted(Analysis.ProjectDiff.Render(changes, old.Root, neu.Root)), false);
            // The added, removed and changed counts cover every change, but the list stops at 500
            // with 'truncated' set. For example, 620 changes give 500 entries and truncated true;
            // details are reported only as a count.
            return WithStructured(r, new JObject
            {
                ["old_cache"] = old.Root, ["new_cache"] = neu.Root,
                ["added"] = changes.Count(c => c.Kind == "added"), ["removed"] = changes.Count(c => c.Kind == "removed"), ["changed"] = changes.Count(c => c.Kind == "changed"),
                ["changes"] = new JArray(changes.Take(500).Select(c => (object)new JObject { ["id"] = c.Id, ["name"] = c.Name, ["type"] = c.Type, ["kind"] = c.Kind, ["details"] = c.Details.Count })),
                ["truncated"] = changes.Count > 500
            });
        }

        JObject ExportDocs(JObject a)
        {
            if (_index == null) return Text("No cache loaded.", true);
            var path = Path.GetFullPath(Need(a, "output_file"));
            // The parent directory is created first so every later write has a place to go.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var md = Analysis.DocExporter.Markdown(_index, (string)a["filter"], IsTrue(a["include_scl"]));
            // The extension picks the format: .md writes Markdown only, .pdf writes HTML beside
            // the target and then prints it, and any other extension writes HTML to the given
            // path.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".md")
            {
                // UTF8Encoding(false) writes the file without a byte order mark.
                File.WriteAllText(path, md, new System.Text.UTF8Encoding(false));
                // The size is characters divided by 1024 with integer division, so 1500 characters
                // reports 1 KB.
                return Text($"Wrote {path} ({md.Length / 1024} KB).", false);
            }
            var name = Analysis.DocExporter.ProjectName(_index);
            var html = Analysis.DocExporter.Html(md, name);
            // For report.pdf the intermediate HTML is report.html in the same folder.
            var htmlPath = ext == ".pdf" ? Path.ChangeExtension(path, ".html") : path;
            File.WriteAllText(htmlPath, html, new System.Text.UTF8Encoding(false));
            if (ext != ".pdf") return Text($"Wrote {htmlPath}.", false);

            var browser = FindBrowser();
            if (browser == null) return Text($"Wrote {htmlPath}. No Edge/Chrome found to render PDF — open it and Print → Save as PDF.", false);
            // The HTML is handed to the browser as a file URI, and the PDF target goes in the
            // --print-to-pdf switch.
            var psi = new System.Diagnostics.ProcessStartInfo(browser,
                WindowsArgv.Join(new[] { "--headless", "--disable-gpu", "--no-pdf-header-footer", "--print-to-pdf=" + path,
                    new Uri(htmlPath).AbsoluteUri }))
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
            // Waits up to 120000 ms, then kills the browser; any failure while killing is ignored.
            using (var p = System.Diagnostics.Process.Start(psi)) { if (!p.WaitForExit(120000)) try { p.Kill(); } catch { } }
            // Success is judged only by whether the PDF file exists after the browser exits.
            return Text(File.Exists(path) ? $"Wrote {path} (and {htmlPath})." : $"PDF rendering failed; HTML is at {htmlPath}.", !File.Exists(path));
        }

        /// <summary>
        /// Each of the three environment roots is checked for Edge and then Chrome, then the fixed
        /// Linux paths, and the first existing file wins; null means none was found.
        /// </summary>
        static string FindBrowser()
        {
            var cands = new List<string>();
            foreach (var pf in new[] { Environment.GetEnvironmentVariable("ProgramFiles(x86)"), Environment.GetEnvironmentVariable("ProgramFiles"), Environment.GetEnvironmentVariable("LOCALAPPDATA") })
                if (!string.IsNullOrEmpty(pf))
                {
                    cands.Add(Path.Combine(pf, "Microsoft", "Edge", "Application", "msedge.exe"));
                    cands.Add(Path.Combine(pf, "Google", "Chrome", "Application", "chrome.exe"));
                }
            // JALROLIN_BROWSER is checked last, so an installed Edge or Chrome always wins over it;
            // an unset variable becomes "" and is skipped by the empty check below.
            cands.AddRange(new[] { "/usr/bin/chromium", "/usr/bin/google-chrome", Environment.GetEnvironmentVariable("JALROLIN_BROWSER") ?? "" });
            return cands.FirstOrDefault(c => !string.IsNullOrEmpty(c) && File.Exists(c));
        }
    }
}
