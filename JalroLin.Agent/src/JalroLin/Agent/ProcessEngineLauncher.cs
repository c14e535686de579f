using System.Diagnostics;
using System.Security.Cryptography;
using JalroLin.Core.Runtime;

namespace JalroLin.Agent;

/// <summary>
/// Starts `torvenex engine` of a flavour from the torvenex folder (the flavour's binary name, as
/// doctor looks for it), on a pipe of its own and with a fresh shared secret in
/// TORVENEX_ENGINE_SECRET. The engine exits with this process (--parent-pid).
/// </summary>
internal sealed class ProcessEngineLauncher : IEngineLauncher
{
    private readonly string _torvenexDir;
    private readonly int _idleMinutes;

    public ProcessEngineLauncher(string torvenexDir, int idleMinutes)
    {
        _torvenexDir = torvenexDir;
        _idleMinutes = idleMinutes;
    }

    /// <summary>Returns the pipe name, the secret and the started engine.</summary>
    public (string, string, Process) Launch(string flavour)
    {
        var exe = Path.Combine(_torvenexDir, EngineRouter.ProgramFile(JalroLin.Core.Setup.Doctor.FlavourExe(flavour)));
        if (!File.Exists(exe))
            throw new FileNotFoundException($"the {flavour} engine {exe} is not there (mcp --no-engine runs one torvenex per call)", exe);
        // One pipe per agent: a second agent of the same user starts engines of its own.
        var pipe = EngineProtocol.PipeNameFor(flavour) + "-" + Environment.ProcessId;
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            // stdout may carry the MCP stream of this process: whatever the engine prints goes to stderr.
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in new[] { "engine", "--pipe", pipe, "--idle-minutes", _idleMinutes.ToString(), "--parent-pid", Environment.ProcessId.ToString() })
            psi.ArgumentList.Add(a);
        psi.Environment["TORVENEX_ENGINE_SECRET"] = secret;
        var p = Process.Start(psi) ?? throw new InvalidOperationException("could not start " + exe);
        p.OutputDataReceived += (_, e) => { if (e.Data != null) Console.Error.WriteLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) Console.Error.WriteLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return (pipe, secret, p);
    }
}
