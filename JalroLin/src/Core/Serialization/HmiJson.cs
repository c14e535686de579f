using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Serialization
{
    /// <summary>
    /// The one converter from HMI SimaticML to the curated JSON briefs.
    /// Consumes the SAME parsed document <see cref="SimaticMlParse"/> produced and wraps into a
    /// <see cref="BlockFile"/>; nothing here opens a zip or knows about git. That is the whole
    /// point of the provider split — git gets this for free on every already-imported version.
    ///
    /// Why this converts at all: the CLI used to degrade an HMI `.xml` straight to RAW XML, the
    /// one kind of artifact an assistant is worst at reading (positions, colours, size attrs,
    /// idents). A brief is the same information buildable into HMI cheaply, and it costs far
    /// less context.
    ///
    /// Deliberately NOT a lossless projection: geometry, colours, fonts,
    /// NamingTemplates, StyleLibrary and Create/Modified attributes are out of scope. What IS
    /// captured — bindings, animations, events, and navigation targets — is exactly what a
    /// reviewer needs to answer "does this screen drive the right tags and go to the right
    /// place", which is the HMI blind spot the intent classifier marks GATE.
    /// </summary>
    public static class HmiJson
    {
        /// <summary>What a tag-table brief DELIBERATELY cannot say. PlannedReportTests asserts
        /// this string exists in the source.</summary>
        public const string TagTableNote =
            "SIMATIC ML tag exports do not carry the ControllerTag link; plc_tag is unknowable "
            + "from the export (see knowledge/simatic-ml/per-tag-import-vs-table.md)";

        // ------------------------------------------------------------------

        /// <param name="relativeFile">Forward-slash path inside the library root, used for the
        /// stable block id — supply it the same way the CLI does for ordinary blocks so the
        /// same object keeps the same id under git and the live provider.</param>
        public static JObject Build(XDocument doc, string device, string relativeFile)
        {
            XElement content = ContentRoot(doc);
            // The file name stands in for the record name when the content has no Name attribute,
            // and "unknown" stands in when relativeFile is null.
            string fileName = System.IO.Path.GetFileNameWithoutExtension(relativeFile ?? "unknown");
            if (content == null)
            {
                // A document with only Engineering/DocumentInfo still yields a record, so its
                // existence is reported rather than silently dropped.
                return Opaque(device, "Hmi.Unknown", fileName, relativeFile,
                    "document has no content element besides Engineering/DocumentInfo");
            }

            string root = content.Name.LocalName;
            string name = Attr(content, "Name");
            if (string.IsNullOrEmpty(name)) name = fileName;

            switch (root)
            {
                case "Hmi.Screen.Screen":
                    return BuildScreen(content, device, "Screen", name, relativeFile);
                case "Hmi.Screen.ScreenTemplate":
                    return BuildScreen(content, device, "ScreenTemplate", name, relativeFile);
                case "Hmi.Screen.ScreenPopup":
                    return BuildScreen(content, device, "ScreenPopup", name, relativeFile);
                case "Hmi.Screen.ScreenGlobalElements":
                    return BuildScreen(content, device, "ScreenGlobalElements", name, relativeFile);
                case "Hmi.Screen.ScreenOverview":
                    return BuildScreen(content, device, "ScreenOverview", name, relativeFile);
                case "Hmi.Tag.TagTable":
                    return BuildTagTable(content, device, name, relativeFile);
                case "Hmi.TextGraphicList.TextList":
                    return BuildTextList(content, device, name, relativeFile);
                case "Hmi.TextGraphicList.GraphicList":
                    return BuildGraphicList(content, device, name, relativeFile);
                case "Hmi.Cycle.Cycle":
                    return BuildCycle(content, device, name, relativeFile);
                default:
                    // Everything else group-capable is a communication connection; its brief is
                    // small and useful (device + port), so decoding is cheap to keep. Anything
                    // genuinely unknown degrades honestly.
                    if (root.StartsWith("Hmi.Communication.", StringComparison.Ordinal)
                        || root.EndsWith(".Connection", StringComparison.Ordinal))
                        return BuildConnection(content, device, name, relativeFile);
                    // An unknown root keeps its full element name as the record type, and its id
                    // is built from it, so each unknown kind gets its own id space.
                    return Opaque(device, root, name, relativeFile, null);
            }
        }

        // ------------------------------------------------------------------
        // Screens
        // ------------------------------------------------------------------

        static JObject BuildScreen(XElement root, string device, string type, string name,
                                   string relativeFile)
        {
            var o = NewRecord(device, type, name, relativeFile);

            string number = Attr(root, "Number");
            if (!string.IsNullOrEmpty(number)) o["number"] = number;

            string width = Attr(root, "Width"), height = Attr(root, "Height");
            if (!string.IsNullOrEmpty(width) && !string.IsNullOrEmpty(height))
                o["size"] = width + "x" + height;

            // Template assignment lives in AttributeList/LinkList/HmiTarget — only screens use
            // the word "Template" for their own base, so match on that rather than hard-coding
            // the suffix per content type.
            string template = LinkName(LinkListOf(root)?.Elements()
                .FirstOrDefault(e => e.Name.LocalName.IndexOf("Template",
                    StringComparison.OrdinalIgnoreCase) >= 0));
            if (!string.IsNullOrEmpty(template)) o["template"] = template;

            // Navigation targets are @OpenLink TargetIDs keyed by '#'+Attribute/@ID. Resolve
            // them to screen NAMES here so the brief is self-contained.
            var idToName = BuildIdMap(root);

            var objects = new JArray();
            // Tags are collected across all objects, bindings, animations and events of the screen
            // into one set.
            var tagsUsed = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            var navigations = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // Ordinal ordering of omission keys keeps omissions[] in a stable order between runs,
            // so the output diffs cleanly.
            var omissions = new SortedDictionary<string, int>(StringComparer.Ordinal);

            foreach (var child in Children(ObjList(root)))
            {
                switch (child.Name.LocalName)
                {
                    case "Hmi.Screen.ScreenLayer":
                        // Every layer passes the same accumulators, so the screen-level sets and
                        // omissions see every layer.
                        WalkLayer(child, objects, tagsUsed, navigations, omissions, idToName);
                        break;
                    case "Hmi.Screen.SoftKey":
                        // Observed on real screens: function keys sit as DIRECT children of
                        // ObjectList, never inside a ScreenLayer. A layer walk would skip them
                        // entirely, along with every tag/navigation they drive.
                        objects.Add(DecodeItem(child, null, tagsUsed, navigations, omissions, idToName));
                        break;
                    case "MultilingualText":
                        break; // tooltip text for the screen's own event handlers — not an object
                    default:
                        // Anything directly under the screen's ObjectList other than layers, soft
                        // keys and MultilingualText counts as an omission and turns fidelity to
                        // projection_partial.
                        Bump(omissions, child.Name.LocalName);
                        break;
                }
            }

            if (objects.Count > 0) o["objects"] = objects;
            // SortedSet with OrdinalIgnoreCase gives a stable, deduplicated order. Tags that
            // differ only by case collapse into the first spelling seen.
            if (tagsUsed.Count > 0) o["tags_used"] = new JArray(tagsUsed.Cast<object>().ToArray());
            if (navigations.Count > 0)
                o["navigations"] = new JArray(navigations.Cast<object>().ToArray());
            o["note"] = ScreenScopeNote;

            // Fidelity is decided after every child has been walked, because any nested omission
            // must downgrade the whole screen.
            ApplyFidelity(o, omissions);
            return o;
        }

        const string ScreenScopeNote =
            "objects capture the logic-bearing content (texts, tag bindings, animations, events); "
            + "geometry, colours and fonts are deliberately not represented";

        static void WalkLayer(XElement layer, JArray objects, ISet<string> tagsUsed,
                              ISet<string> navigations, IDictionary<string, int> omissions,
                              IDictionary<string, string> idToName)
        {
            string layerName = Attr(layer, "Index");
            foreach (var child in Children(ObjList(layer)))
            {
                // Nested layers are walked recursively. Their objects get the inner layer's Index,
                // not the outer one's.
                if (child.Name.LocalName == "Hmi.Screen.ScreenLayer")
                    WalkLayer(child, objects, tagsUsed, navigations, omissions, idToName);
                else
                    objects.Add(DecodeItem(child, layerName, tagsUsed, navigations, omissions,
                        idToName));
            }
        }

        static JObject DecodeItem(XElement item, string layer, ISet<string> tagsUsed,
                                  ISet<string> navigations, IDictionary<string, int> omissions,
                                  IDictionary<string, string> idToName)
        {
            var o = new JObject
            {
                ["name"] = Attr(item, "ObjectName") ?? "",
                ["type"] = ShortType(item.Name.LocalName),   // "Symbol", "Circle", "TextList", …
            };
            // Soft keys pass a null layer, so their objects carry no "layer" key.
            if (layer != null) o["layer"] = layer;

            var texts = new JObject();
            var bindings = new JArray();
            var animations = new JArray();
            var events = new JArray();

            foreach (var sub in Children(ObjList(item)))
            {
                switch (sub.Name.LocalName)
                {
                    case "MultilingualText":
                        CollectTexts(sub, texts);
                        break;
                    case "Hmi.Screen.Property":
                        CollectBindings(sub, Attr(sub, "Name"), bindings, tagsUsed, omissions);
                        break;
                    case "Hmi.Dynamic.VisibilityAnimation":
                        animations.Add(DecodeAnimation(sub, "visibility", tagsUsed));
                        break;
                    case "Hmi.Dynamic.RangeAppearanceAnimation":
                        animations.Add(DecodeAnimation(sub, "appearance", tagsUsed));
                        break;
                    case "Hmi.Event.Event":
                        DecodeEvent(sub, events, tagsUsed, navigations, idToName);
                        break;
                    case "Hmi.Globalization.MultiLingualFont":
                        break; // per-item font — deliberately out of scope
                    default:
                        // Primitives reuse the well-known sub-parts with the same composition
                        // names, so tag/screen references under them are decoded identically.
                        foreach (var tag in TagRefsUnder(sub)) tagsUsed.Add(tag);
                        Bump(omissions, sub.Name.LocalName);
                        break;
                }
            }

            if (texts.Count > 0) o["texts"] = texts;
            if (bindings.Count > 0) o["bindings"] = bindings;
            if (animations.Count > 0) o["animations"] = animations;
            if (events.Count > 0) o["events"] = events;
            return o;
        }

        // ------------------------------------------------------------------
        // Screen sub-part decoding
        // ------------------------------------------------------------------

        /// <summary>"Symbol" from "Hmi.Screen.Symbol", "Circle" from "Hmi.Screen.Primitive.Circle".</summary>
        static string ShortType(string localName)
        {
            // Only the "Hmi.Screen." prefix is cut, so "Hmi.Screen.Primitive.Circle" becomes
            // "Primitive.Circle" here. Other names keep only their last segment, so
            // "Hmi.Dynamic.X" becomes "X".
            if (localName.StartsWith("Hmi.Screen.", StringComparison.Ordinal))
                return localName.Substring("Hmi.Screen.".Length);
            int dot = localName.LastIndexOf('.');
            // A name with no dot is returned unchanged.
            return dot < 0 ? localName : localName.Substring(dot + 1);
        }

        /// <summary>MultilingualText (Text; also TextOn/TextOff in the wild) →
        /// {culture: flattened-text}. Loose <c>&lt;b&gt;</c>/<c>&lt;font&gt;</c>
        /// markup inside <c>&lt;Text&gt;</c> is flattened to its text — the markup is noise for
        /// review and unrelated to whether a translation exists.</summary>
        static void CollectTexts(XElement mlText, JObject texts)
        {
            string composition = Composition(mlText);
            // Which piece of a multistate element this text belongs to.
            int rank = composition == "Text" ? 0 : (composition == "TextOff" ? 1
                     : (composition == "TextOn" ? 2 : 9));
            // Only Text, TextOff and TextOn are collected; any other composition gets rank 9 and
            // leaves texts untouched.
            if (rank == 9) return; // other compositions are not collected

            foreach (var item in mlText.Descendants().Where(
                e => e.Name.LocalName == "MultilingualTextItem"))
            {
                string culture = Attr(item, "Culture");
                string text = FlattenText(AttrEl(item, "Text"));
                if (string.IsNullOrEmpty(culture) || string.IsNullOrEmpty(text)) continue;
                if (texts[culture] != null && rank != 0) continue;
                // A culture that already has a text keeps it, so across several MultilingualText
                // parts of one item the first non-empty text per culture is the one kept.
                if (texts[culture] == null) texts[culture] = text;
            }
        }

        /// <summary>The tag behind a Property. Prefer the explicit
        /// <c>TagConnectionDynamic</c> wrapper (how WinCC marks a dynamic Text); fall back to
        /// any Tag reference anywhere under the property, and count the property as not
        /// decoded.</summary>
        static void CollectBindings(XElement property, string propertyName, JArray bindings,
                                    ISet<string> tagsUsed, IDictionary<string, int> omissions)
        {
            bool found = false;

            foreach (var dyn in property.Descendants()
                .Where(e => e.Name.LocalName == "Hmi.Dynamic.TagConnectionDynamic"))
            {
                string tag = LinkName(LinkListOf(dyn)?.Elements()
                    .FirstOrDefault(e => e.Name.LocalName == "Tag"));
                if (string.IsNullOrEmpty(tag)) continue;
                bindings.Add(new JObject { ["property"] = propertyName ?? "?", ["tag"] = tag });
                tagsUsed.Add(tag);
                found = true;
            }

            // With no TagConnectionDynamic tag, the fallback still records every Tag link under
            // the property in tags_used. The property is then counted as an omission under its
            // first ObjectList child's type, or "Hmi.Screen.Property(empty)".
            if (!found)
            {
                foreach (var tag in TagRefsUnder(property)) tagsUsed.Add(tag);
                var first = Children(ObjList(property)).FirstOrDefault();
                Bump(omissions, first?.Name.LocalName ?? "Hmi.Screen.Property(empty)");
            }
        }

        /// <summary>Trigger tag @OpenLink, activation range = RangeStart/RangeEnd attrs
        /// (VisibilityAnimation) or Range children (RangeAppearanceAnimation).</summary>
        static JObject DecodeAnimation(XElement anim, string kind, ISet<string> tagsUsed)
        {
            var o = new JObject { ["kind"] = kind };

            // The trigger tag is taken from the first TagElementTrigger anywhere under the
            // animation. An animation without one is still listed, just without "tag".
            string tag = LinkName(LinkListOf(anim.Descendants().FirstOrDefault(
                e => e.Name.LocalName == "Hmi.Dynamic.TagElementTrigger"))
                ?.Elements().FirstOrDefault(e => e.Name.LocalName == "Tag"));
            if (!string.IsNullOrEmpty(tag))
            {
                o["tag"] = tag;
                tagsUsed.Add(tag);
            }

            if (kind == "visibility")
            {
                // Either end may be missing. A RangeStart of "0" with no RangeEnd gives "0..", and
                // a RangeEnd of "5" with no RangeStart gives "..5".
                string lo = Attr(anim, "RangeStart"), hi = Attr(anim, "RangeEnd");
                if (!string.IsNullOrEmpty(lo) || !string.IsNullOrEmpty(hi))
                    o["value"] = lo + ".." + hi;
            }
            else
            {
                // A range with both limits missing renders as "..", and that range is dropped.
                // Limits 0–10 and 20–30 join into "0..10,20..30".
                var ranges = Children(ObjList(anim))
                    .Where(e => e.Name.LocalName == "Hmi.Dynamic.Range")
                    .Select(r => Attr(r, "LowerLimit") + ".." + Attr(r, "UpperLimit"))
                    .Where(s => s != "..")
                    .ToList();
                if (ranges.Count > 0) o["value"] = string.Join(",", ranges);
            }
            return o;
        }

        /// <summary>Activation-trigger event: FunctionListEntries mapping to actions. The
        /// first resolved parameter becomes the target, a 'Tag' parameter is recorded as used
        /// and a 'Value' parameter supplies the literal value.</summary>
        static void DecodeEvent(XElement ev, JArray events, ISet<string> tagsUsed,
                                ISet<string> navigations, IDictionary<string, string> idToName)
        {
            string eventName = Attr(ev, "Name");

            foreach (var entry in ev.Descendants().Where(e => e.Name.LocalName == "Hmi.Event.FunctionListEntry"))
            {
                string action = Attr(entry, "Name");
                string target = null, value = null;

                foreach (var param in Children(ObjList(entry))
                    .Where(e => e.Name.LocalName == "Hmi.Event.FunctionListEntryParameter"))
                {
                    string paramName = Attr(param, "Name");
                    var v = LinkListOf(param)?.Elements().FirstOrDefault(e => e.Name.LocalName == "Value");
                    string text = null;
                    if (v != null)
                    {
                        string targetId = (string)v.Attribute("TargetID");
                        if (targetId == "@OpenLink")
                            text = LinkName(v);
                        else if (targetId != null && targetId.StartsWith("#", StringComparison.Ordinal))
                            // Same-document object reference — screen navigation lands here
                            // (ActivateScreen's Param 'Screen' → '#32'), not in an @OpenLink.
                            text = idToName.TryGetValue(targetId, out string n) ? n : targetId;
                    }
                    if (text != null)
                    {
                        if (string.Equals(paramName, "Tag", StringComparison.OrdinalIgnoreCase))
                            tagsUsed.Add(text);           // HmiToggleBit, HmiSetBitInTag, …
                        // Only the first parameter that resolves to text becomes the target. For
                        // HmiToggleBit with a 'Tag' parameter, that tag is both recorded as used
                        // and shown as the target.
                        if (target == null) target = text; // navigation target / toggled tag
                    }
                    // Literal operands live under the group's Value member (SetValue/
                    // SetLevelValue Params 'Value'), not as an attribute — keyed on the
                    // group, never on the display alias ("Static value").
                    var val = AttrEl(param, "Value");
                    // The value is read only when the parameter is named 'Value', ignoring case.
                    // If several parameters match, the last one wins.
                    if (val != null && string.Equals(paramName, "Value",
                        StringComparison.OrdinalIgnoreCase))
                        value = val.Value?.Trim();
                }

                // Only ActivateScreen adds to navigations. Other actions still get an events[]
                // record with their target, but they are not counted as navigation.
                if (string.Equals(action, "ActivateScreen", StringComparison.OrdinalIgnoreCase)
                    && target != null) navigations.Add(target);

                var o = new JObject { ["event"] = eventName, ["action"] = action };
                if (target != null) o["target"] = target;
                if (!string.IsNullOrEmpty(value)) o["value"] = value;
                events.Add(o);
            }
        }

        // ------------------------------------------------------------------
        // Tag tables
        // ------------------------------------------------------------------

        static JObject BuildTagTable(XElement root, string device, string name, string relativeFile)
        {
            var o = NewRecord(device, "HmiTagTable", name, relativeFile);
            var tags = new JArray();

            foreach (var tag in Children(ObjList(root)).Where(e => e.Name.LocalName == "Hmi.Tag.Tag"))
            {
                var t = new JObject { ["name"] = Attr(tag, "Name") ?? "" };
                var link = LinkListOf(tag);

                string dataType = LinkName(link?.Elements().FirstOrDefault(e => e.Name.LocalName == "DataType"));
                if (!string.IsNullOrEmpty(dataType)) t["data_type"] = dataType;

                string conn = LinkName(link?.Elements().FirstOrDefault(e => e.Name.LocalName == "Connection"));
                if (!string.IsNullOrEmpty(conn)) t["connection"] = conn;

                string cycle = LinkName(link?.Elements().FirstOrDefault(e => e.Name.LocalName == "AcquisitionCycle"));
                if (!string.IsNullOrEmpty(cycle)) t["acquisition"] = cycle;

                string address = Attr(tag, "LogicalAddress");
                if (!string.IsNullOrEmpty(address)) t["address"] = address;

                string start = Attr(tag, "StartValue");
                if (!string.IsNullOrEmpty(start)) t["start_value"] = start;

                string comment = FirstCultureText(tag, "Comment");
                if (!string.IsNullOrEmpty(comment)) t["comment"] = comment;

                // The ControllerTag link is absent from SimaticML exports — state that in the
                // record rather than implying the binding is empty.
                t["plc_tag"] = JValue.CreateNull();
                tags.Add(t);
            }

            o["tags"] = tags;
            o["note"] = TagTableNote;
            // Tag tables, lists, cycles and connections always report "native". Elements they skip
            // are not counted as omissions.
            o["fidelity"] = "native";
            return o;
        }

        // ------------------------------------------------------------------
        // Text / graphic lists, cycles, connections
        // ------------------------------------------------------------------

        static JObject BuildTextList(XElement root, string device, string name, string relativeFile)
        {
            var o = NewRecord(device, "TextList", name, relativeFile);
            string range = Attr(root, "ListRange");
            if (!string.IsNullOrEmpty(range)) o["list_range"] = range;

            var entries = new JArray();
            foreach (var entry in Children(ObjList(root))
                .Where(e => e.Name.LocalName == "Hmi.TextGraphicList.TextListEntry"))
            {
                var t = new JObject();
                string from = Attr(entry, "From"), to = Attr(entry, "To");
                // From and To are copied whenever present, and Attr already maps empty or blank
                // values to null, so "0" is kept as "0".
                if (from != null) t["from"] = from;
                if (to != null) t["to"] = to;

                var texts = new JObject();
                var mlText = Children(ObjList(entry))
                    .FirstOrDefault(e => e.Name.LocalName == "MultilingualText"
                        && Composition(e) == "Text");
                if (mlText != null) CollectTextsInto(mlText, texts);
                if (texts.Count > 0) t["texts"] = texts;
                entries.Add(t);
            }
            o["entries"] = entries;
            o["fidelity"] = "native";
            return o;
        }

        static JObject BuildGraphicList(XElement root, string device, string name, string relativeFile)
        {
            var o = NewRecord(device, "GraphicList", name, relativeFile);
            var entries = new JArray();

            foreach (var entry in Children(ObjList(root))
                .Where(e => e.Name.LocalName == "Hmi.TextGraphicList.GraphicListEntry"))
            {
                var t = new JObject();
                string from = Attr(entry, "From"), to = Attr(entry, "To");
                if (from != null) t["from"] = from;
                if (to != null) t["to"] = to;

                // The first LinkList child is taken as the graphic, whatever its element name.
                string graphic = LinkName(LinkListOf(entry)?.Elements().FirstOrDefault());
                if (!string.IsNullOrEmpty(graphic)) t["graphic"] = graphic;
                entries.Add(t);
            }
            o["entries"] = entries;
            o["fidelity"] = "native";
            return o;
        }

        static JObject BuildCycle(XElement root, string device, string name, string relativeFile)
        {
            var o = NewRecord(device, "Cycle", name, relativeFile);
            string time = Attr(root, "CycleTime"), unit = Attr(root, "CycleUnit");
            if (!string.IsNullOrEmpty(time))
                o["time"] = string.IsNullOrEmpty(unit) ? time : time + " " + unit;
            o["fidelity"] = "native";
            return o;
        }

        static JObject BuildConnection(XElement root, string device, string name, string relativeFile)
        {
            var o = NewRecord(device, "Connection", name, relativeFile);
            var attrs = new JObject();
            // Only leaf attributes are copied, and Name is skipped because it is already the
            // record name. Empty values are skipped too.
            foreach (var a in Children(AttrList(root)).Where(e => !e.HasElements))
            {
                string value = a.Value?.Trim();
                if (a.Name.LocalName != "Name" && !string.IsNullOrEmpty(value))
                    attrs[a.Name.LocalName] = value;
            }
            if (attrs.Count > 0) o["attributes"] = attrs;
            o["fidelity"] = "native";
            return o;
        }

        // ------------------------------------------------------------------
        // Shared helpers
        // ------------------------------------------------------------------

        static JObject NewRecord(string device, string type, string name, string relativeFile)
            => new JObject
            {
                ["id"] = BlockId.For(device, type, name),
                ["kind"] = "hmi",
                ["device"] = device,
                ["type"] = type,
                ["name"] = name,
                ["file"] = relativeFile?.Replace('\\', '/'),
            };

        static JObject Opaque(string device, string rootName, string name, string relativeFile, string reason)
        {
            var o = NewRecord(device, rootName, name, relativeFile);
            o["fidelity"] = "opaque";
            // An explicit reason replaces the generic note, which also names the root type.
            o["note"] = reason ?? ("document type '" + rootName + "' has no decoder in torvenex; "
                + "listed so you know it exists, content not extracted");
            return o;
        }

        /// <summary>Fidelity is computed, not hard-coded: a screen that met an element type it
        /// cannot decode must SAY SO. This is the one place torvenex can fail silently on novel
        /// input.</summary>
        static void ApplyFidelity(JObject o, SortedDictionary<string, int> omissions)
        {
            if (omissions.Count == 0)
            {
                o["fidelity"] = "native";
                return;
            }
            var list = new JArray();
            foreach (var kv in omissions)
                list.Add(new JObject { ["element"] = kv.Key, ["count"] = kv.Value });
            o["omissions"] = list;
            o["fidelity"] = "projection_partial";
            o["fidelity_note"] = "At least one element type on this screen was not decoded "
                + "(see omissions[]). Everything listed in objects[] is faithful; do not assume "
                + "it is the whole screen.";
        }

        /// <summary>'#n' attribute id → resolved object name. Event action Params point
        /// here.</summary>
        static Dictionary<string, string> BuildIdMap(XElement root)
        {
            // Keys are '#' plus the raw ID. The lookup ignores case, and a later element with the
            // same ID overwrites an earlier one.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // DescendantsAndSelf covers the whole screen, so a reference to an object on any
            // layer, or to a soft key, resolves. Elements without ObjectName are skipped, and
            // those references fall back to the raw '#id'.
            foreach (var e in root.DescendantsAndSelf())
            {
                string id = (string)e.Attribute("ID");
                if (id == null) continue;
                string name = Attr(e, "ObjectName");
                if (!string.IsNullOrEmpty(name)) map["#" + id] = name;
            }
            return map;
        }

        static IEnumerable<string> TagRefsUnder(XElement el)
        {
            foreach (var link in el.DescendantsAndSelf().Where(e => e.Name.LocalName == "LinkList")
                .SelectMany(l => l.Elements()).Where(e => e.Name.LocalName == "Tag"))
            {
                string name = LinkName(link);
                if (!string.IsNullOrEmpty(name)) yield return name;
            }
        }

        static void CollectTextsInto(XElement mlText, JObject texts)
        {
            foreach (var item in mlText.Descendants().Where(e => e.Name.LocalName == "MultilingualTextItem"))
            {
                string culture = Attr(item, "Culture");
                string text = FlattenText(AttrEl(item, "Text"));
                if (!string.IsNullOrEmpty(culture) && !string.IsNullOrEmpty(text) && texts[culture] == null)
                    texts[culture] = text;
            }
        }

        static string FirstCultureText(XElement parent, string compositionName)
        {
            var mlText = Children(ObjList(parent)).FirstOrDefault(
                e => e.Name.LocalName == "MultilingualText" && Composition(e) == compositionName);
            // The first culture with non-empty text wins, in document order. A tag table comment
            // therefore shows a single language.
            return mlText == null ? null
                : mlText.Descendants().Where(e => e.Name.LocalName == "MultilingualTextItem")
                    .Select(i => FlattenText(AttrEl(i, "Text"))).FirstOrDefault(t => !string.IsNullOrEmpty(t));
        }

        static string FlattenText(XElement textEl)
        {
            if (textEl == null) return null;
            var paragraphs = textEl.Descendants().Where(e => e.Name.LocalName == "p")
                .Select(p => p.Value?.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToList();
            // Paragraphs found as <p> elements are joined with newlines, and empty paragraphs are
            // dropped. Otherwise the whole trimmed inner text is used, so markup such as <b>
            // contributes only its text.
            if (paragraphs.Count > 0) return string.Join("\n", paragraphs);
            string inner = textEl.Value?.Trim();
            return string.IsNullOrEmpty(inner) ? null : inner;
        }

        static XElement ContentRoot(XDocument doc)
            => doc?.Root?.Elements().FirstOrDefault(
                e => e.Name.LocalName != "Engineering" && e.Name.LocalName != "DocumentInfo");

        static XElement AttrList(XElement e) => e?.Elements().FirstOrDefault(x => x.Name.LocalName == "AttributeList");
        static XElement AttrEl(XElement e, string name) => AttrList(e)?.Elements().FirstOrDefault(x => x.Name.LocalName == name);

        static string Attr(XElement e, string name)
        {
            // Attr reads a child element of AttributeList, not an XML attribute. Blank values come
            // back as null so callers can test with IsNullOrEmpty.
            string v = AttrEl(e, name)?.Value?.Trim();
            return string.IsNullOrEmpty(v) ? null : v;
        }

        static XElement ObjList(XElement e) => e?.Elements().FirstOrDefault(x => x.Name.LocalName == "ObjectList");
        static XElement LinkListOf(XElement e) => e?.Elements().FirstOrDefault(x => x.Name.LocalName == "LinkList");
        static IEnumerable<XElement> Children(XElement e) => e?.Elements() ?? Enumerable.Empty<XElement>();
        /// <summary>
        /// CompositionName, unlike Attr, is a real XML attribute, and it is null when absent.
        /// </summary>
        static string Composition(XElement e) => (string)e?.Attribute("CompositionName");

        static string LinkName(XElement linkEntry)
        {
            // A link's display name is its Name child, trimmed. Blank names become null.
            string name = linkEntry?.Elements().FirstOrDefault(x => x.Name.LocalName == "Name")?.Value?.Trim();
            return string.IsNullOrEmpty(name) ? null : name;
        }

        static void Bump(IDictionary<string, int> d, string key)
        {
            // An empty key is never counted.
            if (string.IsNullOrEmpty(key)) return;
            d[key] = d.TryGetValue(key, out var n) ? n + 1 : 1;
        }

        // The record types produced for screen documents, so callers can recognise them.
        public static readonly HashSet<string> ScreenTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "Screen", "ScreenTemplate", "ScreenPopup", "ScreenGlobalElements", "ScreenOverview",
        };
    }
}
