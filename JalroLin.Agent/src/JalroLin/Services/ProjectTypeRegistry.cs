namespace JalroLin.Services;

/// <summary>
/// Central registry of supported project types. Fast lookup by type name.
/// </summary>
public static class ProjectTypeRegistry
{
    private static readonly Dictionary<string, IProjectType> _types;

    static ProjectTypeRegistry()
    {
        var types = new IProjectType[]
        {
            new TiaPortalProjectType(),
            new GenericProjectType(),
        };
        // Type names match case-insensitively; a later type with the same name would replace an
        // earlier one.
        _types = new Dictionary<string, IProjectType>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in types)
            _types[t.TypeName] = t;
    }

    /// <summary>
    /// A new snapshot list is built on every access.
    /// </summary>
    public static IReadOnlyList<IProjectType> All => _types.Values.ToList().AsReadOnly();

    public static IProjectType FromTypeName(string typeName)
    {
        // Null or empty means a TIA Portal project; these keys must match the TypeName of the
        // registered handlers, or the indexer throws KeyNotFoundException.
        if (string.IsNullOrEmpty(typeName))
            return _types["TiaPortal"];
        if (_types.TryGetValue(typeName, out var t))
            return t;
        return _types["Generic"]; // unknown types fall back to generic
    }
}
