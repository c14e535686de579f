/*
 * Runs PlcSimVerb in-process against the simulation API dll in the test output folder.
 * JALROLIN_PLCSIM_API names that folder, and JALROLIN_PLCSIM_STATE names a temp folder that holds
 * instances.json. Tests start an instance and fill its tag list by editing instances.json through
 * Download. They then write, read, test and stop it, checking the printed text and exit code. Exit
 * 0 means every step succeeded and 2 a partial failure or a failed case, while bad arguments throw
 * ArgumentException.
 */
using System.IO;
using System.Linq;
using JalroLin.Core.Simulation;
using Newtonsoft.Json.Linq;
using Torvenex;
using Torvenex.Verbs;

namespace JalroLin.Tests.Simulation;

/// <summary>The plcsim verb on the PLCSIM Advanced stand-in (stubs/PlcSimAdvanced), found through
/// JALROLIN_PLCSIM_API; its instances file lives in a temp folder (JALROLIN_PLCSIM_STATE).</summary>
[Collection("Process")]
public class PlcSimVerbTests : IDisposable
{
    readonly TempDir _t = new();
    /// <summary>
    /// Full path Locate has to return whether the setting names the folder or the dll itself.
    /// </summary>
    static readonly string Api = Path.Combine(AppContext.BaseDirectory, "Siemens.Simatic.Simulation.Runtime.Api.x64.dll");

    public PlcSimVerbTests()
    {
        Environment.SetEnvironmentVariable("JALROLIN_PLCSIM_API", AppContext.BaseDirectory);
        Environment.SetEnvironmentVariable("JALROLIN_PLCSIM_STATE", _t.Path);
    }

    public void Dispose()
    {
        // Setting null removes the variables rather than restoring earlier values.
        Environment.SetEnvironmentVariable("JALROLIN_PLCSIM_API", null);
        Environment.SetEnvironmentVariable("JALROLIN_PLCSIM_STATE", null);
        _t.Dispose();
    }

    static (int Code, string Out) Run(params string[] argv)
    {
        var o = new StringWriter();
        // Calls the verb directly, not through Runner, so usage errors reach the test as
        // exceptions instead of exit codes.
        int code = new PlcSimVerb().Run(VerbArgs.Parse(argv, 0), o);
        return (code, o.ToString());
    }

    /// <summary>The tag list a download would bring, written into the stand-in's file by hand.</summary>
    void Download(string instance, params (string Name, string Type)[] tags)
    {
        var file = Path.Combine(_t.Path, "instances.json");
        // Download is only called after start, which must already have written instances.json with
        // the named instance.
        var doc = JObject.Parse(File.ReadAllText(file));
        // First throws if no instance has that name, and the whole tags array is replaced, not
        // merged.
        doc["instances"].First(i => (string)i["name"] == instance)["tags"] =
            new JArray(tags.Select(t => new JObject { ["name"] = t.Name, ["type"] = t.Type }));
        File.WriteAllText(file, doc.ToString());
    }

    [Fact]
    public void Start_write_read_stop()
    {
        // The setting names the folder or the dll itself.
        Assert.Equal(Api, PlcSimAdvanced.Locate());
        Environment.SetEnvironmentVariable("JALROLIN_PLCSIM_API", Api);
        Assert.Equal(Api, PlcSimAdvanced.Locate());

        var start = Run("start", "--instance", "Line1");
        Assert.Equal(0, start.Code);
        Assert.Contains("Line1: Run", start.Out);
        // The list output puts two spaces between name and state, where start prints a colon.
        Assert.Contains("Line1  Run", Run("list").Out);
        // Each tag's type matches the value written next: a bool, a whole number, a decimal and a
        // one-character string.
        Download("Line1", ("Start", "Bool"), ("Speed", "Int16"), ("Level", "Float"), ("Mode", "WChar"));

        // --set takes a JSON object that maps tag names to values.
        Assert.Equal(0, Run("write", "--instance", "Line1", "--set", "{\"Start\":true,\"Speed\":1500,\"Level\":2.5,\"Mode\":\"A\"}").Code);
        // --tags is comma separated, and the space after the first comma is tolerated.
        var read = Run("read", "--instance", "Line1", "--tags", "Start, Speed,Level,Mode");
        Assert.Equal(0, read.Code);
        Assert.Contains("Start = true", read.Out);
        Assert.Contains("Speed = 1500", read.Out);
        Assert.Contains("Level = 2.5", read.Out);
        // The WChar value prints quoted, while numbers and booleans print bare.
        Assert.Contains("Mode = \"A\"", read.Out);

        // A tag the program does not have fails alone; the others are still read.
        var partial = Run("read", "--instance", "Line1", "--tags", "Speed,Nope");
        // One unknown tag turns the whole read into exit 2 while Speed is still printed.
        Assert.Equal(2, partial.Code);
        Assert.Contains("Speed = 1500", partial.Out);
        Assert.Contains("Nope: FAILED", partial.Out);

        var stop = Run("stop", "--instance", "Line1", "--power-off");
        Assert.Equal(0, stop.Code);
        Assert.Contains("Line1: Off", stop.Out);
    }

    [Fact]
    public void Test_spec_reports_each_case_from_the_values_read()
    {
        Assert.Equal(0, Run("start", "--instance", "Cell").Code);
        Download("Cell", ("Start", "Bool"), ("Speed", "Int16"));
        // Speed is 7 before the spec runs, so the second case, which expects 3, must fail.
        Assert.Equal(0, Run("write", "--instance", "Cell", "--set", "{\"Speed\":7}").Code);
        var spec = Path.Combine(_t.Path, "spec.json");
        // wait_ms of 0 in defaults makes each case check at once, and the first case sets Start
        // before expecting it.
        File.WriteAllText(spec, """
            { "defaults": { "wait_ms": 0 },
              "cases": [
                { "name": "start is seen", "set": { "Start": true }, "expect": { "Start": true } },
                { "name": "speed is 3", "expect": { "Speed": 3 } } ] }
            """);

        var r = Run("test", "--instance", "Cell", "--spec", spec);
        // One failing case out of two gives exit 2 and the 1/2 summary, and the failure line shows
        // both values.
        Assert.Equal(2, r.Code);
        Assert.Contains("1/2 case(s) passed", r.Out);
        Assert.Contains("PASS  start is seen", r.Out);
        Assert.Contains("FAIL  speed is 3", r.Out);
        Assert.Contains("Speed: expected 3, got 7", r.Out);
    }

    [Fact]
    public void Bad_arguments_are_usage_errors()
    {
        // Each call drops or breaks one required input: no --instance, no --tags, --set not given
        // as JSON, no --spec, and a subverb the verb does not know.
        Assert.Throws<ArgumentException>(() => Run("read", "--tags", "Start"));
        Assert.Throws<ArgumentException>(() => Run("read", "--instance", "Line1"));
        Assert.Throws<ArgumentException>(() => Run("write", "--instance", "Line1", "--set", "Start=true"));
        Assert.Throws<ArgumentException>(() => Run("test", "--instance", "Line1"));
        Assert.Throws<ArgumentException>(() => Run("reset", "--instance", "Line1"));
    }
}
