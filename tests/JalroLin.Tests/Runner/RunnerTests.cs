/*
 * Calls Torvenex.Runner.Dispatch the way Program does, with Console.Out and Console.Error
 * redirected into StringWriters so each test can read what was printed. Each test points
 * JALROLIN_LICENSE_FILE at a path in a fresh temp folder and empties LicenseCache, so the gate
 * finds no licence unless a test seeds the cache through reflection. Dispose puts back the console
 * writers, the cache and the earlier environment value. The exit codes under test are 0 for help,
 * 1 for the licence gate and the version refusal, and 64 for usage errors.
 */
using System.IO;
using System.Reflection;
using JalroLin.Licensing;
using JalroLin.Tests.Host;

namespace JalroLin.Tests.Runner;

/// <summary>
/// Runner's own rules, through Runner.Dispatch as Program calls it: usage, help, the version
/// hand-off, the licence gate and the preview flags. With no licence on this machine every
/// licensed verb stops at the gate.
/// </summary>
[Collection("Process")]
public sealed class RunnerTests : IDisposable
{
    readonly TempDir _dir = new();
    /// <summary>
    /// Value from before the test, restored in Dispose; when it is null, SetEnvironmentVariable
    /// removes the variable.
    /// </summary>
    readonly string? _file = Environment.GetEnvironmentVariable("JALROLIN_LICENSE_FILE");
    readonly TextWriter _out = Console.Out, _err = Console.Error;
    readonly StringWriter _stdout = new(), _stderr = new();

    public RunnerTests()
    {
        // Points at license.json in the fresh temp folder, a file these tests never create, so no
        // licence is found.
        Environment.SetEnvironmentVariable("JALROLIN_LICENSE_FILE", Path.Combine(_dir.Path, "license.json"));
        // The cache is static and outlives the instance, so any status a previous test seeded is
        // cleared here.
        Cache(null);
        Console.SetOut(_stdout);
        Console.SetError(_stderr);
    }

    public void Dispose()
    {
        Console.SetOut(_out);
        Console.SetError(_err);
        Cache(null);
        Environment.SetEnvironmentVariable("JALROLIN_LICENSE_FILE", _file);
        _dir.Dispose();
    }

    /// <summary>Seeds (or clears) the five-minute cache the licence gate reads. Only the tests of
    /// what Runner does behind the gate seed it; nothing in the program can.</summary>
    static void Cache(LicenseStatus? status)
    {
        // The type is looked up by name in the assembly that holds VerbArgs. If the type or field
        // is renamed, the null-forgiving ! makes this fail with a NullReferenceException.
        var cache = typeof(Torvenex.VerbArgs).Assembly.GetType("Torvenex.LicenseCache")!;
        cache.GetField("_status", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, status);
        // Stamping _at with the current time makes the seeded status count as fresh within the
        // cache's window.
        cache.GetField("_at", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, DateTime.UtcNow);
    }

    /// <summary>
    /// Writes to Console.Out, which the constructor has pointed at _stdout.
    /// </summary>
    int Dispatch(params string[] argv) => Torvenex.Runner.Dispatch(argv, Console.Out, allowDelegate: true);

    [Fact]
    public void No_verb_and_an_unknown_verb_print_the_usage_and_give_64()
    {
        // With no verb the usage goes to stdout and the code is 64. An unknown verb also gives 64,
        // with its message on stderr, while --help on its own gives 0.
        Assert.Equal(64, Dispatch());
        Assert.Contains("torvenex <verb> [arguments] [options]", _stdout.ToString());
        Assert.Equal(64, Dispatch("frobnicate"));
        Assert.Contains("unknown verb 'frobnicate'", _stderr.ToString());
        Assert.Equal(0, Dispatch("--help"));
    }

    [Fact]
    public void Help_prints_the_verbs_usage()
    {
        Assert.Equal(0, Dispatch("restore", "--help"));
        Assert.Contains("torvenex restore <project", _stdout.ToString());
    }

    [Fact]
    public void A_licensed_verb_without_a_licence_exits_1_with_the_licence_message()
    {
        var exports = Exports.Write(_dir.Path);
        Assert.Equal(1, Dispatch("scan", exports));
        Assert.Contains("'scan' needs an active JalroLin license", _stderr.ToString());
        // No .torvenex folder appears, which shows the gate stopped scan before it wrote anything
        // next to the exports.
        Assert.False(Directory.Exists(Path.Combine(_dir.Path, ".torvenex")));
        // The free verbs run without one.
        Assert.Equal(0, Dispatch("journal", "--help"));
    }

    [Fact]
    public void A_project_of_another_version_is_handed_to_its_sibling_or_refused_naming_it()
    {
        // This path is never created, so the V19 message must come from the path itself and not
        // from a file's content.
        Assert.Equal(1, Dispatch("devices", Path.Combine(_dir.Path, "Old", "Old.ap19")));
        Assert.Contains("this project is V19", _stderr.ToString());
        Assert.Contains("torvenex.exe", _stderr.ToString());
    }

    [Fact]
    public void A_preview_flag_the_policy_does_not_name_for_the_verb_is_refused_with_64_and_nothing_written()
    {
        StandIn.Install();
        var project = StandIn.Project(_dir.Path);
        // Seeds a licensed status so the gate lets compile and build through and the preview-flag
        // check is what refuses them.
        Cache(new LicenseStatus { Mode = LicenseMode.Licensed, Message = "test", Claims = new LicenseClaims { Features = new[] { "write" } } });
        // Counts files over the whole temp tree; the same count after both refused calls shows
        // neither wrote anything.
        var files = Directory.GetFiles(_dir.Path, "*", SearchOption.AllDirectories).Length;

        Assert.Equal(64, Dispatch("compile", project, "--dry-run"));
        Assert.Contains("--dry-run is not supported here", _stderr.ToString());
        Assert.Equal(64, Dispatch("build", project, _dir.Path, "--what-if"));
        Assert.Equal(files, Directory.GetFiles(_dir.Path, "*", SearchOption.AllDirectories).Length);
    }
}
