using System.Diagnostics;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Runtime;

namespace JalroLin.Agent;

/// <summary>
/// Where the live tools run: in one persistent `torvenex engine` per TIA flavour (the flavour of
/// the project a call names, else the one torvenex is built for), or, with UseEngine off
/// (--no-engine), in one torvenex child per call. Every line the work writes is passed to
/// the call's progress sink (<see cref="Progress"/>) as it comes.
/// </summary>
internal sealed class EngineRouter : IDisposable
{
    /// <summary>The progress sink of the call running on this flow: seconds since the call
    /// started and the line. McpHost sets it inside the call's worker.</summary>
    internal static readonly AsyncLocal<Action<double, string>?> Progress = new();

    private readonly Func<string, EngineClient> _clientFor;
    private readonly Func<string[], Action<string>?, (int, string)> _oneShot;
    private readonly Dictionary<string, EngineClient> _clients = new(StringComparer.OrdinalIgnoreCase);

    public EngineRouter(Func<string, EngineClient> clientFor, Func<string[], Action<string>?, (int, string)> oneShot)
    {
        _clientFor = clientFor;
        _oneShot = oneShot;
    }

    /// <summary>False: one torvenex child per call instead of the persistent engines.</summary>
    public bool UseEngine { get; set; } = true;

    /// <summary>Runs one torvenex verb (McpVerb.LiveRunner).</summary>
    public (int, string) Run(string[] argv, JToken? progressToken)
    {
        var progress = Progress.Value;
        var clock = Stopwatch.StartNew();
        Action<string>? onLine = progress == null ? null : line => progress(clock.Elapsed.TotalSeconds, line);
        try
        {
            return UseEngine ? ClientFor(FlavourOf(argv)).Run(argv, onLine) : _oneShot(argv, onLine);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or TimeoutException or System.ComponentModel.Win32Exception)
        {
            return (1, $"torvenex-agent: {argv.FirstOrDefault()} did not run: {e.Message}");
        }
    }

    /// <summary>The flavour of the first project the arguments name; else the one torvenex speaks.</summary>
    internal static string FlavourOf(string[] argv)
        => argv.Skip(1).Select(ProjectLifecycle.VersionOfProject).FirstOrDefault(v => v != null)
           ?? Torvenex.Runner.BuiltForVersion;

    private EngineClient ClientFor(string flavour)
    {
        lock (_clients)
        {
            if (!_clients.TryGetValue(flavour, out var client)) _clients[flavour] = client = _clientFor(flavour);
            return client;
        }
    }

    /// <summary>A program's file name on this machine: without ".exe" off Windows.</summary>
    internal static string ProgramFile(string windowsName)
        => OperatingSystem.IsWindows() ? windowsName : Path.GetFileNameWithoutExtension(windowsName);

    /// <summary>Runs torvenex as a child, collecting stdout and stderr line by line.</summary>
    public static (int, string) RunOneShot(string exe, string[] argv, Action<string>? onLine)
    {
        if (!File.Exists(exe)) throw new FileNotFoundException($"{exe} is not there", exe);
        return Torvenex.Verbs.McpVerb.RunProcess(exe, argv, onLine);
    }

    /// <summary>Lets go of a project an engine holds open (before a backup or restore touches
    /// its files): the engine that has it open closes it.</summary>
    public void ReleaseProject(string path)
    {
        var full = Path.GetFullPath(path);
        foreach (var client in Started())
        {
            try
            {
                if (string.Equals((string?)client.Status()["project"], full, StringComparison.OrdinalIgnoreCase)) client.Reset();
            }
            catch (Exception e) when (e is IOException or InvalidOperationException or TimeoutException)
            {
                Console.Error.WriteLine($"[torvenex-agent] could not release {full} in the {client.Flavour} engine: {e.Message}");
            }
        }
    }

    /// <summary>Starts the project's engine and opens the project in the background, so the
    /// first live call finds it open.</summary>
    public void Prewarm(string project)
    {
        if (!UseEngine) return;
        var full = Path.GetFullPath(project);
        var client = ClientFor(ProjectLifecycle.VersionOfProject(full) ?? Torvenex.Runner.BuiltForVersion);
        Task.Run(() =>
        {
            try { client.Warm(full); Console.Error.WriteLine($"[torvenex-agent] {full} is open in the {client.Flavour} engine"); }
            catch (Exception e) { Console.Error.WriteLine($"[torvenex-agent] warming {full} failed: {e.Message}"); }
        });
    }

    private List<EngineClient> Started()
    {
        lock (_clients) return _clients.Values.Where(c => c.Started).ToList();
    }

    /// <summary>Shuts down the engines this router started.</summary>
    public void Dispose()
    {
        List<EngineClient> all;
        lock (_clients) { all = _clients.Values.ToList(); _clients.Clear(); }
        foreach (var c in all) c.Dispose();
    }
}
