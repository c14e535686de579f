using System;
using System.IO;
using System.Text;

namespace JalroLin.Agent.Logging;

/// <summary>
/// Size-capped rolling log: torvenex-agent.log plus torvenex-agent.1.log .. torvenex-agent.4.log. Plain append, never
/// rewrites a whole file; when the current generation reaches the cap it shifts down and starts empty, so
/// at most five generations exist.
/// </summary>
internal sealed class RollingLog
{
    public const int Files = 5;                       // current + 4 older generations
    public const long DefaultMaxBytes = 1024 * 1024;  // 1 MiB per file, ~5 MiB total

    private readonly object _gate = new();

    public RollingLog(string directory, long maxBytes = DefaultMaxBytes, string baseName = "torvenex-agent")
    {
        Directory = directory;
        // The cap is at least 1024 bytes, so a tiny or negative value cannot force a rotation on
        // every write.
        MaxBytes = Math.Max(1024, maxBytes);
        BaseName = baseName;
    }

    public string Directory { get; }
    public long MaxBytes { get; }
    public string BaseName { get; }

    /// <summary>Path of a generation: 0 is the current file (<c>torvenex-agent.log</c>), 4 the oldest.</summary>
    public string PathOf(int generation) =>
        Path.Combine(Directory, generation == 0 ? $"{BaseName}.log" : $"{BaseName}.{generation}.log");

    /// <summary>All files that exist, current first.</summary>
    public System.Collections.Generic.IEnumerable<string> ExistingFiles()
    {
        for (var gen = 0; gen < Files; gen++)
        {
            var path = PathOf(gen);
            if (File.Exists(path)) yield return path;
        }
    }

    /// <summary>Appends one line (a newline starts the next line). Never throws: diagnostics only.</summary>
    public void Write(string line)
    {
        // Trailing CR/LF are removed and one LF added, so each call writes exactly one line
        // ending.
        var bytes = Encoding.UTF8.GetBytes(line.TrimEnd('\r', '\n') + "\n");
        lock (_gate)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Directory);
                var current = new FileInfo(PathOf(0));
                // Rotation happens before the write that would pass the cap, so a file stays under
                // the cap unless a single line is larger than it; the check is skipped while the
                // current file does not exist.
                if (current.Exists && current.Length + bytes.Length > MaxBytes) Rotate();
                // Sharing read, write and delete lets other processes read the log and rotate it
                // while this one holds it open.
                using var fs = new FileStream(PathOf(0), FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
                fs.Write(bytes, 0, bytes.Length);
            }
            catch (IOException) { /* locked by another process, full disk: logging must not take the server down */ }
            catch (UnauthorizedAccessException) { }
        }
    }

    private void Rotate()
    {
        var oldest = PathOf(Files - 1);
        // The oldest generation is deleted first, because File.Move fails when the target exists.
        if (File.Exists(oldest)) File.Delete(oldest);
        // Files move from oldest to newest so each target is already free: 3→4, 2→3, 1→2, then
        // 0→1.
        for (var gen = Files - 2; gen >= 0; gen--)
        {
            var from = PathOf(gen);
            if (File.Exists(from)) File.Move(from, PathOf(gen + 1));
        }
    }
}
