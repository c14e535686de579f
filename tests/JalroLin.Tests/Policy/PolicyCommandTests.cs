/*
 * Runs the policy command verbs in-process against a temp folder, with the machine policy path and
 * the approvals folder redirected through environment variables that the constructor sets and
 * Dispose restores. Each test captures the verb's exit code and text output through the Run
 * helper, then checks the files written or the parsed JSON. The approval test drives the store
 * directly instead of going through a verb.
 */
using System.IO;
using System.Linq;
using JalroLin.Agent;
using JalroLin.Core.Policy;
using Newtonsoft.Json.Linq;
using Torvenex;

namespace JalroLin.Tests.Policy;

/// <summary>'torvenex-agent policy init|show' through PolicyCommands.Run, and the approval store
/// that 'approve --list' reads, with the machine policy and the approvals in temp folders.</summary>
[Collection("Process")]
public sealed class PolicyCommandTests : IDisposable
{
    readonly TempDir _t = new TempDir();
    readonly string _machine;
    /// <summary>
    /// The prior values are read when the fields initialise, before the constructor overwrites
    /// them, so Dispose can put back exactly what the process had, null included.
    /// </summary>
    readonly string _oldPolicy = Environment.GetEnvironmentVariable(PolicyEngine.PathVariable);
    readonly string _oldApprovals = Environment.GetEnvironmentVariable(ApprovalStore.DirVariable);

    public PolicyCommandTests()
    {
        // Only the path is set here; the first test writes the machine file itself after 'init
        // --machine'.
        _machine = Path.Combine(_t.Path, "machine", "policy.json");
        Environment.SetEnvironmentVariable(PolicyEngine.PathVariable, _machine);
        Environment.SetEnvironmentVariable(ApprovalStore.DirVariable, Path.Combine(_t.Path, "approvals"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(PolicyEngine.PathVariable, _oldPolicy);
        Environment.SetEnvironmentVariable(ApprovalStore.DirVariable, _oldApprovals);
        _t.Dispose();
    }

    static (int Code, string Out) Run(params string[] argv)
    {
        // Output goes to a StringWriter so the assertions can search the text the verb printed.
        var o = new StringWriter();
        int code = PolicyCommands.Run(VerbArgs.Parse(argv, 0), o);
        return (code, o.ToString());
    }

    [Fact]
    public void Init_then_show_prints_each_value_with_its_file()
    {
        var ws = Path.Combine(_t.Path, "ws");
        var file = Path.Combine(ws, "policy.json");
        Assert.Equal(0, Run("init", "--workspace", ws, "--allow-online", "--confirm-mode", "out_of_band").Code);
        // The generated file holds the key exactly as "_read_only": true, so a change to how init
        // formats it breaks this check.
        Assert.Contains("\"_read_only\": true", File.ReadAllText(file));
        Assert.Equal(0, Run("init", "--machine").Code);
        // Overwriting the machine file sets allow_online to false, which must then beat the
        // workspace's --allow-online in the show output.
        File.WriteAllText(_machine, """{ "allow_online": false, "deny_tools": ["plc_*"] }""");

        var show = Run("show", "--workspace", ws);
        Assert.Equal(0, show.Code);
        // Show pads each key to a fixed column and names the file that supplied the winning value.
        // The "_read_only" key in the workspace file does not count as read_only, so that value
        // falls through to the default.
        Assert.Contains("allow_online         false (machine policy " + _machine + ")", show.Out);
        Assert.Contains("confirm_mode         out_of_band (workspace policy " + file + ")", show.Out);
        Assert.Contains("read_only            false (the built-in default)", show.Out);
        var json = JObject.Parse(Run("show", "--workspace", ws, "--json").Out);
        Assert.Equal("workspace policy " + file, (string)json["sources"]["confirm_mode"]);
        Assert.Equal("plc_*", (string)json["machine"]["deny_tools"][0]);

        // An existing file is replaced only with --force, which keeps a copy.
        var first = Run("init", "--workspace", ws);
        // A second init without --force exits 1 and leaves the existing content untouched.
        Assert.Equal(1, first.Code);
        Assert.Contains("\"confirm_mode\": \"out_of_band\"", File.ReadAllText(file));
        Assert.Equal(0, Run("init", "--workspace", ws, "--force").Code);
        Assert.DoesNotContain("\"confirm_mode\": \"out_of_band\"", File.ReadAllText(file));
        // The kept copy is named policy.json, then a middle part, then .bak, and exactly one such
        // file must exist.
        var copy = Assert.Single(Directory.GetFiles(ws, "policy.json.*.bak"));
        Assert.Contains("\"confirm_mode\": \"out_of_band\"", File.ReadAllText(copy));

        // A confirm mode outside the accepted set, and --workspace combined with --machine, throw
        // out of Run instead of returning an exit code.
        Assert.Throws<ArgumentException>(() => Run("init", "--workspace", ws, "--confirm-mode", "ask"));
        Assert.Throws<ArgumentException>(() => Run("init", "--workspace", ws, "--machine"));
    }

    [Fact]
    public void Show_exits_2_with_the_reason_for_a_broken_file()
    {
        // FullName gives the same path text that show prints in its message.
        var ws = Directory.CreateDirectory(Path.Combine(_t.Path, "ws")).FullName;
        File.WriteAllText(Path.Combine(ws, "policy.json"), """{ "read_only": "yes" }""");
        var show = Run("show", "--workspace", ws);
        Assert.Equal(2, show.Code);
        // Exit 2 marks an invalid file, apart from the exit 1 of a refused init. Text mode prints
        // ERROR with the path and the field's rule, and JSON mode carries the reason under
        // "error".
        Assert.Contains("ERROR: policy file " + Path.Combine(ws, "policy.json") + " is invalid: \"read_only\" must be true or false", show.Out);
        var json = Run("show", "--workspace", ws, "--json");
        Assert.Equal(2, json.Code);
        Assert.Contains("read_only", (string)JObject.Parse(json.Out)["error"]);
    }

    [Fact]
    public void The_approval_store_lists_a_pending_request_until_it_is_answered()
    {
        var store = new ApprovalStore();
        // A fresh store takes its folder from the variable the constructor set.
        Assert.Equal(Path.Combine(_t.Path, "approvals"), store.Dir);
        var r = store.Create("plc_download", ApprovalStore.Hash("plc_download", "{}"), "downloads to PLC_1", "plan");
        // Pending means DecisionFor returns null. A second store instance sees the request the
        // first one created.
        var pending = new ApprovalStore().All().Where(x => store.DecisionFor(x) == null).ToList();
        Assert.Equal(r.Id, Assert.Single(pending).Id);
        Assert.Equal("downloads to PLC_1", pending[0].Reason);

        // A denial counts as an answer just as an approval does, so nothing stays pending.
        store.Decide(r.Id, approve: false, "me", "host");
        Assert.DoesNotContain(store.All(), x => store.DecisionFor(x) == null);
        // Moving the store's clock forward by Lifetime empties All, so expired requests drop out
        // whether answered or not.
        store.UtcNow = () => DateTime.UtcNow + ApprovalStore.Lifetime;
        Assert.Empty(store.All());
    }
}
