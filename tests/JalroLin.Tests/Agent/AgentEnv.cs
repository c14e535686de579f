using System.IO;

namespace JalroLin.Tests.Agent;

/// <summary>
/// Everything the agent reads from the user's profile, pointed at a temp folder for one test:
/// licence file, machine policy, approvals, implicit workspaces, agent.json (the application data
/// folder), logs off. Restored afterwards. Tests that use it belong to the "Process" collection.
/// </summary>
internal sealed class AgentEnv : IDisposable
{
    readonly Dictionary<string, string?> _saved = new();
    readonly TextWriter _out = Console.Out, _err = Console.Error;

    public TempDir Dir { get; } = new();
    public StringWriter Out { get; } = new();
    public StringWriter Err { get; } = new();

    public AgentEnv()
    {
        Set("JALROLIN_LICENSE_FILE", Path.Combine(Dir.Path, "license.json"));
        Set("JALROLIN_POLICY", Path.Combine(Dir.Path, "no-policy.json"));
        Set("JALROLIN_APPROVALS", Path.Combine(Dir.Path, "approvals"));
        Set("JALROLIN_WORKSPACES", Path.Combine(Dir.Path, "workspaces"));
        Set("XDG_CONFIG_HOME", Path.Combine(Dir.Path, "config"));
        Set("JALROLIN_NO_LOG", "1");
        Console.SetOut(Out);
        Console.SetError(Err);
    }

    public string AgentJson => Path.Combine(Dir.Path, "config", "JalroLin", "agent.json");

    public void Set(string name, string? value)
    {
        if (!_saved.ContainsKey(name)) _saved[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        Console.SetOut(_out);
        Console.SetError(_err);
        foreach (var kv in _saved) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
        Dir.Dispose();
    }
}
