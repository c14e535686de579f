/*
 * Holds display data for one block: identifying strings, header fields, interface sections with
 * their variables, and networks, plus computed labels for binding. Nesting is kept as a variable's
 * depth, which becomes leading spaces before its name.
 */
using System.IO;

namespace JalroLin.Models;

/// <summary>
/// View-model for displaying a SimaticML block.
/// Makes the parsed <see cref="SimaticMlDocument"/> easier to bind / iterate.
/// </summary>
public class BlockView
{
    public string? FilePath { get; set; }
    public string? BlockType { get; set; }
    public string? Name { get; set; }
    public string? Number { get; set; }
    public string? Language { get; set; }
    public string? ParseError { get; set; }

    /// <summary>
    /// An empty Name falls back to BlockType alone, or "Block" if that is null too; BlockType "FB"
    /// with Name "Motor" gives "FB  Motor" with two spaces.
    /// </summary>
    public string Title =>
        !string.IsNullOrEmpty(Name) ? $"{BlockType}  {Name}" : BlockType ?? "Block";

    /// <summary>
    /// A null Number, Language or FilePath leaves its slot empty, since null interpolates as
    /// nothing.
    /// </summary>
    public string Subtitle =>
        $"#{Number}  ·  {Language}  ·  {Path.GetFileName(FilePath)}";

    public List<BlockField> HeaderFields { get; } = new();
    public List<InterfaceSection> Sections { get; } = new();
    public List<NetworkView> Networks { get; } = new();
}

public class BlockField
{
    public string Name { get; set; }
    public string Value { get; set; }
}

public class InterfaceSection
{
    public string Name { get; set; }
    public List<InterfaceVariable> Variables { get; } = new();
}

public class InterfaceVariable
{
    public string Name { get; set; }
    public string Datatype { get; set; }
    public string StartValue { get; set; }
    public string Comment { get; set; }
    /// <summary>0 = top-level, 1+ = nested struct member.</summary>
    public int Depth { get; set; }
    /// <summary>
    /// Two spaces per level, so Depth 2 gives four spaces.
    /// </summary>
    public string Indent => new string(' ', Depth * 2);
    public string DisplayName => Indent + Name;
}

public class NetworkView
{
    public int Index { get; set; }
    public string Title { get; set; }
    public string Comment { get; set; }
    public string Language { get; set; }
    /// <summary>Rendered STL or SCL code for this network.</summary>
    public string Content { get; set; }
    /// <summary>
    /// Index 3 with an empty Title gives "Network 3".
    /// </summary>
    public string DisplayTitle
    {
        get
        {
            if (!string.IsNullOrEmpty(Title))
                return $"Network {Index}: {Title}";
            return $"Network {Index}";
        }
    }
}
