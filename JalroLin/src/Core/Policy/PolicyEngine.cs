using System;
using System.Collections.Generic;
using System.IO;

namespace JalroLin.Core.Policy
{
    /// <summary>
    /// Reads the machine policy and the workspace policy. The result is cached against the
    /// file's length and last-write time, so a file is parsed again only when it changed.
    /// </summary>
    public sealed class PolicyEngine
    {
        /// <summary>An environment override checked on every call, so a test and the servers
        /// agree on where the machine policy lives. Honoured only when no policy file exists at
        /// the built-in path — anyone who can set the environment cannot open a door a policy closed.</summary>
        public const string PathVariable = "JALROLIN_POLICY";

        private readonly string _fixedMachinePath;
        internal static string OsMachinePathOverride;

        public string MachinePath => _fixedMachinePath ?? DefaultMachinePath();

        private readonly object _lock = new object();
        private readonly Dictionary<string, (DateTime T, long L, PolicyFile F, string Error)> _cache
            = new Dictionary<string, (DateTime, long, PolicyFile, string)>(StringComparer.Ordinal);

        /// <summary>Test seam: an explicit machine policy path overrides both the environment
        /// variable and the built-in locations.</summary>
        public PolicyEngine(string machinePath = null) => _fixedMachinePath = machinePath;

        /// <summary>The machine policy's built-in location.</summary>
        public static string OsMachinePath()
        {
            var overridePath = OsMachinePathOverride;
            if (overridePath != null)
                return overridePath;
            if (!PolicyPaths.IsWindows)
                return "/etc/jalrolin/policy.json";
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "JalroLin", "policy.json");
        }

        /// <summary>The built-in location, overridden by the environment variable only when no file
        /// is there — the door may close under a policy, not open out from under one.</summary>
        public static string DefaultMachinePath()
        {
            var builtIn = OsMachinePath();
            var fromEnv = Environment.GetEnvironmentVariable(PathVariable);
            // The environment variable is used only when the built-in file is absent, so it can
            // add a policy but never replace one an administrator installed.
            if (!string.IsNullOrWhiteSpace(fromEnv) && !File.Exists(builtIn))
                return fromEnv;
            return builtIn;
        }

        /// <summary>Both files, resolved and cached. The workspace policy is
        /// <c>policy.json</c> in <paramref name="workspaceRoot"/>.</summary>
        public EffectivePolicy Current(string workspaceRoot)
        {
            var machine = MachinePath;
            var workspace = string.IsNullOrEmpty(workspaceRoot) ? null
                : Path.Combine(workspaceRoot, "policy.json");

            var machineFile = Read(machine, out var machineError);
            string workspaceError = null;
            var workspaceFile = workspace == null ? null : Read(workspace, out workspaceError);
            // The machine file's error is reported ahead of the workspace file's; only one error
            // is kept.
            var error = machineError ?? workspaceError;
            return new EffectivePolicy(machineFile, workspaceFile, machine, workspace, error,
                machineError != null ? machine : workspaceError != null ? workspace : null);
        }

        private PolicyFile Read(string path, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(path))
                return null;
            FileInfo info;
            try
            {
                info = new FileInfo(path);
                // A missing file is not an error; that layer simply sets nothing.
                if (!info.Exists)
                    return null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                || e is ArgumentException || e is NotSupportedException)
            {
                error = "policy file " + path + " cannot be read: " + e.Message;
                return null;
            }

            lock (_lock)
            {
                // The cache key is the path string as given, and a hit needs both the write time
                // and the length to match; a change that keeps both is not seen.
                if (_cache.TryGetValue(path, out var cached) && cached.T == info.LastWriteTimeUtc && cached.L == info.Length)
                {
                    error = cached.Error;
                    return cached.F;
                }
                PolicyFile parsed = null;
                try { parsed = PolicyFile.Load(path); }
                catch (PolicyException e) { error = e.Message; }
                _cache[path] = (info.LastWriteTimeUtc, info.Length, parsed, error);
                return parsed;
            }
        }
    }
}
