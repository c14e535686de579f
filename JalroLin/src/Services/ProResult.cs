using System;
using System.Collections.Generic;
using System.Linq;

namespace JalroLin.Services
{
    /// <summary>
    /// Structured outcome contract for Pro actions.
    ///
    /// FromLines is the shared "is this result real" rule: any line containing
    /// "State: Error" or "compile: Error", or starting with "Download Error",
    /// "FAILED" (any case) or "ERROR:", marks the result as failed and becomes its reason.
    /// </summary>
    public sealed class ProResult
    {
        public List<string> Lines = new List<string>();
        public bool Failed;
        public string Reason;

        public static ProResult FromLines(List<string> lines)
        {
            // A null list becomes empty and yields a non-failed result.
            var r = new ProResult { Lines = lines ?? new List<string>() };
            // Only the first matching line becomes the reason; null lines are skipped. "FAILED"
            // matches in any case, while "ERROR:" must be upper case.
            var bad = r.Lines.FirstOrDefault(l => l != null &&
                (l.Contains("State: Error") || l.StartsWith("Download Error")
                 || l.Contains("compile: Error") || l.StartsWith("FAILED", StringComparison.OrdinalIgnoreCase)
                 || l.StartsWith("ERROR:", StringComparison.Ordinal)));
            // Trimmed so the reason carries no leading or trailing whitespace from the output
            // line.
            if (bad != null) { r.Failed = true; r.Reason = bad.Trim(); }
            return r;
        }
    }

    public sealed class ProActionFailedException : Exception
    {
        public ProResult Result { get; }

        public ProActionFailedException(ProResult result) : base(result.Reason)
        {
            Result = result;
        }
    }
}
