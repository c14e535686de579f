using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Runtime;

namespace JalroLin.Agent;

/// <summary>
/// The agent's side of one persistent `torvenex engine` (EngineVerb): started through the
/// launcher on first use, greeted with the shared secret, then fed one request at a time over
/// its named pipe (EngineProtocol: one JSON line per message; "log" frames, then the "exit" frame).
/// An engine that went away is started again on the next request.
/// </summary>
internal sealed class EngineClient : IDisposable
{
    internal static TimeSpan ConnectTimeout = TimeSpan.FromSeconds(60);

    private readonly IEngineLauncher _launcher;
    private readonly object _gate = new();
    private Process? _process;
    private string? _pipeName, _secret;
    private NamedPipeClientStream? _pipe;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    private long _nextId;

    public EngineClient(string flavour, IEngineLauncher launcher)
    {
        Flavour = flavour;
        _launcher = launcher;
    }

    public string Flavour { get; }

    /// <summary>An engine of this client is running.</summary>
    public bool Started { get { lock (_gate) return _process != null && !HasExited(_process); } }

    /// <summary>Runs one torvenex verb in the engine; every line it writes goes to <paramref name="onLog"/>.</summary>
    public (int Exit, string Output) Run(string[] argv, Action<string>? onLog)
    {
        var output = new StringBuilder();
        var done = Send("run", new JObject { ["argv"] = new JArray(argv) }, line =>
        {
            output.AppendLine(line);
            onLog?.Invoke(line);
        });
        if ((string?)done["error"] is { } error) output.AppendLine(error);
        return ((int?)done["exit"] ?? 1, output.ToString());
    }

    /// <summary>Opens the project in the engine ahead of the first call.</summary>
    public JObject Warm(string project) => Checked(Send("warm", new JObject { ["project"] = project }, null));

    public JObject Status() => Checked(Send("status", null, null));

    /// <summary>Closes the engine's project and Portal; the engine stays up.</summary>
    public void Reset() => Checked(Send("reset", null, null));

    private static JObject Checked(JObject done)
        => (int?)done["exit"] == 0 ? (JObject?)done["result"] ?? new JObject()
            : throw new InvalidOperationException($"torvenex engine: {(string?)done["error"] ?? "exit " + done["exit"]}");

    /// <summary>One request; returns its "exit" frame.</summary>
    private JObject Send(string op, JObject? extra, Action<string>? onLog)
    {
        lock (_gate)
        {
            Connect();
            try
            {
                EngineProtocol.Write(_writer!, EngineProtocol.Request(++_nextId, op, extra));
                return Receive(onLog);
            }
            catch (IOException) { Disconnect(); throw; }
        }
    }

    private JObject Receive(Action<string>? onLog)
    {
        while (true)
        {
            var line = _reader!.ReadLine() ?? throw new IOException($"the {Flavour} engine closed the pipe");
            if (line.Trim().Length == 0) continue;
            var frame = JObject.Parse(line);
            if (frame["log"] != null) { onLog?.Invoke((string?)frame["log"] ?? ""); continue; }
            return frame;
        }
    }

    private void Connect()
    {
        if (_pipe is { IsConnected: true } && _process != null && !HasExited(_process)) return;
        Disconnect();
        if (_process == null || HasExited(_process))
        {
            _process?.Dispose();
            (_pipeName, _secret, _process) = _launcher.Launch(Flavour);
        }
        var process = _process;
        var pipe = new NamedPipeClientStream(".", _pipeName!, PipeDirection.InOut);
        var clock = Stopwatch.StartNew();
        // The engine opens its pipe once it has started; it may also be between two clients.
        while (true)
        {
            try { pipe.Connect(500); break; }
            catch (TimeoutException) { }
            if (HasExited(process))
            {
                pipe.Dispose();
                _process = null;
                throw new InvalidOperationException($"the {Flavour} engine exited (code {process.ExitCode}) before it opened its pipe");
            }
            if (clock.Elapsed > ConnectTimeout)
            {
                pipe.Dispose();
                throw new TimeoutException($"the {Flavour} engine did not open its pipe within {ConnectTimeout.TotalSeconds:0} s");
            }
        }
        _pipe = pipe;
        _reader = new StreamReader(pipe, new UTF8Encoding(false));
        _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        try
        {
            EngineProtocol.Write(_writer, EngineProtocol.Request(++_nextId, "hello", new JObject { ["secret"] = _secret }));
            var answer = Receive(null);
            if ((int?)answer["exit"] != 0)
                throw new InvalidOperationException($"the {Flavour} engine refused this agent: {(string?)answer["error"] ?? "exit " + answer["exit"]}");
        }
        catch { Disconnect(); throw; }
    }

    private void Disconnect()
    {
        try { _pipe?.Dispose(); } catch (IOException) { }
        _pipe = null; _reader = null; _writer = null;
    }

    private static bool HasExited(Process p)
    {
        try { return p.HasExited; }
        catch (InvalidOperationException) { return true; }
    }

    /// <summary>Asks a running engine to shut down and waits a little for it; an engine that
    /// cannot be asked, or does not go, is stopped.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_process == null) return;
            var asked = false;
            try
            {
                if (!HasExited(_process))
                {
                    Connect();
                    EngineProtocol.Write(_writer!, EngineProtocol.Request(++_nextId, "shutdown"));
                    Receive(null);
                    asked = true;
                }
            }
            catch (Exception e) when (e is IOException or InvalidOperationException or TimeoutException) { }
            Disconnect();
            if (!(asked && _process.WaitForExit(10_000)) && !HasExited(_process))
                try { _process.Kill(entireProcessTree: true); _process.WaitForExit(); } catch (InvalidOperationException) { }
            _process.Dispose();
            _process = null;
        }
    }
}
