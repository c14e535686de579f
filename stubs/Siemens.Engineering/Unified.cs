// STAND-IN (see Engineering.cs): a WinCC Unified HMI (Software="Unified" on a device item), kept
// under Software/<HMI>/ as HmiTags/, Screens/, AlarmClasses/ and DiscreteAlarms/, one file each:
//   <Document><HmiTagTable><AttributeList><Name>Tank</Name></AttributeList><ObjectList>
//     <HmiTag><AttributeList><Name>Tank_Level</Name><DataType>Int</DataType></AttributeList></HmiTag>
//   </ObjectList></HmiTagTable></Document>
//   <Document><HmiAlarmClass><AttributeList><Name>Errors</Name></AttributeList></HmiAlarmClass></Document>
// A screen holds its items (HmiButton, HmiIOField, HmiText, HmiCircle, HmiRectangle) with their
// geometry, texts (one per language), tag dynamizations and button events; a discrete alarm holds its
// raised-state tag and bit, class, id, origin and event text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Siemens.Engineering.HW;
using Siemens.Engineering.HmiUnified.UI.Base;

namespace Siemens.Engineering.HmiUnified
{
    public sealed class HmiSoftware : Software
    {
        internal HmiSoftware(DeviceItem item, string name) : base(item, name)
        {
            TagFolder = new HmiFolder<HmiTagTable>(this, "HMI tags", "HmiTagTable", (f, c, m) => new HmiTagTable(f, c, m));
            ScreenFolder = new HmiFolder<HmiScreen>(this, "Screens", "HmiScreen", (f, c, m) => new HmiScreen(f, c, m));
            AlarmClassFolder = new HmiFolder<HmiAlarmClass>(this, "Alarm classes", "HmiAlarmClass", (f, c, m) => new HmiAlarmClass(f, c, m));
            AlarmFolder = new HmiFolder<HmiDiscreteAlarm>(this, "Discrete alarms", "HmiDiscreteAlarm", (f, c, m) => new HmiDiscreteAlarm(f, c, m));
        }

        internal HmiFolder<HmiTagTable> TagFolder { get; }
        internal HmiFolder<HmiScreen> ScreenFolder { get; }
        internal HmiFolder<HmiAlarmClass> AlarmClassFolder { get; }
        internal HmiFolder<HmiDiscreteAlarm> AlarmFolder { get; }

        public HmiComposition<HmiTagTable> TagTables => TagFolder.Composition;
        public HmiComposition<HmiScreen> Screens => ScreenFolder.Composition;
        public HmiComposition<HmiAlarmClass> AlarmClasses => AlarmClassFolder.Composition;
        public HmiComposition<HmiDiscreteAlarm> DiscreteAlarms => AlarmFolder.Composition;

        internal override IEnumerable<KeyValuePair<string, StoredFolder>> Roots => new Dictionary<string, StoredFolder>
        {
            ["HmiTags"] = TagFolder, ["Screens"] = ScreenFolder, ["AlarmClasses"] = AlarmClassFolder, ["DiscreteAlarms"] = AlarmFolder,
        };

        internal HashSet<string> TagNames() => new HashSet<string>(TagTables.SelectMany(t => t.Tags).Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>One category of a Unified HMI: objects of one kind, one file each.</summary>
    public sealed class HmiFolder<T> : StoredFolder where T : HmiObject
    {
        readonly string _element;
        readonly Func<StoredFolder, string, DateTime, T> _make;

        internal HmiFolder(HmiSoftware hmi, string name, string element, Func<StoredFolder, string, DateTime, T> make) : base(hmi, name)
        {
            _element = element; _make = make;
            Composition = new HmiComposition<T>(this);
        }

        internal HmiComposition<T> Composition { get; }
        internal override string[] Accepts => new[] { _element };
        internal override IEnumerable<StoredObject> Objects => Composition;
        internal override StoredObject Add(string content, DateTime modified, string name) => Composition.Add(_make(this, content, modified));
        internal override void Remove(object item) => Composition.Items.Remove(item as T);

        internal T Create(string name) =>
            (T)Add(SimaticML.Document(new XElement(_element, new XElement("AttributeList", new XElement("Name", name)), new XElement("ObjectList"))), DateTime.UtcNow, null);
    }

    public sealed class HmiComposition<T> : StoredComposition<T> where T : HmiObject
    {
        internal HmiComposition(HmiFolder<T> owner) : base(owner) { }

        public T Create(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A name is needed.");
            if (Find(name) != null) throw new InvalidOperationException("'" + name + "' already exists in " + ((StoredFolder)Owner).Name + ".");
            return ((HmiFolder<T>)Owner).Create(name);
        }
    }

    /// <summary>An object of a Unified HMI: its attributes are the values of its AttributeList.</summary>
    public abstract class HmiObject : StoredObject
    {
        internal HmiObject(StoredFolder folder, string content, DateTime modified) : base(folder, content, modified) { }

        internal HmiSoftware Hmi => (HmiSoftware)Folder.Software;

        internal void Edit(Action<XElement> change)
        {
            var root = new XElement(Root);
            change(root);
            Replace(SimaticML.Document(root));
        }

        internal string Read(string name) => SimaticML.Attribute(Root, name);
        internal int ReadInt(string name) => int.TryParse(Read(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        internal void Write(string name, object value) => Edit(root => Values.Write(root, name, value));
    }

    public sealed class HmiTagTable : HmiObject
    {
        internal HmiTagTable(StoredFolder folder, string content, DateTime modified) : base(folder, content, modified) { }

        public IList<HmiTag> Tags => SimaticML.Descendants(Root, "HmiTag").Select(t => new HmiTag(this, SimaticML.Attribute(t, "Name"), SimaticML.Attribute(t, "DataType"))).ToList();
    }

    public sealed class HmiTag : EngineeringObject
    {
        internal HmiTag(HmiTagTable table, string name, string dataType) : base(table) { Name = name; DataType = dataType; }
        public string Name { get; }
        public string DataType { get; }
    }

    public sealed class HmiAlarmClass : HmiObject
    {
        internal HmiAlarmClass(StoredFolder folder, string content, DateTime modified) : base(folder, content, modified) { }
    }

    public sealed class HmiScreen : HmiObject
    {
        internal HmiScreen(StoredFolder folder, string content, DateTime modified) : base(folder, content, modified) { }

        public int Width { get => ReadInt("Width"); set => Write("Width", value); }
        public int Height { get => ReadInt("Height"); set => Write("Height", value); }
        public HmiScreenItemComposition ScreenItems => new HmiScreenItemComposition(this);
    }

    public sealed class HmiDiscreteAlarm : HmiObject
    {
        internal HmiDiscreteAlarm(StoredFolder folder, string content, DateTime modified) : base(folder, content, modified) { }

        public string RaisedStateTag { get => Read("RaisedStateTag"); set => Write("RaisedStateTag", value); }
        public int RaisedStateTagBitNumber { get => ReadInt("RaisedStateTagBitNumber"); set => Write("RaisedStateTagBitNumber", value); }
        public string AlarmClass { get => Read("AlarmClass"); set => Write("AlarmClass", value); }
        public string Origin { get => Read("Origin"); set => Write("Origin", value); }

        /// <summary>Unique among the discrete alarms of the HMI.</summary>
        public int Id
        {
            get => ReadInt("Id");
            set
            {
                var other = Hmi.DiscreteAlarms.FirstOrDefault(a => !ReferenceEquals(a, this) && a.Read("Id") != null && a.Id == value);
                if (other != null) throw new InvalidOperationException("The alarm id " + value + " belongs to " + other.Name + ".");
                Write("Id", value);
            }
        }

        public MultilingualText EventText => new MultilingualText(this, "EventText", Edit, () => Root);
    }

    /// <summary>The items of one screen, each an element of its ObjectList named after the item's kind.</summary>
    public sealed class HmiScreenItemComposition : IEnumerable<HmiScreenItemBase>
    {
        static readonly Type[] Kinds = typeof(HmiScreenItemBase).Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(HmiScreenItemBase).IsAssignableFrom(t)).ToArray();

        readonly HmiScreen _screen;
        internal HmiScreenItemComposition(HmiScreen screen) { _screen = screen; }

        public int Count => Enumerable.Count(this);

        public T Create<T>(string name) where T : HmiScreenItemBase
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A screen item needs a name.");
            if (Find(name) != null) throw new InvalidOperationException("The screen " + _screen.Name + " already has an item '" + name + "'.");
            _screen.Edit(root => HmiScreenItemBase.List(root).Add(new XElement(typeof(T).Name, new XElement("AttributeList", new XElement("Name", name)))));
            return (T)Make(typeof(T), name);
        }

        public HmiScreenItemBase Find(string name) => this.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));

        HmiScreenItemBase Make(Type kind, string name) =>
            (HmiScreenItemBase)Activator.CreateInstance(kind, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { _screen, name }, null);

        public IEnumerator<HmiScreenItemBase> GetEnumerator() =>
            HmiScreenItemBase.List(_screen.Root).Elements()
                .Select(e => (Kind: Kinds.FirstOrDefault(k => k.Name == e.Name.LocalName), Name: SimaticML.Attribute(e, "Name")))
                .Where(x => x.Kind != null && x.Name != null).Select(x => Make(x.Kind, x.Name)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A text in each language of the project, kept as &lt;Element&gt;&lt;Item Culture="en-US"&gt;...&lt;/Item&gt;&lt;/Element&gt;.</summary>
    public sealed class MultilingualText : EngineeringObject
    {
        readonly string _element;
        readonly Action<Action<XElement>> _edit;
        readonly Func<XElement> _owner;

        internal MultilingualText(EngineeringObject parent, string element, Action<Action<XElement>> edit, Func<XElement> owner) : base(parent)
        {
            _element = element; _edit = edit; _owner = owner;
        }

        public IList<MultilingualTextItem> Items => ProjectOf.LanguageSettings.ActiveLanguages.Select(l => new MultilingualTextItem(this, l)).ToList();

        internal string Read(string culture) =>
            _owner().Element(_element)?.Elements("Item").FirstOrDefault(i => (string)i.Attribute("Culture") == culture)?.Value;

        internal void Write(string culture, string text) => _edit(owner =>
        {
            var texts = owner.Element(_element);
            if (texts == null) owner.Add(texts = new XElement(_element));
            texts.Elements("Item").Where(i => (string)i.Attribute("Culture") == culture).Remove();
            texts.Add(new XElement("Item", new XAttribute("Culture", culture), text));
        });
    }

    public sealed class MultilingualTextItem : EngineeringObject
    {
        internal MultilingualTextItem(MultilingualText parent, Language language) : base(parent) { Language = language; }

        public Language Language { get; }
        public string Text
        {
            get => ((MultilingualText)Parent).Read(Language.Culture.Name);
            set => ((MultilingualText)Parent).Write(Language.Culture.Name, value);
        }
    }

    internal static class Values
    {
        /// <summary>Sets (or with null, removes) one value of an object element's AttributeList.</summary>
        internal static void Write(XElement obj, string name, object value)
        {
            var list = SimaticML.Child(obj, "AttributeList");
            if (list == null) obj.AddFirst(list = new XElement("AttributeList"));
            var e = SimaticML.Child(list, name);
            if (value == null) { e?.Remove(); return; }
            if (e == null) list.Add(e = new XElement(name));
            e.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Base
{
    /// <summary>An item on a screen: a view of its element in the screen's file.</summary>
    public abstract class HmiScreenItemBase : EngineeringObject
    {
        internal HmiScreenItemBase(HmiScreen screen, string name) : base(screen) { Name = name; }

        internal HmiScreen Screen => (HmiScreen)Parent;
        public string Name { get; }
        public int Left { get => ReadInt("Left"); set => Write("Left", value); }
        public int Top { get => ReadInt("Top"); set => Write("Top", value); }
        public int Width { get => ReadInt("Width"); set => Write("Width", value); }
        public int Height { get => ReadInt("Height"); set => Write("Height", value); }
        public UI.Dynamization.DynamizationComposition Dynamizations => new UI.Dynamization.DynamizationComposition(this);

        public void Delete() => Screen.Edit(root => Element(root).Remove());

        internal static XElement List(XElement screen)
        {
            var list = SimaticML.Child(screen, "ObjectList");
            if (list == null) screen.Add(list = new XElement("ObjectList"));
            return list;
        }

        internal XElement Element(XElement screen) =>
            List(screen).Elements().FirstOrDefault(e => SimaticML.Attribute(e, "Name") == Name)
            ?? throw new InvalidOperationException("The item '" + Name + "' is no longer on " + Screen.Name + ".");

        internal void Edit(Action<XElement> change) => Screen.Edit(root => change(Element(root)));
        internal XElement Current => Element(Screen.Root);

        int ReadInt(string name) => int.TryParse(SimaticML.Attribute(Current, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        void Write(string name, object value) => Edit(e => Values.Write(e, name, value));

        internal MultilingualText TextOf(string element) => new MultilingualText(this, element, Edit, () => Current);
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Controls
{
    public enum HmiButtonEventType { Down, Up }

    public sealed class HmiButton : HmiScreenItemBase
    {
        internal HmiButton(HmiScreen screen, string name) : base(screen, name) { }
        public MultilingualText Text => TextOf("Text");
        public HmiButtonEventHandlerComposition EventHandlers => new HmiButtonEventHandlerComposition(this);
    }

    public sealed class HmiIOField : HmiScreenItemBase
    {
        internal HmiIOField(HmiScreen screen, string name) : base(screen, name) { }
    }

    /// <summary>A button's event handlers, kept as &lt;Event Type="Up" Async="false"&gt;script&lt;/Event&gt;.</summary>
    public sealed class HmiButtonEventHandlerComposition : IEnumerable<HmiButtonEventHandler>
    {
        readonly HmiButton _button;
        internal HmiButtonEventHandlerComposition(HmiButton button) { _button = button; }

        public HmiButtonEventHandler Create(HmiButtonEventType eventType)
        {
            if (this.Any(h => h.EventType == eventType)) throw new InvalidOperationException(_button.Name + " already has a handler for " + eventType + ".");
            _button.Edit(e => e.Add(new XElement("Event", new XAttribute("Type", eventType), new XAttribute("Async", false))));
            return new HmiButtonEventHandler(_button, eventType);
        }

        public IEnumerator<HmiButtonEventHandler> GetEnumerator() =>
            _button.Current.Elements("Event").Select(e => new HmiButtonEventHandler(_button, (HmiButtonEventType)Enum.Parse(typeof(HmiButtonEventType), (string)e.Attribute("Type")))).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class HmiButtonEventHandler : EngineeringObject
    {
        internal HmiButtonEventHandler(HmiButton button, HmiButtonEventType eventType) : base(button) { EventType = eventType; }
        public HmiButtonEventType EventType { get; }
        public UI.Base.HmiScript Script => new UI.Base.HmiScript(this);

        internal XElement Element(XElement button) => button.Elements("Event").First(e => (string)e.Attribute("Type") == EventType.ToString());
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Base
{
    public sealed class HmiScript : EngineeringObject
    {
        internal HmiScript(Controls.HmiButtonEventHandler handler) : base(handler) { }

        Controls.HmiButtonEventHandler Handler => (Controls.HmiButtonEventHandler)Parent;
        HmiScreenItemBase Button => (HmiScreenItemBase)Handler.Parent;

        public string ScriptCode { get => Handler.Element(Button.Current).Value; set => Button.Edit(b => Handler.Element(b).Value = value ?? ""); }
        public bool Async { get => (bool)Handler.Element(Button.Current).Attribute("Async"); set => Button.Edit(b => Handler.Element(b).SetAttributeValue("Async", value)); }
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Shapes
{
    public sealed class HmiText : HmiScreenItemBase
    {
        internal HmiText(HmiScreen screen, string name) : base(screen, name) { }
        public MultilingualText Text => TextOf("Text");
    }

    public sealed class HmiCircle : HmiScreenItemBase
    {
        internal HmiCircle(HmiScreen screen, string name) : base(screen, name) { }
    }

    public sealed class HmiRectangle : HmiScreenItemBase
    {
        internal HmiRectangle(HmiScreen screen, string name) : base(screen, name) { }
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Dynamization
{
    public abstract class DynamizationBase : EngineeringObject
    {
        internal DynamizationBase(HmiScreenItemBase item, string propertyName) : base(item) { PropertyName = propertyName; }
        public string PropertyName { get; }
        internal HmiScreenItemBase Item => (HmiScreenItemBase)Parent;
        internal XElement Element(XElement item) => item.Elements(GetType().Name).First(e => (string)e.Attribute("Property") == PropertyName);
    }

    /// <summary>An item property that shows an HMI tag, kept as &lt;TagDynamization Property="..." Tag="..."/&gt;.</summary>
    public sealed class TagDynamization : DynamizationBase
    {
        internal TagDynamization(HmiScreenItemBase item, string propertyName) : base(item, propertyName) { }

        public string Tag { get => (string)Element(Item.Current).Attribute("Tag"); set => Item.Edit(e => Element(e).SetAttributeValue("Tag", value ?? "")); }

        /// <summary>The data type of the HMI tag the dynamization names; null while no tag of the HMI has that name.</summary>
        public string DataType => Item.Screen.Hmi.TagTables.SelectMany(t => t.Tags).FirstOrDefault(t => string.Equals(t.Name, Tag, StringComparison.OrdinalIgnoreCase))?.DataType;
    }

    public sealed class DynamizationComposition : IEnumerable<DynamizationBase>
    {
        readonly HmiScreenItemBase _item;
        internal DynamizationComposition(HmiScreenItemBase item) { _item = item; }

        /// <summary>Dynamizes a property; a dynamization it had is replaced.</summary>
        public T Create<T>(string propertyName) where T : DynamizationBase
        {
            if (string.IsNullOrWhiteSpace(propertyName)) throw new ArgumentException("A dynamization needs a property.");
            _item.Edit(e =>
            {
                e.Elements().Where(d => (string)d.Attribute("Property") == propertyName).Remove();
                e.Add(new XElement(typeof(T).Name, new XAttribute("Property", propertyName), new XAttribute("Tag", "")));
            });
            return (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { _item, propertyName }, null);
        }

        public IEnumerator<DynamizationBase> GetEnumerator() =>
            _item.Current.Elements("TagDynamization").Select(d => (DynamizationBase)new TagDynamization(_item, (string)d.Attribute("Property"))).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
