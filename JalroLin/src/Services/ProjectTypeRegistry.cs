using System;
using System.Collections.Generic;
using System.Linq;

namespace JalroLin.Services
{
    /// <summary>
    /// Central registry for project type implementations.
    /// </summary>
    public static class ProjectTypeRegistry
    {
        private static readonly Dictionary<string, IProjectType> _types;

        static ProjectTypeRegistry()
        {
            var types = new IProjectType[]
            {
                new TiaPortalProjectType(),
                new GenericProjectType()
            };

            // Case-insensitive, so "tiaportal" and "TiaPortal" resolve to the same type.
            _types = new Dictionary<string, IProjectType>(StringComparer.OrdinalIgnoreCase);
            // A later entry with the same TypeName would replace an earlier one.
            foreach (var t in types)
                _types[t.TypeName] = t;
        }

        /// <summary>
        /// All available project types.
        /// </summary>
        public static IReadOnlyList<IProjectType> All => _types.Values.ToList().AsReadOnly();

        /// <summary>
        /// Get a project type implementation by name. Returns Generic as fallback.
        /// </summary>
        public static IProjectType FromTypeName(string typeName)
        {
            // Null or empty picks TiaPortal, while any unknown non-empty name falls back to
            // Generic.
            if (string.IsNullOrEmpty(typeName))
                return _types["TiaPortal"];

            return _types.TryGetValue(typeName, out var t) ? t : _types["Generic"];
        }
    }
}
