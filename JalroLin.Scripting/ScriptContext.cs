using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using Siemens.Engineering;

namespace JalroLin.Scripting
{
    /// <summary>
    /// What a script's Run(ScriptContext ctx) receives: the open portal and project, its
    /// arguments, the mode it runs in and a log. The host reads the log lines back into the result.
    /// </summary>
    public sealed class ScriptContext
    {
        readonly List<string> _lines = new List<string>();
        readonly Action<string> _log;

        public ScriptContext(TiaPortal portal, Project project, JObject args, ScriptMode mode,
                             Action<string> log, CancellationToken cancellation, string projectPath, string tiaVersion)
        {
            Portal = portal;
            Project = project;
            Args = args ?? new JObject();
            Mode = mode;
            _log = log;
            Cancellation = cancellation;
            ProjectPath = projectPath;
            TiaVersion = tiaVersion;
        }

        public TiaPortal Portal { get; }
        public Project Project { get; }
        public JObject Args { get; }
        public ScriptMode Mode { get; }
        /// <summary>Set when the run is cancelled or times out; a long script checks it.</summary>
        public CancellationToken Cancellation { get; }
        public string ProjectPath { get; }
        public string TiaVersion { get; }

        /// <summary>The lines logged so far.</summary>
        public IEnumerable<string> Lines
        {
            get { lock (_lines) return _lines.ToArray(); }
        }

        public void Log(string line)
        {
            lock (_lines) _lines.Add(line ?? "");
            _log?.Invoke(line ?? "");
        }

        /// <summary>The argument, or null when it was not given.</summary>
        public JToken Arg(string name) => Args[name];

        /// <summary>The argument; a missing one stops the script with its name.</summary>
        public JToken Require(string name)
        {
            var value = Args[name];
            if (value == null || value.Type == JTokenType.Null)
                throw new ArgumentException("the script needs the argument '" + name + "'.");
            return value;
        }

        /// <summary>Called before the first change: a read run stops here, before anything is changed.</summary>
        public void RequireWrite(string what)
        {
            if (Mode != ScriptMode.Write)
                throw new InvalidOperationException("this is a read run: '" + what + "' needs mode=write.");
        }
    }
}
