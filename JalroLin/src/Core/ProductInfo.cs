/*
 * Reads the product version once from the assembly's informational version, falling back to the
 * assembly version and trimming any "+" suffix, and caches it; ShortVersion keeps its first two
 * dot parts.
 */
using System;
using System.Reflection;

namespace JalroLin.Core
{
    public static class ProductInfo
    {
        public const string Name = "JalroLin";
        private static string _version;

        /// <summary>Full 3-part version e.g. "2.7.1" (no "v" prefix).</summary>
        public static string Version
        {
            get
            {
                // Cached after the first read; null means not yet computed.
                if (_version != null) return _version;
                var assembly = typeof(ProductInfo).Assembly;
                var infoVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (string.IsNullOrEmpty(infoVersion))
                {
                    var v = assembly.GetName().Version;
                    // With no assembly version at all, "0.0.0-dev" is used.
                    infoVersion = v == null ? "0.0.0-dev" : $"{v.Major}.{v.Minor}.{v.Build}";
                }
                var plusIndex = infoVersion.IndexOf('+');
                // Example: "2.7.1+abc" becomes "2.7.1".
                if (plusIndex >= 0) infoVersion = infoVersion.Substring(0, plusIndex);
                return _version = infoVersion;
            }
        }

        /// <summary>Marketing version e.g. "2.7".</summary>
        public static string ShortVersion
        {
            get
            {
                var parts = Version.Split('.');
                // Example: "2.7.1" gives "2.7"; a version with no dot is returned whole.
                return parts.Length >= 2 ? parts[0] + "." + parts[1] : Version;
            }
        }
    }
}
