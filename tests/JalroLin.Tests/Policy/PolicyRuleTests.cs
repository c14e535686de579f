/*
 * Checks how an effective policy built from a machine file and a workspace file decides tool
 * calls: deny and allow globs, read-only, online access, project roots, protected files,
 * confirmation globs, the hourly write quota, and invalid files. The Policy helper rewrites both
 * files in one temp folder on each call, so a test can build several policies in turn, and it
 * reads them through a PolicyEngine given the machine path directly. Each refusal carries the rule
 * that refused the call and the file that set it.
 */
using System.IO;
using JalroLin.Core.Policy;

namespace JalroLin.Tests.Policy;

/// <summary>The rules EffectivePolicy.Check decides a tool call on, over files PolicyEngine reads.</summary>
public class PolicyRuleTests
{
    /// <summary>Writes machine.json and, when given, workspace/policy.json, and reads both as a
    /// server does (the machine path through the engine's own seam).</summary>
    static EffectivePolicy Policy(TempDir t, string machine, string workspace = null)
    {
        var m = Path.Combine(t.Path, "machine.json");
        // A null argument deletes the file, so nothing is left over from an earlier call in the
        // same test; File.Delete does nothing when the file is absent.
        if (machine != null) File.WriteAllText(m, machine);
        else File.Delete(m);
        // CreateDirectory returns the existing folder when a test calls Policy again.
        var ws = Directory.CreateDirectory(Path.Combine(t.Path, "ws")).FullName;
        if (workspace != null) File.WriteAllText(Path.Combine(ws, "policy.json"), workspace);
        else File.Delete(Path.Combine(ws, "policy.json"));
        return new PolicyEngine(m).Current(ws);
    }

    static PolicyCall Call(string tool, bool writes = false) => new PolicyCall { Tool = tool, WritesProject = writes };

    [Fact]
    public void Tool_lists_deny_and_allow_by_glob()
    {
        using var t = new TempDir();
        // Trace: hmi_import_screens matches both lists and deny wins. plc_online matches
        // "plc_?nline", where ? stands for one character. scan_all is not matched by "scan", so a
        // glob must match the whole name. build matches no allow glob and is refused by
        // allow_tools.
        var p = Policy(t, """{ "deny_tools": ["hmi_*", "plc_?nline"], "allow_tools": ["hmi_*", "plc_*", "scan"] }""");
        var denied = p.Check(Call("hmi_import_screens"));
        Assert.False(denied.Allowed);
        Assert.Equal("deny_tools", denied.Rule);
        Assert.Contains(Path.Combine(t.Path, "machine.json"), denied.Source);
        Assert.Equal("deny_tools", p.Check(Call("plc_online")).Rule);
        Assert.True(p.Check(Call("plc_download")).Allowed);
        Assert.True(p.Check(Call("scan")).Allowed);
        Assert.Equal("allow_tools", p.Check(Call("scan_all")).Rule);
        Assert.Equal("allow_tools", p.Check(Call("build")).Rule);

        // An empty allow_tools allows nothing; a workspace deny beats a machine allow.
        Assert.Equal("allow_tools", Policy(t, """{ "allow_tools": [] }""").Check(Call("scan")).Rule);
        var both = Policy(t, """{ "allow_tools": ["*"] }""", """{ "deny_tools": ["build"] }""");
        Assert.Equal("deny_tools", both.Check(Call("build")).Rule);
        Assert.Contains("workspace policy", both.Check(Call("build")).Source);
        // Hidden answers by tool name alone, with no call; build is refused here because the
        // workspace denies it.
        Assert.False(both.Hidden("build", false).Allowed);
    }

    [Fact]
    public void Read_only_refuses_writes_and_write_scripts_only()
    {
        using var t = new TempDir();
        var p = Policy(t, """{ "read_only": true }""");
        // read_only refuses calls marked WritesProject and write-level scripts, while reads and
        // read-level scripts pass.
        Assert.Equal("read_only", p.Check(Call("build_from_source", writes: true)).Rule);
        Assert.True(p.Check(Call("query")).Allowed);
        Assert.Equal("read_only", p.Check(new PolicyCall { Tool = "script_run", ScriptLevel = "write" }).Rule);
        Assert.True(p.Check(new PolicyCall { Tool = "script_run", ScriptLevel = "read" }).Allowed);
        // A tool flagged alwaysWrites is refused under read_only even without a call.
        Assert.False(p.Hidden("project_create", alwaysWrites: true).Allowed);

        var scripts = Policy(t, """{ "allow_scripts": "read" }""");
        // allow_scripts "read" refuses a write-level script under its own rule, even without
        // read_only.
        Assert.Equal("allow_scripts", scripts.Check(new PolicyCall { Tool = "extension_run", ScriptLevel = "write" }).Rule);
        Assert.True(scripts.Check(new PolicyCall { Tool = "script_check", ScriptLevel = "read" }).Allowed);
    }

    [Fact]
    public void Allow_online_false_refuses_online_tools_and_the_machine_file_wins()
    {
        using var t = new TempDir();
        // The machine's false beats the workspace's true. plc_download is refused with GoesOnline
        // unset, so its name alone marks it online, while openness_invoke counts as online only
        // when the call says so.
        var p = Policy(t, """{ "allow_online": false }""", """{ "allow_online": true }""");
        var d = p.Check(Call("plc_download"));
        Assert.Equal("allow_online", d.Rule);
        Assert.Contains("machine policy", d.Source);
        Assert.Equal("allow_online", p.Check(new PolicyCall { Tool = "openness_invoke", GoesOnline = true }).Rule);
        Assert.True(p.Check(Call("openness_invoke")).Allowed);
        Assert.False(p.Hidden("plc_compare_online", false).Allowed);
        // With no machine file, the workspace's true applies.
        Assert.True(Policy(t, null, """{ "allow_online": true }""").Check(Call("plc_online")).Allowed);
    }

    [Fact]
    public void Project_paths_must_lie_under_every_root_list()
    {
        using var t = new TempDir();
        var root = Path.Combine(t.Path, "projects");
        // Building the JSON with JObject escapes the root path correctly, backslashes included.
        var p = Policy(t, new Newtonsoft.Json.Linq.JObject { ["allowed_project_roots"] = new Newtonsoft.Json.Linq.JArray(root) }.ToString());
        PolicyDecision With(string project, string baseFolder = null)
        {
            var c = new PolicyCall { Tool = "build", BaseFolder = baseFolder };
            // Each project path is paired with its argument name, which a refusal reports.
            c.ProjectPaths.Add(new("project", project));
            return p.Check(c);
        }
        Assert.True(With(Path.Combine(root, "A", "A.ap21")).Allowed);
        // A "." segment is collapsed before the comparison.
        Assert.True(With(Path.Combine(root, "A", ".", "A.ap21")).Allowed);
        // Trace: root/A/../../B.ap21 resolves to B.ap21 in the temp folder, outside root, and the
        // message shows the resolved path.
        var escaped = With(Path.Combine(root, "A", "..", "..", "B.ap21"));
        Assert.Equal("allowed_project_roots", escaped.Rule);
        Assert.Equal("project", escaped.Argument);
        Assert.Contains(Path.Combine(t.Path, "B.ap21"), escaped.Message);
        // root+"2" shares root's text as a prefix but is a sibling folder, so the check compares
        // whole path segments.
        Assert.False(With(root + "2" + Path.DirectorySeparatorChar + "C.ap21").Allowed);
        // A relative path needs a base folder while roots are set, and is resolved against it.
        Assert.Contains("relative", With(Path.Combine("A", "A.ap21")).Message);
        Assert.True(With(Path.Combine("A", "A.ap21"), root).Allowed);
        Assert.False(With(Path.Combine("..", "B.ap21"), root).Allowed);
        // A path with the extended-length prefix is refused even though it names a file under
        // root.
        Assert.Equal("allowed_project_roots", With(@"\\?\" + Path.Combine(root, "A.ap21")).Rule);

        // A trailing separator on the child still counts as under root; the root's parent is not
        // under it.
        Assert.True(PolicyPaths.IsUnder(root, root + Path.DirectorySeparatorChar));
        Assert.False(PolicyPaths.IsUnder(t.Path, root));
    }

    [Fact]
    public void Output_paths_never_reach_a_policy_file()
    {
        using var t = new TempDir();
        // "{}" sets no rule, yet output paths are still checked against policy files.
        var p = Policy(t, "{}");
        var c = new PolicyCall { Tool = "export" };
        // A policy.json in a folder other than the workspace is refused too, and the machine file
        // is matched after ".." is resolved.
        c.OutputPaths.Add(new("out", Path.Combine(t.Path, "elsewhere", "policy.json")));
        Assert.Equal("protected_path", p.Check(c).Rule);
        var m = new PolicyCall { Tool = "export" };
        m.OutputPaths.Add(new("out", Path.Combine(t.Path, "x", "..", "machine.json")));
        Assert.Equal("protected_path", p.Check(m).Rule);
    }

    [Fact]
    public void Require_confirmation_names_the_glob_and_its_file()
    {
        using var t = new TempDir();
        var p = Policy(t, "{}", """{ "require_confirmation": ["hmi_import_*"] }""");
        // ConfirmationRule returns text that names the matching glob in quotes and the file that
        // set it, or null when no glob matches.
        var reason = p.ConfirmationRule("hmi_import_screens");
        Assert.Contains("'hmi_import_*'", reason);
        Assert.Contains(Path.Combine(t.Path, "ws", "policy.json"), reason);
        Assert.Null(p.ConfirmationRule("hmi_export"));
    }

    [Fact]
    public void The_hourly_quota_counts_project_writes_before_the_call()
    {
        using var t = new TempDir();
        var p = Policy(t, """{ "max_writes_per_hour": 2 }""");
        // Trace with a limit of 2: one prior write allows the call, two refuse it, so
        // WritesLastHour counts the writes made before this call. A call that doesn't write passes
        // at any count, and a limit of 0 refuses every write.
        Assert.True(p.Check(new PolicyCall { Tool = "build", WritesProject = true, WritesLastHour = 1 }).Allowed);
        var d = p.Check(new PolicyCall { Tool = "build", WritesProject = true, WritesLastHour = 2 });
        Assert.Equal("max_writes_per_hour", d.Rule);
        Assert.True(p.Check(new PolicyCall { Tool = "query", WritesLastHour = 5 }).Allowed);
        Assert.False(Policy(t, """{ "max_writes_per_hour": 0 }""").Check(Call("build", writes: true)).Allowed);
    }

    [Fact]
    public void The_machine_file_wins_each_value_it_sets()
    {
        using var t = new TempDir();
        // The machine's read_only false wins even though it equals the default. Its null
        // confirm_mode counts as unset, so the workspace's in_band applies.
        var p = Policy(t, """{ "read_only": false, "confirm_mode": null }""",
            """{ "read_only": true, "allow_scripts": "off", "confirm_mode": "in_band" }""");
        Assert.False(p.ReadOnly);
        Assert.Contains("machine policy", p.SourceFor("read_only"));
        Assert.Equal("off", p.AllowScripts);
        Assert.Contains("workspace policy", p.SourceFor("allow_scripts"));
        Assert.Equal("in_band", p.ConfirmMode);
        Assert.Equal("the built-in default", p.SourceFor("max_writes_per_hour"));
        // The write passes because read_only is false and no quota is set anywhere.
        Assert.True(p.Check(Call("build", writes: true)).Allowed);
    }

    /// <summary>
    /// Each case pairs the workspace file text with a fragment the error must contain; a duplicate
    /// key counts as invalid JSON.
    /// </summary>
    [Theory]
    [InlineData("{ \"read_only\": ", "not valid JSON")]
    [InlineData("[]", "one JSON object")]
    [InlineData("{ \"read_only\": \"yes\" }", "read_only")]
    [InlineData("{ \"readonly\": true }", "unknown field \"readonly\"")]
    [InlineData("{ \"confirm_mode\": \"ask\" }", "confirm_mode")]
    [InlineData("{ \"allow_scripts\": \"all\" }", "allow_scripts")]
    [InlineData("{ \"max_writes_per_hour\": -1 }", "max_writes_per_hour")]
    [InlineData("{ \"max_writes_per_hour\": 2.5 }", "max_writes_per_hour")]
    [InlineData("{ \"deny_tools\": \"build\" }", "deny_tools")]
    [InlineData("{ \"allowed_output_roots\": [\"exports\"] }", "not an absolute folder")]
    [InlineData("{ \"read_only\": true, \"read_only\": false }", "not valid JSON")]
    public void An_invalid_file_names_itself_and_the_fault_and_holds_back_writes(string text, string reason)
    {
        using var t = new TempDir();
        var path = Path.Combine(t.Path, "ws", "policy.json");
        var p = Policy(t, null, text);
        // Load throws, but the engine stores the same message in Error instead of throwing.
        var e = Assert.Throws<PolicyException>(() => PolicyFile.Load(path));
        Assert.Contains(path, e.Message);
        Assert.Contains(reason, e.Message);
        Assert.Equal(e.Message, p.Error);
        // While a file is invalid, writing calls are refused by policy_error and reads still pass.
        Assert.Equal("policy_error", p.Check(Call("build", writes: true)).Rule);
        Assert.True(p.Check(Call("query")).Allowed);
    }
}
