/*
 * Plain view-model classes that hold one block ready for display: header fields, interface
 * sections of flattened variables, and networks, plus derived title strings. Nothing here parses
 * or validates anything; callers fill the settable properties and lists themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JalroLin.Models;

public class BlockView
{
    public string FilePath { get; set; }
    public string BlockType { get; set; }
    public string Name { get; set; }
    public string Number { get; set; }
    public string Language { get; set; }
    public string ParseError { get; set; }

    public List<BlockField> HeaderFields { get; } = new();
    public List<InterfaceSection> Sections { get; } = new();
    public List<NetworkView> Networks { get; } = new();

    /// <summary>
    /// Falls back to the block type alone when Name is empty, and to "Block" when BlockType is also
    /// null; two spaces separate type and name.
    /// </summary>
    public string Title => !string.IsNullOrEmpty(Name) ? $"{BlockType}  {Name}" : BlockType ?? "Block";
    /// <summary>
    /// Path.GetFileName returns null for a null FilePath, and a null interpolates as empty text, so
    /// the subtitle then simply ends after the last separator.
    /// </summary>
    public string Subtitle => $"#{Number}  ·  {Language}  ·  {Path.GetFileName(FilePath)}";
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
    public int Depth { get; set; }

    /// <summary>
    /// Two spaces per nesting level, so Depth 2 puts four spaces in front of the name in
    /// DisplayName.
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
    public string Content { get; set; }

    public string DisplayTitle => !string.IsNullOrEmpty(Title)
        ? $"Network {Index}: {Title}"
        : $"Network {Index}";
}
