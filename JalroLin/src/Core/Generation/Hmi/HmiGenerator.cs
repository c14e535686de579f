/*
 * Turns resolved equipment instances into HMI output files, which it writes into a shared
 * dictionary of path to content. Generate first builds a JSON tag table from every instance
 * member. It then groups the visible instances by area name and splits each area into pages sized
 * to the display grid. Unified mode writes one JSON screen per page plus an Overview with
 * navigation buttons and alarms, then returns. Classic mode instead writes XML screens through
 * ClassicScreenWriter, an Overview screen and one tag XML file per tag table entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Generation.Model;

namespace JalroLin.Core.Generation.Hmi;

public static class HmiGenerator {
    /// <summary>
    /// Pixel size of the grid cell that holds one instance's faceplate; the grid's column and row
    /// counts derive from it.
    /// </summary>
    public const int CellW = 200, CellH = 150;

    /// <summary>
    /// Tag "P101" with member "Run" gives "P101_Run"; the tag table and all faceplate bindings both
    /// use this name, so they match.
    /// </summary>
    public static string HmiTag(string tag, string member) => tag + "_" + member;

    public sealed class Member { public string Name, Type; }
    public sealed class Instance { public ModelInstance I; public List<Member> Members = new(); }

    /// <summary>Appends HMI artifacts into the source files dict.</summary>
    public static void Generate(EquipmentModel m, List<Instance> list, JObject unifiedAlarms,
        IDictionary<string, string> files, List<string> warnings) {
        // An empty kind or "none" produces no files at all, not even the tag table.
        if (m.HmiKind == "none" || string.IsNullOrEmpty(m.HmiKind)) return;
        // Deprecated or template-less instances are left off screens, yet the tag table below
        // loops over the full list and still includes their members.
        var vis = list.Where(x => !x.I.Deprecated && x.I.T != null).ToList();
        // {unit} is always replaced with nothing, and a null description falls back to the tag.
        string Fill(string text, ModelInstance instance) => (text ?? "").Replace("{tag}", instance.Tag).Replace("{description}", instance.Description ?? instance.Tag).Replace("{unit}", "");

        // tag table for HMI (one per display; same names regardless)
        var tagJson = new JArray();
        foreach (var x in list) foreach (var mem in x.Members)
            tagJson.Add(new JObject { ["name"] = HmiTag(x.I.Tag, mem.Name), ["plc"] = $"\"DB_HMI\".{x.I.Tag}.{mem.Name}", ["type"] = mem.Type });
        // Assigning by key overwrites any earlier entry at this path.
        files["HMI/hmi-tags.json"] = new JObject { ["connection"] = "HMI_Connection_1", ["tags"] = tagJson }.ToString(Formatting.Indented) + "\n";

        // paging per PLC area/island, sized to the display
        bool unified = m.HmiKind == "unified";
        int W = unified ? 1280 : 800, H = unified ? 800 : 480, top0 = 50;
        // Unified 1280x800 gives 6 columns and (800-50)/150 = 5 rows, so 30 per page; classic
        // 800x480 gives 4 columns and 430/150 = 2 rows, so 8 per page.
        int cols = Math.Max(1, W / CellW), rows = Math.Max(1, (H - top0) / CellH);
        int perPage = cols * rows;
        var screens = new List<(string name, string area, List<Instance> items)>();
        // Grouping is by area name, so areas that share a Name land on the same screens.
        foreach (var g in vis.GroupBy(x => m.AreaOf(x.I).Name)) {
            var l = g.ToList();
            // Ceiling division: 9 instances at 8 per page give 2 pages, named Area_1 and Area_2; a
            // single page keeps the plain name.
            int pages = (l.Count + perPage - 1) / perPage;
            for (int pi = 0; pi < pages; pi++)
                screens.Add((pages == 1 ? Safe(g.Key) : $"{Safe(g.Key)}_{pi + 1}", g.Key, l.Skip(pi * perPage).Take(perPage).ToList()));
        }

        if (unified) {
            foreach (var (sn, area, items) in screens) {
                var its = new JArray {
                    new JObject { ["type"]="HmiText", ["name"]="title", ["left"]=10, ["top"]=5, ["width"]=600, ["height"]=36, ["text"]=area },
                    new JObject { ["type"]="HmiButton", ["name"]="nav_overview", ["left"]=W-170, ["top"]=5, ["width"]=160, ["height"]=36, ["text"]="Overview", ["navigate"]="Overview" }
                };
                for (int i = 0; i < items.Count; i++) {
                    // Cell origin in row-major order: with 4 columns, i = 7 gives ox = 600 and oy
                    // = 50 + 150 = 200.
                    var it = items[i]; int ox = (i % cols) * CellW, oy = top0 + (i / cols) * CellH;
                    int e = 0;
                    // A missing "unified" faceplate yields no elements; each element must carry
                    // integer x, y, w and h, which are offsets inside the cell.
                    foreach (JObject e0 in it.I.T.Faceplate["unified"] as JArray ?? new JArray()) {
                        string type = (string)e0["type"];
                        // Unknown element types become HmiText; the per-instance counter e keeps
                        // element names unique.
                        var o = new JObject { ["type"] = type == "Button" ? "HmiButton" : type == "IOField" ? "HmiIOField" : type == "Indicator" ? "HmiCircle" : "HmiText",
                            ["name"] = $"{it.I.Tag}_{e++}", ["left"] = ox + (int)e0["x"], ["top"] = oy + (int)e0["y"], ["width"] = (int)e0["w"], ["height"] = (int)e0["h"] };
                        string bind = (string)e0["bind"];
                        // IOFields never get static text.
                        if (e0["text"] != null && type != "IOField") o["text"] = Fill((string)e0["text"], it.I);
                        if (bind != null) { var t = HmiTag(it.I.Tag, bind);
                            // Each type binds through a different property; text elements ignore
                            // bind.
                            if (type == "Button") o["set_bit"] = t; else if (type == "Indicator") o["visible_tag"] = t; else if (type == "IOField") o["tag"] = t; }
                        its.Add(o);
                    }
                }
                files["HMI/unified/" + sn + ".json"] = new JObject { ["device"] = m.HmiDevice, ["prefix"] = "gen_",
                    ["screens"] = new JArray { new JObject { ["name"]=sn, ["width"]=W, ["height"]=H, ["items"]=its } }
                }.ToString(Formatting.Indented) + "\n";
            }
            // Overview buttons are laid out four per row: screen 5 sits at left 270, top 130.
            var nav = new JArray { new JObject { ["type"]="HmiText", ["name"]="title", ["left"]=10, ["top"]=5, ["width"]=600, ["height"]=36, ["text"]=m.Plc + " overview" } };
            for (int i = 0; i < screens.Count; i++)
                nav.Add(new JObject { ["type"]="HmiButton", ["name"]="nav_"+screens[i].name, ["left"]=10+(i%4)*260, ["top"]=60+(i/4)*70, ["width"]=240, ["height"]=56, ["text"]=screens[i].name.Replace('_',' '), ["navigate"]=screens[i].name });
            // Alarms come from unifiedAlarms["alarms"], or an empty array when either is missing.
            files["HMI/unified/Overview.json"] = new JObject { ["device"]=m.HmiDevice, ["prefix"]="gen_", ["screens"]=new JArray {
                new JObject { ["name"]="Overview", ["width"]=W, ["height"]=H, ["items"]=nav } }, ["alarms"] = unifiedAlarms?["alarms"] ?? new JArray()
            }.ToString(Formatting.Indented) + "\n";
            // Returning here keeps classic output from also being written.
            return;
        }

        // ------- classic WinCC: XmlText screens + HMI tags -------
        var w = new ClassicScreenWriter { Width = W, Height = H, Cultures = m.Cultures.ToArray() };
        // Page screen numbers start at 2 because the Overview takes 1.
        int tagId = 2;
        for (int sn = 0; sn < screens.Count; sn++) {
            var (page, area, items) = screens[sn];
            var sc = new List<ClassicScreenWriter.E>();
            sc.Add(w.Text("title", 10, 5, 500, 36, L(area), 18, "Bold", align: "Left"));
            sc.Add(w.NavButton("nav_overview", W - 130, 5, 120, 36, L("Overview"), "Overview", 14));
            for (int i = 0; i < items.Count; i++) {
                var it = items[i]; int ox = (i % cols) * CellW, oy = top0 + (i / cols) * CellH;
                int e = 0;
                foreach (JObject e0 in it.I.T.Faceplate["classic"] as JArray ?? new JArray()) {
                    string type = (string)e0["type"], bind = (string)e0["bind"];
                    string name = $"{it.I.Tag}_{e++}"; int x0 = ox + (int)e0["x"], y0 = oy + (int)e0["y"], W0 = (int)e0["w"], H0 = (int)e0["h"];
                    string tag = bind == null ? null : HmiTag(it.I.Tag, bind);
                    switch (type) {
                        // Bound Button, IOField and Indicator elements render; the empty cases
                        // below drop unbound ones, and any other type becomes plain text.
                        case "Button" when tag != null: sc.Add(w.SetBitButton(name, x0, y0, W0, H0, L(Fill((string)e0["text"], it.I)), tag, true)); break;
                        case "IOField" when tag != null: sc.Add(w.IoField(name, x0, y0, W0, H0, tag, "s9999999999")); break;
                        // Indicators render as centred text, defaulting to a dot glyph, with a
                        // width of at least 20.
                        case "Indicator" when tag != null: sc.Add(w.Text(name, x0, y0, Math.Max(W0, 20), H0, L((string)e0["text"] ?? "●"), 12, "Bold", "0, 120, 0", align: "Center", vis: (tag, 1))); break;
                        case "Button":
                        case "IOField":
                        case "Indicator": break;
                        default: sc.Add(w.Text(name, x0, y0, W0, H0, L(Fill((string)e0["text"], it.I)), 12, "Bold", align: "Left")); break;
                    }
                }
            }
            files["HMI/Screens/" + page + ".xml"] = w.Screen(page, tagId++, new[] { w.Layer(0, sc) });
        }
        // overview screen
        var ov = new List<ClassicScreenWriter.E>();
        ov.Add(w.Text("title", 10, 5, 500, 36, L(m.Plc + " overview"), 18, "Bold", align: "Left"));
        // The classic overview places three buttons per row, unlike four in unified.
        for (int i = 0; i < screens.Count; i++)
            ov.Add(w.NavButton($"nav_{i}", 10 + (i % 3) * 260, 60 + (i / 3) * 70, 240, 56, L(screens[i].name.Replace('_', ' ')), screens[i].name, 14));
        files["HMI/Screens/Overview.xml"] = w.Screen("Overview", 1, new[] { w.Layer(0, ov) });
        // HMI tags XML
        foreach (JObject tagObj in tagJson)
            files["HMI/Tags/DB_HMI/" + (string)tagObj["name"] + ".xml"] =
                ClassicScreenWriter.HmiTagXml(m.TiaVersion, (string)tagObj["name"], "1 s", "HMI_Connection_1", (string)tagObj["plc"]);
        // Culture lists longer than two only raise a warning; screens are still generated.
        if (m.Cultures.Count > 2) warnings.Add("classic HMI: check the panel's runtime languages cover " + string.Join(", ", m.Cultures));

        // Repeats the same string once per culture, so every language shows identical untranslated
        // text.
        string[] L(string s) => m.Cultures.Select(_ => s).ToArray();
    }

    /// <summary>
    /// Maps every non-alphanumeric character to '_', e.g. "Tank Farm-2" becomes "Tank_Farm_2"; a
    /// null name becomes "Area".
    /// </summary>
    static string Safe(string s) => new string((s ?? "Area").Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
}
