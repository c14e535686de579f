using System.Collections.Generic;

namespace JalroLin.Core.Policy
{
    /// <summary>The facts one tool call is judged on.</summary>
    public sealed class PolicyCall
    {
        public string Tool;
        public bool WritesProject;
        /// <summary>"read" or "write" for a script call, null otherwise.</summary>
        public string ScriptLevel;
        public bool GoesOnline;
        public int WritesLastHour;
        /// <summary>The folder relative paths are resolved against, or null.</summary>
        public string BaseFolder;
        public List<KeyValuePair<string, string>> ProjectPaths { get; } = new List<KeyValuePair<string, string>>();
        public List<KeyValuePair<string, string>> OutputPaths { get; } = new List<KeyValuePair<string, string>>();
    }

    /// <summary>The policy's answer to a call: allowed, or refused by a named rule of a named file.</summary>
    public sealed class PolicyDecision
    {
        public bool Allowed { get; private set; }
        public string Message { get; private set; }
        public string Rule { get; private set; }
        public string Source { get; private set; }
        /// <summary>The argument the refusal is about, or null.</summary>
        public string Argument { get; private set; }

        public static readonly PolicyDecision Allow = new PolicyDecision { Allowed = true };

        public static PolicyDecision Deny(string tool, string rule, string source, string reason, string argument = null)
        {
            return new PolicyDecision
            {
                Allowed = false, Rule = rule, Source = source, Argument = argument,
                Message = "The policy refuses '" + tool + "': " + reason + " (rule " + rule + ", set in " + source + ").",
            };
        }
    }
}
