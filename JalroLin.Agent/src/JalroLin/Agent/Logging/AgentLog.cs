using System;
using System.IO;
using System.Runtime.InteropServices;
using JalroLin.Core;

namespace JalroLin.Agent.Logging;

/// <summary>
/// Always-on diagnostics for the agent, kept in its own rolling log.
///
/// Store: <c>%LOCALAPPDATA%\JalroLin\logs</c> on Windows, <c>$XDG_STATE_HOME</c>/
/// <c>~/.local/state</c>/<c>JalroLin</c>/logs elsewhere. Override with <c>JALROLIN_LOG_DIR</c>, or
/// disable with <c>JALROLIN_NO_LOG=1</c>.
/// </summary>
internal static class AgentLog
{
    private static RollingLog? _log;

    public static RollingLog? Current => _log;

    public static string DefaultDirectory()
    {
        var env = Environment.GetEnvironmentVariable("JALROLIN_LOG_DIR");
        if (!string.IsNullOrWhiteSpace(env)) return env;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalroLin", "logs");
        var xdg = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
        if (string.IsNullOrWhiteSpace(xdg))
            xdg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "state");
        return Path.Combine(xdg, "JalroLin", "logs");
    }

    public static bool Disabled =>
        Environment.GetEnvironmentVariable("JALROLIN_NO_LOG") == "1";

    /// <summary>Writes the startup line and starts mirroring stderr into the log. Safe to call repeatedly.</summary>
    public static void Start(string command)
    {
        // A second call, or a call with JALROLIN_NO_LOG=1, does nothing, so stderr is never wrapped
        // twice.
        if (_log != null || Disabled) return;
        _log = new RollingLog(DefaultDirectory());
        // The startup line is written before stderr is wrapped, so it appears once rather than
        // also being mirrored.
        Info($"start torvenex-agent {ProductInfo.Version} '{command}' pid {Environment.ProcessId} on " +
             $"{RuntimeInformation.OSDescription.Trim()} ({RuntimeInformation.ProcessArchitecture})");
        // The current Console.Error is wrapped, so output still reaches the console; only from
        // here on is it copied into the log.
        Console.SetError(new TeeWriter(Console.Error, _log));
    }

    /// <summary>
    /// Does nothing before Start or when logging is disabled.
    /// </summary>
    public static void Info(string message) => _log?.Write(Stamp() + " " + message);

    /// <summary>
    /// UTC with invariant culture keeps stamps the same format whatever the machine's locale and
    /// time zone.
    /// </summary>
    internal static string Stamp() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Passes stderr through to the real console (MCP clients capture and surface stderr lines) and mirrors
/// completed lines into the rolling log with a timestamp.
/// </summary>
internal sealed class TeeWriter : TextWriter
{
    private readonly TextWriter _inner;
    private readonly RollingLog _log;
    private readonly System.Text.StringBuilder _line = new();
    private readonly object _gate = new();

    public TeeWriter(TextWriter inner, RollingLog log)
    {
        _inner = inner;
        _log = log;
    }

    public override System.Text.Encoding Encoding => _inner.Encoding;

    public override void Write(char value)
    {
        // The console write and the line buffer share one lock, so writes from several threads do
        // not mix within a logged line.
        lock (_gate) { _inner.Write(value); Buffer(value); }
    }

    public override void Write(string? value)
    {
        if (value == null) return;
        lock (_gate) { _inner.Write(value); foreach (var c in value) Buffer(c); }
    }

    public override void WriteLine(string? value)
    {
        // The string and the newline are written under two separate locks, so another thread's
        // output can land between them.
        Write(value);
        Write('\n');
    }

    private void Buffer(char c)
    {
        if (c == '\n') FlushLine();
        else if (c != '\r') _line.Append(c);
    }

    private void FlushLine()
    {
        _log.Write(AgentLog.Stamp() + " " + _line);
        _line.Clear();
    }

    /// <summary>
    /// Flush reaches only the console; a partial line stays in the buffer until its newline
    /// arrives.
    /// </summary>
    public override void Flush() { lock (_gate) _inner.Flush(); }
}
