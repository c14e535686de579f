/*
 * Builds the complete generation output for a validated equipment model: SCL blocks, I/O tag
 * tables, alarms, HMI files, simulation specifications, Markdown documentation, the HMI lock and a
 * manifest, all written into one path-keyed dictionary. Generate first validates the model and
 * plans DB_HMI against the previous lock, and returns before writing any file if either step
 * reports a problem. The HmiPlan list from that planning step is then shared by DB_HMI, the FC
 * call blocks, the HMI generator, the simulation specifications, the HMI manual and the new lock,
 * so these all agree on member order and status-bit positions. Alarm numbers are also carried over
 * from the previous lock. Line endings are normalised before the manifest hashes every file, and
 * the manifest is added last.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Generation.Hmi;
using JalroLin.Core.Generation.Templates;

namespace JalroLin.Core.Generation.Model;

/// <summary>
/// equipment.json → the whole jalrolin.generation/1 contract: one template FB per distinct
/// template (plus its UDT), one thin DB per instance carrying only its per-instance knobs, an
/// Equipment FC and a Comms FC that call them, the generated I/O areas and address tables, the
/// alarm DB/FC, the HMI DBs and panel, simulation specifications, documentation and the HMI
/// interface lock. One model, one compile: every read is `"DB_HMI".tag.member` or
/// `"instance DB".member` and exists by construction. See
/// knowledge/concepts/generated-equipment-model.md.
/// </summary>
public static class ModelGenerator
{
    /// <summary>
    /// One HMI member's committed identity. Deleted, renamed, retyped, reversed or reordered
    /// members move registers under a running HMI, so this is a frozen contract — the committed
    /// hmi-interface.lock.json wins over the model. Additive only.
    /// </summary>
    private sealed class HmiMember
    {
        /// <summary>
        /// Fields default to empty text. Deprecated is set only when a member is replayed from the
        /// lock for a deprecated instance, so it keeps its committed name and type but carries no
        /// comment.
        /// </summary>
        public string Name = "", Type = "", Comment = "";
        public bool Deprecated;
    }
    /// <summary>
    /// One plan per instance that has a template, deprecated ones included. Members holds the
    /// committed order followed by appended members, and the index of a name in Bits is its bit
    /// position in the StatusBits DWord.
    /// </summary>
    private sealed class HmiPlan
    {
        public ModelInstance I = null!;
        public List<HmiMember> Members = new();
        public List<string> Bits = new();
    }

    /// <summary>
    /// Schema stamp written into hmi-interface.lock.json.
    /// </summary>
    public const string LockSchema = "jalrolin.hmi-lock/1";

    /// <summary>
    /// On a validation or HMI-lock refusal the Result comes back with Problems filled and Files
    /// empty. Later steps can still add Problems (from the alarm generator), but they do not undo
    /// files already written.
    /// </summary>
    public static Result Generate(EquipmentModel m, IReadOnlyDictionary<string, EquipmentTemplate> templates, Options? o = null)
    {
        // A null Options means no previous lock, the default batch name and the current UTC time.
        o ??= new Options();
        var res = new Result();
        // Only errors block generation; warnings are collected and end up in the manifest.
        foreach (var issue in m.Validate(templates))
            (issue.IsError ? res.Problems : res.Warnings).Add($"{issue.Where}: {issue.Message}");
        if (!res.Ok) return res;
        // Deprecated instances get no FB, DB, call, I/O, alarm, test or equipment-list row; they
        // live on only in DB_HMI, its docs and the lock.
        var live = m.Instances.Where(i => !i.Deprecated).ToList();

        // ─── the HMI interface is frozen (before any file, so a refusal writes nothing) ──────
        var plans = PlanHmi(m, o.PreviousLock, res);
        if (!res.Ok) return res;

        // ─── FBs (+ UDTs), one per distinct template ─────────────────────────────────────────
        foreach (var t in live.Select(i => i.T).GroupBy(t => t.Id).Select(g => g.First()).OrderBy(t => t.Fb, StringComparer.Ordinal))
        {
            // A UDT file and block are emitted only when the template carries UDT source.
            if (t.UdtSource != null)
            {
                res.Files["05_" + t.Udt + ".scl"] = t.UdtSource;
                res.Blocks.Add(t.Udt!);
            }
            res.Files["10_" + t.Fb + ".scl"] = t.FbSource;
            res.Blocks.Add(t.Fb);
        }

        // ─── per-instance DBs ─────────────────────────────────────────────────────────────────
        foreach (var i in live)
        {
            string db = EquipmentModel.InstanceDb(i);
            var dsb = new StringBuilder();
            dsb.Append($"DATA_BLOCK \"{db}\"\n{{ S7_Optimized_Access := 'TRUE' }}\nVERSION : 1.0\n");
            // A null FbSource counts as empty, so such a DB is marked NON_RETAIN.
            if (!(i.T.FbSource ?? "").Contains("VAR RETAIN")) dsb.Append("NON_RETAIN\n"); // FBs with retentive state say `VAR RETAIN` themselves
            dsb.Append($"\"{i.T.Fb}\"\n\nBEGIN\n");
            // Launch defaults from StartValues go between BEGIN and END_DATA_BLOCK. An instance
            // without tables, steps or requests gets an empty BEGIN section.
            foreach (var sv in StartValues(i)) dsb.Append("   ").Append(sv).Append('\n');
            dsb.Append("END_DATA_BLOCK\n");
            res.Files["30_" + db + ".scl"] = dsb.ToString();
            res.Blocks.Add(db);
        }

        // ─── DB_HMI ──────────────────────────────────────────────────────────────────────────
        var hmi = new StringBuilder();
        hmi.Append("DATA_BLOCK \"DB_HMI\"\n{ S7_Optimized_Access := 'TRUE' }\nVERSION : 1.0\nNON_RETAIN\n");
        hmi.Append("//HMI command/status interface. EVERY EXISTING MEMBER NAME AND STATUS BIT IS FROZEN: panel tags address them by\n");
        hmi.Append("//symbolic path (knowledge/patterns/hmi-interface-db-frozen-names.md). Additive only; regenerate from the model.\n");
        hmi.Append("   VAR\n");
        // Plans include deprecated instances, so their structs stay in DB_HMI at their committed
        // places.
        foreach (var p in plans)
        {
            // The struct comment uses the description, then the template title, then the template
            // id; Esc flattens line breaks so the SCL line comment cannot spill into code.
            hmi.Append($"      {p.I.Tag} : Struct   // {Esc(p.I.Description ?? p.I.T?.Title ?? p.I.Template)} ({p.I.Template}){(p.I.Deprecated ? " — deprecated, drives nothing" : "")}\n");
            foreach (var x in p.Members)
                hmi.Append($"         {x.Name} : {x.Type};{(x.Deprecated ? "   // deprecated, drives nothing" : string.IsNullOrEmpty(x.Comment) ? "" : "   // " + Esc(x.Comment))}\n");
            // StatusBits is declared only when there are bits; its comment lists index and name,
            // e.g. "0 Running, 1 Fault".
            if (p.Bits.Count > 0)
                hmi.Append($"         StatusBits : DWord;   // {string.Join(", ", p.Bits.Select((b, k) => $"{k} {b}"))}\n");
            hmi.Append("      END_STRUCT;\n");
        }
        hmi.Append("   END_VAR\n\nBEGIN\nEND_DATA_BLOCK\n");
        res.Files["20_DB_HMI.scl"] = hmi.ToString();
        res.Blocks.Add("DB_HMI");

        // ─── Equipment / Comms / Cyclic FCs + the generated I/O wiring ───────────────────────
        string FcText(string name, string comment, IEnumerable<ModelInstance> list)
        {
            var b = new StringBuilder();
            b.Append($"FUNCTION \"{name}\" : Void\n{{ S7_Optimized_Access := 'TRUE' }}\nVERSION : 1.0\n//{comment} Generated by JalroLin from model/equipment.json — regenerate instead of editing.\nBEGIN\n");
            foreach (var i in list) b.Append(CallBlock(m, i, plans.First(p => p.I == i)));
            b.Append("END_FUNCTION\n");
            return b.ToString();
        }
        // Routing: any template requiring PID_Compact goes to the cyclic FC, remaining "comms"
        // templates go to FC_Comms, and everything else goes to FC_Equipment. The stable OrderBy
        // puts "system" instances first while keeping model order within each group.
        var cyclic = live.Where(i => i.T.Requires.Contains("PID_Compact")).ToList();
        var comms = live.Where(i => i.T.Category == "comms" && !cyclic.Contains(i)).ToList();
        var equip = live.Where(i => !cyclic.Contains(i) && !comms.Contains(i)).OrderBy(i => i.T.Category == "system" ? 0 : 1).ToList();
        // An FC file and block are emitted only when its list is non-empty.
        if (equip.Count > 0) { res.Files["40_FC_Equipment.scl"] = FcText("FC_Equipment", "Equipment and system instances; call from OB1.", equip); res.Blocks.Add("FC_Equipment"); }
        if (comms.Count > 0) { res.Files["41_FC_Comms.scl"] = FcText("FC_Comms", "Communication instances; call from OB1.", comms); res.Blocks.Add("FC_Comms"); }
        if (cyclic.Count > 0)
        {
            res.Files["42_FC_CyclicControl.scl"] = FcText("FC_CyclicControl", "Closed-loop controllers; call from a cyclic interrupt OB (e.g. OB30), never from OB1.", cyclic);
            res.Blocks.Add("FC_CyclicControl");
            // The triple is (what, why, origin); here the origin lists the tags of every cyclic
            // instance.
            res.Assumptions.Add(($"FC \"FC_CyclicControl\" is called from a cyclic interrupt OB (e.g. OB30 at 100 ms) — create the OB and the call, confirm the cycle time",
                "PID_Compact needs a constant sample time (pid_loop template)", string.Join(", ", cyclic.Select(c => c.Tag))));
        }
        // Generated software wiring (knowledge/decisions/generated-io-rows-are-software-wiring.md).
        var rows = new List<IoRow>();
        // One tag table per area name, called "<area> IO".
        foreach (var g in live.GroupBy(i => m.AreaOf(i).Name))
        {
            string table = g.Key + " IO";
            var gen = new List<IoRow>();
            foreach (var i in g)
                foreach (var s in i.T.Signals)
                {
                    // Signals without an address get no tag. CallBlock and SimSpec apply the same
                    // test, so they never reference a tag that was not generated.
                    if (!i.Io.TryGetValue(s.Role, out string? addr) || string.IsNullOrWhiteSpace(addr)) continue;
                    var r = new IoRow { Name = TagName(i, s), Address = IoAddress.Parse(addr).ToString(), DataType = s.Type,
                        Comment = (i.Tag + " " + s.Comment).Trim(), Table = table, Line = rows.Count + gen.Count + 1 };
                    gen.Add(r);
                }
            // An area with no wired signals produces no tag table file.
            if (gen.Count == 0) continue;
            rows.AddRange(gen);
            res.Files["TagTables/" + table + ".xml"] = SimaticMlWriter.PlcTagTable(table, gen, m.TiaVersion, m.Cultures);
        }
        // ─── alarms (shared ordering core) ───────────────────────────────────────────────────
        var alarmRows = BuildAlarms(m, live, o.PreviousLock, res, out var alarmLock);
        if (alarmRows.Count > 0)
        {
            // Alarm-generator problems are prefixed "alarms: " and make Result.Ok false, even
            // though files have already been written at this point.
            var ar = AlarmGenerator.Generate(alarmRows.Select(a => a.a).ToList(), m.Cultures, m.AlarmClasses, "AlarmWord", 1);
            foreach (string p in ar.Problems) res.Problems.Add("alarms: " + p);
            foreach (var f in ar.Files) res.Files[f.Key] = f.Value;
            res.Blocks.Add("DB_Alarms"); res.Blocks.Add("FC_Alarms");
        }

        // ─── HMI ─────────────────────────────────────────────────────────────────────────────
        var prevUnified = res.Files.TryGetValue("HMI/unified-alarms.json", out string? prevU) ? JObject.Parse(prevU) : null;
        // The HMI generator sees the same layout as DB_HMI: the plan members in order, plus a
        // StatusBits DWord member only when the plan has bits. Its output goes straight into
        // res.Files and res.Warnings.
        HmiGenerator.Generate(m, plans.Select(p => new HmiGenerator.Instance {
            I = p.I,
            Members = p.Members.Select(x => new HmiGenerator.Member { Name = x.Name, Type = x.Type }).Concat(p.Bits.Count > 0 ? new[] { new HmiGenerator.Member { Name = "StatusBits", Type = "DWord" } } : Array.Empty<HmiGenerator.Member>()).ToList() }).ToList(),
            prevUnified, res.Files, res.Warnings);

        // ─── simulation specifications (single + compose) ────────────────────────────────────
        foreach (var i in live.Where(x => x.T.Tests.Count > 0))
            res.Files["tests/" + i.Tag + ".json"] = SimSpec(i, plans.First(p => p.I == i)).ToString(Formatting.Indented) + "\n";

        // ─── assumptions: template notes and class notes (dedupe keeps the first) ────────────
        foreach (var i in live)
        {
            // Template assumptions have {tag} and {description} filled in per instance and name
            // the template id and version as their reason.
            foreach (string a in i.T.Assumptions) res.Assumptions.Add((Fill(a, i), "template " + i.T.Id + " v" + i.T.Version, i.Tag));
            // Compliance notes are prefixed with the tag and, when the model names a standard, the
            // standard in brackets.
            foreach (string a in i.T.ComplianceNotes) res.Assumptions.Add((i.Tag + (m.Standard != null ? " [" + m.Standard + "]" : "") + ": " + a,
                "template " + i.T.Id + " class note — an expectation to confirm, not a class approval", i.Tag));
        }
        // Deduplication is by the "what" text only. An assumption text that comes out identical
        // for several instances keeps only the first instance's reason and origin, and the
        // cyclic-OB assumption added earlier stays first.
        res.Assumptions = res.Assumptions.GroupBy(a => a.what).Select(g => g.First()).ToList();

        // ─── docs ────────────────────────────────────────────────────────────────────────────
        res.Files["docs/equipment-list.md"] = DocEquipment(m, live);
        res.Files["docs/io-list.md"] = DocIo(rows);
        res.Files["docs/alarm-list.md"] = DocAlarms(m, alarmRows);
        res.Files["docs/hmi-interface.md"] = DocHmi(plans);

        // ─── the HMI interface lock (what this generation promised; the next run holds it) ────
        var lockOut = new JObject { ["schema"] = LockSchema, ["db"] = "DB_HMI", ["instances"] = new JObject(), ["alarms"] = alarmLock };
        foreach (var p in plans)
            lockOut["instances"]![p.I.Tag] = new JObject
            {
                ["template"] = p.I.Template,
                ["members"] = new JArray(p.Members.Select(x => new JArray(x.Name, x.Type))),
                ["status_bits"] = new JArray(p.Bits)
            };
        res.Lock = lockOut;
        res.Files["hmi-interface.lock.json"] = lockOut.ToString(Formatting.Indented) + "\n";
        // Every generated file except the CSVs is normalised to LF line endings.
        foreach (var k in res.Files.Keys.Where(k => !k.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)).ToList())
            res.Files[k] = res.Files[k].Replace("\r\n", "\n");

        // The manifest is built after normalisation, so each sha256 covers the final text, and
        // generation.json is not listed in its own file list. Passing Options.Now makes the
        // timestamp reproducible; model_hash is null when no model text was given and is computed
        // on LF-normalised text, so CRLF and LF copies of the model hash alike.
        var manifest = new JObject
        {
            ["schema"] = "jalrolin.generation/1", ["batch"] = o.Batch,
            ["generated"] = (o.Now ?? DateTime.UtcNow).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            ["model_hash"] = o.ModelText == null ? null : Sha256(o.ModelText.Replace("\r\n", "\n")),
            // the plc the model was stamped for
            ["plc"] = m.Plc,
            ["cpu_family"] = m.CpuFamily,
            ["tia_version"] = m.TiaVersion,
            ["templates"] = new JObject(live.Select(i => i.T).GroupBy(t => t.Id).OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new JProperty(g.Key, new JObject { ["version"] = g.First().Version, ["origin"] = g.First().Origin }))),
            ["blocks"] = new JArray(res.Blocks), ["warnings"] = new JArray(res.Warnings),
            ["files"] = new JArray(res.Files.Select(f => new JObject { ["path"] = f.Key, ["sha256"] = Sha256(f.Value) }))
        };
        res.Files["generation.json"] = manifest.ToString(Formatting.Indented) + "\n";
        return res;
    }

    // ─── the all-builtins model (selftest / `model build --all`) ─────────────────────────────

    public static EquipmentModel AllBuiltinsModel()
    {
        // Builds one instance per builtin template in ordinal id order, with tags ST01, ST02 and
        // so on: the third template gets "ST03", and a hundredth would get "ST100".
        var inst = new JArray();
        int n = 1;
        foreach (var t in TemplateLibrary.Builtin.Values.OrderBy(x => x.Id, StringComparer.Ordinal))
            inst.Add(new JObject { ["tag"] = $"ST{n++:00}", ["template"] = t.Id, ["area"] = "Selftest", ["description"] = "selftest " + t.Id });
        return EquipmentModel.Parse(new JObject
        {
            ["schema"] = "jalrolin.equipment/1", ["plc"] = "PLC_1", ["cpu_family"] = "S7-1500", ["tia_version"] = "V19",
            ["cultures"] = new JArray("en-US"), ["areas"] = new JArray(new JObject { ["id"] = "Selftest", ["name"] = "Selftest" }),
            ["equipment"] = inst
        });
    }

    // ─── planning, translation, layouts ──────────────────────────────────────────────────────

    private static readonly Regex RefRx = new(@"(?<![""#\w.])([A-Za-z][A-Za-z0-9_]*)\.([A-Za-z][A-Za-z0-9_]*)\b");

    /// <summary>The lock rule, per knowledge/patterns/hmi-interface-db-frozen-names.md: new members
    /// and bits are appended in template order; a removed/changed known member refuses; a removed
    /// instance is a refusal (mark it deprecated instead).</summary>
    private static List<HmiPlan> PlanHmi(EquipmentModel m, JObject? prevLock, Result res)
    {
        var plans = new List<HmiPlan>();
        // Without a previous lock every member and bit counts as new and is appended in template
        // order.
        var prev = prevLock?["instances"] as JObject ?? new JObject();
        // Each instance in the previous lock must still exist in the model, deprecated or not.
        foreach (var prop in prev.Properties())
            if (m.Find(prop.Name) == null)
                res.Problems.Add($"REFUSED: {prop.Name} was removed from the model but DB_HMI.{prop.Name} is a frozen HMI interface — keep it with \"deprecated\": true (members stay, drive nothing)");
        // Deprecated instances are planned too; instances without a resolved template are skipped.
        foreach (var i in m.Instances.Where(x => x.T != null))
        {
            var p = new HmiPlan { I = i };
            // A name declared more than once keeps its first declaration.
            var cmds = new List<HmiMember>();
            foreach (var c in i.T!.Commands) if (!cmds.Any(w => w.Name == c.Name)) cmds.Add(new HmiMember { Name = c.Name, Type = c.Type, Comment = c.Comment });
            var now = new List<HmiMember>(cmds);
            foreach (var s in i.T.Statuses) if (!now.Any(w => w.Name == s.Name)) now.Add(new HmiMember { Name = s.Name, Type = s.Type, Comment = s.Comment });
            var nowBits = i.T.Statuses.Where(s => s.Type == "Bool").Select(s => s.Name).ToList();
            var frozen = prev[i.Tag] as JObject;
            if (frozen != null)
            {
                // Frozen members are replayed in committed order so no register moves. A
                // deprecated instance keeps every frozen name and type without checking them
                // against its template.
                foreach (JArray row in (frozen["members"] as JArray) ?? new JArray())
                {
                    string name = (string)row[0]!, type = (string)row[1]!;
                    var match = now.FirstOrDefault(x => x.Name == name);
                    if (i.Deprecated) { p.Members.Add(new HmiMember { Name = name, Type = type, Deprecated = true }); continue; }
                    if (match == null) { res.Problems.Add($"REFUSED: DB_HMI.{i.Tag}.{name} ({type}) is frozen but template {i.Template} no longer has it — keep a template that provides it, or edit model/hmi-interface.lock.json deliberately after re-pointing every panel tag"); continue; }
                    // Types are compared case-insensitively, so "bool" against "Bool" is not a
                    // change.
                    if (!string.Equals(match.Type, type, StringComparison.OrdinalIgnoreCase)) { res.Problems.Add($"REFUSED: DB_HMI.{i.Tag}.{name} would change type {type} → {match.Type}"); continue; }
                    p.Members.Add(match);
                }
                var nowSet = nowBits;
                var frozenBits = ((frozen["status_bits"] as JArray) ?? new JArray()).Select(b => (string)b!).ToList();
                foreach (string b in frozenBits)
                {
                    // A frozen bit that is no longer provided is refused but still kept at its
                    // index; the index reported is the first position of that name.
                    if (!i.Deprecated && !nowSet.Contains(b)) res.Problems.Add($"REFUSED: status bit {frozenBits.IndexOf(b)} of DB_HMI.{i.Tag}.StatusBits ({b}) is frozen but no longer provided");
                    p.Bits.Add(b);
                }
            }
            // New members and bits are appended after the frozen ones. With a lock of [Start,
            // Running] and a template of Start, Stop, Running, the order becomes Start, Running,
            // Stop. A deprecated instance gains nothing new.
            if (!i.Deprecated)
            {
                foreach (var x in now) if (!p.Members.Any(y => y.Name == x.Name)) p.Members.Add(x);
                foreach (string b in nowBits) if (!p.Bits.Contains(b)) p.Bits.Add(b);
            }
            // StatusBits is one DWord, so at most 32 positions fit.
            if (p.Bits.Count > 32) res.Problems.Add($"{i.Tag}: more than 32 status bits");
            plans.Add(p);
        }
        return plans;
    }

    /// <summary>
    /// Direction, tag and suffix joined with underscores: Dir 'I', tag P101 and suffix Run give
    /// "I_P101_Run".
    /// </summary>
    private static string TagName(ModelInstance i, TemplateSignal s) => $"{s.Dir}_{i.Tag}_{s.TagSuffix}";

    /// <summary>`tag.member` / `tag.param` in hand-written references (Permissive, alarm triggers,
    /// simulation specs) becomes the FC's symbolic form, only where both halves resolve.</summary>
    public static string Translate(EquipmentModel m, string? expr) => RefRx.Replace(expr ?? "", mm =>
    {
        var i = m.Find(mm.Groups[1].Value);
        string? member = i == null ? null : EquipmentModel.ResolveMember(i, mm.Groups[2].Value);
        return member == null ? mm.Value : "\"" + EquipmentModel.InstanceDb(i!) + "\"." + member;
    });

    /// <summary>An initial value is literal text from the model or a reference, in ST syntax.</summary>
    private static string Lit(EquipmentModel m, JToken v, string type)
    {
        // Booleans become TRUE/FALSE. Integers bound to Real or LReal gain ".0" (5 becomes "5.0").
        // Floats follow the same rule as sx, and anything else is read as text and passed through
        // Translate, so references become symbolic.
        switch (v.Type)
        {
            case JTokenType.Boolean: return (bool)v ? "TRUE" : "FALSE";
            case JTokenType.Integer:
                return type is "Real" or "LReal" ? ((long)v).ToString(CultureInfo.InvariantCulture) + ".0" : ((long)v).ToString(CultureInfo.InvariantCulture);
            case JTokenType.Float:
                { string s = ((double)v).ToString("R", CultureInfo.InvariantCulture); return s.Contains(".") || s.Contains("E") ? s : s + ".0"; }
            default: return Translate(m, (string)v);
        }
    }

    /// <summary>Launch defaults: level tables, recipe durations, Modbus requests. Empty otherwise.</summary>
    private static IEnumerable<string> StartValues(ModelInstance i)
    {
        // "table" holds [level, volume] pairs: [[0,0],[1.5,200]] yields Points := 2, LevelTable[0]
        // := 0.0 and VolumeTable[1] := 200.0.
        if (i.Params["table"] is JArray tab)
        {
            yield return $"Points := {tab.Count};";
            for (int k = 0; k < tab.Count; k++)
            {
                yield return $"LevelTable[{k}] := {sx((double)tab[k][0]!)};";
                yield return $"VolumeTable[{k}] := {sx((double)tab[k][1]!)};";
            }
        }
        // Only steps with a non-empty timeout emit a line, with the timeout text inserted verbatim
        // at that step's index.
        if (i.Params["steps"] is JArray steps)
            for (int k = 0; k < steps.Count; k++) if ((string?)steps[k]?["timeout"] is string to && !string.IsNullOrEmpty(to)) yield return $"Timeout[{k}] := {to};";
        // Instance-level Requests take precedence over params.requests. Slave is written only when
        // given; mode, address and length default to 0, 40001 and 1.
        if ((i.Requests ?? i.Params["requests"]) is JArray reqs)
            for (int k = 0; k < reqs.Count; k++)
            {
                var r = reqs[k];
                yield return $"Request[{k}].Enable := TRUE;";
                if (r["slave"] != null) yield return $"Request[{k}].Slave := {(int)r["slave"]!};";
                yield return $"Request[{k}].Mode := {(int?)r["mode"] ?? 0};";
                yield return $"Request[{k}].Address := {(long?)r["address"] ?? 40001};";
                yield return $"Request[{k}].Length := {(int?)r["length"] ?? 1};";
            }
    }

    /// <summary>
    /// Arguments go in this order: commands from DB_HMI, wired inputs, the ANDed interlock, model
    /// parameters, then wired outputs. After the call, pulse commands are cleared, statuses are
    /// copied back and the status bits are packed.
    /// </summary>
    private static string CallBlock(EquipmentModel m, ModelInstance i, HmiPlan plan)
    {
        var b = new StringBuilder();
        b.Append($"    REGION {i.Tag} — {Esc(i.Description ?? i.T.Title)} ({i.T.Id})\n");
        // A deprecated instance gets an empty statement, so its region stays valid SCL without
        // calling anything.
        if (i.Deprecated) { b.Append("        ; // deprecated: kept in DB_HMI only\n    END_REGION\n\n"); return b.ToString(); }
        string idb = EquipmentModel.InstanceDb(i);
        var args = new List<string>();
        foreach (var c in i.T.Commands) args.Add($"{c.Param} := \"DB_HMI\".{i.Tag}.{c.Name}");
        foreach (var s in i.T.Signals.Where(s => s.Dir == 'I'))
            if (i.Io.TryGetValue(s.Role, out var addr) && !string.IsNullOrWhiteSpace(addr)) args.Add(s.Param + " := \"" + TagName(i, s) + "\"");
        // Interlocks are bound only when the template names an interlock parameter. With two or
        // more, each is parenthesised before joining, so ["A.x", "B.y OR C.z"] becomes "(…) AND
        // (…)".
        if (i.T.Interlock != null && i.Interlocks.Count > 0)
            args.Add(i.T.Interlock + " := " + string.Join(" AND ", i.Interlocks.Select(x => i.Interlocks.Count > 1 ? "(" + Translate(m, x) + ")" : Translate(m, x))));
        foreach (var pp in i.Params.Properties())
        {
            // Model parameters are matched to template parameters case-insensitively and written
            // with the template's spelling; parameters the template does not declare are skipped.
            var tmpl = i.T.Parameters.FirstOrDefault(x => x.Name.Equals(pp.Name, StringComparison.OrdinalIgnoreCase));
            if (tmpl != null) args.Add(tmpl.Name + " := " + Lit(m, pp.Value, tmpl.Type));
        }
        foreach (var s in i.T.Signals.Where(s => s.Dir == 'Q'))
            if (i.Io.TryGetValue(s.Role, out var addr) && !string.IsNullOrWhiteSpace(addr)) args.Add(s.Param + " => \"" + TagName(i, s) + "\"");
        b.Append($"        \"{idb}\"({string.Join(",\n            ", args)});\n");
        // Clearing after the call makes a pulse command last one scan of this FC.
        foreach (var c in i.T.Commands.Where(c => c.Pulse)) b.Append($"        \"DB_HMI\".{i.Tag}.{c.Name} := FALSE;   // pulse command\n");
        foreach (var s in i.T.Statuses) b.Append($"        \"DB_HMI\".{i.Tag}.{s.Name} := \"{idb}\".{s.Param};\n");
        // Bits are packed in plan order, so position k always matches the lock; a bit name with no
        // matching status is written FALSE.
        for (int k = 0; k < plan.Bits.Count; k++)
        {
            var s = i.T.Statuses.FirstOrDefault(x => x.Name == plan.Bits[k]);
            b.Append($"        \"DB_HMI\".{i.Tag}.StatusBits.%X{k} := {(s == null ? "FALSE" : "\"" + idb + "\"." + s.Param)};\n");
        }
        b.Append("    END_REGION\n\n");
        return b.ToString();
    }

    /// <summary>
    /// A missing description falls back to the tag, and null text becomes empty.
    /// </summary>
    private static string Fill(string text, ModelInstance i) =>
        (text ?? "").Replace("{tag}", i.Tag).Replace("{description}", i.Description ?? i.Tag);

    // ─── alarms ──────────────────────────────────────────────────────────────────────────────

    private static List<(AlarmGenerator.Alarm a, ModelInstance i, TemplateAlarm t, string priority)> BuildAlarms(
        EquipmentModel m, List<ModelInstance> live, JObject? prevLock, Result res, out JObject alarmLock)
    {
        var rows = new List<(AlarmGenerator.Alarm a, ModelInstance i, TemplateAlarm t, string priority)>();
        var prev = prevLock?["alarms"] as JObject ?? new JObject();
        var numbers = new Dictionary<string, int>(StringComparer.Ordinal);
        // Previous numbers are keyed by "<tag>_<alarm id>".
        foreach (var p in prev) numbers[p.Key] = (int)p.Value!;
        // New numbers continue after the highest ever assigned: with 1–7 locked and 4 removed, the
        // next alarm gets 8, and gaps are never reused.
        int next = numbers.Count == 0 ? 1 : numbers.Values.Max() + 1;
        foreach (var i in live)
            foreach (var t in i.T.Alarms)
            {
                // an override is keyed by the template's declared alarm id; the declared casing wins
                var ov = i.AlarmOverrides[t.Id] as JObject ?? i.AlarmOverrides.Properties().FirstOrDefault(x => x.Name.Equals(t.Id, StringComparison.OrdinalIgnoreCase))?.Value as JObject;
                if (((bool?)ov?["disabled"]) == true) continue; // number stays reserved (a spare)
                string name = i.Tag + "_" + t.Id;
                // A name keeps its locked number; only unseen names take a new one.
                if (!numbers.TryGetValue(name, out int n)) numbers[name] = n = next++;
                var alarm = new AlarmGenerator.Alarm
                {
                    Name = name, Number = n, Class = (string?)ov?["class"] ?? t.Class, Trigger = "\"" + EquipmentModel.InstanceDb(i) + "\"." + t.Trigger,
                    Origin = i.Tag + " (" + i.T.Id + ")"
                };
                var texts = ov?["text"] as JObject;
                foreach (string c in m.Cultures)
                {
                    // Text fallback: override for the culture, then template text for the culture,
                    // then en-US, then any template text.
                    string base_ = (string?)texts?[c] ?? (t.Text.TryGetValue(c, out string? x) ? x : t.Text.TryGetValue("en-US", out string? en) ? en : t.Text.Values.FirstOrDefault()!);
                    alarm.Text[c] = Fill(base_, i);
                }
                rows.Add((alarm, i, t, (string?)ov?["priority"] ?? t.Priority));
            }
        // spares keep removed/disabled numbers reserved so the alarm numbers cannot drift
        var byNumber = rows.ToDictionary(r => r.a.Number!.Value, r => r);
        var ordered = new List<(AlarmGenerator.Alarm a, ModelInstance i, TemplateAlarm t, string priority)>();
        // top includes numbers whose names are gone. With A=1, B=2, C=3 and B disabled, the order
        // is A, Spare_2, C. When no real alarm exists, the result is empty and no alarm files are
        // generated.
        int top = numbers.Count == 0 ? 0 : numbers.Values.Max();
        for (int n = 1; n <= top && rows.Count > 0; n++)
        {
            if (byNumber.TryGetValue(n, out var r)) { ordered.Add(r); continue; }
            // A spare uses the first model alarm class, or "Errors" when there is none, and its
            // trigger is FALSE so it never raises.
            var a = new AlarmGenerator.Alarm { Name = $"Spare_{n}", Number = n, Class = m.AlarmClasses.FirstOrDefault() ?? "Errors", Trigger = "FALSE", Origin = "spare (removed/disabled alarm keeps its number)" };
            foreach (string c in m.Cultures) a.Text[c] = $"Spare {n}";
            // Spare rows carry null instance and template; DocAlarms uses the null template to
            // recognise them.
            ordered.Add((a, null!, null!, "low"));
        }
        // The lock keeps every number, including those of disabled and removed alarms, so they
        // stay reserved on the next run.
        alarmLock = new JObject(numbers.OrderBy(x => x.Value).Select(x => new JProperty(x.Key, x.Value)));
        return ordered;
    }

    // ─── simulation specification ────────────────────────────────────────────────────────────

    private static JObject SimSpec(ModelInstance i, HmiPlan plan)
    {
        string idb = EquipmentModel.InstanceDb(i);
        // Keys of the form "{idb}.member" become the DB_HMI command member, the I/O tag of a
        // signal listed in Io, or the instance-DB member, in that order; any other key is kept
        // unchanged.
        string Map(string key)
        {
            if (!key.StartsWith("{idb}.", StringComparison.Ordinal)) return key;
            // Substring(6) drops the six characters of "{idb}.".
            string member = key.Substring(6);
            var cmd = i.T.Commands.FirstOrDefault(q => q.Param.Equals(member, StringComparison.OrdinalIgnoreCase));
            if (cmd != null) return "\"DB_HMI\"." + i.Tag + "." + cmd.Name;
            var sig = i.T.Signals.FirstOrDefault(s => s.Param.Equals(member, StringComparison.OrdinalIgnoreCase));
            if (sig != null && i.Io.ContainsKey(sig.Role)) return TagName(i, sig);
            return "\"" + idb + "\"." + member;
        }
        var cases = new JArray();
        foreach (var t in i.T.Tests)
        {
            // Case names are prefixed with the tag so composed specifications stay
            // distinguishable.
            var c = new JObject { ["name"] = i.Tag + ": " + (string)t["name"]! };
            var set = new JObject(); var expect = new JObject();
            bool inputSet = false;
            foreach (var pr in ((t["set"] as JObject) ?? new JObject()).Properties())
            {
                // A set of a member the Equipment FC writes from the model (a parameter, or a
                // wired interlock) is overwritten every cycle, so the case is marked with a note.
                string? member = pr.Name.StartsWith("{idb}.") ? pr.Name.Substring(6) : null;
                // A set counts as overwritten only for a parameter given in this instance's
                // params, or for the interlock parameter when interlocks are wired.
                if (member != null && (i.Params.Properties().Any(x => x.Name.Equals(member, StringComparison.OrdinalIgnoreCase))
                    || (member == i.T.Interlock && i.Interlocks.Count > 0))) inputSet = true;
                set[Map(pr.Name)] = pr.Value;
            }
            foreach (var pr in ((t["expect"] as JObject) ?? new JObject()).Properties()) expect[Map(pr.Name)] = pr.Value;
            // A case without wait_ms gets 200 ms, matching the defaults block.
            c["set"] = set; c["wait_ms"] = t["wait_ms"] ?? 200; c["expect"] = expect;
            if (inputSet) c["note"] = "sets an input the Equipment FC wires from the model — run against a bare instance (selftest step 17)";
            cases.Add(c);
        }
        return new JObject { ["defaults"] = new JObject { ["wait_ms"] = 200, ["tolerance"] = 0.01 }, ["cases"] = cases };
    }

    // ─── documentation ───────────────────────────────────────────────────────────────────────

    private static string DocEquipment(EquipmentModel m, List<ModelInstance> live)
    {
        var b = new StringBuilder();
        // Only live instances are listed in the table; deprecated tags follow on one line.
        b.Append($"# Equipment list — {m.Plc} ({m.CpuFamily}, TIA Portal {m.TiaVersion})\n\n| Tag | Area | Description | Template | FB / instance DB | Interlocks |\n|---|---|---|---|---|---|\n");
        foreach (var i in live) b.Append($"| {i.Tag} | {m.AreaOf(i).Name} | {Md(i.Description)} | {i.T.Id} v{i.T.Version} | {i.T.Fb} / {EquipmentModel.InstanceDb(i)} | {Md(string.Join(" AND ", i.Interlocks))} |\n");
        var deprecated = m.Instances.Where(i => i.Deprecated).ToList();
        if (deprecated.Count > 0) b.Append("\nDeprecated (kept in DB_HMI, drive nothing): " + string.Join(", ", deprecated.Select(d => d.Tag)) + "\n");
        return b.ToString();
    }

    private static string DocIo(List<IoRow> rows)
    {
        var b = new StringBuilder("# As-built I/O list\n\n| Table | Tag | Address | Type | Comment |\n|---|---|---|---|---|\n");
        // Rows are sorted by the first two characters of the normalised address, then by byte and
        // bit as IoAddress parses them.
        foreach (var r in rows.OrderBy(r => r.Address.Substring(0, 2)).ThenBy(r => IoAddress.Parse(r.Address).Byte).ThenBy(r => IoAddress.Parse(r.Address).Bit))
            b.Append($"| {r.Table} | {r.Name} | {r.Address} | {r.DataType} | {Md(r.Comment)} |\n");
        return b.ToString();
    }

    private static string DocAlarms(EquipmentModel m, List<(AlarmGenerator.Alarm a, ModelInstance i, TemplateAlarm t, string priority)> rows)
    {
        // Spares show "(spare)". The text shown is in the first culture, and the priority shows
        // its value from m.Priorities, or 0 when the name is unknown.
        var b = new StringBuilder("# Alarm list (ISA-18.2 rationalisation)\n\n");
        b.Append($"Cultures: {string.Join(", ", m.Cultures)}. Priorities: {string.Join(", ", m.Priorities.Select(p => $"{p.Key}={p.Value}"))}.\n\n");
        b.Append("| No. | Name | Text | Class | Priority | Category | Cause | Consequence | Operator action | Response time |\n|---|---|---|---|---|---|---|---|---|---|\n");
        foreach (var r in rows)
        {
            if (r.t == null) { b.Append($"| {r.a.Number} | {r.a.Name} | (spare) | | | | | | | |\n"); continue; }
            b.Append($"| {r.a.Number} | {r.a.Name} | {Md(r.a.Text[m.Cultures[0]])} | {r.a.Class} | {r.priority} ({(m.Priorities.TryGetValue(r.priority, out int pr) ? pr : 0)}) | {r.t.Category} | {Md(Fill(r.t.Cause, r.i))} | {Md(Fill(r.t.Consequence, r.i))} | {Md(Fill(r.t.Action, r.i))} | {Md(r.t.ResponseTime)} |\n");
        }
        return b.ToString();
    }

    private static string DocHmi(List<HmiPlan> plans)
    {
        // A member that matches a command is HMI → PLC, with pulse commands marked as cleared by
        // the PLC; every other member is PLC → HMI.
        var b = new StringBuilder("# HMI interface manual — \"DB_HMI\"\n\nEvery member name and status bit below is a frozen contract: panel tags address them by symbolic path. New members and bits are appended; nothing is renamed, retyped, moved or removed (model/hmi-interface.lock.json).\n");
        foreach (var p in plans)
        {
            b.Append($"\n## {p.I.Tag} — {Md(p.I.Description ?? p.I.Template)} ({p.I.Template}){(p.I.Deprecated ? " — deprecated" : "")}\n\n| Member | Type | Direction | Meaning |\n|---|---|---|---|\n");
            foreach (var mem in p.Members)
            {
                bool cmd = p.I.T?.Commands.Any(c => c.Name == mem.Name) == true;
                bool pulse = p.I.T?.Commands.FirstOrDefault(c => c.Name == mem.Name)?.Pulse == true;
                b.Append($"| \"DB_HMI\".{p.I.Tag}.{mem.Name} | {mem.Type} | {(cmd ? (pulse ? "HMI → PLC (pulse, PLC clears)" : "HMI → PLC") : "PLC → HMI")} | {Md(mem.Deprecated ? "deprecated, drives nothing" : mem.Comment)} |\n");
            }
            if (p.Bits.Count > 0) b.Append($"\nStatus word `StatusBits`: {string.Join(", ", p.Bits.Select((bit, k) => $"bit {k} = {bit}"))}.\n");
        }
        return b.ToString();
    }

    // ─── small text/IO helpers ───────────────────────────────────────────────────────────────

    private static string Md(string? s) => (s ?? "").Replace("|", "\\|").Replace("\n", " ");
    /// <summary>
    /// Replaces CR and LF with spaces so text stays on one SCL comment line.
    /// </summary>
    private static string Esc(string s) => (s ?? "").Replace("\r", " ").Replace("\n", " ");

    // A Real initial value must round-trip and keep its real type apparent: "R" alone emits
    // "90" for 90 and "100000" for 1e5 — whole-valued reals lose their decimal point, so ".0"
    // is appended to them.
    internal static string sx(double d)
    {
        string s = d.ToString("R", CultureInfo.InvariantCulture);
        return s.Contains(".") || s.Contains("E") ? s : s + ".0";
    }
    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters; null hashes as empty text.
    /// </summary>
    public static string Sha256(string text)
    {
        using var h = SHA256.Create();
        return string.Concat(h.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")).Select(b => b.ToString("x2")));
    }

    /// <summary>
    /// PreviousLock is the lock JSON of the prior run, Batch goes into the manifest, and Now pins
    /// the manifest timestamp.
    /// </summary>
    public sealed class Options
    {
        public JObject? PreviousLock;
        /// <summary>The equipment.json text; its hash is recorded in generation.json as model_hash.</summary>
        public string? ModelText;
        public string Batch = "batch-001";
        public DateTime? Now;
    }
    /// <summary>
    /// Ok is true only while Problems is empty. Files is sorted ordinally, so the numeric prefixes
    /// order the SCL sources, and Blocks lists block names in the order they were generated.
    /// </summary>
    public sealed class Result
    {
        public JObject? Lock;
        public bool Ok => Problems.Count == 0;
        public SortedDictionary<string, string> Files = new(StringComparer.Ordinal);
        public List<string> Problems = new(), Warnings = new(), Blocks = new();
        public List<(string what, string why, string origin)> Assumptions = new();
    }
}
