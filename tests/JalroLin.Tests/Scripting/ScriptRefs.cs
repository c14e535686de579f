using System.IO;
using System.Linq;
using System.Reflection;

namespace JalroLin.Tests.Scripting;

/// <summary>The settings the agent's script compiler reads, pointed at what the build restored:
/// the .NET Framework 4.8 reference assemblies, Newtonsoft.Json's netstandard2.0 build and the host
/// stand-in. Tests that use it belong to the "Process" collection.</summary>
internal static class ScriptRefs
{
    static string Meta(string key) => typeof(ScriptRefs).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value!;

    internal static void Install()
    {
        Environment.SetEnvironmentVariable("JALROLIN_NET48_REFS", Path.GetFullPath(Meta("Net48Refs")));
        Environment.SetEnvironmentVariable("JALROLIN_SCRIPT_NEWTONSOFT", Path.GetFullPath(Meta("ScriptNewtonsoft")));
        Environment.SetEnvironmentVariable("JALROLIN_OPENNESS_REFS", Path.GetFullPath(Meta("OpennessRefs")));
    }
}
