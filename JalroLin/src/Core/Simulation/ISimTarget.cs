using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Simulation
{
    /// <summary>
    /// Write and read a variable, and let time pass — the smallest surface that makes
    /// "write lv_0004, wait 2 s, read zs_ret" usable from a test.
    /// </summary>
    public interface ISimTarget
    {
        /// <summary>Writes a value to a tag.</summary>
        void Write(string tag, JToken value);
        /// <summary>
        /// Reads a tag's current value, in the same JSON form that Write accepts.
        /// </summary>
        JToken Read(string tag);

        /// <summary>Real time passing on the controller / simulator</summary>
        void Wait(int milliseconds);
    }
}
