/*
 * Runs the restore verb on a project whose file changes from v1 to v2 after one backup, and checks
 * listing, restoring into a new folder and restoring in place. ProjectBackup.UtcNow is a static
 * clock, so the class saves it when constructed and restores it in Dispose to keep a fixed clock
 * from reaching other tests.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using JalroLin.Core.Runtime;
using Torvenex;
using Torvenex.Verbs;

namespace JalroLin.Tests.Restore;

/// <summary>The restore verb on a project folder made by hand with one restore point (holding "v1")
/// and a later change ("v2"). A test may set the backups' clock, so the class is in the "Process" collection.</summary>
[Collection("Process")]
public class RestoreVerbTests : IDisposable
{
    readonly Func<DateTime> _clock = ProjectBackup.UtcNow;
    public void Dispose() => ProjectBackup.UtcNow = _clock;

    static (int Code, string Out) Run(params string[] argv)
    {
        var o = new StringWriter();
        int code = new RestoreVerb().Run(VerbArgs.Parse(argv, 0), o);
        return (code, o.ToString());
    }

    static string Project(TempDir t)
    {
        var project = Path.Combine(Directory.CreateDirectory(Path.Combine(t.Path, "Line1")).FullName, "Line1.ap21");
        File.WriteAllText(project, "v1");
        // The backup is taken while the file holds v1, with the reason pre-write, and only then
        // does the file change to v2.
        ProjectBackup.Create(project, null, null, "pre-write");
        File.WriteAllText(project, "v2");
        return project;
    }

    [Fact]
    public void List_shows_the_restore_points()
    {
        using var t = new TempDir();
        var r = Run(Project(t), "--list");
        Assert.Equal(0, r.Code);
        Assert.Contains("1 restore point(s)", r.Out);
        Assert.Contains("Line1" + ProjectBackup.Marker, r.Out);
        Assert.Contains("pre-write", r.Out);
    }

    [Fact]
    public void Restore_into_a_new_folder_leaves_the_project()
    {
        using var t = new TempDir();
        // Two backups in one second: the second (-2.zip, holding "v2") is the newest.
        ProjectBackup.UtcNow = () => new DateTime(2024, 1, 31, 14, 25, 0, DateTimeKind.Utc);
        var project = Project(t);
        var newer = ProjectBackup.Create(project, null, null, "pre-write").ZipPath;
        var r = Run(project, "--backup", "latest");
        Assert.Equal(0, r.Code);
        // Restoring without --in-place creates a Line1_restored_ folder and leaves the project's
        // own v2 text untouched.
        var restored = Directory.GetDirectories(t.Path, "Line1_restored_*").Single();
        var copy = Directory.GetFiles(restored, "Line1.ap21", SearchOption.AllDirectories).Single();
        Assert.Contains(copy, r.Out);
        Assert.Equal("v2", File.ReadAllText(copy));
        Assert.Equal("v2", File.ReadAllText(project));
        // Pruning to one backup returns a single path, which is not the newer one, so the newest
        // is the one kept.
        Assert.NotEqual(newer, Assert.Single(ProjectBackup.Prune(project, null, 1)));
    }

    [Fact]
    public void Restore_in_place_keeps_a_pre_restore_backup()
    {
        using var t = new TempDir();
        var project = Project(t);
        // In place, the current folder is moved aside as Line1.replaced-, and a pre-restore backup
        // of v2 is taken first. Inside that zip the entry path starts with the project folder's
        // name.
        var r = Run(project, "--in-place", "--backup", "latest");
        Assert.Equal(0, r.Code);
        Assert.Equal("v1", File.ReadAllText(project));
        var replaced = Directory.GetDirectories(t.Path, "Line1.replaced-*").Single();
        Assert.Equal("v2", File.ReadAllText(Path.Combine(replaced, "Line1.ap21")));

        var pre = ProjectBackup.List(project).Single(b => b.Reason == "pre-restore");
        Assert.Contains(pre.ZipPath, r.Out);
        using var zip = ZipFile.OpenRead(pre.ZipPath);
        using var text = new StreamReader(zip.GetEntry("Line1/Line1.ap21").Open());
        Assert.Equal("v2", text.ReadToEnd());
    }
}
