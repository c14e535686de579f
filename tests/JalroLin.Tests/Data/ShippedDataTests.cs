using System.IO;
using JalroLin.Core.Generation.Model;
using JalroLin.Core.Generation.Templates;
using JalroLin.Core.Knowledge;
using JalroLin.Core.Setup;

namespace JalroLin.Tests.Data;

/// <summary>The jobs that read the data shipped with the programs: the demo sample beside the
/// agent, the built-in templates in the JalroLin assembly and the knowledge folder of the checkout.</summary>
public class ShippedDataTests
{
    static DemoWorkspace.Samples Samples() =>
        DemoWorkspace.FindSamples(AppContext.BaseDirectory) ?? throw new Xunit.Sdk.XunitException("no samples beside the build");

    [Fact]
    public void Init_demo_builds_a_scanned_workspace_from_the_samples()
    {
        using var t = new TempDir();
        var built = DemoWorkspace.Build(Path.Combine(t.Path, "demo"), Samples());
        Assert.Empty(built.Scan.Failures);
        var index = File.ReadAllText(Path.Combine(built.Cache, "index.jsonl"));
        Assert.Contains("DB_Process", index);
        Assert.Contains("Overview", index);
        Assert.True(File.Exists(Path.Combine(built.Root, "model", "equipment.json")));
    }

    [Fact]
    public void Model_generate_turns_the_sample_model_into_lint_clean_scl()
    {
        using var t = new TempDir();
        var text = File.ReadAllText(Path.Combine(Samples().Model, "equipment.json"));
        var lib = TemplateLibrary.Load(null, Path.Combine(t.Path, "no-user-templates"));
        var result = ModelGenerator.Generate(EquipmentModel.Parse(text), lib.Templates, new ModelGenerator.Options { ModelText = text });
        Assert.True(result.Ok, string.Join("; ", result.Problems));
        Assert.Empty(result.Warnings);
        Assert.Subset(result.Blocks.ToHashSet(), new HashSet<string> { "FB_Pump", "FB_Valve", "FB_Motor", "IDB_Pump_P101", "FC_Equipment" });
        Assert.Contains("Permit := \"IDB_Valve_V101\".Opened", result.Files["40_FC_Equipment.scl"]);
        foreach (var f in result.Files.Where(f => f.Key.EndsWith(".scl")))
            Assert.True(SclSelfCheck.Lint(f.Value).Errors == 0, f.Key + ": " + SclSelfCheck.Lint(f.Value).Render());
    }
}

/// <summary>explain_error's lookup: KnowledgeIndex.Default() finds the knowledge folder by its own
/// walk up from the build output. It reads KnowledgePaths, which other tests may set, so it runs in "Process".</summary>
[Collection("Process")]
public class KnowledgeLookupTests
{
    [Fact]
    public void Explain_error_finds_the_entry_a_lint_finding_names()
    {
        var finding = SclSelfCheck.Lint("FUNCTION \"FC_X\" : Void\nVERSION : 1.0.1\nBEGIN\n;\nEND_FUNCTION\n")
            .Issues.Single(i => i.Rule == "version-two-part");
        var hit = KnowledgeIndex.Default()!.Explain(finding.Text).First();
        Assert.Equal("simatic-ml/version-must-be-two-part.md", hit.Entry.RelPath);
        Assert.Equal("containment", hit.How);
    }
}
