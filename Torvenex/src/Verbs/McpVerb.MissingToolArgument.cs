/*
 * Declares an empty part of McpVerb, a dictionary lookup that returns 0 for an absent char key,
 * and an ArgumentException subtype that carries the missing argument's name.
 */
namespace Torvenex.Verbs;

public sealed partial class McpVerb : IVerb
{
}

internal static class DictExt
{
    public static int GetValueOrDefault(this Dictionary<char, int> d, char k) => d.TryGetValue(k, out int value) ? value : 0;
}

public sealed class MissingToolArgumentException : ArgumentException
{
    public string Argument { get; }

    public MissingToolArgumentException(string argument) : base("Missing required argument '" + argument + "'.")
    {
        Argument = argument;
    }
}
