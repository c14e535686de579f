// STAND-IN. This assembly is not the vendor's engineering host. It is a plain stand-in for the
// Openness API of TIA Portal V21 (assembly Siemens.Engineering, 21.0.0.0), written for machines
// where the host cannot be had, so that JalroLin's own code (TiaPortalService, the openness object
// model, the session code) runs unchanged. It offers only the types and members JalroLin calls, at
// compile time and by reflection.
//
// It keeps a project as plain files a person can write: <Name>/<Name>.ap21 is an XML file naming
// the devices, their modules and the project languages; Software/<software>/<Category>/... holds one
// SimaticML file per block, type, tag table, watch table, HMI tag table and screen (sub-folders are
// groups) and the external sources as they were given. A project is read when opened and written
// when saved; export writes what it holds, import reads SimaticML in, external sources are turned
// into blocks from the SCL units they hold, and compiling checks that every block, tag and type a
// project object names exists. The project file also keeps the project library; a PLC's alarm text
// lists and a WinCC Unified HMI are files under Software/ too; what a download brought to a PLC is
// recorded in Online/ beside them (Cax.cs, Library.cs, TextLists.cs, Online.cs, Unified.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Siemens.Engineering
{
    public interface IEngineeringObject
    {
        object GetAttribute(string name);
        void SetAttribute(string name, object value);
        IList<EngineeringAttributeInfo> GetAttributeInfos();
        IList<EngineeringCompositionInfo> GetCompositionInfos();
        IList<EngineeringInvocationInfo> GetInvocationInfos();
        object Invoke(string name, IList<KeyValuePair<Type, object>> parameters);
        IEnumerable GetComposition(string name);
    }

    public interface IEngineeringInstance : IEngineeringObject
    {
        IEngineeringObject Parent { get; }
    }

    public interface IEngineeringServiceProvider
    {
        T GetService<T>() where T : class, IEngineeringService;
    }

    public interface IEngineeringService { }

    public enum EngineeringAttributeAccessMode { None, Read, Write, ReadWrite }

    public sealed class EngineeringAttributeInfo
    {
        internal EngineeringAttributeInfo(string name, EngineeringAttributeAccessMode mode, Type type)
        {
            Name = name; AccessMode = mode; SupportedTypes = new[] { type };
        }
        public string Name { get; }
        public EngineeringAttributeAccessMode AccessMode { get; }
        public IEnumerable<Type> SupportedTypes { get; }
    }

    public sealed class EngineeringCompositionInfo
    {
        internal EngineeringCompositionInfo(string name) { Name = name; }
        public string Name { get; }
    }

    public sealed class EngineeringInvocationInfo
    {
        internal EngineeringInvocationInfo(string name, IEnumerable<EngineeringInvocationParameterInfo> parameters)
        {
            Name = name; ParameterInfos = parameters.ToList();
        }
        public string Name { get; }
        public IEnumerable<EngineeringInvocationParameterInfo> ParameterInfos { get; }
    }

    public sealed class EngineeringInvocationParameterInfo
    {
        internal EngineeringInvocationParameterInfo(string name, Type type) { Name = name; Type = type; }
        public string Name { get; }
        public Type Type { get; }
    }

    [Flags]
    public enum ExportOptions { None = 0, WithDefaults = 1, WithReadOnly = 2 }

    [Flags]
    public enum ImportOptions { None = 0, Override = 1 }

    public enum OpenMode { ReadOnly, ReadWrite }

    public enum OperationState { Success, Warning, Error }

    /// <summary>The outcome of an import or a download: its state, its counts and one message per event.</summary>
    public abstract class OperationResult
    {
        internal OperationResult(IEnumerable<OperationMessage> messages)
        {
            Messages = messages.ToList();
            ErrorCount = Messages.Count(m => m.State == OperationState.Error);
            WarningCount = Messages.Count(m => m.State == OperationState.Warning);
            State = ErrorCount > 0 ? OperationState.Error : WarningCount > 0 ? OperationState.Warning : OperationState.Success;
        }

        public OperationState State { get; }
        public int ErrorCount { get; }
        public int WarningCount { get; }
        public IList<OperationMessage> Messages { get; }
    }

    public sealed class OperationMessage
    {
        internal OperationMessage(OperationState state, string message) { State = state; Message = message; }
        public OperationState State { get; }
        public string Message { get; }
    }

    /// <summary>The packages this stand-in uses sit beside it; it is loaded from its own folder, so it finds them there.</summary>
    internal static class Dependencies
    {
        static bool _installed;

        internal static void Ensure()
        {
            lock (typeof(Dependencies))
            {
                if (_installed) return;
                _installed = true;
                var folder = System.IO.Path.GetDirectoryName(typeof(Dependencies).Assembly.Location) ?? ".";
                AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                {
                    // The host's own assemblies are the resolver's (OpennessResolver) to give.
                    var name = new AssemblyName(args.Name).Name;
                    var file = System.IO.Path.Combine(folder, name + ".dll");
                    return !name.StartsWith("Siemens", StringComparison.Ordinal) && System.IO.File.Exists(file) ? Assembly.LoadFrom(file) : null;
                };
            }
        }
    }

    /// <summary>
    /// The reflection surface every object of the stand-in shares: attributes are its public
    /// properties of simple types (plus the free attributes a project file gives it), compositions
    /// are its public collections, invocations its public methods.
    /// </summary>
    public abstract class EngineeringObject : IEngineeringInstance
    {
        internal EngineeringObject(IEngineeringObject parent) { Parent = parent; }

        public IEngineeringObject Parent { get; internal set; }

        /// <summary>The project this object belongs to, found through its parents.</summary>
        internal Project ProjectOf => this as Project ?? (Parent as EngineeringObject)?.ProjectOf;

        /// <summary>Attributes that are not typed members: read from and written to the object's file.</summary>
        internal readonly Dictionary<string, string> Extra = new Dictionary<string, string>(StringComparer.Ordinal);

        static bool Simple(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(DateTime) || t == typeof(Version);
        }

        IEnumerable<PropertyInfo> Properties() =>
            GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0);

        PropertyInfo Attribute(string name) => Properties().FirstOrDefault(p => p.Name == name && Simple(p.PropertyType));

        public object GetAttribute(string name)
        {
            var p = Attribute(name);
            if (p != null) return p.GetValue(this);
            if (Extra.TryGetValue(name, out var value)) return value;
            throw new NotSupportedException("'" + name + "' is not an attribute of " + GetType().Name + ".");
        }

        public void SetAttribute(string name, object value)
        {
            var p = Attribute(name);
            if (p != null && p.SetMethod != null && p.SetMethod.IsPublic)
            {
                var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                p.SetValue(this, value == null || type.IsInstanceOfType(value) ? value
                    : type.IsEnum ? Enum.Parse(type, value.ToString()) : Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture));
                return;
            }
            if (p == null && Extra.ContainsKey(name)) { Extra[name] = value?.ToString() ?? ""; Changed(); return; }
            throw new NotSupportedException("'" + name + "' is " + (p == null ? "not an attribute" : "a read-only attribute") + " of " + GetType().Name + ".");
        }

        /// <summary>Called when a free attribute changes, so the owner records a modification.</summary>
        internal virtual void Changed() { }

        public IList<EngineeringAttributeInfo> GetAttributeInfos() =>
            Properties().Where(p => Simple(p.PropertyType) && p.Name != "Parent")
                .Select(p => new EngineeringAttributeInfo(p.Name,
                    p.SetMethod != null && p.SetMethod.IsPublic ? EngineeringAttributeAccessMode.ReadWrite : EngineeringAttributeAccessMode.Read,
                    p.PropertyType))
                .Concat(Extra.Keys.Select(k => new EngineeringAttributeInfo(k, EngineeringAttributeAccessMode.ReadWrite, typeof(string))))
                .ToList();

        IEnumerable<PropertyInfo> Compositions() =>
            Properties().Where(p => p.PropertyType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(p.PropertyType)
                                    && !typeof(IEngineeringObject).IsAssignableFrom(p.PropertyType));

        public IList<EngineeringCompositionInfo> GetCompositionInfos() =>
            Compositions().Select(p => new EngineeringCompositionInfo(p.Name)).ToList();

        public IEnumerable GetComposition(string name) =>
            Compositions().FirstOrDefault(p => p.Name == name)?.GetValue(this) as IEnumerable;

        IEnumerable<MethodInfo> Invocations() =>
            GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => !m.IsSpecialName && !m.IsGenericMethod && m.DeclaringType != typeof(object)
                            && m.DeclaringType != typeof(EngineeringObject));

        public IList<EngineeringInvocationInfo> GetInvocationInfos() =>
            Invocations().Select(m => new EngineeringInvocationInfo(m.Name,
                m.GetParameters().Select(p => new EngineeringInvocationParameterInfo(p.Name, p.ParameterType)))).ToList();

        public object Invoke(string name, IList<KeyValuePair<Type, object>> parameters)
        {
            parameters = parameters ?? new List<KeyValuePair<Type, object>>();
            var method = Invocations().FirstOrDefault(m => m.Name == name
                && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameters.Select(p => p.Key)));
            if (method == null)
                throw new NotSupportedException("'" + name + "' with these parameters is not an invocation of " + GetType().Name + ".");
            try { return method.Invoke(this, parameters.Select(p => p.Value).ToArray()); }
            catch (TargetInvocationException ex) when (ex.InnerException != null) { throw ex.InnerException; }
        }
    }

    /// <summary>A list of objects that belong to one owner.</summary>
    public abstract class EngineeringComposition<T> : IEnumerable<T> where T : class
    {
        internal readonly List<T> Items = new List<T>();
        internal EngineeringComposition(IEngineeringObject owner) { Owner = owner; }
        internal IEngineeringObject Owner { get; }
        public int Count => Items.Count;
        public IEnumerator<T> GetEnumerator() => Items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
