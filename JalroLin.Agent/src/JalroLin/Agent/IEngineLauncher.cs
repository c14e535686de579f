using System.Diagnostics;

namespace JalroLin.Agent;

/// Starts an engine of the given flavour.
internal interface IEngineLauncher
{
    (string, string, Process) Launch(string flavour);
}
