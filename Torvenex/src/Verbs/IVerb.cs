namespace Torvenex.Verbs;

/// <summary>
/// Implemented by each torvenex subcommand. Provides its name, help texts
/// and a run method.
/// </summary>
public interface IVerb
{
    /// <summary>Subcommand name, e.g. "check" or "export".</summary>
    string Name { get; }

    /// <summary>Short summary shown in 'torvenex' help.</summary>
    string Summary { get; }

    /// <summary>Usage pattern, e.g. "torvenex check [options]".</summary>
    string Usage { get; }

    /// <summary>
    /// Executes the verb logic.
    /// Returns an exit code (see <see cref="ExitCode"/>).
    /// Progress and warnings are written to <paramref name="log"/>.
    /// </summary>
    int Run(VerbArgs args, TextWriter log);
}
