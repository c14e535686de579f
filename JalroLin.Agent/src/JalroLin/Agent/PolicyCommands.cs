/*
 * Runs the two policy subcommands, choosing between them by the first positional word. Show
 * resolves a folder to a workspace root, either the project's implicit workspace or the nearest
 * workspace at or above the named or current folder. It asks PolicyEngine for the effective policy
 * and prints it as text, or as JSON with the source of each single field and each file's list
 * rules. Init renders the template first and picks the machine path or the workspace's
 * policy.json. It then checks elevation and an existing file, keeps a timestamped backup when
 * forcing, and writes atomically.
 */
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Policy;
using JalroLin.Core.Workspace;
using Torvenex;

namespace JalroLin.Agent;

/// <summary>
/// 'torvenex-agent policy show|init': prints the effective policy (machine over workspace) with
/// the file behind every value, and writes the commented example policy.json.
/// Exit 0 ok, 1 nothing written, 2 a policy file is invalid, 64 usage (as ArgumentException).
/// </summary>
internal static class PolicyCommands
{
    internal static readonly string Usage =
        "policy show [--workspace <dir> | --project <file.apXX>] [--json] | " +
        "policy init [--workspace <dir> | --machine] [--allow-online] [--confirm-mode " +
        string.Join("|", PolicyFile.ConfirmModes) + "] [--force]";

    /// <summary>
    /// The scalar keys whose source file is reported under "sources" in the JSON. The list rules
    /// are not reported per field; AddLists places them under their own file.
    /// </summary>
    private static readonly string[] SingleFields =
        { "read_only", "allow_online", "allow_scripts", "max_writes_per_hour", "confirm_mode" };

    internal static int Run(VerbArgs a, TextWriter o)
    {
        // A bare 'policy' means show; any word other than show or init is a usage error.
        switch (a.Positional.FirstOrDefault() ?? "show")
        {
            case "show": return Show(a, o);
            case "init": return Init(a, o);
            default: throw new ArgumentException("usage: torvenex-agent " + Usage);
        }
    }

    private static int Show(VerbArgs a, TextWriter o)
    {
        string workspace = a.GetString("workspace", null), project = a.GetString("project", null);
        if (workspace != null && project != null)
            throw new ArgumentException("policy show takes --workspace or --project, not both");
        // --project reads the project's implicit workspace, as the MCP servers and 'journal' do.
        string root = project != null ? ProjectWorkspace.ImplicitFolderFor(project)
            : WorkspaceRoot(workspace ?? Directory.GetCurrentDirectory(), workspace != null);
        // root is null when no --project or --workspace is given and the current folder lies in no
        // workspace; it is passed to Current unchanged.
        EffectivePolicy policy = new PolicyEngine().Current(root);

        if (!a.HasFlag("json"))
            o.Write(policy.Describe());
        else
        {
            JObject j = policy.ToJson();
            // Sources and lists are added only when the policy loaded cleanly. With an error, the
            // JSON is just what ToJson gives, and the exit code is 2.
            if (policy.Error == null)
            {
                var sources = new JObject();
                foreach (string field in SingleFields) sources[field] = policy.SourceFor(field);
                j["sources"] = sources;
                // The list rules stand under the file that sets them.
                AddLists((JObject)j["machine"], policy.Machine);
                AddLists((JObject)j["workspace"], policy.Workspace);
            }
            o.WriteLine(j.ToString(Formatting.Indented));
        }
        return policy.Error == null ? 0 : 2;
    }

    private static void AddLists(JObject into, PolicyFile f)
    {
        // A layer with no file object, or a list the file leaves unset, adds no key, so an absent
        // key differs from an empty array.
        if (f == null) return;
        foreach (var (key, list) in new[] {
            ("deny_tools", f.DenyTools), ("allow_tools", f.AllowTools), ("require_confirmation", f.RequireConfirmation),
            ("allowed_project_roots", f.AllowedProjectRoots), ("allowed_output_roots", f.AllowedOutputRoots) })
            if (list != null) into[key] = new JArray(list.ToArray());
    }

    /// <summary>The workspace a folder belongs to (the nearest jalrolin.workspace.json at or above
    /// it), else the folder itself when it was named, else none.</summary>
    private static string? WorkspaceRoot(string dir, bool named)
    {
        ProjectWorkspace? ws = null;
        try { ws = ProjectWorkspace.Discover(dir); }
        catch (InvalidDataException) { /* a broken workspace file counts as none */ }
        // For example, for an unworkspaced folder, --workspace gives that folder's full path,
        // while the current folder gives null. Show passes that null on; Init turns it into a
        // usage error.
        return ws?.Root ?? (named ? Path.GetFullPath(dir) : null);
    }

    private static int Init(VerbArgs a, TextWriter o)
    {
        bool machine = a.HasFlag("machine");
        string workspace = a.GetString("workspace", null);
        if (machine && workspace != null)
            throw new ArgumentException("policy init takes --workspace or --machine, not both");
        // Render checks --confirm-mode before anything is touched.
        string text = PolicyTemplate.Render(new PolicyTemplate.Options
        {
            Machine = machine, AllowOnline = a.HasFlag("allow-online"), ConfirmMode = a.GetString("confirm-mode", null),
        });

        string path;
        if (machine) path = new PolicyEngine().MachinePath;
        else
        {
            string root = WorkspaceRoot(workspace ?? Directory.GetCurrentDirectory(), workspace != null)
                ?? throw new ArgumentException("policy init: the current folder is in no workspace; pass --workspace <dir> or --machine");
            path = Path.Combine(root, "policy.json");
        }
        // The built-in machine location is an administrator's file; an override (JALROLIN_POLICY) is not.
        bool adminFolder = machine && PolicyPaths.IsWindows && path == PolicyEngine.OsMachinePath();
        // adminFolder is true only for --machine on Windows at the built-in location. An
        // overridden machine path skips both this elevation check and the folder restriction
        // below.
        if (adminFolder && !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
        {
            o.WriteLine("Nothing written: the machine policy " + path + " needs an elevated prompt (Run as administrator).");
            return 1;
        }

        // This check comes after the elevation check, so an unelevated user gets the elevation
        // message even when the file already exists.
        if (File.Exists(path) && !a.HasFlag("force"))
        {
            o.WriteLine("Nothing written: " + path + " exists. 'torvenex-agent policy show' prints what it sets; " +
                "--force replaces it and keeps a timestamped copy.");
            return 1;
        }
        try
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
            Directory.CreateDirectory(dir);
            // The folder is restricted before the file is written. Its rules carry container and
            // object inheritance, so the new policy file picks them up.
            if (adminFolder) RestrictToAdministrators(dir);
            if (File.Exists(path))
            {
                // The backup name is the path plus local time in yyyyMMdd-HHmmss plus ".bak";
                // File.Copy here does not overwrite.
                string copy = path + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".bak";
                File.Copy(path, copy);
                o.WriteLine("Kept the old file as " + copy);
            }
            AtomicFile.WriteAllText(path, text);
        }
        catch (UnauthorizedAccessException e)
        {
            // Only access denials become "nothing written" with exit 1; other I/O failures
            // propagate to the caller.
            o.WriteLine("Nothing written: " + e.Message + (machine ? " The machine policy needs an administrator (root)." : ""));
            return 1;
        }
        o.WriteLine("Wrote the " + (machine ? "machine" : "workspace") + " policy " + path + ".");
        o.WriteLine("Keys starting with '_' are examples: remove the '_' to switch one on. 'torvenex-agent policy show" +
            (machine ? "" : " --workspace " + Path.GetDirectoryName(path)) + "' prints what applies.");
        return 0;
    }

    /// <summary>Windows: administrators and SYSTEM may change the machine policy's folder; users
    /// (and so the assistant) may only read it.</summary>
    private static void RestrictToAdministrators(string dir)
    {
        var security = new DirectorySecurity();
        // Protecting the rules with preserveInheritance false drops everything inherited from the
        // parent, so only the three rules added next apply.
        security.SetAccessRuleProtection(true, false);
        const InheritanceFlags all = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        foreach (var (sid, rights) in new[] {
            (WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl),
            (WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl),
            (WellKnownSidType.BuiltinUsersSid, FileSystemRights.ReadAndExecute) })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), rights, all,
                PropagationFlags.None, AccessControlType.Allow));
        // This replaces the folder's access rules with exactly the ones built above.
        new DirectoryInfo(dir).SetAccessControl(security);
    }
}
