namespace Torvenex;

/// <summary>
/// Process exit codes for torvenex CLI.
/// </summary>
public static class ExitCode
{
    public const int Success = 0;
    public const int Fatal = 1;
    public const int Partial = 2;
    /// <summary>
    /// 64 matches the sysexits convention for command-line usage errors.
    /// </summary>
    public const int Usage = 64;
    public const int UsageError = Usage;
    public const int FatalError = Fatal;
}
