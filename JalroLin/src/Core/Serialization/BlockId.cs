using System.IO;
using System.Text;

namespace JalroLin.Core.Serialization
{
    /// <summary>
    /// Stable identifier for a block, built from plc, block type and name, and the
    /// filesystem-safe file name derived from it.
    /// </summary>
    public static class BlockId
    {
        /// <summary>plc/type/name with every component path-escaped.</summary>
        public static string For(string plc, string blockType, string name)
        {
            // Escaping each part keeps '/' as the only separator. For example, name "A/B" becomes
            // "plc/FB/A%2FB".
            return string.Join("/", Escape(plc), Escape(blockType), Escape(name));
        }

        /// <summary>
        /// File name for an identifier: every character that is not a letter, digit, '-' or '.'
        /// becomes '_', so the whole identifier folds into one path component.
        /// </summary>
        public static string ToFileName(string id)
        {
            // The capacity leaves room for the ".json" suffix.
            var sb = new StringBuilder(id.Length + 5);
            foreach (char c in id)
                sb.Append(IsSafe(c) ? c : '_');
            sb.Append(".json");
            return sb.ToString();
        }

        /// <summary>
        /// True when the character can cross a path component boundary safely. NOT
        /// <see cref="System.IO.Path.GetInvalidFileNameChars"/>: that denylist
        /// contains neither '/' nor '\\', because those are the ordinary path
        /// separators.
        /// </summary>
        private static bool IsSafe(char c)
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits, so these are kept in
            // file names.
            return char.IsLetterOrDigit(c) || c == '-' || c == '.';
        }

        private static string Escape(string part)
        {
            // Null and empty parts both become "", leaving adjacent separators in the identifier.
            if (string.IsNullOrEmpty(part))
                return "";
            // Substitute '%' first, or a native '%2F' in a name would later read back as a separator.
            if (part.IndexOf('/') < 0 && part.IndexOf('%') < 0)
                return part;
            return part.Replace("%", "%25").Replace("/", "%2F");
        }

        /// <summary>
        /// Derive the group path of a block from where its JSON lives on disk, relative to the
        /// collection folder.
        /// </summary>
        /// <returns>Group relative to the collection folder, "/" joined; "" when the block sits in it.</returns>
        public static string GroupPathOf(string categoryFolder, string filePath)
        {
            // Full paths are used so relative arguments and ".." segments are compared on equal
            // terms.
            var dir = Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? "";
            // A trailing separator is trimmed so the boundary check below indexes the character
            // that follows the root.
            var root = Path.GetFullPath(categoryFolder).TrimEnd(Path.DirectorySeparatorChar);
            // A file directly in the folder has a dir equal to root, so this yields "".
            if (dir.Length <= root.Length)
                return "";
            // The prefix match is case-insensitive. The separator check stops "C:\Blocks2"
            // counting as under "C:\Blocks". For example, "C:\Blocks\Motors\Pumps\x.json" gives
            // "Motors/Pumps".
            if (!dir.StartsWith(root, System.StringComparison.OrdinalIgnoreCase)
                || dir[root.Length] != Path.DirectorySeparatorChar)
                return "";          // not under this folder
            return dir.Substring(root.Length).Trim(Path.DirectorySeparatorChar)
                      .Replace(Path.DirectorySeparatorChar, '/');
        }
    }
}
