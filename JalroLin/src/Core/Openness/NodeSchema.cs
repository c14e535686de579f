using System;
using System.Collections.Generic;

namespace JalroLin.Core.Openness
{
    /// <summary>One declared attribute, as the Openness object reports it.</summary>
    public sealed class NodeAttributeInfo
    {
        public NodeAttributeInfo(string name, string access, IReadOnlyList<Type> supportedTypes)
        {
            Name = name;
            // A null access string becomes empty, so CanRead and CanWrite are then false rather
            // than throwing.
            Access = access ?? "";
            // Null supported types become an empty list, never null.
            SupportedTypes = supportedTypes ?? new Type[0];
        }

        public string Name { get; }
        public string Access { get; }
        public IReadOnlyList<Type> SupportedTypes { get; }
        /// <summary>
        /// Substring matching means a combined mode such as ReadWrite grants both read and write.
        /// </summary>
        public bool CanRead { get { return Access.IndexOf("Read", StringComparison.OrdinalIgnoreCase) >= 0; } }
        public bool CanWrite { get { return Access.IndexOf("Write", StringComparison.OrdinalIgnoreCase) >= 0; } }
    }

    /// <summary>One declared link (a reference to another object in the same project).</summary>
    public sealed class NodeLinkInfo
    {
        public NodeLinkInfo(string name, string typeName)
        {
            Name = name;
            TypeName = typeName;
        }

        public string Name { get; }
        public string TypeName { get; }
    }

    /// <summary>One declared invocation parameter.</summary>
    public sealed class NodeParameterInfo
    {
        public NodeParameterInfo(string name, Type type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }
        public Type Type { get; }
    }

    /// <summary>One declared invocation.</summary>
    public sealed class NodeActionInfo
    {
        public NodeActionInfo(string name, IReadOnlyList<NodeParameterInfo> parameters)
        {
            Name = name;
            // Null parameters become an empty list, so callers can iterate without a null check.
            Parameters = parameters ?? new NodeParameterInfo[0];
        }

        public string Name { get; }
        public IReadOnlyList<NodeParameterInfo> Parameters { get; }
    }

    /// <summary>
    /// One software object that running code can reach, with the name of the device it sits under.
    /// </summary>
    public sealed class SoftwareTarget
    {
        /// <summary>
        /// Name may be the device item's name when the software name was unreadable; Device is
        /// always the top-level device name.
        /// </summary>
        public SoftwareTarget(string name, string device, IObjectNode node)
        {
            Name = name;
            Device = device;
            Node = node;
        }

        public string Name { get; }
        public string Device { get; }
        public IObjectNode Node { get; }
    }

    /// <summary>
    /// A path or attribute the Openness object model does not expose.
    /// </summary>
    public sealed class ExplorerException : Exception
    {
        /// <summary>
        /// Carries only a message; callers use it to report an unreachable path or attribute.
        /// </summary>
        public ExplorerException(string message) : base(message)
        {
        }
    }
}
