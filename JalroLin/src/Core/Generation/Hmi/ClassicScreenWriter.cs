/*
 * Builds HMI screen export XML as text. Screen items are assembled as a tree of nested E elements
 * through chained A (attribute), L (link) and C (child) calls, and Screen renders that tree
 * beneath the fixed Header. The public fields are read each time an element is built, so changing
 * Cultures, colours or size affects only elements built afterwards. During rendering a single
 * counter is shared across the whole tree and gives every element a hexadecimal ID in depth-first
 * order. HmiTagXml is separate: it produces a whole tag document by plain string concatenation,
 * without E.
 */
namespace JalroLin.Core.Generation.Hmi
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Writes the WinCC screen XML dialect: Hmi.Screen.TextField, .IOField, .Rectangle, .Button,
    /// Hmi.Tag.Tag, with per-language Font items and Multilingual Text items.
    /// </summary>
    public sealed class ClassicScreenWriter
    {
        /// <summary>
        /// Screen is the only code that reads Width and Height, as the size of the screen element.
        /// </summary>
        public int Width = 800, Height = 480;
        /// <summary>
        /// Order matters: MlText pairs texts[i] with Cultures[i], and Font and Blank emit one entry
        /// per culture.
        /// </summary>
        public string[] Cultures = { "en-US", "de-DE" };
        public string FontFamily = "Tahoma";
        /// <summary>
        /// The colour strings are written verbatim as attribute values. WINDOW also serves as the
        /// default back colour for text fields and screens.
        /// </summary>
        public string TEXT = "49, 52, 74";
        public string WINDOW = "255, 255, 255";
        public string BORDER = "156, 154, 165";
        public string GRID = "0, 0, 0";
        public string BUTTON_FACE = "233, 232, 232";
        public string BUTTON_TOP = "245, 244, 244";
        public string BUTTON_BOTTOM = "226, 225, 225";

        /// <summary>
        /// Screen prepends this text and appends the closing Document tag itself, so the header
        /// deliberately leaves Document open.
        /// </summary>
        public const string Header =
"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
"<Document>\n" +
"  <Engineering version=\"V21\" />\n" +
"  <DocumentInfo>\n" +
"    <Created></Created>\n" +
"    <ExportSetting>WithDefaults</ExportSetting>\n" +
"    <InstalledProducts>\n" +
"      <Product><DisplayName>Totally Integrated Automation Portal</DisplayName><DisplayVersion>V21</DisplayVersion></Product>\n" +
"      <Product><DisplayName>STEP 7 Professional</DisplayName><DisplayVersion>V21</DisplayVersion></Product>\n" +
"      <OptionPackage><DisplayName>STEP 7 Safety</DisplayName><DisplayVersion>V21</DisplayVersion></OptionPackage>\n" +
"      <OptionPackage><DisplayName>Tech WebApplication</DisplayName><DisplayVersion>V21</DisplayVersion></OptionPackage>\n" +
"      <Product><DisplayName>WinCC Basic/Comfort/Advanced</DisplayName><DisplayVersion>V21</DisplayVersion></Product>\n" +
"      <Product><DisplayName>WinCC Unified</DisplayName><DisplayVersion>V21</DisplayVersion></Product>\n" +
"    </InstalledProducts>\n" +
"  </DocumentInfo>\n";

        /// <summary>
        /// Replacing "&amp;" first keeps the entities added by the later replacements from being
        /// escaped again. Null becomes an empty string, and quotes are left as they are. Example:
        /// "a&lt;b" becomes "a&amp;lt;b".
        /// </summary>
        public static string Esc(string s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

        /// <summary>
        /// Emits one FontItem per culture, and all of them share the same family, size and style.
        /// </summary>
        public E Font(int size = 13, string style = "Regular") => new E("Hmi.Globalization.MultiLingualFont", "Font")
            .C(Cultures.Select(c => new E("Hmi.Globalization.FontItem", "Items")
                .A("Culture", c).A("FontFamily", FontFamily).A("FontSize", size).A("FontStyle", style)).ToArray());

        /// <summary>
        /// Stops at the shorter of Cultures and texts, so extra texts are dropped and a missing
        /// text produces no item. A null or empty text becomes a null attribute, which renders as a
        /// self-closing Text element.
        /// </summary>
        public E MlText(string comp, params string[] texts)
        {
            var t = new E("MultilingualText", comp);
            for (int i = 0; i < Cultures.Length && i < texts.Length; i++)
                t.C(new E("MultilingualTextItem", "Items")
                    .A("Culture", Cultures[i])
                    .A("Text", string.IsNullOrEmpty(texts[i]) ? null
                        : "&lt;body&gt;&lt;p&gt;" + Esc(Esc(texts[i])) + "&lt;/p&gt;&lt;/body&gt;"));
            return t;
        }

        /// <summary>
        /// Gives one empty string per culture, so MlText emits every item with an empty Text.
        /// </summary>
        private string[] Blank() => Cultures.Select(_ => "").ToArray();
        /// <summary>
        /// Pads a short array by repeating its last entry, or "" if it is empty, and returns longer
        /// arrays unchanged for MlText to truncate. Example: {"Start"} with two cultures becomes
        /// {"Start", "Start"}.
        /// </summary>
        private string[] Caps(string[] t) =>
            t.Length >= Cultures.Length ? t : t.Concat(Enumerable.Repeat(t.LastOrDefault() ?? "", Cultures.Length - t.Length)).ToArray();

        // ------------------------------------------------------------------ animations

        public E Visibility(string tag, int value, string visible = "true") => new E("Hmi.Dynamic.VisibilityAnimation", "Animations")
            .A("Name", "VisibilityAnimation").A("RangeEnd", value).A("RangeStart", value).A("Visible", visible)
            .C(new E("Hmi.Dynamic.TagElementTrigger", "VisibilityTag").L("Tag", tag));

        /// <summary>
        /// Passing no back colour gives a transparent fill over WINDOW, and any other value gives a
        /// solid fill. The optional vis pair adds a visibility animation whose range start and end
        /// both equal the given value.
        /// </summary>
        public E Text(string name, int x, int y, int w, int h, string[] captions, int size = 13,
            string style = "Regular", string fore = null, string back = null,
            string align = "Left", (string tag, int value)? vis = null)
        {
            var t = new E("Hmi.Screen.TextField", "ScreenItems")
                .A("BackColor", back ?? WINDOW)
                .A("BackFillStyle", back != null ? "Solid" : "Transparent")
                .A("BorderWidth", 0).A("FitToLargest", "false").A("Flashing", "None")
                .A("ForeColor", fore ?? TEXT).A("Height", h)
                .A("HorizontalAlignment", align).A("Left", x).A("ObjectName", name)
                .A("TabIndex", -1).A("TextOrientation", "Horizontal").A("Top", y)
                .A("VerticalAlignment", "Middle").A("Width", w);
            // Font comes before the text in the child list, and captions are padded so that each
            // culture gets a caption.
            t.C(Font(size, style), MlText("Text", Caps(captions)));
            if (vis != null) t.C(Visibility(vis.Value.tag, vis.Value.value));
            return t;
        }

        /// <summary>A filled, borderless rectangle.</summary>
        public E Band(string name, int x, int y, int w, int h, string color) => new E("Hmi.Screen.Rectangle", "ScreenItems")
            .A("BackColor", color).A("BackFillStyle", "Solid").A("BorderColor", color)
            .A("BorderWidth", 0).A("EdgeStyle", "Solid").A("Flashing", "None").A("Height", h)
            .A("Left", x).A("ObjectName", name).A("RoundCornerHeight", 0).A("RoundCornerWidth", 0)
            .A("TabIndex", -1).A("Top", y).A("UseDesignColorSchema", "false").A("Width", w);

        /// <summary>IO-field bound to a PLC symbol through Screen.ProcessValue.TagConnectionDynamic.</summary>
        public E IoField(string name, int x, int y, int w, int h, string tag,
            string pattern = "s9999999999", int size = 14, bool writable = false,
            (string tag, int value)? vis = null)
        {
            // writable switches Enabled and Mode (InOutput or Output) together. The PLC tag is
            // attached as a link named Tag inside the ProcessValue property, not as an attribute.
            var f = new E("Hmi.Screen.IOField", "ScreenItems")
                .A("BackColor", WINDOW).A("BackFillStyle", "Solid").A("BorderColor", BORDER)
                .A("BorderWidth", 1).A("DataFormat", "Decimal").A("EdgeStyle", "Solid")
                .A("Enabled", writable ? "true" : "false").A("FieldLength", 1)
                .A("Flashing", "None").A("ForeColor", TEXT).A("FormatPattern", pattern)
                .A("Height", h).A("HiddenInput", "false").A("HorizontalAlignment", "Right")
                .A("Left", x).A("Mode", writable ? "InOutput" : "Output").A("ObjectName", name)
                .A("ShiftDecimalPoint", 0).A("ShowLeadingZeros", "false")
                .A("TabIndex", -1).A("TextOrientation", "Horizontal")
                .A("Top", y).A("VerticalAlignment", "Middle").A("Width", w);
            // The help text is blank for every culture, and the value is shown in bold at the
            // given size.
            f.C(Font(size, "Bold"), MlText("HelpText", Blank()),
                new E("Hmi.Screen.Property", "Properties").A("Name", "ProcessValue")
                    .C(new E("Hmi.Dynamic.TagConnectionDynamic", "Dynamic")
                        .A("Indirect", "false").L("Tag", tag)));
            if (vis != null) f.C(Visibility(vis.Value.tag, vis.Value.value));
            return f;
        }

        // ------------------------------------------------------------------ buttons

        private E ButtonBase(string name, int x, int y, int w, int h) => new E("Hmi.Screen.Button", "ScreenItems")
            .A("BackColor", BUTTON_FACE).A("BackFillStyle", "GradientVertical").A("BitNumber", 0)
            .A("BorderColor", BORDER).A("BorderWidth", 1).A("CornerRadius", 5)
            .A("CornerStyle", "Pointed").A("EdgeStyle", "Solid").A("Enabled", "true")
            .A("FirstGradientColor", BUTTON_TOP).A("FirstGradientOffset", 15)
            .A("FitToLargest", "false").A("Flashing", "None").A("ForeColor", TEXT)
            .A("Height", h).A("HorizontalAlignment", "Center").A("HotKey", 0).A("Left", x)
            .A("MiddleGradientColor", BUTTON_BOTTOM).A("Mode", "Text").A("ObjectName", name)
            .A("SecondGradientColor", BUTTON_BOTTOM).A("SecondGradientOffset", 85)
            .A("TabIndex", -1).A("Top", y).A("VerticalAlignment", "Middle").A("Width", w);

        /// <summary>
        /// Wraps the function entries in one function-list handler under the named event, for
        /// example "Release".
        /// </summary>
        private static E Event(string ev, params E[] entries) => new E("Hmi.Event.Event", "Events").A("Name", ev)
            .C(new E("Hmi.Event.FunctionListEventHandler", "EventHandler").C(entries));

        /// <summary>
        /// Each entry names a system function and carries its parameters as child elements.
        /// </summary>
        private static E Fn(string name, params E[] parameters) => new E("Hmi.Event.FunctionListEntry", "FunctionListEntries")
            .A("Name", name).A("Type", "SystemFunction").C(parameters);

        /// <summary>
        /// Used by both NavButton and SetBitButton. The event element is added first, ahead of the
        /// font and texts.
        /// </summary>
        private E Button(string name, int x, int y, int w, int h, string[] caps,
            E ev, int size, (string tag, int value)? vis)
        {
            // The padded captions are used for both TextOff and TextOn, so the label is the same
            // in both states.
            caps = Caps(caps);
            var b = ButtonBase(name, x, y, w, h).C(ev, Font(size, "Bold"), MlText("HelpText", Blank()),
                MlText("TextOff", caps), MlText("TextOn", caps));
            if (vis != null) b.C(Visibility(vis.Value.tag, vis.Value.value));
            return b;
        }

        /// <summary>
        /// On release this calls ActivateScreen, passing the screen name as a link and 0 as the
        /// object number. The attribute key "Value Type=..." renders as &lt;Value
        /// Type="System.Int32"&gt;0&lt;/Value&gt;, because Render closes the element with only the
        /// first word of the key.
        /// </summary>
        public E NavButton(string name, int x, int y, int w, int h, string[] caps, string screen, int size = 14,
            (string tag, int value)? vis = null) => Button(name, x, y, w, h, caps,
                Event("Release", Fn("ActivateScreen",
                    new E("Hmi.Event.FunctionListEntryParameter", "Parameters").A("Name", "Screen name").L("Value", screen),
                    new E("Hmi.Event.FunctionListEntryParameter", "Parameters").A("Name", "Object number").A("Value Type=\"System.Int32\"", 0))),
                size, vis);

        /// <summary>
        /// on picks SetBit or ResetBit, and the tag travels as a link parameter named Tag.
        /// </summary>
        public E SetBitButton(string name, int x, int y, int w, int h, string[] caps,
            string tag, bool on = true, int size = 14, (string tag, int value)? vis = null) => Button(name, x, y, w, h, caps,
                Event("Release", Fn(on ? "SetBit" : "ResetBit",
                    new E("Hmi.Event.FunctionListEntryParameter", "Parameters").A("Name", "Tag").L("Value", tag))),
                size, vis);

        // ------------------------------------------------------------------ layers + screen

        public E Layer(int index, IEnumerable<E> items, string name = null) => new E("Hmi.Screen.ScreenLayer", "Layers")
            .A("Index", index).A("Name", name).A("VisibleES", "true").C(items.ToArray());

        /// <summary>
        /// Every call starts a fresh counter, so IDs restart for each screen.
        /// </summary>
        public string Screen(string name, int number, IEnumerable<E> layers, string back = null, string template = null)
        {
            // RawId "0" pins the root ID, so the counter that starts at 1 numbers only the
            // descendants. With two cultures the help text gets ID 1, its items get 2 and 3, and
            // the first layer gets 4.
            var s = new E("Hmi.Screen.Screen", null) { RawId = "0" }.A("ActiveLayer", 0)
                .A("BackColor", back ?? WINDOW).A("GridColor", GRID).A("Height", Height).A("Name", name)
                .A("Number", number).A("Visible", "true").A("Width", Width);
            // The Template link is written only when a template name is given.
            if (template != null) s.L("Template", template);
            s.C(MlText("HelpText", Blank()));
            s.C(layers.ToArray());
            // The indent of 2 nests the screen under Document. Render ends without a newline, so
            // one is added before the closing tag.
            return Header + s.Render(new[] { 1 }, 2) + "\n</Document>\n";
        }

        /// <summary>One simple controller tag for the HMI tag table, linked to its acquisition
        /// cycle, connection and PLC tag.</summary>
        public static string HmiTagXml(string version, string name, string cycle, string connection, string plcTag) =>
"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
"<Document>\n" +
"  <Engineering version=\"" + version + "\" />\n" +
"  <Hmi.Tag.Tag ID=\"1\" CompositionName=\"Tags\">\n" +
"    <AttributeList>\n" +
"      <Name>" + name + "</Name>\n" +
"    </AttributeList>\n" +
"    <LinkList>\n" +
"      <AcquisitionCycle TargetID=\"@OpenLink\">\n" +
"        <Name>" + cycle + "</Name>\n" +
"      </AcquisitionCycle>\n" +
"      <Connection TargetID=\"@OpenLink\">\n" +
"        <Name>" + connection + "</Name>\n" +
"      </Connection>\n" +
"      <ControllerTag TargetID=\"@OpenLink\">\n" +
"        <Name>" + plcTag + "</Name>\n" +
"      </ControllerTag>\n" +
"    </LinkList>\n" +
"  </Hmi.Tag.Tag>\n" +
"</Document>\n";

        // ------------------------------------------------------------------ element

        public sealed class E
        {
            /// <summary>
            /// Tag is the element name. Comp becomes CompositionName and is omitted when null. A
            /// non-null RawId replaces the counter-generated ID.
            /// </summary>
            public string Tag, Comp, RawId;
            /// <summary>
            /// Lists keep insertion order and allow duplicates, and Render writes entries in that
            /// same order.
            /// </summary>
            public List<KeyValuePair<string, string>> Attrs = new List<KeyValuePair<string, string>>();
            /// <summary>
            /// Each pair is a link name and the target's Name, and every link is rendered as an
            /// open link.
            /// </summary>
            public List<KeyValuePair<string, string>> Links = new List<KeyValuePair<string, string>>();
            public List<E> Children = new List<E>();
            public E(string tag, string comp = null) { Tag = tag; Comp = comp; }
            /// <summary>
            /// Null stays null and renders as a self-closing element. Other values are formatted
            /// with the invariant culture, so decimals use a point whatever the machine's locale.
            /// Returns the element so calls can be chained.
            /// </summary>
            public E A(string n, object v) { Attrs.Add(new KeyValuePair<string, string>(n, v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture))); return this; }
            public E L(string n, string target) { Links.Add(new KeyValuePair<string, string>(n, target)); return this; }
            /// <summary>
            /// Appends the children in the order given, and an empty call adds nothing.
            /// </summary>
            public E C(params E[] kids) { Children.AddRange(kids); return this; }

            /// <summary>
            /// counter is a one-element array so that every recursive call increments the same
            /// value. Attribute, link and object lists appear in that order, and each is emitted
            /// only when it is not empty.
            /// </summary>
            public string Render(int[] counter, int indent)
            {
                // The ID is taken before the children are rendered, so a parent always has a lower
                // ID than its descendants. Elements with a RawId do not advance the counter.
                var id = RawId ?? (counter[0]++).ToString("X");
                var pad = new string(' ', indent);
                var o = new List<string> { pad + "<" + Tag + " ID=\"" + id + "\"" + (Comp != null ? " CompositionName=\"" + Comp + "\"" : "") + ">" };
                if (Attrs.Count > 0)
                {
                    o.Add(pad + "  <AttributeList>");
                    foreach (var a in Attrs)
                    {
                        // The closing tag uses only the key's first word, so keys that carry
                        // inline XML attributes still close correctly.
                        var tag = a.Key.Split(new[] { ' ' }, 2)[0];
                        o.Add(a.Value == null ? pad + "    <" + a.Key + " />"
                            : pad + "    <" + a.Key + ">" + a.Value + "</" + tag + ">");
                    }
                    o.Add(pad + "  </AttributeList>");
                }
                if (Links.Count > 0)
                {
                    o.Add(pad + "  <LinkList>");
                    foreach (var l in Links)
                    {
                        o.Add(pad + "    <" + l.Key + " TargetID=\"@OpenLink\">");
                        o.Add(pad + "      <Name>" + l.Value + "</Name>");
                        o.Add(pad + "    </" + l.Key + ">");
                    }
                    o.Add(pad + "  </LinkList>");
                }
                if (Children.Count > 0)
                {
                    o.Add(pad + "  <ObjectList>");
                    // Each child returns its own multi-line text, indented four spaces deeper, and
                    // that text is added as a single entry.
                    foreach (var c in Children) o.Add(c.Render(counter, indent + 4));
                    o.Add(pad + "  </ObjectList>");
                }
                o.Add(pad + "</" + Tag + ">");
                // Lines are joined with "\n" and no trailing newline, which leaves the caller to
                // add one where needed.
                return string.Join("\n", o);
            }
        }
    }
}
