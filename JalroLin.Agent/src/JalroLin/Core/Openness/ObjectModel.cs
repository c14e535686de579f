using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Openness;

/// One surface over the object model. `Project` anchors the tree; `Wrap` turns a value an accessor
/// returned into a node.
public interface IObjectModel
{
    /// The project node every traversal starts from.
    IObjectNode Project { get; }
    /// Wraps a value an accessor returned.
    IObjectNode Wrap(object value);
    /// The targets of the given root kind.
    IReadOnlyList<SoftwareTarget> Targets(PathRoot kind);
}

/// One node: attributes, compositions, links and actions, all by name.
public interface IObjectNode
{
    string TypeName { get; }
    string DisplayName { get; }
    /// The backend's own identity of the node.
    object Identity { get; }
    /// The navigation parent.
    IObjectNode Parent { get; }
    /// <summary>
    /// Names returned here are the ones GetAttribute and SetAttribute accept.
    /// </summary>
    IReadOnlyList<NodeAttributeInfo> GetAttributeInfos();
    object? GetAttribute(string name);
    void SetAttribute(string name, object value);
    /// Composition member names.
    IReadOnlyList<string> GetCompositionNames();
    /// <summary>
    /// Takes a name from GetCompositionNames.
    /// </summary>
    INodeComposition GetComposition(string name);
    IReadOnlyList<NodeLinkInfo> GetLinks();
    IObjectNode? GetLink(string name);
    IReadOnlyList<NodeActionInfo> GetActions();
    /// <summary>
    /// Parameters are given as type/value pairs; the types let an overload be chosen by name.
    /// </summary>
    object? Invoke(string name, IList<KeyValuePair<Type, object>> parameters);
}

/// The roots a path may start at.
public enum PathRoot { Project, Plc, Hmi }

/// A composition member: its items, or one found by name.
public interface INodeComposition
{
    /// <summary>
    /// Null when the backend cannot report a count without enumerating.
    /// </summary>
    int? Count { get; }
    IEnumerable<IObjectNode> Items();
    IObjectNode? Find(string name);
}
