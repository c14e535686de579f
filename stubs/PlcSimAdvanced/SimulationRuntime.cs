// A PLAIN STAND-IN for the PLCSIM Advanced runtime API, for machines where the simulator is not
// installed. It is not a simulator: it runs no PLC program. It keeps named instances, their
// operating state, controller addresses and tag values in one JSON file, so that separate runs of
// torvenex see the same simulated PLC. It offers only what JalroLin.Core.Simulation.PlcSimAdvanced
// reaches by reflection. The tag list of an instance (what a download would bring) is written
// into the file by hand; README.md ("PLCSIM Advanced stand-in") shows the form.
//
// The file: $JALROLIN_PLCSIM_STATE/instances.json, else <local application data>/JalroLin/plcsim/instances.json
//   { "instances": [ { "name": "Line1", "state": "Run", "controllerIP": ["..."],
//                      "tags": [ { "name": "Start", "type": "Bool", "value": true } ] } ] }
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Siemens.Simatic.Simulation.Runtime
{
    public enum OperatingState { Off, Stop, Run }

    /// <summary>The type names PlcSimAdvanced maps to its Read/Write method suffixes.</summary>
    public enum PrimitiveDataType { Bool, Int8, UInt8, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, Char, WChar }

    public sealed class InstanceInfo
    {
        public string Name;
    }

    public sealed class TagInfo
    {
        public string Name;
        public PrimitiveDataType PrimitiveDataType;
    }

    public static class SimulationRuntimeManager
    {
        public static InstanceInfo[] RegisteredInstanceInfo =>
            Store.Use(all => all.OfType<JsonObject>().Select(i => new InstanceInfo { Name = (string)i["name"] }).ToArray(), false);

        /// <summary>The interface of a registered instance; names match without regard to case.</summary>
        public static SimulationRuntimeInstance CreateInterface(string name)
        {
            var found = Store.Use(all => Store.Find(all, name), false)
                ?? throw new InvalidOperationException("No instance '" + name + "' is registered.");
            return new SimulationRuntimeInstance((string)found["name"]);
        }

        /// <summary>Registers a new instance, powered off, with no tags.</summary>
        public static SimulationRuntimeInstance RegisterInstance(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("An instance needs a name.");
            Store.Use(all =>
            {
                if (Store.Find(all, name) != null) throw new InvalidOperationException("Instance '" + name + "' is already registered.");
                all.Add(new JsonObject { ["name"] = name, ["state"] = "Off", ["controllerIP"] = new JsonArray(), ["tags"] = new JsonArray() });
                return 0;
            }, true);
            return new SimulationRuntimeInstance(name);
        }
    }

    public sealed class SimulationRuntimeInstance
    {
        private readonly string _name;
        private TagInfo[] _tags = new TagInfo[0];

        internal SimulationRuntimeInstance(string name) { _name = name; }

        public OperatingState OperatingState => With(r => State(r), false);

        public string[] ControllerIP =>
            With(r => (r["controllerIP"] as JsonArray ?? new JsonArray()).Select(n => (string)n).ToArray(), false);

        // The timeouts are accepted and not needed: every change is immediate.
        public void PowerOn(uint timeoutMs) => With(r => State(r) == OperatingState.Off ? Set(r, OperatingState.Stop) : 0, true);
        public void Run(uint timeoutMs) => With(r => Set(Powered(r), OperatingState.Run), true);
        public void Stop(uint timeoutMs) => With(r => State(r) == OperatingState.Off ? 0 : Set(r, OperatingState.Stop), true);
        public void PowerOff(uint timeoutMs) => With(r => Set(r, OperatingState.Off), true);

        /// <summary>Takes the instance's tag list from the file; TagInfos shows it until the next call.</summary>
        public void UpdateTagList()
        {
            _tags = With(r => (r["tags"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Select(t => new TagInfo { Name = (string)t["name"], PrimitiveDataType = TypeOf(t) }).ToArray(), false);
        }

        public TagInfo[] TagInfos => _tags;

        public bool ReadBool(string tag) => Read<bool>(tag, PrimitiveDataType.Bool);
        public sbyte ReadInt8(string tag) => Read<sbyte>(tag, PrimitiveDataType.Int8);
        public byte ReadUInt8(string tag) => Read<byte>(tag, PrimitiveDataType.UInt8);
        public short ReadInt16(string tag) => Read<short>(tag, PrimitiveDataType.Int16);
        public ushort ReadUInt16(string tag) => Read<ushort>(tag, PrimitiveDataType.UInt16);
        public int ReadInt32(string tag) => Read<int>(tag, PrimitiveDataType.Int32);
        public uint ReadUInt32(string tag) => Read<uint>(tag, PrimitiveDataType.UInt32);
        public long ReadInt64(string tag) => Read<long>(tag, PrimitiveDataType.Int64);
        public ulong ReadUInt64(string tag) => Read<ulong>(tag, PrimitiveDataType.UInt64);
        public float ReadFloat(string tag) => Read<float>(tag, PrimitiveDataType.Float);
        public double ReadDouble(string tag) => Read<double>(tag, PrimitiveDataType.Double);
        public char ReadChar(string tag) => Read<char>(tag, PrimitiveDataType.Char);
        public char ReadWChar(string tag) => Read<char>(tag, PrimitiveDataType.WChar);

        public void WriteBool(string tag, bool value) => Write(tag, PrimitiveDataType.Bool, value);
        public void WriteInt8(string tag, sbyte value) => Write(tag, PrimitiveDataType.Int8, value);
        public void WriteUInt8(string tag, byte value) => Write(tag, PrimitiveDataType.UInt8, value);
        public void WriteInt16(string tag, short value) => Write(tag, PrimitiveDataType.Int16, value);
        public void WriteUInt16(string tag, ushort value) => Write(tag, PrimitiveDataType.UInt16, value);
        public void WriteInt32(string tag, int value) => Write(tag, PrimitiveDataType.Int32, value);
        public void WriteUInt32(string tag, uint value) => Write(tag, PrimitiveDataType.UInt32, value);
        public void WriteInt64(string tag, long value) => Write(tag, PrimitiveDataType.Int64, value);
        public void WriteUInt64(string tag, ulong value) => Write(tag, PrimitiveDataType.UInt64, value);
        public void WriteFloat(string tag, float value) => Write(tag, PrimitiveDataType.Float, value);
        public void WriteDouble(string tag, double value) => Write(tag, PrimitiveDataType.Double, value);
        public void WriteChar(string tag, char value) => Write(tag, PrimitiveDataType.Char, value);
        public void WriteWChar(string tag, char value) => Write(tag, PrimitiveDataType.WChar, value);

        // A tag never written reads as its type's default.
        private T Read<T>(string tag, PrimitiveDataType type) =>
            With(r => Tag(Powered(r), tag, type)["value"] is JsonNode v ? v.Deserialize<T>() : default(T), false);

        private void Write<T>(string tag, PrimitiveDataType type, T value) =>
            With(r => Tag(Powered(r), tag, type)["value"] = JsonSerializer.SerializeToNode(value), true);

        private JsonObject Tag(JsonObject r, string tag, PrimitiveDataType type)
        {
            var t = (r["tags"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .FirstOrDefault(x => string.Equals((string)x["name"], tag, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("Instance '" + _name + "' has no tag '" + tag + "'.");
            if (TypeOf(t) != type) throw new InvalidOperationException("Tag '" + tag + "' is " + TypeOf(t) + ", not " + type + ".");
            return t;
        }

        private static PrimitiveDataType TypeOf(JsonObject t) => Enum.Parse<PrimitiveDataType>((string)t["type"], true);
        private static OperatingState State(JsonObject r) => Enum.Parse<OperatingState>((string)r["state"] ?? "Off", true);
        private static int Set(JsonObject r, OperatingState s) { r["state"] = s.ToString(); return 0; }

        private JsonObject Powered(JsonObject r) =>
            State(r) != OperatingState.Off ? r : throw new InvalidOperationException("Instance '" + _name + "' is powered off.");

        private T With<T>(Func<JsonObject, T> body, bool write) =>
            Store.Use(all => body(Store.Find(all, _name) ?? throw new InvalidOperationException("Instance '" + _name + "' is no longer registered.")), write);
    }

    /// <summary>The instances file, read and written whole while this process holds it alone.</summary>
    internal static class Store
    {
        internal static string FilePath()
        {
            var dir = Environment.GetEnvironmentVariable("JALROLIN_PLCSIM_STATE");
            if (string.IsNullOrWhiteSpace(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalroLin", "plcsim");
            return Path.Combine(dir, "instances.json");
        }

        internal static JsonObject Find(JsonArray all, string name) =>
            all.OfType<JsonObject>().FirstOrDefault(i => string.Equals((string)i["name"], name, StringComparison.OrdinalIgnoreCase));

        internal static T Use<T>(Func<JsonArray, T> body, bool write)
        {
            var path = FilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            for (int attempt = 0; ; attempt++)
            {
                FileStream fs;
                // Another run holding the file is waited for, up to ten seconds.
                try { fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (attempt < 100) { Thread.Sleep(100); continue; }
                using (fs)
                {
                    var text = new StreamReader(fs, Encoding.UTF8).ReadToEnd();
                    var doc = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text).AsObject();
                    if (!(doc["instances"] is JsonArray all)) doc["instances"] = all = new JsonArray();
                    var result = body(all);
                    if (write)
                    {
                        var bytes = Encoding.UTF8.GetBytes(doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                        fs.SetLength(0);
                        fs.Position = 0;
                        fs.Write(bytes, 0, bytes.Length);
                    }
                    return result;
                }
            }
        }
    }
}
