using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;
using JalroLin.Models;
using JalroLin.Services;

namespace JalroLin.Core.Serialization
{
    /// <summary>
    /// Builds the torvenex JSON twin for one exported block.
    ///
    ///   id          — stable cross-build identity (independent of the export folder)
    ///   file        — path of the .xml this record points at, relative to the bundle root
    ///   raw_language — the block's actual language (the networks may carry their own)
    ///   is_safety   — F-LAD / F-FBD / F_ prefix
    ///   is_protected— know-how protected (bodies are absent; say so rather than return
    ///                 an echo of the interface, which is the failure mode being fixed)
    ///   fidelity    — tier of the artifact a client would consume (see Fidelity.cs)
    ///   networks    — LAD/FBD/SCL already converted to SCL, so the query layer never
    ///                 has to know Siemens network XML shapes
    /// </summary>
    public static class BlockJson
    {
        /// <summary>
        /// Constants the source evaluates in its interface (e.g. Default := #NUM_OBJECTS)
        /// are model evidence: they tell the reader the model varies by station, which is
        /// exactly what upd_cc_request_fields depends on. The JSON already carried them in
        /// interface[].members[].start_value; this lifts them into a searchable record.
        /// Key is the bare name plus every VAR section they were seen in joined with '|'.
        /// </summary>
        public static Dictionary<string, string> ExtractUserConstants(SimaticMlDocument doc)
        {
            // Case-insensitive keys: a later UserConstant with the same name in any case replaces
            // an earlier one. Only the last value seen survives.
            var constants = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var root = doc.RawDocument?.Root;
            if (root == null) return constants;

            // Matched by local-name suffix, so the namespace of the export does not matter.
            foreach (var uc in root.Descendants().Where(e => e.Name.LocalName.EndsWith("UserConstant", StringComparison.Ordinal)))
            {
                var al = uc.Elements().FirstOrDefault(e => e.Name.LocalName == "AttributeList");
                if (al == null) continue;
                var name = al.Elements().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value?.Trim();
                var value = al.Elements().FirstOrDefault(e => e.Name.LocalName == "Value")?.Value?.Trim();
                // A missing Value element is stored as an empty string, so the constant is still
                // listed. A missing or blank Name is skipped.
                if (!string.IsNullOrEmpty(name)) constants[name] = value ?? "";
            }
            return constants;
        }

        /// <param name="globalConstants">Symbolic constants from _constants.json, keyed bare.
        /// Supplies the values of constants declared outside the body (a <c>#NAME</c> bound
        /// without the <c>#"NAME"</c> symbol reference, or one declared in the Constant
        /// section of an FC whose uses span calling blocks), so array bounds still textually
        /// folded and DB sizes come out as a number rather than "unresolved constant".</param>
        public static JObject Build(SimaticMlDocument doc, string plc, string groupPath,
                                    string relativeFile,
                                    IDictionary<string, string> globalConstants = null)
        {
            var type = doc.BlockType ?? "Unknown";
            // An empty document name falls back to the file name without extension, so id and name
            // are never blank while relativeFile has a name.
            var name = string.IsNullOrEmpty(doc.Name)
                       ? Path.GetFileNameWithoutExtension(relativeFile)
                       : doc.Name;
            // The id is built from plc, type and name only, never from the folder or file path.
            // Moving the export does not change it.
            var id   = BlockId.For(plc, type, name);
            var rawLang = doc.Language ?? "";

            var obj = new JObject
            {
                ["id"]           = id,
                ["plc"]          = plc,
                ["type"]         = type,
                ["name"]         = name
            };
            if (!string.IsNullOrEmpty(doc.Number)) obj["number"] = doc.Number;
            obj["group_path"]  = groupPath ?? "";
            // Backslashes become forward slashes so the same file gives the same string whatever
            // path style the caller used. A null relativeFile stays null.
            obj["file"]        = relativeFile?.Replace('\\', '/');
            obj["raw_language"]= rawLang;

            var secondary = doc.GetHeaderValue("SecondaryType");
            obj["is_safety"] = IsSafety(rawLang, secondary, name);

            // ProtectionLevel only exists for PlcSoftware's "Type" attribute
            // (.NET PlcDocument.ProtectionLevel). UDTs don't have it; for those
            // the equivalent is <KnowHow IsKnowHowProtected="true"/>.
            var protectionLevel = doc.GetHeaderValue("ProtectionLevel");
            var knowHow         = doc.GetHeaderValue("IsKnowHowProtected");
            // Any non-empty ProtectionLevel counts as protected, whatever its value.
            // IsKnowHowProtected counts only when it is "true", compared ignoring case.
            bool isProtected    = !string.IsNullOrEmpty(protectionLevel)
                                  || string.Equals(knowHow, "true", StringComparison.OrdinalIgnoreCase);
            obj["is_protected"] = isProtected;

            // DB-specific: did the generator consider the offline data consistent
            // with the interface? Absent on non-DB blocks and .NET exports that
            // don't emit the attribute (Step7Sp4SystemObserver v2 and earlier).
            var consistent = doc.GetHeaderValue("IsConsistent");
            // is_consistent is written only when the header has the attribute. Absence means
            // unknown, not false.
            if (!string.IsNullOrEmpty(consistent))
                obj["is_consistent"] = string.Equals(consistent, "true", StringComparison.OrdinalIgnoreCase);

            // ── block description (PlcBlockTitle / PlcBlockComment) ──
            // Real Siemens block metadata that was extracted but never reached the
            // JSON shard. Title holds both the block's descriptive title
            // ("FC-TagProcessing") and its calling convention ("FUNCTION") —
            // a FUNCTION_BLOCK shows "DESCRIPTION". Comment is the prose a
            // developer wrote ("German", "REAL", ...). These carry what a reader
            // actually needs to know about a block and were discarded.
            var blockTitle   = GetBlockLevelText(doc, "Title");
            var blockComment = GetBlockLevelText(doc, "Comment");
            if (!string.IsNullOrEmpty(blockTitle))   obj["title"]   = blockTitle;
            if (!string.IsNullOrEmpty(blockComment)) obj["comment"] = blockComment;

            // ── header block (Name / SecondaryType / ProtectionLevel / IsKnowHowProtected / ...) ──
            var header = new JObject();
            foreach (var f in doc.HeaderFields)
            {
                if (string.IsNullOrEmpty(f.Value)) continue;
                // These three are skipped because they already appear as name, number and
                // raw_language. Empty header values are dropped as well.
                if (f.Name == "Name" || f.Name == "Number" || f.Name == "ProgrammingLanguage")
                    continue;  // already top-level
                header[f.Name] = f.Value;
            }
            if (header.Count > 0) obj["header"] = header;

            // ── interface (sections list) ──
            // Every VAR member carries its declared type and Siemens attributes. A
            // flat member list with no type is how "When V_CC_Request_Fields changes,
            // what writes it?" becomes unanswerable — two FCs share the same global
            // name at different addresses, and only the type says which sets which.
            //
            // Arrays carry their bounds, element type and element count; every
            // user-defined type reference seen is collected into uses_types so the
            // query layer can answer "what is T_Utility_V2 built from?".
            if (doc.Sections.Count > 0)
            {
                // Global constants first, then this block's own Constant section wins.
                var constants = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Global values are copied first so that a block's own Constant section overrides
                // a global of the same name. The comparison ignores case, so "MAX" and "max" are
                // the same key.
                if (globalConstants != null)
                    foreach (var kv in globalConstants) constants[kv.Key] = kv.Value;
                foreach (var kv in CollectConstants(doc))   constants[kv.Key] = kv.Value;

                var sections = new JArray();
                var typeRefs = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var sec in doc.Sections)
                {
                    sections.Add(new JObject
                    {
                        ["section"] = sec.Name,
                        ["members"] = FoldMembers(sec.Variables, constants, typeRefs)
                    });
                }
                obj["interface"] = sections;
                // The sorted set keeps uses_types ordered and deduplicated, ignoring case.
                if (typeRefs.Count > 0) obj["uses_types"] = new JArray(typeRefs.ToArray());
            }

            // ── model evidence ──
            // Every UserConstant the source evaluates, and what it is currently set to.
            // Default := #NUM_OBJECTS answers "what is NUM_OBJECTS in this project" in a
            // way the TIA export does not.
            var userConsts = ExtractUserConstants(doc);
            if (userConsts.Count > 0)
            {
                var arr = new JArray();
                // Sorted for stable output across runs.
                foreach (var kv in userConsts.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                    arr.Add(new JObject { ["name"] = kv.Key, ["value"] = kv.Value });
                obj["constants"] = arr;
            }

            // ── PLC tags (.NET PlcTagTable) ──
            // Global symbols created directly in PlcTag table editors. These are
            // NOT block interface members — they live in tables like "PA_PM710
            // Motor" and are the process-data input/output symbols the campaign
            // asked about ("who writes an AI PAW value to V_CC_Request_Fields"
            // — V_CC_Request_Fields is an HMI/PLC tag). Modulo 7: block
            // interfaces are already covered by the interface[] array and
            // type-level (Modulo 8) symbol extraction; tags are a genuine
            // additional symbol class that was silently dropped.
            if (doc.Tags.Count > 0)
            {
                var tags = new JArray();
                foreach (var t in doc.Tags)
                {
                    var to = new JObject { ["name"] = t.Name };
                    if (!string.IsNullOrEmpty(t.DataTypeName))   to["type"]    = t.DataTypeName;
                    if (!string.IsNullOrEmpty(t.LogicalAddress)) to["address"] = t.LogicalAddress;
                    if (!string.IsNullOrEmpty(t.Comment))        to["comment"] = t.Comment;
                    tags.Add(to);
                }
                obj["tags"] = tags;
            }

            // ── networks ──
            string fidelity = ClassifyBlock(doc, type, rawLang, secondary, isProtected, out var nets);
            // The pattern test also covers a null networks value, which ClassifyBlock leaves for
            // every early return.
            if (nets is JArray narr && narr.Count > 0)
            {
                obj["networks"] = narr;
                // A network counts as blank only when it carries "empty": true, which
                // ClassifyBlock sets only for networks with no source element. A missing flag
                // reads as false.
                var blank = narr.Count(n => (bool?)n["empty"] ?? false);
                if (blank > 0) obj["networks_empty"] = blank;            // empty: confirmed unprogrammed, not lost
                // has_logic is true as soon as one network is not blank. With 3 networks of which
                // 2 are empty, blank = 2 < 3, so it is true.
                if (IsCodeBlock(type)) obj["has_logic"] = blank < narr.Count;  // false = blank shell, no business logic
                var writes = Union(narr, "writes");
                var reads  = Union(narr, "reads");
                if (writes.Count > 0) obj["writes"] = writes;   // block-level write set: the query answer
                if (reads.Count  > 0) obj["reads"]  = reads;
            }
            else if (IsCodeBlock(type))
            {
                obj["has_logic"] = false;   // no network at all: far rarer than an empty shell, but the same "no logic"
            }
            obj["fidelity"] = fidelity;
            // A null note means the tier needs no explanation, and no field is written.
            var note = Fidelity.NoteFor(fidelity, rawLang);
            if (note != null) obj["fidelity_note"] = note;

            // ── block-call index (CallInfo/CallInfo from the LIVE portal tree) ──
            // Still first-class: the native call-OBJECT relation catches SIMATIC's
            // drag-copy idiom (an instruction pasted with all its block calls), which
            // the network-walk below does NOT see — a paste is an alien object containing
            // a Call, under the destination block's NetworkSource, outside its
            // ObjectList — and sees Move/MOVE + serialized UDTs it cannot. Keep this AND
            // the network-walk; neither subsumes the other. See CallExtractor.
            try
            {
                // The body is the first root child that is neither DocumentInfo nor Engineering.
                // GetBlockLevelText finds it the same way.
                var body = doc.RawDocument?.Root
                               ?.Elements().FirstOrDefault(e => e.Name.LocalName != "DocumentInfo"
                                                             && e.Name.LocalName != "Engineering");
                var calls = CallExtractor.Extract(body);
                if (calls.Count > 0)
                {
                    var arr = new JArray();
                    // Ordering by target keeps the calls array stable between runs.
                    foreach (var c in calls.OrderBy(c => c.Target, StringComparer.OrdinalIgnoreCase))
                    {
                        var co = new JObject { ["target"]     = c.Target,
                                               ["block_type"] = c.BlockType,
                                               ["id"]         = BlockId.For(plc, c.BlockType, c.Target) };
                        if (!string.IsNullOrEmpty(c.Instance)) co["instance"] = c.Instance;
                        arr.Add(co);
                    }
                    obj["calls"] = arr;
                    obj["call_method"] = "callinfo";
                }
            }
            catch
            {
                // Body extraction is best-effort — some block shapes may not match.
                // Absence of "calls" is not a failure.
            }

            return obj;
        }

        /// <summary>
        /// Block-level fidelity of the artifact a client would consume.
        ///
        /// "native" is a comfortable name for a verdict that has always been true:
        /// a block whose network language is SCL round-trips by construction,
        /// because what the portal serializes IS the SCL text (see Fidelity.cs).
        /// </summary>
        static readonly HashSet<string> UnrepresentableSecondaryTypes
            = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "MCServo", "LookAhead", "MCInterpolator", "CyclicInterrupt.Safety"
            };

        static string ClassifyBlock(SimaticMlDocument doc, string blockType, string language,
                                    string secondaryType, bool isProtected, out JArray networks)
        {
            networks = null;

            // No readable body → the block exists and its interface is sound, but
            // no SCL artifact can be handed to the compiler. Recording this is what
            // lets a change set be split into importable and non-importable parts.
            if (doc.ParseError != null) return "absent";

            // Technology objects (Motion Control) have no SCL form; their XML is
            // preserved but the portal will not regenerate compilable text from it.
            if (!string.IsNullOrEmpty(secondaryType)
                && UnrepresentableSecondaryTypes.Contains(secondaryType))
                return "unrepresentable";

            // HMI-as-code is not SCL under any reading. ProDiag alarm texts travel
            // as XLIFF re-import artifacts that the portal itself cannot find
            // ("Changing the text selection was not possible because the text was
            // not found"); the UDTs integrated from them are plain and importable,
            // so this is the text layer, not the change.
            if (language != null
                && language.StartsWith("ProDiag", StringComparison.OrdinalIgnoreCase))
                return "unrepresentable";

            // Non-code blocks return before the network loop, so networks stays null and Build
            // writes no networks, reads or writes for them.
            if (!IsCodeBlock(blockType)) return "native";   // DB / UDT / Tag: no logic to convert

            // A code block with zero networks is "opaque" and leaves networks null. Build then
            // writes has_logic = false through its else branch.
            if (doc.Networks.Count == 0) return "opaque";   // a body element existed but nothing converted
            networks = new JArray();
            string worst = null;

            foreach (var net in doc.Networks)
            {
                // A network without its own language inherits the block's language. This inherited
                // value is what later selects the GRAPH reason and is written as "language".
                string lang = string.IsNullOrEmpty(net.Language) ? language : net.Language;

                // Empty network: the portal wrote no network body at all. Found
                // across a full PN230 export (the empty shells are out of band and
                // always safe — zero instructions, zero externals, compiler OB1).
                if (net.SourceElement == null)
                {
                    // An empty network has no source element and so has no scl, symbol edges or
                    // call sites. It still rates as "native" and carries "empty" so Build can
                    // count it.
                    var en = new JObject
                    {
                        ["index"]    = net.Index
                    };
                    if (!string.IsNullOrEmpty(net.Title))   en["title"]   = net.Title;
                    if (!string.IsNullOrEmpty(net.Comment)) en["comment"] = net.Comment;
                    en["language"] = lang;
                    en["fidelity"] = "native";
                    en["empty"]    = true;
                    networks.Add(en);
                    worst = Fidelity.Worst(worst, "native");
                    continue;
                }

                // SafeConvert needs the unwrapped CompileUnit so the converter sees
                // the network body directly, not the wrapper. The .sidecar.json
                // shard (written by SclBackfill) already carries exactly the body
                // the materializer's query_scl would return; live extraction
                // just didn't.
                var scl = SafeConvert(net);
                var netFidelity = ClassifyNetwork(net, lang, scl);

                var nj = new JObject
                {
                    ["index"]    = net.Index
                };
                if (!string.IsNullOrEmpty(net.Title))   nj["title"]   = net.Title;
                if (!string.IsNullOrEmpty(net.Comment)) nj["comment"] = net.Comment;
                nj["language"] = lang;
                nj["fidelity"] = netFidelity;
                // A projection_partial network gets a reason instead of scl, so the unusable
                // placeholder or error text never reaches the record. Every other tier keeps its
                // scl, "opaque" included.
                if (netFidelity == "projection_partial")
                    nj["reason"] = ReasonFor(net, lang);
                else
                    nj["scl"] = scl;

                // Be honest about the reason, not just the fact.
                if (netFidelity == "opaque")
                    nj["reason"] = "STL network: the SCL lift is an approximation for orientation only " +
                                   "and no read/write edges are extracted, so who_writes/who_reads cannot " +
                                   "see this network. Read the raw StatementList XML or open the block in TIA Portal.";
                if (netFidelity == "lossy")
                {
                    nj["lossy"]        = true;
                    // The Cast to object is needed so each issue becomes its own element of the
                    // JArray rather than one nested value.
                    nj["lossy_issues"] = new JArray(SclConverter.LossyIssuesIn(scl).Cast<object>().ToArray());
                }

                AddSymbolEdges(nj, net);

                networks.Add(nj);
                worst = Fidelity.Worst(worst, netFidelity);
            }

            // Protection caps the block at "opaque" or worse, even when every network converted
            // cleanly. It is applied after the loop, so it also covers a protected block whose
            // networks all look native.
            if (isProtected) worst = Fidelity.Worst(worst, "opaque");
            // A null worst is reached only when the loop added nothing, which cannot happen once
            // Networks.Count > 0. The fallback keeps the return value non-null anyway.
            return worst ?? "native";
        }

        /// <summary>
        /// The fidelity tier of a single converted network.
        ///
        /// Native means the portal serialized SCL text — the network will
        /// round-trip through the compiler exactly. Being unable to answer "what
        /// touches this symbol" from it is a query limitation, not a fidelity one:
        /// the artifact a client would import is still compilable source.
        /// </summary>
        static string ClassifyNetwork(SimaticNetwork net, string language, string scl)
        {
            var body = net.SourceElement?.Name.LocalName;

            // In practice this branch is not reached from ClassifyBlock, which handles null source
            // elements before calling here.
            if (body == null) return "projection_partial";        // no network body at all
            // These prefixes must match the text produced by SafeConvert and the converter.
            // Changing the "// Error converting network:" message in SafeConvert would let a
            // failed conversion be rated by its body kind instead of projection_partial.
            if (scl == null
                || scl.StartsWith("// Unsupported network format", StringComparison.Ordinal)
                || scl.StartsWith("// Error converting", StringComparison.Ordinal))
                return "projection_partial";                        // body present, no decoder

            switch (body)
            {
                case "StructuredText":
                    // Pure SCL body. The .xml view IS the SCL text.
                    return "native";
                case "FlgNet":
                    // LAD/FBD — converted by SclConverter.ParseFlgNetworkAtomic,
                    // which extracts Operation Name (dispatch key) and AddressComment
                    // (inline parameter label) via the parts/wires wiring grammar.
                    // Lossy now means a genuine wiring decode failure: no part section,
                    // a part with no resolvable Uid/TypeName, or an exception in the
                    // body. The Operation+AddressComment metadata is always present
                    // on real networks; if it isn't, the converter emits a
                    // "// ⚠ LOSSY: ..." marker the adapter's icv_lossy_issues column
                    // can name. Orientation only — the wiring is gone.
                    if (!SclConverter.IsLossy(scl)) return "derived";
                    return "lossy";
                case "StatementList":
                    // STL — ParseStlNetworkAtomic prepends an "// [STL Network …-N]"
                    // header and dumps the flat instruction list as a "//" comment.
                    // It is an approximation for human orientation only: the logic is
                    // trapped in comments, so SclEditOp.ReplaceNetwork on this network
                    // would erase the real STL body. Previously this tier was unnamed
                    // and collapsed into the default branch as "projection_partial",
                    // which mislabelled it and made any fidelity filter skip STL.
                    return "opaque";
                default:
                    // Graph (GRAPH/SFC) and any body the decoder does not know —
                    // both genuinely have no SCL form in torvenex.
                    return "projection_partial";
            }
        }

        static string ReasonFor(SimaticNetwork net, string language)
        {
            var body = net.SourceElement?.Name.LocalName;
            // Mirrors the null-body case in ClassifyNetwork so that reason and tier agree.
            if (body == null)
                return "Network has no source element (empty network).";
            // GRAPH is SFC/sequence logic — distinct from any network format.
            if (string.Equals(language, "GRAPH", StringComparison.OrdinalIgnoreCase)
                || string.Equals(body, "Graph", StringComparison.OrdinalIgnoreCase))
                return "GRAPH/SFC sequencer logic has no decoder in torvenex — body not extracted. " +
                       "The XML is complete, so import is safe.";
            return "Network format '" + body + "' has no decoder in torvenex — body not extracted. " +
                   "The XML is complete, so import is safe.";
        }

        /// <summary>
        /// Per-network symbol edges, whatever the language. LAD/FBD and STL are
        /// lifted to SCL for humans; this extracts the same relation from the
        /// native XML so cause-analysis works across the whole estate.
        /// </summary>
        static void AddSymbolEdges(JObject nj, SimaticNetwork net)
        {
            System.Collections.Generic.IReadOnlyList<JalroLin.Core.Analysis.SymbolAccess> accesses;
            // If symbol extraction throws, the method returns before AddCallSites, so that network
            // also gets no call_sites.
            try { accesses = JalroLin.Core.Analysis.SymbolAccessExtractor.Extract(net.SourceElement); }
            catch { return; }

            // Call sites are emitted for every network language — SclConverter
            // cannot extract them outside SCL. Collected before the empty-accesses
            // return: a parameter-less block call (e.g. a single-param MOVE) has
            // zero symbol accesses but must still appear in the caller's graph.
            AddCallSites(nj, net);

            // This return also guarantees that accesses[0] further down exists.
            if (accesses.Count == 0) return;

            var writes = new JArray();
            var reads  = new JArray();
            var writesBase = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            var readsBase  = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

            // Sorted case-insensitively, so output is stable. Duplicate symbols are kept in writes
            // and reads, and Union at block level removes them later.
            foreach (var a in accesses.OrderBy(x => x.Symbol, StringComparer.OrdinalIgnoreCase))
            {
                // "readwrite" counts as both a write and a read. Any other Direction value is
                // dropped from both lists.
                bool w = a.Direction == "write" || a.Direction == "readwrite";
                bool r = a.Direction == "read"  || a.Direction == "readwrite";
                if (w) writes.Add(a.Symbol);
                if (r) reads.Add(a.Symbol);

                // A base is recorded only when it differs from the symbol itself, so a plain
                // whole-variable access adds nothing to writes_base or reads_base. The sorted sets
                // dedupe bases case-insensitively.
                if (a.Base != null && a.Base != a.Symbol)
                {
                    if (w) writesBase.Add(a.Base);
                    if (r) readsBase.Add(a.Base);
                }
            }

            if (writes.Count > 0) nj["writes"] = writes;
            if (reads.Count  > 0) nj["reads"]  = reads;
            if (writesBase.Count > 0) nj["writes_base"] = new JArray(writesBase.ToArray());
            if (readsBase.Count  > 0) nj["reads_base"]  = new JArray(readsBase.ToArray());

            // Same for every access on this network: where this block's indexed edges
            // came from (the network body's symbols are all one record). "from_objectlist"
            // is the trustworthy kind; anything else must say so rather than read as fact.
            var conf = accesses[0].Confidence;
            if (conf != null) nj["edge_confidence"] = conf;
        }

        static void AddCallSites(JObject nj, SimaticNetwork net)
        {
            try
            {
                var sites = CallExtractor.ExtractSites(net.SourceElement);
                // No call sites means no call_sites field at all, never an empty array.
                if (sites.Count == 0) return;
                var arr = new JArray();
                foreach (var s in sites)
                {
                    var ps = new JArray();
                    foreach (var p in s.Params)
                    {
                        var pj = new JObject { ["name"] = p.Name };
                        // section is omitted when null, but actual is always written, even when it
                        // is null.
                        if (p.Section != null) pj["section"] = p.Section;
                        pj["actual"] = p.Actual;
                        ps.Add(pj);
                    }
                    var o = new JObject { ["target"] = s.Target, ["block_type"] = s.BlockType };
                    // Checked against null only, so an empty instance string is still written. The
                    // block-level calls list skips empty instances instead.
                    if (s.Instance != null) o["instance"] = s.Instance;
                    o["params"] = ps;
                    arr.Add(o);
                }
                nj["call_sites"] = arr;
            }
            catch
            {
                // Call-site extraction is best-effort; absence is not a failure.
            }
        }

        static string SafeConvert(SimaticNetwork net)
        {
            try
            {
                // No CompileUnit returns null, not an error string, and ClassifyNetwork reads both
                // the same way.
                if (net.CompileUnitElement == null) return null;
                // Normalize CRLF → LF so .eq.json records never carry a stray
                // \r attached to whatever token ends a literal line. The
                // materializer's prompt-load also does a safety normalize, but
                // doing it at source is cleaner: one canonical form everywhere.
                return SclConverter.ConvertNetwork(net.CompileUnitElement)?.Replace("\r\n", "\n");
            }
            catch (Exception ex)
            {
                // The returned text starts with "// Error converting", the prefix ClassifyNetwork
                // tests. A failure therefore ends up as projection_partial rather than being lost.
                return "// Error converting network: " + ex.Message;
            }
        }

        /// <summary>Union of a string-array element across LAD/FBD networks.</summary>
        static JArray Union(JArray networks, string field)
        {
            // Block-level sets are case-insensitive, sorted and free of duplicates and empty
            // strings. Two networks writing "Motor" and "MOTOR" give one entry, whichever spelling
            // the set kept first.
            var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in networks)
            {
                var arr = n[field] as JArray;
                if (arr == null) continue;
                foreach (var t in arr)
                {
                    var s = (string)t;
                    if (!string.IsNullOrEmpty(s)) set.Add(s);
                }
            }
            // With no values this returns an empty array. Build checks Count before writing the
            // field.
            return new JArray(set.ToArray());
        }

        static bool IsCodeBlock(string blockType)
            => blockType == "FB" || blockType == "FC" || blockType == "OB";

        static bool IsSafety(string language, string secondaryType, string name)
        {
            // A language prefix matches in any case, while the name prefix must be exactly "F_".
            // So "f_Motor" as a name is not safety, but "f_lad" as a language is.
            if (!string.IsNullOrEmpty(language) && language.StartsWith("F_", StringComparison.OrdinalIgnoreCase)) return true;
            // Any secondary type containing "Safety", in any case, counts. This includes
            // "CyclicInterrupt.Safety", which is also classed unrepresentable.
            if (!string.IsNullOrEmpty(secondaryType) && secondaryType.IndexOf("Safety", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (!string.IsNullOrEmpty(name) && name.StartsWith("F_", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Pull all Section="Constant" variables that define a StartValue
        /// (literal or symbolic constant reference like #MyConstant).
        /// Constants have no Offset element (their "value" is a literal, not
        /// memory), so the parser doesn't create a matching Variable row;
        /// look at the raw section variables instead.
        /// </summary>
        static Dictionary<string, string> CollectConstants(SimaticMlDocument doc)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var sec in doc.Sections)
            {
                if (!sec.Name.Equals("Constant", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var v in sec.Variables)
                {
                    // A constant with no start value is skipped. It leaves any global value of the
                    // same name in place rather than blanking it.
                    if (string.IsNullOrEmpty(v.Name) || string.IsNullOrEmpty(v.StartValue)) continue;
                    result[v.Name] = v.StartValue;
                }
            }
            return result;
        }

        /// <summary>
        /// SimaticVariable rows arrive in document order with a Depth that says
        /// what is under what: Depth+1 on a row lands it in the nearest preceding
        /// member's Sections (struct and array members with no Offset element —
        /// see SimaticMlParser.HandleMemberStart). The flat list this used to
        /// emit forgot that, so a query for members.lat or members.pitch_ctrl on
        /// T_Utility_Modulo8 — which is SORTED — found none: the members exist
        /// only on their parent. Rebuild the tree so those parents come out of
        /// the JSON honest.
        ///
        /// An ARRAY keeps its ELEMENT type in "type" and describes its bounds in
        /// "array" — the same move the UDT tier made. Overwriting "type" with
        /// "Array[0..3] of \"UDT_PCT_PID\"" hid the type edge that the StructuredText
        /// spans / type_size / type_offsets tools read: T_VarBundle_30 (a 30-member
        /// execution-order grouping that carries PCT, RampOffAlarms, AutoRampOff,
        /// PA_backup3 and RevIndicator) showed up as a leaf, so types_containing
        /// said "0 uses" against 166 interface uses and tracing ran out at
        /// T_VarBundle_30 instead of reaching the PID_Compact sites. type_size
        /// still sized the group at 44 bytes on that same data, because the
        /// parser's bare-name key fallback found the other T_VarBundle_* entries;
        /// the outputs disagreed because the input did.
        /// </summary>
        static JArray FoldMembers(IReadOnlyList<SimaticVariable> vars, Dictionary<string, string> constants, ISet<string> typeRefs)
        {
            var root = new JArray();
            // The root run is tagged -1 so that no real depth of 0 or more can pop it.
            var stack = new List<KeyValuePair<int, JArray>> { new KeyValuePair<int, JArray>(-1, root) };
            var owner = new Dictionary<JArray, JObject>();   // each nested run → the member that owns it

            foreach (var v in vars)
            {
                // Pop every open level at the same depth or deeper, so the top of the stack is the
                // nearest preceding member one level shallower. The sentinel at depth -1 is never
                // popped because of the Count > 1 guard, so a row of any depth always has a
                // parent. For example, depths 0, 1, 1, 0 put the first row in root, the next two
                // under the first row, and the last back in root. A row that jumps several levels
                // (0 then 2) lands under the depth-0 member, because nothing at depth 1 is open.
                while (stack.Count > 1 && stack[stack.Count - 1].Key >= v.Depth)
                    stack.RemoveAt(stack.Count - 1);

                var m = new JObject { ["name"] = v.Name ?? "" };
                if (!string.IsNullOrEmpty(v.Datatype))   m["type"]        = v.Datatype;
                if (!string.IsNullOrEmpty(v.StartValue)) m["start_value"] = v.StartValue;
                if (!string.IsNullOrEmpty(v.Comment))    m["comment"]     = v.Comment;
                if (!string.IsNullOrEmpty(v.Remanence))  m["remanence"]   = v.Remanence;

                // These are Siemens semantics, not UI noise:
                //   external_accessible — OPC UA server publishes it (NODEATTRIBUTE external-accessible)
                //   external_visible    — visible in boundary scope
                //   external_writable   — RW vs RO in boundary scope
                //   setpoint            — HMI-settable on a DB (true/false only)
                if (v.BooleanAttributes != null)
                {
                    // Each flag is copied only when the attribute is present. A missing attribute
                    // writes nothing, which is not the same as false.
                    if (v.BooleanAttributes.TryGetValue("ExternalAccessible",  out var ea)) m["external_accessible"] = ea;
                    if (v.BooleanAttributes.TryGetValue("ExternalVisible",     out var ev)) m["external_visible"]    = ev;
                    if (v.BooleanAttributes.TryGetValue("ExternalWritable",    out var ew)) m["external_writable"]   = ew;
                    if (v.BooleanAttributes.TryGetValue("SetPoint",            out var sp)) m["setpoint"]            = sp;
                }

                if (!string.IsNullOrEmpty(v.Datatype))
                {
                    // Constants go in so that array bounds named by a constant can be folded into
                    // numbers. An unresolved bound leaves TotalElements empty.
                    var dti = DataTypeInfo.Parse(v.Datatype, constants);
                    if (!string.IsNullOrEmpty(dti.ElementType)) m["element_type"] = dti.ElementType;
                    if (dti.IsArray)
                    {
                        var dims = new JArray();
                        foreach (var d in dti.Dimensions)
                        {
                            var dj = new JObject { ["lower"] = d.Lower, ["upper"] = d.Upper };
                            if (d.Count.HasValue) dj["count"] = d.Count.Value;
                            dims.Add(dj);
                        }
                        var arr = new JObject { ["dimensions"] = dims };
                        var total = dti.TotalElements;
                        // Without a total, the reason is written instead, so a reader can tell an
                        // unresolved bound from a missing array.
                        if (total.HasValue) arr["elements"] = total.Value;
                        else arr["elements_unknown_reason"] = "an array bound is a constant that could not be resolved";
                        m["array"] = arr;
                    }
                    if (dti.IsStruct)
                        m["is_struct"] = true;
                    if (dti.IsUserType)
                    {
                        m["is_user_type"] = true;
                        // The element type is recorded, not the full array text, so an array of a
                        // UDT still counts as a use of that UDT.
                        typeRefs?.Add(dti.ElementType);
                    }
                }

                // Every member is first added to its parent and then opened as a possible parent
                // for the rows that follow. This order matters: pushing before adding would make
                // the member its own container.
                stack[stack.Count - 1].Value.Add(m);
                // Every member gets a children run, even a leaf. Empty runs are filtered out after
                // the loop, so no empty "members" array is ever written.
                var children = new JArray();
                owner[children] = m;
                stack.Add(new KeyValuePair<int, JArray>(v.Depth, children));
            }

            // "members" only where there ARE members. A leaf carrying an empty
            // "members" array would say "this block's members are known to be none",
            // which is exactly the claim the Sections omission used to make wrongly
            // and the indexer cannot tell apart from the right one.
            foreach (var kv in owner)
                if (kv.Key.Count > 0) kv.Value["members"] = kv.Key;
            return root;
        }

        /// <summary>
        /// Block-level "Title" or "Comment" from the document — Siemens stores
        /// these as MultilingualText in the AttributeList of the engineering
        /// body, specifically on elements where CompositionName matches.
        /// LAD/FBD network-level Title+Comment are walked by a different
        /// routine (PlcSOClassExtensions / network extraction).
        ///
        /// Skips Text elements that live under a CompileUnit — those are
        /// network-level titles/comments (network title/comment in LAD /
        /// FBD bodies) and must NOT surface as the block's description.
        /// Only block-level MultilingualText on the body's ObjectList root
        /// qualifies. The body is located by name (anything that isn't
        /// DocumentInfo or Engineering) so we don't bake AttributeList
        /// versions into the lookup.
        /// </summary>
        static string GetBlockLevelText(SimaticMlDocument doc, string compositionName)
        {
            var root = doc.RawDocument?.Root;
            if (root == null) return null;
            // The first root child that is neither DocumentInfo nor Engineering is taken as the
            // block body. A root with only those two returns null.
            var block = root.Elements()
                .FirstOrDefault(e => e.Name.LocalName != "DocumentInfo"
                                  && e.Name.LocalName != "Engineering");
            if (block == null) return null;

            // Matching texts are tried in document order. The first one whose Text is non-blank
            // after trimming wins, so a blank first language falls through to the next one.
            foreach (var mt in block.Descendants()
                                    .Where(e => e.Name.LocalName == "MultilingualText"
                                             && (string)e.Attribute("CompositionName") == compositionName
                                             && !HasCompileUnitAncestor(e)))
            {
                var text = mt.Descendants()
                             .Where(e => e.Name.LocalName == "Text")
                             .Select(e => e.Value?.Trim())
                             .FirstOrDefault(s => !string.IsNullOrEmpty(s));
                if (!string.IsNullOrEmpty(text)) return text;
            }
            return null;
        }

        /// <summary>True when the element lives inside a CompileUnit (LAD/FBD
        /// network wrapper). Used to exclude network-title/comment Text
        /// elements from the block-level extraction.</summary>
        static bool HasCompileUnitAncestor(System.Xml.Linq.XElement e)
        {
            for (var p = e.Parent; p != null; p = p.Parent)
            {
                // Any ancestor whose local name ends in CompileUnit counts. Checking by suffix and
                // local name means the namespace does not matter.
                if (p.Name.LocalName.EndsWith("CompileUnit", StringComparison.Ordinal)) return true;
            }
            return false;
        }
    }
}
