using System;
using System.Collections.Generic;

// Provider-neutral object model.

namespace JalroLin.Core.Openness
{
    /// <summary>A node in any Openness engine's object model.</summary>
    public interface IObjectNode
    {
        string TypeName { get; }
        string DisplayName { get; }
        /// <summary>
        /// An opaque identity object, separate from DisplayName, so nodes are not compared by their
        /// label.
        /// </summary>
        object Identity { get; }
        IObjectNode Parent { get; }

        IReadOnlyList<NodeAttributeInfo> GetAttributeInfos();
        object GetAttribute(string name);
        void SetAttribute(string name, object value);

        IReadOnlyList<string> GetCompositionNames();
        INodeComposition GetComposition(string name);

        IReadOnlyList<NodeLinkInfo> GetLinks();
        IObjectNode GetLink(string name);

        IReadOnlyList<NodeActionInfo> GetActions();
        /// <summary>
        /// Each argument value is paired with its Type, in argument order.
        /// </summary>
        object Invoke(string name, IList<KeyValuePair<Type, object>> parameters);
    }

    public interface INodeComposition
    {
        /// <summary>
        /// Nullable, so callers must handle a composition that reports no count and enumerate
        /// Items() instead.
        /// </summary>
        int? Count { get; }
        IEnumerable<IObjectNode> Items();
        IObjectNode Find(string name);
    }

    /// <summary>
    /// Root of an engine's object model. <see cref="Wrap"/> is how a script hands back an
    /// in-process object, so the wrapping decision belongs to the provider, not the host.
    ///
    /// Provider-neutral. TIA's <see cref="PathRoot"/> was the first consumer; any
    /// hierarchical object system would resolve paths this way and supply its own root vocabulary.
    /// </summary>
    public interface IObjectModel
    {
        IObjectNode Project { get; }
        /// <summary>
        /// The provider decides how a raw in-process object becomes a node, so the host never wraps
        /// objects itself.
        /// </summary>
        IObjectNode Wrap(object value);

        /// <summary>
        /// Every device of a given project-tree kind, for paths that address the
        /// hardware configuration rather than the project tree.
        /// </summary>
        IReadOnlyList<SoftwareTarget> Targets(PathRoot kind);
    }

    /// <summary>
    /// The project-tree roots a path expression can start from.
    /// </summary>
    public enum PathRoot
    {
        /// <summary>The project tree; PLC and HMI branches underneath.</summary>
        Project,
        /// <summary>Every PLC software container.</summary>
        Plc,
        /// <summary>Every HMI software container.</summary>
        Hmi,
    }
}
