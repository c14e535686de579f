/*
 * Turns an equipment model and its instances into HMI output files, placed in the caller's files
 * dictionary under relative paths. Generate first writes one tag per field member, then plans
 * screens by grouping instances by area and paging each area across as many screens as its cells
 * need. It then writes either Unified JSON screens or Classic XML screens through
 * ClassicScreenWriter, each with an Overview screen that links to every planned page. Widgets bind
 * to tags through HmiTag, so screen bindings and tag names stay the same string.
 */
using Newtonsoft.Json.Linq;
using JalroLin.Core.Generation.Model;

namespace JalroLin.Core.Generation.Hmi;

public static class HmiGenerator
{
    /// <summary>
    /// Layout grid cell in pixels; each instance's faceplate is drawn at its own x and y offsets
    /// inside one cell.
    /// </summary>
    public const int CellW = 200, CellH = 150;

    public sealed class Member { public string Name = null!, Type = null!; }
    public sealed class Instance { public ModelInstance I = null!; public List<Member> Members = new(); }

    /// <summary>
    /// For example, tag "M1" and member "Start" give "M1_Start", the tag name that widget bindings
    /// point at.
    /// </summary>
    public static string HmiTag(string tag, string member) => $"{tag}_{member}";

    public static void Generate(EquipmentModel m, List<Instance> list, JObject? unifiedAlarms,
        IDictionary<string, string> files, List<string> warnings)
    {
        // An HmiKind of "none" or an empty one writes no files and no warnings.
        if (m.HmiKind == "none" || string.IsNullOrEmpty(m.HmiKind)) return;

        var instances = list.Where(x => !x.I.Deprecated && x.I.T != null).ToList();
        // Fills faceplate text placeholders: {description} falls back to the tag when absent, and
        // {unit} is always cleared.
        string Fill(string kv, ModelInstance si) =>
            (kv ?? "").Replace("{tag}", si.Tag).Replace("{description}", si.Description ?? si.Tag).Replace("{unit}", "");
        // Classic texts need one entry per culture, so the same string is repeated for each
        // culture.
        string[] T(string s) => m.Cultures.Select(_ => s).ToArray();

        bool unified = m.HmiKind == "unified";
        int w = unified ? 1280 : 800, h = unified ? 800 : 480;
        const int topBar = 50;
        // Unified 1280x800 gives 6 columns and (800-50)/150 = 5 rows, so 30 cells per screen;
        // Classic 800x480 gives 4 columns and 2 rows, so 8 cells.
        int cols = Math.Max(1, w / CellW);
        int rows = Math.Max(1, (h - topBar) / CellH);
        int perScreen = cols * rows;   // cells per screen; an area splits across screens when it overflows

        // One tag per field member, addressed in the DB_HMI data block.
        var tags = new JArray();
        // Tags are built from every entry of list, not from the filtered instances, so a member
        // gets a tag even when its instance is deprecated or has no T.
        foreach (var x in list) foreach (var mb in x.Members)
            tags.Add(new JObject { ["name"]=HmiTag(x.I.Tag, mb.Name), ["plc"]=$"\"DB_HMI\".{x.I.Tag}.{mb.Name}", ["type"]=mb.Type });
        files["HMI/hmi-tags.json"] = new JObject { ["connection"]="HMI_Connection_1", ["tags"]=tags }.ToString(Newtonsoft.Json.Formatting.Indented) + "\n";

        // ---- screen plan: one screen per area while it fits a viewport, otherwise the area SPLITS
        //      across several (named Area_1, Area_2...) so a dense area can never run off-screen. ----
        var plan = new List<(string ScreenName, string Area, List<Instance> Items)>();
        foreach (var areaGroup in instances.GroupBy(x => m.AreaOf(x.I).Name))
        {
            var all = areaGroup.ToList();
            // Ceiling division: 70 instances with 30 cells per screen give 3 pages holding 30, 30
            // and 10.
            int pages = (all.Count + perScreen - 1) / perScreen;
            for (int p = 0; p < pages; p++)
                plan.Add((pages == 1 ? Safe(areaGroup.Key) : $"{Safe(areaGroup.Key)}_{p+1}", areaGroup.Key, all.Skip(p*perScreen).Take(perScreen).ToList()));
        }

        if (unified)
        {
            // Unified Screens: JSON screen files written straight to HMI/unified/.
            foreach (var (screenName, area, items) in plan)
            {
                var widgets = new JArray {
                    new JObject { ["type"]="HmiText", ["name"]="title", ["left"]=10, ["top"]=5, ["width"]=600, ["height"]=36, ["text"]=area },
                    new JObject { ["type"]="HmiButton", ["name"]="nav_overview", ["left"]=w-170, ["top"]=5, ["width"]=160, ["height"]=36, ["text"]="Overview", ["navigate"]="Overview" },
                };
                for (int idx = 0; idx < items.Count; idx++)
                {
                    var ivh = items[idx];
                    // Row-major placement: with 6 columns, idx 7 lands at cx = 200 and cy = 50 +
                    // 150 = 200.
                    int cx = idx % cols * CellW, cy = topBar + idx / cols * CellH;
                    int wIdx = 0;
                    foreach (JObject wdg in ivh.I.T.Faceplate["unified"] as JArray ?? new JArray())
                    {
                        string ty = (string)wdg["type"]!;
                        // Faceplate types map onto Unified widget types, and any type not listed
                        // becomes HmiText.
                        var o = new JObject { ["type"] = ty == "Button" ? "HmiButton" : ty == "IOField" ? "HmiIOField" : ty == "Indicator" ? "HmiCircle" : "HmiText" };
                        // Names stay unique within a screen because each instance's widgets share
                        // its tag and a running counter.
                        o["name"] = $"{ivh.I.Tag}_{wIdx++}";
                        o["left"] = cx + (int)wdg["x"]!; o["top"] = cy + (int)wdg["y"]!;
                        o["width"] = (int)wdg["w"]!; o["height"] = (int)wdg["h"]!;
                        string? bind = (string?)wdg["bind"];
                        if (wdg["text"] != null && ty != "IOField") o["text"] = Fill((string)wdg["text"]!, ivh.I);
                        // Only Button, Indicator and IOField take a binding, each under its own
                        // key; a bound text widget gets none.
                        if (bind != null)
                        {
                            string boundTag = HmiTag(ivh.I.Tag, bind);
                            if (ty == "Button") o["set_bit"] = boundTag;
                            else if (ty == "Indicator") o["visible_tag"] = boundTag;
                            else if (ty == "IOField") o["tag"] = boundTag;
                        }
                        widgets.Add(o);
                    }
                }
                files["HMI/unified/" + screenName + ".json"] = new JObject
                {
                    ["device"] = m.HmiDevice, ["prefix"] = "gen_",
                    ["screens"] = new JArray { new JObject { ["name"] = screenName, ["width"] = w, ["height"] = h, ["items"] = widgets } },
                }.ToString(Newtonsoft.Json.Formatting.Indented) + "\n";
            }

            // The Unified overview lays page buttons out four per row, 260 px apart, with rows 70
            // px apart, below a 60 px title band.
            var nav = new JArray { new JObject { ["type"]="HmiText", ["name"]="title", ["left"]=10, ["top"]=5, ["width"]=600, ["height"]=36, ["text"]=m.Plc+" overview" } };
            for (int cell = 0; cell < plan.Count; cell++) nav.Add(new JObject { ["type"]="HmiButton", ["name"]="nav_"+plan[cell].ScreenName, ["left"]=10+cell%4*260, ["top"]=60+cell/4*70,
                ["width"]=240, ["height"]=56, ["text"]=plan[cell].ScreenName.Replace('_',' '), ["navigate"]=plan[cell].ScreenName });
            files["HMI/unified/Overview.json"] = new JObject
            {
                ["device"] = m.HmiDevice, ["prefix"] = "gen_",
                ["screens"] = new JArray { new JObject { ["name"] = "Overview", ["width"] = w, ["height"] = h, ["items"] = nav } },
                ["alarms"] = unifiedAlarms?["alarms"] ?? new JArray(),
            }.ToString(Newtonsoft.Json.Formatting.Indented) + "\n";
            // Returning here keeps the Classic screens and tag files from being written for a
            // Unified HMI.
            return;
        }

        // ---- classic: screen XML, one screen per planned area page ----
        var writer = new ClassicScreenWriter { Width = w, Height = h, Cultures = m.Cultures.ToArray() };
        // Screen number 1 goes to Overview, so area pages are numbered from 2 in plan order.
        int sid = 2;
        foreach (var (screenName, area, items) in plan)
        {
            var leaf = new List<ClassicScreenWriter.E>
            {
                writer.Text("title", 10, 5, 500, 36, T(area), 18, "Bold"),
                writer.NavButton("nav_overview", w-130,5,120,36, T("Overview"), "Overview", 14),
            };
            for (int idx = 0; idx < items.Count; idx++)
            {
                var ivh = items[idx];
                int cx = idx % cols * CellW, cy = topBar + idx / cols * CellH;
                int n = 0;
                foreach (JObject el in ivh.I.T.Faceplate["classic"] as JArray ?? new JArray())
                {
                    string ty = (string)el["type"]!; string? bind = (string?)el["bind"];
                    string name = $"{ivh.I.Tag}_{n++}";
                    int x=cx+(int)el["x"]!, y=cy+(int)el["y"]!; int ew=(int)el["w"]!, eh=(int)el["h"]!;
                    string? @out = bind == null ? null : HmiTag(ivh.I.Tag, bind);
                    switch (ty)
                    {
                        case "Button":
                            // Buttons, IO fields and indicators without a bind are dropped in
                            // Classic, unlike in Unified, where unbound widgets are still drawn.
                            if (@out == null) break;
                            leaf.Add(writer.SetBitButton(name, x,y,ew,eh, T(Fill((string)el["text"]!, ivh.I)), @out, true, 12));
                            break;
                        case "IOField":
                            if (@out == null) break;
                            leaf.Add(writer.IoField(name, x,y,ew,eh, @out, "s9999999999", 12, false));
                            break;
                        case "Indicator":
                            if (@out == null) break;
                            // An indicator is drawn as text at least 20 px wide, defaulting to a
                            // filled dot when the faceplate gives no text.
                            leaf.Add(writer.Text(name, x,y,Math.Max(ew, 20), eh, T((string?)el["text"] ?? "●"), 12, "Bold", "0, 120, 0", null, "Center", (@out, 1)));
                            break;
                        default:
                            leaf.Add(writer.Text(name, x,y,ew, eh, T(Fill((string)el["text"]!, ivh.I)), 12, "Bold"));
                            break;
                    }
                }
            }
            files[$"HMI/Screens/{screenName}.xml"] = writer.Screen(screenName, sid++, new[]{writer.Layer(0, leaf, null)}, null, null);
        }

        // ---- classic overview: area navigation ----
        var ov = new List<ClassicScreenWriter.E>
        {
            writer.Text("title", 10, 5, 500, 36, T(m.Plc+" overview"), 18, "Bold"),
        };
        // The Classic overview uses three buttons per row, fitting the 800 px panel width, and
        // names buttons by index rather than by screen name.
        for (int cell = 0; cell < plan.Count; cell++)
            ov.Add(writer.NavButton("nav_"+cell, 10+cell%3*260, 60+cell/3*70, 240, 56, T(plan[cell].ScreenName.Replace('_',' ')), plan[cell].ScreenName, 14));
        files["HMI/Screens/Overview.xml"] = writer.Screen("Overview", 1, new[]{writer.Layer(0, ov, null)}, null, null);

        // ---- tags ----
        foreach (JObject t in tags)
            files["HMI/Tags/DB_HMI/"+(string)t["name"]!+".xml"] = ClassicScreenWriter.HmiTagXml(m.TiaVersion,
                (string)t["name"]!, "1 s", "HMI_Connection_1", (string)t["plc"]!);

        // Classic screens carry a text per culture, so with more than two cultures the panel's
        // runtime languages need a manual check.
        if (m.Cultures.Count > 2)
            warnings.Add("classic HMI: check the panel's runtime languages cover "
                + string.Join(", ", m.Cultures));
    }

    private static string Safe(string s) => new(((s ?? "Area").Select(c => char.IsLetterOrDigit(c) ? c : '_')).ToArray());
}
