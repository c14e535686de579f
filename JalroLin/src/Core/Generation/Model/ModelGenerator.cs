/*
 * Builds every output of a generation pass from an equipment model, a template set and an optional
 * previous lock, and returns them as a sorted path → text map in a Result rather than writing to
 * disk. Generate validates the model first, then plans the DB_HMI layout with PlanHmi against the
 * previous lock; any refusal at either point stops the pass before any file is produced. The HMI
 * plans feed the DB_HMI source, the FC call blocks, the HMI generator, the simulation specs, the
 * HMI manual and the new lock, so members and status bits appear in one consistent order
 * everywhere. Alarm numbers come from BuildAlarms, which reuses locked numbers and fills gaps with
 * spares. Line endings are normalized last, and every file is then hashed into generation.json.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Generation.Hmi;
using JalroLin.Core.Generation.Templates;

namespace JalroLin.Core.Generation.Model
{
    /// <summary>
    /// model/equipment.json + templates → every deliverable of the generation pass, as virtual files (path → text): equipment FB
    /// sources and instance DBs, the HMI interface DB (append-only, frozen names), I/O tag tables, alarms, the HMI files,
    /// simulation specs, manuals, the new lock and generation.json.
    /// Pure function of (model, templates, previous lock) — never reads or writes files itself.
    /// </summary>
    public static class ModelGenerator
    {
        /// <summary>
        /// Written as the "schema" value of the lock object that Generate builds.
        /// </summary>
        public const string LockSchema = "jalrolin.hmi-lock/1";

        /// <summary>
        /// Matches Identifier.Identifier references such as P101.Running. The lookbehind skips a
        /// first identifier preceded by a double quote, '#', a word character or a dot, so quoted
        /// DB paths, based literals and the tail of a longer dotted path are left untouched.
        /// </summary>
        private static readonly Regex RefRx = new Regex(@"(?<![""#\w.])([A-Za-z][A-Za-z0-9_]*)\.([A-Za-z][A-Za-z0-9_]*)\b");

        /// <summary>
        /// One DB_HMI struct member. Deprecated is set only when a deprecated instance carries a
        /// locked member forward, and it makes DB_HMI and the manual label that member as driving
        /// nothing.
        /// </summary>
        private sealed class HmiMember { public string Name, Type, Comment; public bool Deprecated; }
        /// <summary>
        /// Planned DB_HMI struct for one model instance: Members in declaration order, and Bits in
        /// StatusBits order, where a name's list index is its bit number.
        /// </summary>
        private sealed class HmiPlan { public ModelInstance I; public List<HmiMember> Members = new List<HmiMember>(); public List<string> Bits = new List<string>(); }

        /// <summary>
        /// Generate replaces a null Options with a default one: no previous lock, so nothing is
        /// frozen and alarm numbering starts at 1; batch "batch-001"; a null model hash; and the
        /// current UTC time.
        /// </summary>
        public sealed class Options
        {
            public JObject PreviousLock;     // model/hmi-interface.lock.json contents; the append-only HMI guard anchor
            public string Batch = "batch-001"; // recorded in generation.json
            public string ModelText;         // model/equipment.json as read; its SHA-256 is recorded in generation.json
            public DateTime? Now;            // generation time for generation.json (fixed in tests)
        }

        public sealed class Result
        {
            /// <summary>
            /// Ordinal-sorted, so the numeric prefixes on block file names decide the enumeration
            /// order, including the order of generation.json's file list.
            /// </summary>
            public SortedDictionary<string, string> Files = new SortedDictionary<string, string>(StringComparer.Ordinal); // path → text
            /// <summary>
            /// Any entry here makes Ok false. Generate returns early on validation or HMI planning
            /// problems, but alarm generator problems are added without stopping the rest of the
            /// pass.
            /// </summary>
            public List<string> Problems = new List<string>();
            public List<string> Warnings = new List<string>();
            /// <summary>
            /// Holds what to confirm, where the expectation comes from, and which instance tags it
            /// concerns. Entries with identical What text are collapsed to the first one near the
            /// end of Generate.
            /// </summary>
            public List<(string What, string Basis, string Subject)> Assumptions = new List<(string, string, string)>();
            /// <summary>
            /// Block names in the order their files were emitted; copied into generation.json.
            /// </summary>
            public List<string> Blocks = new List<string>();        // object names
            /// <summary>
            /// Also written as hmi-interface.lock.json. PlanHmi and BuildAlarms read these same
            /// keys back from Options.PreviousLock on the next pass.
            /// </summary>
            public JObject Lock;                                    // the hmi-interface lock it planned
            public bool Ok => Problems.Count == 0;
        }

        /// <summary>
        /// One instance of every builtin template, each in the "Selftest" area.
        /// </summary>
        public static EquipmentModel AllBuiltinsModel()
        {
            // Templates are taken in ordinal Id order, so each gets a stable tag: the first
            // becomes ST01 and the tenth ST10, and past 99 the format widens to ST100.
            var d = TemplateLibrary.Builtin;
            var eq = new JArray();
            var n = 1;
            foreach (var t in d.Values.OrderBy(x => x.Id, StringComparer.Ordinal))
                eq.Add(new JObject { ["tag"] = string.Format("ST{0:00}", n++), ["template"] = t.Id, ["area"] = "Selftest", ["description"] = "selftest " + t.Id });
            return EquipmentModel.Parse(new JObject
            {
                ["schema"] = "jalrolin.equipment/1", ["plc"] = "PLC_1", ["cpu_family"] = "S7-1500", ["tia_version"] = "V19", ["cultures"] = new JArray("en-US"),
                ["areas"] = new JArray(new JObject { ["id"] = "Selftest", ["name"] = "Selftest" }), ["equipment"] = eq,
            });
        }

        /// <summary>
        /// Step order matters here. Validation and HMI planning run before any file is written.
        /// Alarms are generated before the HMI step, because HmiGenerator reads
        /// HMI/unified-alarms.json from the files produced so far. Hashing runs after line-ending
        /// normalization.
        /// </summary>
        public static Result Generate(EquipmentModel m, IReadOnlyDictionary<string, EquipmentTemplate> templates, Options o = null)
        {
            o = o ?? new Options();
            var res = new Result();
            // Each model issue is split by severity: errors go to Problems and the rest to
            // Warnings, both prefixed with where the issue was found.
            foreach (var p in m.Validate(templates)) (p.IsError ? res.Problems : res.Warnings).Add(p.Where + ": " + p.Message);
            // Returns with no files at all when validation fails, so callers must check Ok before
            // using Files or Lock.
            if (!res.Ok) return res;
            // Deprecated instances are dropped from everything that drives the PLC. They remain
            // only in the HMI plans and what is built from them, plus the deprecated line of the
            // equipment list.
            var live = m.Instances.Where(i => !i.Deprecated).ToList();
            // Planning covers every instance that has a template, deprecated or not, so the frozen
            // members of a deprecated instance stay in DB_HMI. A REFUSED problem ends the pass
            // here.
            var plans = PlanHmi(m, o.PreviousLock, res);
            if (!res.Ok) return res;

            // ------------------------------------------------------------------- templates (one per template id, ordered by FB name)
            foreach (var t in live.Select(i => i.T).GroupBy(t => t.Id).Select(g => g.First()).OrderBy(t => t.Fb, StringComparer.Ordinal))
            {
                // A template's UDT gets prefix 05 and its FB prefix 10, so types sort ahead of
                // FBs. Each template id is emitted once, however many instances use it.
                if (t.UdtSource != null) { res.Files["05_" + t.Udt + ".scl"] = t.UdtSource; res.Blocks.Add(t.Udt); }
                res.Files["10_" + t.Fb + ".scl"] = t.FbSource;
                res.Blocks.Add(t.Fb);
            }

            // ------------------------------------------------------------------- instance DBs — S7_Optimized_Access:='TRUE'
            foreach (var i in live)
            {
                // The instance DB name comes from EquipmentModel.InstanceDb. The same name appears
                // in call blocks, alarm triggers, translated interlocks and simulation paths.
                var idb = EquipmentModel.InstanceDb(i);
                var b = new StringBuilder();
                b.Append($"DATA_BLOCK \"{idb}\"\n{{ S7_Optimized_Access := 'TRUE' }}\nVERSION : 1.0\n");
                // NON_RETAIN is written unless the FB source contains the text "VAR RETAIN". A
                // null FB source counts as having none.
                if (!(i.T.FbSource ?? "").Contains("VAR RETAIN")) b.Append("NON_RETAIN\n");
                b.Append($"\"{i.T.Fb}\"\n\nBEGIN\n");
                // Start values come from the instance's table, steps and requests parameters, one
                // assignment per line.
                foreach (var sv in StartValues(i)) b.Append("   ").Append(sv).Append('\n');
                b.Append("END_DATA_BLOCK\n");
                res.Files["30_" + idb + ".scl"] = b.ToString();
                res.Blocks.Add(idb);
            }

            // ------------------------------------------------------------------- HMI interface DB "DB_HMI" — VAR only, members never reordered/renamed/retyped
            var db = new StringBuilder();
            // DB_HMI is emitted on every successful pass, even with no planned instances, and
            // carries no start values.
            db.Append("DATA_BLOCK \"DB_HMI\"\n{ S7_Optimized_Access := 'TRUE' }\nVERSION : 1.0\nNON_RETAIN\n");
            db.Append("//HMI command/status interface. EVERY EXISTING MEMBER NAME AND STATUS BIT IS FROZEN: panel tags address them by\n");
            db.Append("//symbolic path (knowledge/patterns/hmi-interface-db-frozen-names.md). Additive only; regenerate from the model.\n");
            db.Append("   VAR\n");
            foreach (var p in plans)
            {
                // The description falls back to the template title, then to the template id. Esc
                // flattens line breaks so the text stays inside the single-line comment.
                db.Append($"      {p.I.Tag} : Struct   // {Esc(p.I.Description ?? p.I.T?.Title ?? p.I.Template)} ({p.I.Template})" + (p.I.Deprecated ? " — deprecated, drives nothing" : "") + "\n");
                // Members come out in plan order: locked members first, then new ones. A
                // deprecated member gets a fixed comment instead of its own.
                foreach (var mb in p.Members) db.Append($"         {mb.Name} : {mb.Type};" + (mb.Deprecated ? "   // deprecated, drives nothing" : string.IsNullOrEmpty(mb.Comment) ? "" : $"   // {Esc(mb.Comment)}") + "\n");
                // StatusBits is declared only when the plan has bits. Its comment pairs each index
                // with its status name, e.g. "0 Running, 1 Fault".
                if (p.Bits.Count > 0) db.Append($"         StatusBits : DWord;   // " + string.Join(", ", p.Bits.Select((b, k) => $"{k} {b}")) + "\n");
                db.Append("      END_STRUCT;\n");
            }
            db.Append("   END_VAR\n\nBEGIN\nEND_DATA_BLOCK\n");
            res.Files["20_DB_HMI.scl"] = db.ToString();
            res.Blocks.Add("DB_HMI");

            // ------------------------------------------------------------------- Equipment sequencing FC (cyclic-interrupt instances are emitted into their own FC)
            var cyclic = live.Where(i => i.T.Requires.Contains("PID_Compact")).ToList();
            var comms = live.Where(i => i.T.Category == "comms" && !cyclic.Contains(i)).ToList();
            // OrderBy is stable, so "system" instances move to the front while each group keeps
            // the model's order.
            var equipment = live.Where(i => !cyclic.Contains(i) && !comms.Contains(i)).OrderBy(i => i.T.Category == "system" ? 0 : 1).ToList();
            // An FC is emitted only when its list is non-empty, so a model without controllers
            // gets no FC_CyclicControl file or block.
            if (equipment.Count > 0) { res.Files["40_FC_Equipment.scl"] = Fc("FC_Equipment", "Equipment and system instances; call from OB1.", equipment); res.Blocks.Add("FC_Equipment"); }
            if (comms.Count > 0) { res.Files["41_FC_Comms.scl"] = Fc("FC_Comms", "Communication instances; call from OB1.", comms); res.Blocks.Add("FC_Comms"); }
            if (cyclic.Count > 0)
            {
                res.Files["42_FC_CyclicControl.scl"] = Fc("FC_CyclicControl", "Closed-loop controllers; call from a cyclic interrupt OB (e.g. OB30), never from OB1.", cyclic);
                res.Blocks.Add("FC_CyclicControl");
                // Nothing here creates the interrupt OB or its call, so that step is recorded as
                // an assumption naming the controller tags.
                res.Assumptions.Add(($"FC \"FC_CyclicControl\" is called from a cyclic interrupt OB (e.g. OB30 at 100 ms) — create the OB and the call, confirm the cycle time",
                    "PID_Compact needs a constant sample time (pid_loop template)", string.Join(", ", cyclic.Select(c => c.Tag))));
            }

            // ------------------------------------------------------------------- I/O tag tables — one table per area, wired signals only
            var allRows = new List<IoRow>();
            // One table per area name; instances whose areas share a name share a table.
            foreach (var area in live.GroupBy(i => m.AreaOf(i).Name))
            {
                var name = area.Key + " IO";
                // Line is a running 1-based number over all tables. allRows holds earlier areas'
                // rows and io.Count this area's, so if the first area yields 3 rows, the next
                // area's rows start at 4.
                var io = new List<IoRow>();
                // Only signals whose role has a non-blank address literal become rows. The address
                // is re-rendered through IoAddress.Parse, so tables carry the parser's form of the
                // literal, not the authored text.
                foreach (var i in area)
                    foreach (var s in i.T.Signals)
                        if (i.Io.TryGetValue(s.Role, out var lit) && !string.IsNullOrWhiteSpace(lit))
                            io.Add(new IoRow { Name = TagName(i, s), Address = IoAddress.Parse(lit).ToString(), DataType = s.Type, Comment = (i.Tag + " " + s.Comment).Trim(), Table = name, Line = allRows.Count + io.Count + 1 });
                // An area with no wired signals produces no table file and adds no rows.
                if (io.Count == 0) continue;
                allRows.AddRange(io);
                res.Files["TagTables/" + name + ".xml"] = SimaticMlWriter.PlcTagTable(name, io, m.TiaVersion, m.Cultures);
            }

            // ------------------------------------------------------------------- alarms: numbers survive regeneration; removed/disabled ones leave spares
            var alarms = BuildAlarms(m, live, o.PreviousLock, res, out var alarmLock);
            if (alarms.Count > 0)
            {
                // The generator's problems become model problems under an "alarms:" prefix, and
                // its files are merged into the map, overwriting any same path.
                var alarmGen = AlarmGenerator.Generate(alarms.Select(a => a.Alarm).ToList(), m.Cultures, m.AlarmClasses, "AlarmWord", 1);
                foreach (var p in alarmGen.Problems) res.Problems.Add("alarms: " + p);
                foreach (var f in alarmGen.Files) res.Files[f.Key] = f.Value;
                res.Blocks.Add("DB_Alarms");
                res.Blocks.Add("FC_Alarms");
            }

            // ------------------------------------------------------------------- HMI plan
            JObject unified = null;
            // This file exists only if the alarm generator produced it, so the HMI generator
            // receives null when no alarms are exported.
            if (res.Files.TryGetValue("HMI/unified-alarms.json", out var unifiedText)) unified = JObject.Parse(unifiedText);
            // Each instance's members are handed over in plan order, with a StatusBits DWord
            // appended when bits exist, matching the DB_HMI declaration. The HMI generator writes
            // its own files and warnings into the result.
            HmiGenerator.Generate(m, plans.Select(p => new HmiGenerator.Instance
            {
                I = p.I,
                Members = p.Members.Select(x => new HmiGenerator.Member { Name = x.Name, Type = x.Type }).Concat(p.Bits.Count > 0 ? new[] { new HmiGenerator.Member { Name = "StatusBits", Type = "DWord" } } : Array.Empty<HmiGenerator.Member>()).ToList(),
            }).ToList(), unified, res.Files, res.Warnings);

            // ------------------------------------------------------------------- simulation specs
            foreach (var i in live.Where(x => x.T.Tests.Count > 0))
                res.Files["tests/" + i.Tag + ".json"] = SimSpec(i, plans.First(p => ReferenceEquals(p.I, i))).ToString(Formatting.Indented) + "\n";

            // ------------------------------------------------------------------- assumptions / class notes
            foreach (var i in live)
            {
                // Template assumptions get their {tag} and {description} placeholders filled, and
                // cite the template id and version as their basis.
                foreach (var a in i.T.Assumptions) res.Assumptions.Add(((Fill(a, i)), $"template {i.T.Id} v{i.T.Version}", i.Tag));
                // a declared standard carries the template's compliance notes to every instance
                foreach (var note in i.T.ComplianceNotes) res.Assumptions.Add(($"{i.Tag}" + (m.Standard != null ? $" [{m.Standard}]" : "") + ": " + note, $"template {i.T.Id} class note — an expectation to confirm, not a class approval", i.Tag));
            }
            // Keeps the first entry for each What text, so identical text coming from several
            // instances or templates is listed once, under the first subject.
            res.Assumptions = res.Assumptions.GroupBy(a => a.Item1).Select(g => g.First()).ToList();

            // ------------------------------------------------------------------- manuals
            res.Files["docs/equipment-list.md"] = DocEquipment(m, live);
            res.Files["docs/io-list.md"] = DocIo(allRows);
            res.Files["docs/alarm-list.md"] = DocAlarms(m, alarms);
            res.Files["docs/hmi-interface.md"] = DocHmi(plans);

            // ------------------------------------------------------------------- the lock
            var lockJson = new JObject { ["schema"] = LockSchema, ["db"] = "DB_HMI", ["instances"] = new JObject(), ["alarms"] = alarmLock };
            foreach (var p in plans) lockJson["instances"][p.I.Tag] = new JObject { ["template"] = p.I.Template, ["members"] = new JArray(p.Members.Select(x => new JArray(x.Name, x.Type))), ["status_bits"] = new JArray(p.Bits) };
            res.Lock = lockJson;
            res.Files["hmi-interface.lock.json"] = lockJson.ToString(Formatting.Indented) + "\n";

            // ------------------------------------------------------------------- line endings: LF in every file except the .csv ones
            foreach (var k in res.Files.Keys.Where(k => !k.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)).ToList()) res.Files[k] = res.Files[k].Replace("\r\n", "\n");

            // ------------------------------------------------------------------- generation.json — every deliverable's version
            res.Files["generation.json"] = new JObject
            {
                ["schema"] = "jalrolin.generation/1",
                ["batch"] = o.Batch,
                ["generated"] = (o.Now ?? DateTime.UtcNow).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["model_hash"] = o.ModelText == null ? null : Sha256(o.ModelText.Replace("\r\n", "\n")),
                ["plc"] = m.Plc, ["cpu_family"] = m.CpuFamily, ["tia_version"] = m.TiaVersion,
                ["templates"] = new JObject(live.Select(i => i.T).GroupBy(t => t.Id).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => new JProperty(g.Key, new JObject { ["version"] = g.First().Version, ["origin"] = g.First().Origin }))),
                ["blocks"] = new JArray(res.Blocks),
                ["warnings"] = new JArray(res.Warnings),
                ["files"] = new JArray(res.Files.Select(f => new JObject { ["path"] = f.Key, ["sha256"] = Sha256(f.Value) })),
            }.ToString(Formatting.Indented) + "\n";

            // generation.json is stored after the file list is hashed, so it has no entry of its
            // own. Its model hash is taken over LF-normalized text, so the same model hashes alike
            // whatever its line endings.
            return res;

            // ================================================================= FC sequencing blocks

            string Fc(string name, string comment, IEnumerable<ModelInstance> list)
            {
                var b = new StringBuilder();
                // Each FC carries a regenerate-instead-of-editing note and one REGION per
                // instance, in the list's order.
                b.Append($"FUNCTION \"{name}\" : Void\n{{ S7_Optimized_Access := 'TRUE' }}\nVERSION : 1.0\n//{comment} Generated by JalroLin from model/equipment.json — regenerate instead of editing.\nBEGIN\n");
                // Each instance's plan is looked up by reference, so its status-bit writes follow
                // the same bit order as DB_HMI.
                foreach (var i in list) b.Append(CallBlock(m, i, plans.First(p => ReferenceEquals(p.I, i))));
                b.Append("END_FUNCTION\n");
                return b.ToString();
            }
        }

        // ================================================================= HMI member/status-bit plan (frozen names; append-only)

        private static List<HmiPlan> PlanHmi(EquipmentModel m, JObject prevLock, Result res)
        {
            var plans = new List<HmiPlan>();
            // A missing lock, or one without "instances", freezes nothing.
            var locked = (prevLock?["instances"] as JObject) ?? new JObject();
            // Every locked tag must still exist in the model. Removing one is refused, and the
            // message says to keep it as deprecated instead.
            foreach (var pr in locked.Properties())
                if (m.Find(pr.Name) == null) res.Problems.Add($"REFUSED: {pr.Name} was removed from the model but DB_HMI.{pr.Name} is a frozen HMI interface — keep it with \"deprecated\": true (members stay, drive nothing)");
            // Instances without a resolved template get no plan, so they appear in neither DB_HMI
            // nor the lock.
            foreach (var i in m.Instances.Where(x => x.T != null))
            {
                var plan = new HmiPlan { I = i };
                // Candidate members are the template's commands, then its statuses. A name already
                // taken keeps its first definition, so a status that shares a command's name is
                // dropped.
                var all = new List<HmiMember>();
                foreach (var c in i.T.Commands)
                    if (!all.Any(w => w.Name == c.Name)) all.Add(new HmiMember { Name = c.Name, Type = c.Type, Comment = c.Comment });
                foreach (var s in i.T.Statuses)
                    if (!all.Any(w => w.Name == s.Name)) all.Add(new HmiMember { Name = s.Name, Type = s.Type, Comment = s.Comment });
                // Every Bool status is a status-bit candidate, in template order.
                var curBits = i.T.Statuses.Where(s => s.Type == "Bool").Select(s => s.Name).ToList();

                // Without a lock entry the instance is planned fresh: every candidate member, then
                // every Bool status, in template order.
                if (locked[i.Tag] is JObject prev)
                {
                    // existing members keep name AND type, in the locked order — new ones append
                    foreach (JArray e in (prev["members"] as JArray ?? new JArray()))
                    {
                        var name = (string)e[0]; var type = (string)e[1];
                        // When the name and type still match, the template's current definition is
                        // reused, so the member keeps its locked position but takes the current
                        // comment.
                        var cur = all.FirstOrDefault(x => x.Name == name);
                        // For a deprecated instance, each locked member is copied exactly as
                        // locked, without consulting the template.
                        if (i.Deprecated) { plan.Members.Add(new HmiMember { Name = name, Type = type, Deprecated = true }); continue; }
                        if (cur == null) { res.Problems.Add($"REFUSED: DB_HMI.{i.Tag}.{name} ({type}) is frozen but template {i.Template} no longer has it — keep a template that provides it, or edit model/hmi-interface.lock.json deliberately after re-pointing every panel tag"); continue; }
                        // The type comparison ignores case, so "bool" and "Bool" count as the same
                        // type. A real type change is refused and the member is not added.
                        if (!string.Equals(cur.Type, type, StringComparison.OrdinalIgnoreCase)) res.Problems.Add($"REFUSED: DB_HMI.{i.Tag}.{name} would change type {type} → {cur.Type}");
                        else plan.Members.Add(cur);
                    }
                    // status bits: existing bits keep their index; new Bool statuses append (≤32 per DWord)
                    var prevBits = (prev["status_bits"] as JArray ?? new JArray()).Select(b => (string)b).ToList();
                    // Locked bits are re-added even when refused, so indices never shift. Example:
                    // locked [Running, Fault] with template Bool statuses [Fault, Ready, Running]
                    // gives Running 0, Fault 1, and Ready appended as 2.
                    foreach (var b in prevBits)
                    {
                        // For a live instance, a locked bit whose status the template no longer
                        // declares is refused, and the message reports the bit's index.
                        if (!i.Deprecated && !curBits.Contains(b)) res.Problems.Add($"REFUSED: status bit {prevBits.IndexOf(b)} of DB_HMI.{i.Tag}.StatusBits ({b}) is frozen but no longer provided");
                        plan.Bits.Add(b);
                    }
                }
                // Only live instances gain new members and bits. A deprecated instance keeps its
                // locked layout, and one that was never locked plans an empty struct.
                if (!i.Deprecated)
                {
                    foreach (var mb in all) if (!plan.Members.Any(x => x.Name == mb.Name)) plan.Members.Add(mb);
                    foreach (var b in curBits) if (!plan.Bits.Contains(b)) plan.Bits.Add(b);
                }
                // The count includes locked and appended bits together, so a 33rd bit is refused.
                if (plan.Bits.Count > 32) res.Problems.Add(i.Tag + ": more than 32 status bits");
                plans.Add(plan);
            }
            return plans;
        }

        /// <summary>Tag name of a wired signal: {Dir}_{tag}_{suffix}.</summary>
        private static string TagName(ModelInstance i, TemplateSignal s) => $"{s.Dir}_{i.Tag}_{s.TagSuffix}";

        /// <summary>An authored interlock expression, references translated to instance-DB symbolic paths (bool members only).</summary>
        public static string Translate(EquipmentModel m, string expr) => RefRx.Replace(expr ?? "", mm =>
        {
            // The first group must be a model tag and the second a member that ResolveMember
            // accepts. If either lookup fails, the matched text is returned unchanged, so an
            // unknown reference reaches the SCL as written.
            var i = m.Find(mm.Groups[1].Value);
            var member = i == null ? null : EquipmentModel.ResolveMember(i, mm.Groups[2].Value);
            return member != null ? "\"" + EquipmentModel.InstanceDb(i) + "\"." + member : mm.Value;
        });

        /// <summary>
        /// Renders a parameter's JSON value as an SCL literal, using the template's declared type
        /// to decide integer versus real form.
        /// </summary>
        private static string Lit(EquipmentModel m, JToken v, string type)
        {
            switch (v.Type)
            {
                case JTokenType.Boolean: return (bool)v ? "TRUE" : "FALSE";
                // Integers assigned to Real or LReal get ".0" so that SCL reads a real literal: 5
                // becomes "5.0" for a Real and "5" for an Int.
                case JTokenType.Integer: return type == "Real" || type == "LReal" ? ((long)v).ToString(CultureInfo.InvariantCulture) + ".0" : ((long)v).ToString(CultureInfo.InvariantCulture);
                case JTokenType.Float:
                    // Round-trip formatting keeps full precision, and ".0" is added when there is
                    // neither a point nor an exponent: 3.0 renders as "3.0" and 1e20 as "1E+20".
                    var d = ((double)v).ToString("R", CultureInfo.InvariantCulture); return (d.Contains(".") || d.Contains("E")) ? d : d + ".0";
                default: return Translate(m, (string)v);   // authored SCL expression (names, // comments, 2#…)
            }
        }

        /// <summary>Real literal for SCL: always carries a decimal point or an exponent.</summary>
        internal static string RealLiteral(double d) { var s = d.ToString("R", CultureInfo.InvariantCulture); return (s.Contains(".") || s.Contains("E")) ? s : s + ".0"; }

        /// <summary>
        /// Lazily yields the start-value assignments for the instance DB from three optional
        /// parameters. An instance with none of them yields nothing, leaving an empty BEGIN
        /// section.
        /// </summary>
        private static IEnumerable<string> StartValues(ModelInstance i)
        {
            // A "table" parameter is a list of [level, volume] pairs written to zero-based arrays:
            // [[0,0],[1.5,120]] gives Points := 2; LevelTable[0] := 0.0; VolumeTable[0] := 0.0;
            // LevelTable[1] := 1.5; VolumeTable[1] := 120.0.
            if (i.Params["table"] is JArray tab)
            {
                yield return $"Points := {tab.Count};";
                for (var k = 0; k < tab.Count; k++) { yield return $"LevelTable[{k}] := {RealLiteral((double)tab[k][0])};"; yield return $"VolumeTable[{k}] := {RealLiteral((double)tab[k][1])};"; }
            }
            // Step timeouts are copied as authored text, not converted. A step with an empty or
            // missing timeout gets no line, and its index is skipped.
            if (i.Params["steps"] is JArray steps)
                for (var k = 0; k < steps.Count; k++) { var t = (string)steps[k]?["timeout"]; if (!string.IsNullOrEmpty(t)) yield return $"Timeout[{k}] := {t};"; }
            // The instance's own Requests take precedence over a "requests" parameter. Every
            // request is enabled, Slave is written only when given, and Mode, Address and Length
            // default to 0, 40001 and 1.
            if ((i.Requests ?? i.Params["requests"]) is JArray reqs)
                for (var k = 0; k < reqs.Count; k++)
                {
                    var r = reqs[k]; yield return $"Request[{k}].Enable := TRUE;";
                    if (r["slave"] != null) yield return $"Request[{k}].Slave := {(int)r["slave"]};";
                    yield return $"Request[{k}].Mode := {(int?)r["mode"] ?? 0};";
                    yield return $"Request[{k}].Address := {(long?)r["address"] ?? 40001};";
                    yield return $"Request[{k}].Length := {(int?)r["length"] ?? 1};";
                }
        }

        /// <summary>
        /// Builds one REGION that calls the instance DB with all its bindings, then copies its
        /// results into DB_HMI.
        /// </summary>
        private static string CallBlock(EquipmentModel m, ModelInstance i, HmiPlan plan)
        {
            var lines = new StringBuilder();
            lines.Append($"    REGION {i.Tag} — {Esc(i.Description ?? i.T.Title)} ({i.T.Id})\n");
            // A deprecated instance gets only an empty statement and a note; nothing is called.
            if (i.Deprecated) { lines.Append("        ; // deprecated: kept in DB_HMI only\n    END_REGION\n\n"); return lines.ToString(); }
            var idb = EquipmentModel.InstanceDb(i);
            var args = new List<string>();
            // command bindings, wired inputs, interlocks and parameters
            foreach (var c in i.T.Commands) args.Add($"{c.Param} := \"DB_HMI\".{i.Tag}.{c.Name}");
            // Only wired inputs are bound. An input with no address is left unassigned in the
            // call.
            foreach (var s in i.T.Signals.Where(s => s.Dir == 'I'))
                if (i.Io.TryGetValue(s.Role, out var lit) && !string.IsNullOrWhiteSpace(lit))
                    args.Add($"{s.Param} := \"{TagName(i, s)}\"");
            // Interlocks are bound only when the template names an interlock input. With several,
            // each translated expression is parenthesised and the results are joined by AND, e.g.
            // (a) AND (b); a single interlock is used bare.
            if (i.T.Interlock != null && i.Interlocks.Count > 0)
                args.Add($"{i.T.Interlock} := " + string.Join(" AND ", i.Interlocks.Select(x => i.Interlocks.Count > 1 ? "(" + Translate(m, x) + ")" : Translate(m, x))));
            // Model parameters are matched to template parameters ignoring case and emitted with
            // the template's spelling. A model parameter the template does not declare is not
            // passed.
            foreach (var prm in i.Params.Properties())
            {
                var tp = i.T.Parameters.FirstOrDefault(x => x.Name.Equals(prm.Name, StringComparison.OrdinalIgnoreCase));
                if (tp != null) args.Add(tp.Name + " := " + Lit(m, prm.Value, tp.Type));
            }
            // Outputs use "=>", so the call writes the FB output to the wired output tag.
            foreach (var s in i.T.Signals.Where(s => s.Dir == 'Q'))
                if (i.Io.TryGetValue(s.Role, out var lit) && !string.IsNullOrWhiteSpace(lit))
                    args.Add($"{s.Param} => \"{TagName(i, s)}\"");
            // Arguments appear in a fixed order: commands, inputs, interlock, parameters, outputs.
            lines.Append($"        \"{idb}\"(" + string.Join(",\n            ", args) + ");\n");
            // pulse commands the PLC clears after handling
            foreach (var c in i.T.Commands.Where(c => c.Pulse)) lines.Append($"        \"DB_HMI\".{i.Tag}.{c.Name} := FALSE;   // pulse command\n");
            // statuses to the HMI block; status bits (≤32 Bool statuses, plan order)
            foreach (var s in i.T.Statuses) lines.Append($"        \"DB_HMI\".{i.Tag}.{s.Name} := \"{idb}\".{s.Param};\n");
            // Bit k of StatusBits follows plan.Bits[k], so indices match the lock. A planned bit
            // with no matching status is driven FALSE.
            for (var k = 0; k < plan.Bits.Count; k++)
            {
                var s = i.T.Statuses.FirstOrDefault(x => x.Name == plan.Bits[k]);
                lines.Append($"        \"DB_HMI\".{i.Tag}.StatusBits.%X{k} := {(s == null ? "FALSE" : "\"" + idb + "\"." + s.Param)};\n");
            }
            lines.Append("    END_REGION\n\n");
            return lines.ToString();
        }

        /// <summary>
        /// Replaces the {tag} and {description} placeholders. A missing description falls back to
        /// the tag, and null text yields an empty string.
        /// </summary>
        private static string Fill(string text, ModelInstance i) => (text ?? "").Replace("{tag}", i.Tag).Replace("{description}", i.Description ?? i.Tag);

        /// <summary>
        /// Returns the alarms to export in number order, and through alarmLock the name → number
        /// map to store.
        /// </summary>
        private static List<(AlarmGenerator.Alarm Alarm, ModelInstance Inst, TemplateAlarm Ta, string Priority)> BuildAlarms(EquipmentModel m, List<ModelInstance> live, JObject prevLock, Result res, out JObject alarmLock)
        {
            var rows = new List<(AlarmGenerator.Alarm, ModelInstance, TemplateAlarm, string)>();
            var numbers = new Dictionary<string, int>(StringComparer.Ordinal);
            // Locked numbers are loaded first. New alarms are numbered from one above the highest
            // locked number, or from 1 with no lock, so freed numbers are never reused.
            foreach (var p in (prevLock?["alarms"] as JObject) ?? new JObject()) numbers[p.Key] = (int)p.Value;
            var top = numbers.Count == 0 ? 1 : numbers.Values.Max() + 1;
            foreach (var i in live)
                foreach (var ta in i.T.Alarms)
                {
                    // The override is looked up by exact alarm id first, then by a
                    // case-insensitive match.
                    var ov = (i.AlarmOverrides[ta.Id] as JObject) ?? i.AlarmOverrides.Properties().FirstOrDefault(x => x.Name.Equals(ta.Id, StringComparison.OrdinalIgnoreCase))?.Value as JObject;
                    if ((bool?)ov?["disabled"] == true) continue;                   // disabled: no alarm; a locked number stays reserved
                    var name = i.Tag + "_" + ta.Id;
                    // The map is only ever added to, so a number stays assigned after its alarm is
                    // disabled or its instance removed.
                    if (!numbers.TryGetValue(name, out var no)) { no = top++; numbers[name] = no; }
                    // The trigger is the template's trigger member prefixed with the instance DB
                    // path. An override may replace the class and the priority.
                    var rec = new AlarmGenerator.Alarm
                    {
                        Name = name, Number = no, Class = (string)ov?["class"] ?? ta.Class, Trigger = "\"" + EquipmentModel.InstanceDb(i) + "\"." + ta.Trigger, Origin = i.Tag + " (" + i.T.Id + ")",
                    };
                    var textOv = ov?["text"] as JObject;
                    foreach (var c in m.Cultures)
                    {
                        // Text precedence per culture: override text, then template text for that
                        // culture, then template en-US text, then any template text.
                        var raw = (string)textOv?[c] ?? (ta.Text.TryGetValue(c, out var cultureText) ? cultureText : ta.Text.TryGetValue("en-US", out var englishText) ? englishText : ta.Text.Values.FirstOrDefault());
                        rec.Text[c] = Fill(raw, i);
                    }
                    rows.Add((rec, i, ta, (string)ov?["priority"] ?? ta.Priority));
                }
            // every number from 1 to the highest is exported; a gap becomes a spare alarm
            var byNumber = rows.ToDictionary(r => r.Item1.Number.Value, r => r);
            var exported = new List<(AlarmGenerator.Alarm Alarm, ModelInstance Inst, TemplateAlarm Ta, string Priority)>();
            var highest = numbers.Count == 0 ? 0 : numbers.Values.Max();
            // Every number from 1 to the highest ever assigned is exported, and nothing at all
            // when no alarm is active. Example: lock {P1_Fault: 1, P1_Trip: 2, P2_Fault: 3} with
            // P1_Trip disabled exports P1_Fault as 1, Spare_2, and P2_Fault as 3.
            for (var number = 1; number <= highest && rows.Count > 0; number++)
            {
                // A spare takes the first alarm class or "Errors", trigger FALSE and priority low.
                // It has no instance and no template alarm, which is how the alarm manual
                // recognises it.
                if (byNumber.TryGetValue(number, out var kept)) exported.Add(kept);
                else { var spare = new AlarmGenerator.Alarm { Name = $"Spare_{number}", Number = number, Class = m.AlarmClasses.FirstOrDefault() ?? "Errors", Trigger = "FALSE", Origin = "spare (removed/disabled alarm keeps its number)" }; foreach (var c in m.Cultures) spare.Text[c] = $"Spare {number}"; exported.Add((spare, null, null, "low")); }
            }
            // The lock keeps every number seen, including disabled and removed ones, ordered by
            // number. It is produced even when no alarm is exported.
            alarmLock = new JObject(numbers.OrderBy(x => x.Value).Select(x => new JProperty(x.Key, x.Value)));
            return exported;
        }

        // ================================================================= simulation spec

        private static JObject SimSpec(ModelInstance i, HmiPlan plan)
        {
            var idb = EquipmentModel.InstanceDb(i);
            // {idb}.X → HMI member, I/O tag or instance-DB path
            string Map(string key)
            {
                // Keys not of the form "{idb}.X" pass through unchanged.
                if (!key.StartsWith("{idb}.", StringComparison.Ordinal)) return key;
                var name = key.Substring(6);
                // A command parameter maps to its DB_HMI member, because the call block feeds that
                // member into the parameter. A wired signal maps to its I/O tag, and anything else
                // to the instance DB path.
                var p = i.T.Commands.FirstOrDefault(x => x.Param.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (p != null) return "\"DB_HMI\"." + i.Tag + "." + p.Name;
                var s = i.T.Signals.FirstOrDefault(x => x.Param.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (s != null && i.Io.TryGetValue(s.Role, out var lit) && !string.IsNullOrWhiteSpace(lit)) return TagName(i, s);
                return "\"" + idb + "\"." + name;
            }
            var cases = new JArray();
            // Each template test becomes one case named "{tag}: {test name}" with mapped set and
            // expect keys, and wait_ms defaults to 200.
            foreach (JObject t in i.T.Tests)
            {
                var c = new JObject { ["name"] = i.Tag + ": " + (string)t["name"] };
                var set = new JObject();
                var expect = new JObject();
                var touchesInput = false;
                foreach (var p in ((t["set"] as JObject) ?? new JObject()).Properties())
                {
                    // a set key naming a parameter or the wired interlock is overwritten by the Equipment FC on every run
                    var member = p.Name.StartsWith("{idb}.") ? p.Name.Substring(6) : null;
                    // A set key naming a parameter the model sets, or naming the interlock input
                    // when interlocks are bound, marks the case with a note.
                    if (member != null && (i.Params.Properties().Any(x => x.Name.Equals(member, StringComparison.OrdinalIgnoreCase)) || (member == i.T.Interlock && i.Interlocks.Count > 0))) touchesInput = true;
                    set[Map(p.Name)] = p.Value;
                }
                foreach (var p in ((t["expect"] as JObject) ?? new JObject()).Properties()) expect[Map(p.Name)] = p.Value;
                c["set"] = set; c["wait_ms"] = t["wait_ms"] ?? 200; c["expect"] = expect;
                if (touchesInput) c["note"] = "sets an input the Equipment FC wires from the model — run against a bare instance (selftest step 17)";
                cases.Add(c);
            }
            // Defaults give every case a 200 ms wait and a 0.01 tolerance.
            return new JObject { ["defaults"] = new JObject { ["wait_ms"] = 200, ["tolerance"] = 0.01 }, ["cases"] = cases };
        }

        // ================================================================= manuals

        private static string DocEquipment(EquipmentModel m, List<ModelInstance> live)
        {
            // The header names the PLC, CPU family and TIA version. There is one row per live
            // instance, then a line listing deprecated tags when there are any.
            var b = new StringBuilder($"# Equipment list — {m.Plc} ({m.CpuFamily}, TIA Portal {m.TiaVersion})\n\n| Tag | Area | Description | Template | FB / instance DB | Interlocks |\n|---|---|---|---|---|---|\n");
            foreach (var i in live) b.Append($"| {i.Tag} | {m.AreaOf(i).Name} | {Md(i.Description)} | {i.T.Id} v{i.T.Version} | {i.T.Fb} / {EquipmentModel.InstanceDb(i)} | {Md(string.Join(" AND ", i.Interlocks))} |\n");
            var dep = m.Instances.Where(i => i.Deprecated).ToList();
            if (dep.Count > 0) b.Append("\nDeprecated (kept in DB_HMI, drive nothing): " + string.Join(", ", dep.Select(d => d.Tag)) + "\n");
            return b.ToString();
        }

        private static string DocIo(List<IoRow> rows)
        {
            var b = new StringBuilder("# As-built I/O list\n\n| Table | Tag | Address | Type | Comment |\n|---|---|---|---|---|\n");
            // Rows sort by the address's first two characters, then numerically by byte and bit,
            // so byte 10 follows byte 2 rather than sorting as text.
            foreach (var r in rows.OrderBy(r => r.Address.Substring(0, 2)).ThenBy(r => IoAddress.Parse(r.Address).Byte).ThenBy(r => IoAddress.Parse(r.Address).Bit))
                b.Append($"| {r.Table} | {r.Name} | {r.Address} | {r.DataType} | {Md(r.Comment)} |\n");
            return b.ToString();
        }

        private static string DocAlarms(EquipmentModel m, List<(AlarmGenerator.Alarm Alarm, ModelInstance Inst, TemplateAlarm Ta, string Priority)> rows)
        {
            var b = new StringBuilder("# Alarm list (ISA-18.2 rationalisation)\n\n");
            // Lists the cultures and each priority key with its value.
            b.Append($"Cultures: {string.Join(", ", m.Cultures)}. Priorities: " + string.Join(", ", m.Priorities.Select(p => $"{p.Key}={p.Value}")) + ".\n\n");
            b.Append("| No. | Name | Text | Class | Priority | Category | Cause | Consequence | Operator action | Response time |\n|---|---|---|---|---|---|---|---|---|---|\n");
            foreach (var r in rows)
            {
                // A spare has no template alarm and gets a row with empty columns.
                if (r.Ta == null) { b.Append($"| {r.Alarm.Number} | {r.Alarm.Name} | (spare) | | | | | | | |\n"); continue; }
                // Text is shown in the first model culture, and a priority missing from the
                // model's map is shown as 0. Cause, consequence and action have their placeholders
                // filled per instance.
                b.Append($"| {r.Alarm.Number} | {r.Alarm.Name} | {Md(r.Alarm.Text[m.Cultures[0]])} | {r.Alarm.Class} | {r.Priority} ({(m.Priorities.TryGetValue(r.Priority, out var p) ? p : 0)}) | {r.Ta.Category} | {Md(Fill(r.Ta.Cause, r.Inst))} | {Md(Fill(r.Ta.Consequence, r.Inst))} | {Md(Fill(r.Ta.Action, r.Inst))} | {Md(r.Ta.ResponseTime)} |\n");
            }
            return b.ToString();
        }

        private static string DocHmi(List<HmiPlan> plans)
        {
            var b = new StringBuilder("# HMI interface manual — \"DB_HMI\"\n\nEvery member name and status bit below is a frozen contract: panel tags address them by symbolic path. New members and bits are appended; nothing is renamed, retyped, moved or removed (model/hmi-interface.lock.json).\n");
            foreach (var p in plans)
            {
                b.Append($"\n## {p.I.Tag} — {Md(p.I.Description ?? p.I.Template)} ({p.I.Template})" + (p.I.Deprecated ? " — deprecated" : "") + "\n\n| Member | Type | Direction | Meaning |\n|---|---|---|---|\n");
                foreach (var mem in p.Members)
                {
                    // Direction is inferred from the name: a member matching a template command is
                    // HMI → PLC, and anything else is PLC → HMI. With no template, every member
                    // reads as a status.
                    var isCmd = p.I.T?.Commands.Any(c => c.Name == mem.Name) == true;       // commands are HMI→PLC; statuses PLC→HMI
                    var isPulse = p.I.T?.Commands.FirstOrDefault(c => c.Name == mem.Name)?.Pulse == true;
                    b.Append($"| \"DB_HMI\".{p.I.Tag}.{mem.Name} | {mem.Type} | {(isCmd ? (isPulse ? "HMI → PLC (pulse, PLC clears)" : "HMI → PLC") : "PLC → HMI")} | {Md(mem.Deprecated ? "deprecated, drives nothing" : mem.Comment)} |\n");
                }
                // Bits are listed with the same indices as in the lock.
                if (p.Bits.Count > 0) b.Append($"\nStatus word `StatusBits`: " + string.Join(", ", p.Bits.Select((bit, k) => $"bit {k} = {bit}")) + ".\n");
            }
            return b.ToString();
        }

        /// <summary>
        /// Makes text fit a Markdown table cell: pipes are escaped and newlines become spaces; null
        /// becomes empty.
        /// </summary>
        private static string Md(string s) => (s ?? "").Replace("|", "\\|").Replace("\n", " ");
        /// <summary>
        /// Flattens line breaks so the text can sit in a single-line SCL comment; null becomes
        /// empty.
        /// </summary>
        private static string Esc(string s) => (s ?? "").Replace("\r", " ").Replace("\n", " ");
        /// <summary>
        /// Lowercase hex SHA-256 of the text's UTF-8 bytes; null is hashed as empty text.
        /// </summary>
        public static string Sha256(string text) { using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text ?? "")).Select(b => b.ToString("x2"))); }
    }
}
