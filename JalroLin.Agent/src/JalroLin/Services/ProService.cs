namespace JalroLin.Services;

/// <summary>
/// Typed result of a Pro-backend command: the captured output lines plus a failure flag
/// and the line that caused the failure.
/// </summary>
public sealed class ProResult
{
    public List<string> Lines = new();
    public bool Failed;
    public string Reason;

    /// <summary>Builds a result from the child's captured output lines, flagging failure.</summary>
    public static ProResult FromLines(List<string> lines)
    {
        // A null line list becomes empty, so the result is never failed for missing output.
        var r = new ProResult { Lines = lines ?? new List<string>() };
        // The first line matching any marker decides the reason; "State: Error" and "compile:
        // Error" match anywhere in the line, the others only at its start, and only "FAILED"
        // ignores case.
        var fail = r.Lines.FirstOrDefault(l => l != null && (
            l.Contains("State: Error") || l.StartsWith("Download Error") ||
            l.Contains("compile: Error") || l.StartsWith("FAILED", StringComparison.OrdinalIgnoreCase) ||
            l.StartsWith("ERROR:", StringComparison.Ordinal)));
        if (fail != null)
        {
            r.Failed = true;
            // Reason keeps that single line trimmed; later failing lines are not recorded.
            r.Reason = fail.Trim();
        }
        return r;
    }
}

/// <summary>Exception carrying the <see cref="ProResult" /> of a failed Pro-backend command.</summary>
public sealed class ProActionFailedException : Exception
{
    public ProResult Result { get; }
}
