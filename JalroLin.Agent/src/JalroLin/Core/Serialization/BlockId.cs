/*
 * Builds slash-joined identifiers from three parts with '%' and '/' percent-escaped, maps an
 * identifier to a .json file name, and derives a forward-slash group path for a file below a
 * category folder.
 */
namespace JalroLin.Core.Serialization;

public static class BlockId
{
    // PLC and names may contain '/', so escape before joining
    public static string For(string plc, string blockType, string name) =>
        string.Join("/", Escape(plc), Escape(blockType), Escape(name));

    public static string ToFileName(string id) => string.Concat(id.Select(c => IsSafe(c) ? c : '_')) + ".json";

    private static bool IsSafe(char c) => char.IsLetterOrDigit(c) || c == '-' || c == '.';

    private static string Escape(string part)
    {
        if (string.IsNullOrEmpty(part)) return "";
        if (part.IndexOf('/') < 0 && part.IndexOf('%') < 0) return part;
        // '%' is replaced first so the '%' produced by %2F is not escaped a second time.
        return part.Replace("%", "%25").Replace("/", "%2F");
    }

    public static string GroupPathOf(string categoryFolder, string filePath)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? "";
        var root = Path.GetFullPath(categoryFolder).TrimEnd(Path.DirectorySeparatorChar);
        if (dir.Length <= root.Length || !dir.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return "";
        // Rejects a sibling folder, e.g. root C:\A and dir C:\AB, since only a separator right
        // after the root counts.
        if (dir[root.Length] != Path.DirectorySeparatorChar) return "";
        return dir[(root.Length)..].Trim(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
    }
}
