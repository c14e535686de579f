/*
 * Drives a PLCSIM Advanced simulation runtime through its API assembly, which is found on disk and
 * used only through reflection. Load runs the path search, loads the assembly once and keeps the
 * manager type in static fields shared by every object. Open attaches to a named instance or
 * registers it, and can power it on and start it. Tag reads and writes depend on a cached map from
 * tag name to primitive type name, built by RefreshTags, and add that type name as a suffix to
 * choose the typed API method. Nearly every API call goes through Invoke, which matches a method
 * by name and argument count and rethrows the API's own exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Simulation
{
    /// <summary>
    /// PLCSIM Advanced, through its .NET API loaded by reflection, so the project builds without the DLL being present.
    ///
    ///   C:\Program Files (x86)\Common Files\Siemens\PLCSIMADV\API\&lt;version&gt;\
    ///       Siemens.Simatic.Simulation.Runtime.Api.x64.dll
    /// </summary>
    public sealed class PlcSimAdvanced : ISimTarget
    {
        /// <summary>
        /// Set once by Load; _manager being non-null is what marks the assembly as loaded.
        /// </summary>
        private static Assembly _api;
        private static Type _manager;                 // SimulationRuntimeManager
        /// <summary>
        /// Typed as object, because the interface type exists only in the assembly loaded at run
        /// time.
        /// </summary>
        private readonly object _instance;            // the simulation runtime instance interface

        public string Name { get; }

        /// <summary>
        /// Keys are the primitive type names that RefreshTags stores; a type not listed makes Read
        /// and Write throw NotSupportedException.
        /// </summary>
        static readonly Dictionary<string, string> Suffix = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Bool"] = "Bool",
            ["Int8"] = "Int8", ["UInt8"] = "UInt8", ["Int16"] = "Int16", ["UInt16"] = "UInt16",
            ["Int32"] = "Int32", ["UInt32"] = "UInt32", ["Int64"] = "Int64", ["UInt64"] = "UInt64",
            ["Float"] = "Float", ["Double"] = "Double",
            ["Char"] = "Char", ["WChar"] = "WChar",
        };

        /// <summary>
        /// Private, so instances come only from Open.
        /// </summary>
        PlcSimAdvanced(object instance, string name)
        {
            _instance = instance;
            Name = name;
        }

        /// <summary>
        /// Paths are yielded lazily, so once Locate finds the DLL, the remaining registry and
        /// folder lookups never run.
        /// </summary>
        public static IEnumerable<string> CandidateApiPaths()
        {
            // JALROLIN_PLCSIM_API (the API dll or its folder) comes first; where there is no registry it is the only way.
            var set = Environment.GetEnvironmentVariable("JALROLIN_PLCSIM_API");
            // A value naming an existing file yields that file's folder; any other value is
            // yielded unchanged as a folder.
            if (!string.IsNullOrWhiteSpace(set)) yield return File.Exists(set) ? Path.GetDirectoryName(Path.GetFullPath(set)) : set;

            foreach (var key in new[]
                {
                    @"SOFTWARE\Wow6432Node\Siemens\Shared Tools\PLCSIMADV_SimRT",
                    @"SOFTWARE\Siemens\Shared Tools\PLCSIMADV_SimRT",
                })
            {
                string p = null;
                // A missing key gives null through k?, and any exception is swallowed, so that
                // source is simply skipped.
                try { using (var k = Registry.LocalMachine.OpenSubKey(key)) p = k?.GetValue("Path") as string; } catch { }
                if (!string.IsNullOrEmpty(p)) yield return p;
            }

            var cpf = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86);
            // Falls back to the literal path when the special folder resolves to an empty string.
            var root = Path.Combine(string.IsNullOrEmpty(cpf) ? @"C:\Program Files (x86)\Common Files" : cpf,
                                    @"Siemens\PLCSIMADV\API");
            // Version folders come in descending text order, not numeric order, so "V9.0" is tried
            // before "V10.0".
            if (Directory.Exists(root))
                foreach (var d in Directory.GetDirectories(root).OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase))
                    yield return d;
        }

        public static string Locate()
        {
            foreach (var dir in CandidateApiPaths())
            {
                var dll = Path.Combine(dir, "Siemens.Simatic.Simulation.Runtime.Api.x64.dll");
                if (File.Exists(dll)) return dll;
                // After checking for the DLL directly in the folder, every subfolder is searched
                // and the first match is taken.
                var hit = Directory.Exists(dir)
                    ? Directory.GetFiles(dir, "Siemens.Simatic.Simulation.Runtime.Api.x64.dll", SearchOption.AllDirectories).FirstOrDefault()
                    : null;
                if (hit != null) return hit;
            }
            // Null here makes Load throw.
            return null;
        }

        static void Load()
        {
            // The assembly is loaded at most once per process.
            if (_manager != null) return;
            var api = Locate();
            if (api == null)
                throw new InvalidOperationException(
                    "PLCSIM Advanced is not installed (Siemens.Simatic.Simulation.Runtime.Api.x64.dll not found). " +
                    "Install S7-PLCSIM Advanced V4 or newer; the TIA Portal-bundled S7-PLCSIM has no API.");
            _api = Assembly.LoadFrom(api);
            // Passing true makes a missing type throw instead of returning null.
            _manager = _api.GetType("Siemens.Simatic.Simulation.Runtime.SimulationRuntimeManager", true);
        }

        /// <summary>Instances registered with the PLCSIM Advanced launcher.</summary>
        public static List<string> ListInstances()
        {
            Load();
            var infos = (Array)_manager.GetProperty("RegisteredInstanceInfo").GetValue(null);
            var names = new List<string>();
            // The instance name is read as a field first and as a property second; if neither
            // exists, the entry is null.
            foreach (var info in infos)
                names.Add((string)info.GetType().GetField("Name")?.GetValue(info)
                         ?? (string)info.GetType().GetProperty("Name")?.GetValue(info));
            return names;
        }

        /// <summary>
        /// Attach to <paramref name="name"/>; <paramref name="create"/> registers a new instance first.
        /// <paramref name="powerOnAndRun"/> powers it on if it is off and starts it.
        /// </summary>
        public static PlcSimAdvanced Open(string name, bool create, bool powerOnAndRun, Action<string> log)
        {
            Load();

            // The name is compared case-insensitively against the registered instances.
            var existing = ListInstances();
            object instance;
            if (existing.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                instance = Invoke(_manager, null, "CreateInterface", name);
            }
            else if (create)
            {
                log?.Invoke($"Registering PLCSIM Advanced instance '{name}'");
                instance = Invoke(_manager, null, "RegisterInstance", name);
            }
            else
            {
                throw new InvalidOperationException(
                    $"No PLCSIM Advanced instance '{name}'. Existing: {string.Join(", ", ListInstances())}");
            }

            var sim = new PlcSimAdvanced(instance, name);

            // PowerOn is called only when the operating-state name contains "Off"; Run is called
            // even if the instance is already running.
            if (powerOnAndRun)
            {
                // any "Off" operating state -> PowerOn
                if (sim.State.IndexOf("Off", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    log?.Invoke("PowerOn…");
                    // The uint argument goes through Coerce, which converts it when the API
                    // parameter has another type.
                    Invoke(instance.GetType(), instance, "PowerOn", 60000u);
                }
                log?.Invoke("Run…");
                Invoke(instance.GetType(), instance, "Run", 60000u);
            }
            return sim;
        }

        /// <summary>
        /// Convert.ToString turns a missing property into "", so Open then skips PowerOn.
        /// </summary>
        public string State => Convert.ToString(_instance.GetType().GetProperty("OperatingState")?.GetValue(_instance));

        public string ControllerIp
        {
            get
            {
                // Null when the property is missing or is not an array; otherwise the addresses
                // are joined with ", ".
                var ips = _instance.GetType().GetProperty("ControllerIP")?.GetValue(_instance) as Array;
                return ips == null ? null : string.Join(", ", ips.Cast<object>());
            }
        }

        public void Stop()     => Invoke(_instance.GetType(), _instance, "Stop", 60000u);
        public void PowerOff() => Invoke(_instance.GetType(), _instance, "PowerOff", 60000u);

        // ---------- tags ----------

        Dictionary<string, string> _types;   // tag -> PrimitiveDataType name (cached)

        /// <summary>
        /// _types stays as built until this runs again, so tags added to the runtime later are
        /// found only after another call.
        /// </summary>
        public void RefreshTags()
        {
            var t = _instance.GetType();
            // Resolve overloads by arity: UpdateTagList() and UpdateTagList(TagListType, Boolean) both exist.
            var withParams = t.GetMethods().FirstOrDefault(m => m.Name == "UpdateTagList" && m.GetParameters().Length == 2);
            // Prefers the two-parameter overload and passes the enum member named "IOMDB" together
            // with true.
            if (withParams != null)
                withParams.Invoke(_instance, new[] { Enum.Parse(withParams.GetParameters()[0].ParameterType, "IOMDB"), (object)true });
            else
                t.GetMethod("UpdateTagList", Type.EmptyTypes).Invoke(_instance, null);

            // The map is rebuilt from scratch with case-insensitive names; if a name appears
            // twice, the later entry wins.
            _types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var info in (Array)t.GetProperty("TagInfos").GetValue(_instance))
            {
                var it = info.GetType();
                var name = (string)it.GetField("Name")?.GetValue(info) ?? (string)it.GetProperty("Name")?.GetValue(info);
                var type = Convert.ToString(it.GetField("PrimitiveDataType")?.GetValue(info) ?? it.GetProperty("PrimitiveDataType")?.GetValue(info));
                // Entries with no readable name are skipped.
                if (name != null) _types[name] = type;
            }
        }

        string TypeOf(string tag)
        {
            // The tag list is built on the first lookup.
            if (_types == null) RefreshTags();
            // The tag name is trimmed before lookup.
            if (_types.TryGetValue(tag.Trim(), out var t)) return t;
            throw new KeyNotFoundException(
                $"Tag '{tag}' is not in the PLCSIM tag list. Use the full symbolic name (\"DB\".member, or a PLC tag name) " +
                "and make sure it is 'Accessible from HMI/OPC UA'.");
        }

        public JToken Read(string tag)
        {
            // An unknown tag or an unsupported type fails here, before any runtime call.
            var type = TypeOf(tag);
            if (!Suffix.TryGetValue(type, out var s))
                throw new NotSupportedException($"{tag}: data type {type} is not supported by the harness");
            // For a tag of type Int16 this calls ReadInt16(tag).
            var v = Invoke(_instance.GetType(), _instance, "Read" + s, tag);
            // Float is widened to double so the JSON value keeps a numeric type JValue handles
            // consistently, a Char or WChar is read back as the character (a string); other types
            // go through unchanged.
            return v is bool b ? (JToken)new JValue(b)
                 : v is float f ? new JValue((double)f)
                 : v is char c ? new JValue(c.ToString())
                 : new JValue(v);
        }

        public void Write(string tag, JToken value)
        {
            var type = TypeOf(tag);
            if (!Suffix.TryGetValue(type, out var s))
                throw new NotSupportedException($"{tag}: data type {type} is not supported by the harness");
            // Coerce to the exact overload parameter type (Write...(string, bool|byte|...)).
            var m = _instance.GetType().GetMethods().First(x => x.Name == "Write" + s && x.GetParameters().Length == 2);
            // Uses the value parameter's type from the two-parameter Write overload found for this
            // suffix.
            var pt = m.GetParameters()[1].ParameterType;
            // For bool, a JSON boolean is used as it is, and any other token is cast to long,
            // where nonzero means true (2 gives true). Other types go through Convert, which
            // rounds to even, so 2.5 written to an Int16 gives 2.
            object v = pt == typeof(bool) ? (object)(value.Type == JTokenType.Boolean ? (bool)value : (long)value != 0)
                                          : Convert.ChangeType(((JValue)value).Value, pt, CultureInfo.InvariantCulture);
            // Called directly rather than through Invoke, so exceptions from the API arrive
            // wrapped in TargetInvocationException.
            m.Invoke(_instance, new object[] { tag, v });
        }

        /// <summary>
        /// A negative delay is treated as zero.
        /// </summary>
        public void Wait(int milliseconds) => System.Threading.Thread.Sleep(Math.Max(0, milliseconds));

        // ---------- reflection helpers ----------

        static object Invoke(Type t, object target, string name, params object[] args)
        {
            // An exact arity match is tried first, then an overload whose extra parameters are all
            // optional; the first match in GetMethods order wins.
            var m = t.GetMethods().Where(x => x.Name == name && x.GetParameters().Length == args.Length).FirstOrDefault()
                 ?? t.GetMethods().Where(x => x.Name == name && x.GetParameters().Length >= args.Length
                                              && x.GetParameters().Skip(args.Length).All(p => p.IsOptional)).FirstOrDefault()
                 ?? throw new MissingMethodException(t.FullName, name);
            var ps = m.GetParameters();
            var call = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                call[i] = i < args.Length ? Coerce(args[i], ps[i].ParameterType) : ps[i].DefaultValue;
            // Unwrapping lets callers see the API's own exception type instead of the reflection
            // wrapper.
            try { return m.Invoke(target, call); }
            catch (TargetInvocationException ex) when (ex.InnerException != null) { throw ex.InnerException; }
        }

        static object Coerce(object v, Type t)
        {
            // Null and values that already fit are passed through unchanged.
            if (v == null || t.IsInstanceOfType(v)) return v;
            // An enum parameter is built from the value, which must be integral.
            if (t.IsEnum) return Enum.ToObject(t, v);
            // Other conversions use Convert, e.g. 60000u becomes an int of 60000.
            return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }
    }
}
