using System.Collections.Generic;
using System.Threading;

namespace JalroLin.Scripting
{
    /// <summary>Turns a script into an assembly for one Openness version, through the guard rail.
    /// The host that has a compiler (torvenex-agent) hands one in.</summary>
    public interface IScriptCompiler
    {
        ScriptCompileResult Compile(string code, string tiaVersion, CancellationToken ct = default(CancellationToken));
    }

    /// <summary>The outcome of a compile: Ok only when it compiled, has its entry point and the
    /// guard rail denied nothing.</summary>
    public sealed class ScriptCompileResult
    {
        public bool Ok;
        /// <summary>The Openness version the references came from.</summary>
        public string TiaVersion;
        public string AssemblySha256;
        public string AssemblyPath;
        public List<ScriptDiagnostic> Diagnostics = new List<ScriptDiagnostic>();
        /// <summary>What the guard rail refuses, one line each.</summary>
        public List<string> Denied = new List<string>();
        /// <summary>Calls that reach a PLC online.</summary>
        public List<string> OnlineUses = new List<string>();
    }

    /// <summary>A compiler message, placed in the user's own code.</summary>
    public sealed class ScriptDiagnostic
    {
        public string Id;
        /// <summary>"error" or "warning".</summary>
        public string Severity;
        public string Message;
        public int Line;
        public int Column;
    }
}
