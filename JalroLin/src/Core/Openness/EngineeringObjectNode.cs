/*
 * Adapts one Openness engineering object to the IObjectNode view. Attributes come from the
 * object's declared attribute infos. Compositions come from its declared composition infos plus
 * public enumerable properties of Siemens types. Links come from public properties typed as
 * engineering objects, and device items gain a synthetic Software link to their assigned software.
 * Names, attributes, compositions and links are read lazily and cached on the node. Every child,
 * parent or link target is returned as a fresh wrapper, so those caches are never shared between
 * calls.
 */
using Newtonsoft.Json.Linq;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace JalroLin.Core.Openness
{
    /// <summary>
    /// The view a Siemens Openness object gets. Attribute, composition and link names are read from the
    /// object's own attribute/composition infos and from its public properties.
    /// </summary>
    public sealed class EngineeringObjectNode : IObjectNode
    {
        /// <summary>The pseudo-link a device item exposes for its assigned software object.</summary>
        public const string SoftwareLink = "Software";

        private readonly IEngineeringObject _obj;
        /// <summary>
        /// Each of these caches is null until first use; once filled it is never refreshed, even if
        /// the project changes underneath.
        /// </summary>
        private IReadOnlyList<NodeAttributeInfo> _attributes;
        private List<string> _compositionInfos;
        private Dictionary<string, PropertyInfo> _typedCompositions;
        private Dictionary<string, PropertyInfo> _links;
        /// <summary>
        /// A separate flag is needed because null is a legitimate cached result for an object
        /// without a readable name.
        /// </summary>
        private bool _nameRead;
        private string _name;

        /// <summary>
        /// Type.GetMethod on an interface does not search the interfaces it inherits, so
        /// IEngineeringObject and each of its base interfaces are probed in turn for
        /// GetComposition(string). If none has it this stays null, and GetComposition falls back to
        /// typed properties only.
        /// </summary>
        private static readonly MethodInfo GetCompositionMethod = new[] { typeof(IEngineeringObject) }
            .Concat(typeof(IEngineeringObject).GetInterfaces())
            .Select(t => t.GetMethod("GetComposition", new[] { typeof(string) }))
            .FirstOrDefault(m => m != null);

        public EngineeringObjectNode(IEngineeringObject obj)
        {
            _obj = obj ?? throw new ArgumentNullException("obj");
        }

        public string TypeName { get { return _obj.GetType().FullName; } }
        public object Identity { get { return _obj; } }

        public string DisplayName
        {
            get
            {
                if (_nameRead)
                {
                    return _name;
                }
                // The flag is set before the read, so a read that throws caches null and is not
                // retried on later calls.
                _nameRead = true;
                try
                {
                    PropertyInfo nameProperty = _obj.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance);
                    // A public string Name property is preferred; the declared "Name" attribute is
                    // only consulted when no such property exists.
                    if (nameProperty != null && nameProperty.PropertyType == typeof(string))
                    {
                        _name = nameProperty.GetValue(_obj) as string;
                    }
                    else if (GetAttributeInfos().Any(i => i.Name == "Name"))
                    {
                        _name = _obj.GetAttribute("Name") as string;
                    }
                }
                catch
                {
                    _name = null;
                }
                return _name;
            }
        }

        public IObjectNode Parent
        {
            get
            {
                try
                {
                    // Objects that are not IEngineeringInstance make this cast throw, and that
                    // lands in the catch as "no parent".
                    IEngineeringObject parent = ((IEngineeringInstance)_obj).Parent;
                    return parent != null ? new EngineeringObjectNode(parent) : null;
                }
                catch
                {
                    return null;
                }
            }
        }

        public IReadOnlyList<NodeAttributeInfo> GetAttributeInfos()
        {
            if (_attributes != null)
            {
                return _attributes;
            }
            var list = new List<NodeAttributeInfo>();
            foreach (EngineeringAttributeInfo info in _obj.GetAttributeInfos())
            {
                var supported = new List<Type>();
                // A failing SupportedTypes enumeration keeps the attribute with whatever types
                // were collected before the failure.
                try
                {
                    foreach (Type type in info.SupportedTypes)
                    {
                        supported.Add(type);
                    }
                }
                catch
                {
                    // some attributes cannot enumerate their supported types; the name is still useful
                }
                // AccessMode is kept as text; NodeAttributeInfo derives CanRead and CanWrite by
                // matching substrings in it.
                list.Add(new NodeAttributeInfo(info.Name, info.AccessMode.ToString(), supported));
            }
            return _attributes = list;
        }

        public object GetAttribute(string name)
        {
            // Unlike the read helpers above, attribute get and set do not catch, so Openness
            // exceptions reach the caller.
            return _obj.GetAttribute(name);
        }

        public void SetAttribute(string name, object value)
        {
            _obj.SetAttribute(name, value);
        }

        public IReadOnlyList<string> GetCompositionNames()
        {
            LoadCompositions();
            // Declared names keep their reported order, and typed-property names not already
            // declared follow in ordinal order. Example: declared [Blocks, Groups] with typed
            // {Types, Blocks} gives [Blocks, Groups, Types].
            return _compositionInfos.Concat(_typedCompositions.Keys.Where(k => !_compositionInfos.Contains(k)).OrderBy(k => k, StringComparer.Ordinal)).ToList();
        }

        public INodeComposition GetComposition(string name)
        {
            LoadCompositions();
            object value = null;
            // A declared name goes through the reflected GetComposition first. If that yields
            // null, or the name is not declared, the matching typed property is read instead.
            if (_compositionInfos.Contains(name))
            {
                value = GetCompositionMethod?.Invoke(_obj, new object[] { name });
            }
            PropertyInfo property;
            if (value == null && _typedCompositions.TryGetValue(name, out property))
            {
                value = property.GetValue(_obj);
            }
            IEnumerable enumerable = value as IEnumerable;
            // An unknown name, or a value that is not enumerable, yields null rather than an empty
            // composition.
            return enumerable != null ? new Composition(enumerable) : null;
        }

        public IReadOnlyList<NodeLinkInfo> GetLinks()
        {
            LoadLinks();
            var links = _links
                .Select(kv => new NodeLinkInfo(kv.Key, kv.Value.PropertyType.FullName))
                .OrderBy(l => l.Name, StringComparer.Ordinal)
                .ToList();
            // Software is appended after the sorted property links, so it is always last when
            // present.
            if (_obj is DeviceItem && SoftwareOf(_obj) != null)
            {
                links.Add(new NodeLinkInfo(SoftwareLink, typeof(Software).FullName));
            }
            return links;
        }

        public IObjectNode GetLink(string name)
        {
            // This check runs before the property links are consulted, so on a device item a real
            // property named Software is shadowed by the assigned software object.
            if (name == SoftwareLink && _obj is DeviceItem)
            {
                var software = SoftwareOf(_obj) as IEngineeringObject;
                return software != null ? new EngineeringObjectNode(software) : null;
            }
            LoadLinks();
            PropertyInfo property;
            // A property value that is not an engineering object yields null, the same as an
            // unknown link name.
            IEngineeringObject target = _links.TryGetValue(name, out property) ? property.GetValue(_obj) as IEngineeringObject : null;
            return target != null ? new EngineeringObjectNode(target) : null;
        }

        public IReadOnlyList<NodeActionInfo> GetActions()
        {
            var actions = new List<NodeActionInfo>();
            // Invocation infos are not cached and are re-read on every call.
            foreach (EngineeringInvocationInfo info in _obj.GetInvocationInfos())
            {
                var parameters = new List<NodeParameterInfo>();
                foreach (EngineeringInvocationParameterInfo parameter in info.ParameterInfos)
                {
                    parameters.Add(new NodeParameterInfo(parameter.Name, parameter.Type));
                }
                actions.Add(new NodeActionInfo(info.Name, parameters));
            }
            return actions;
        }

        public object Invoke(string name, IList<KeyValuePair<Type, object>> parameters)
        {
            return _obj.Invoke(name, parameters);
        }

        // ---- internals ----

        /// <summary>
        /// The software object behind a device item, whatever kind it is, read through the item's
        /// software container. Anything that is not a device item, or carries no software, yields null.
        /// </summary>
        internal static object SoftwareOf(object deviceItem)
        {
            try
            {
                // GetService returning no container, and any exception, both end as null.
                return (deviceItem as DeviceItem)?.GetService<Siemens.Engineering.HW.Features.SoftwareContainer>()?.Software;
            }
            catch
            {
                return null;
            }
        }

        private void LoadCompositions()
        {
            if (_compositionInfos != null)
            {
                return;
            }
            var infos = new List<string>();
            try
            {
                foreach (EngineeringCompositionInfo info in _obj.GetCompositionInfos())
                {
                    infos.Add(info.Name);
                }
            }
            catch
            {
                // an object with no declared compositions is a leaf; saying so is an answer, not a failure
            }
            // Declared names are stored even if reading them failed partway, which also marks
            // compositions as loaded.
            _compositionInfos = infos;

            _typedCompositions = new Dictionary<string, PropertyInfo>(StringComparer.Ordinal);
            foreach (PropertyInfo property in _obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                Type type = property.PropertyType;
                // Indexers, strings, non-enumerables and engineering objects themselves are
                // excluded; the last would otherwise appear both as a composition and as a link.
                if (property.GetIndexParameters().Length != 0 || type == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(type) || typeof(IEngineeringObject).IsAssignableFrom(type))
                {
                    continue;
                }
                // Only types in the Siemens namespace count. For example, a List<T> property is
                // skipped because its full name starts with System.
                if ((type.FullName ?? "").StartsWith("Siemens.", StringComparison.Ordinal) && !_typedCompositions.ContainsKey(property.Name))
                {
                    _typedCompositions[property.Name] = property;
                }
            }
        }

        private void LoadLinks()
        {
            if (_links != null)
            {
                return;
            }
            // Compositions must be loaded first, because declared composition names are excluded
            // from links.
            LoadCompositions();
            _links = new Dictionary<string, PropertyInfo>(StringComparer.Ordinal);
            foreach (PropertyInfo property in _obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Parent is excluded because it is already exposed through the Parent property.
                if (property.Name == "Parent" || property.GetIndexParameters().Length != 0 || !typeof(IEngineeringObject).IsAssignableFrom(property.PropertyType) || _compositionInfos.Contains(property.Name))
                {
                    continue;
                }
                // the first property with a given name wins
                if (!_links.ContainsKey(property.Name))
                {
                    _links[property.Name] = property;
                }
            }
        }

        /// <summary>
        /// Adapts a runtime composition object to counting, enumeration and lookup by name.
        /// </summary>
        private sealed class Composition : INodeComposition
        {
            private readonly IEnumerable _source;

            public Composition(IEnumerable source)
            {
                _source = source;
            }

            public int? Count
            {
                get
                {
                    // falls back to a public Count property found by reflection
                    var countable = _source as ICollection;
                    if (countable != null)
                    {
                        return countable.Count;
                    }
                    try
                    {
                        // A reflected Count that is not an int also yields null through the
                        // as-cast, meaning unknown.
                        return _source.GetType().GetProperty("Count", BindingFlags.Public | BindingFlags.Instance)?.GetValue(_source) as int?;
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            public IEnumerable<IObjectNode> Items()
            {
                foreach (object item in _source)
                {
                    // Items that are not engineering objects are skipped silently, so Count can
                    // exceed the number of items yielded.
                    var engineering = item as IEngineeringObject;
                    if (engineering != null)
                    {
                        yield return new EngineeringObjectNode(engineering);
                    }
                }
            }

            public IObjectNode Find(string name)
            {
                // the collection's own public Find(string) is looked up by reflection
                try
                {
                    // A collection without a public Find(string), a null result, or a throwing
                    // Find all end as null.
                    IEngineeringObject found = _source.GetType().GetMethod("Find", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null)?.Invoke(_source, new object[] { name }) as IEngineeringObject;
                    return found != null ? new EngineeringObjectNode(found) : null;
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
