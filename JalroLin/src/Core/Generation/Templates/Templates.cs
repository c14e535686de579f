using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Generation.Templates
{
    /// <summary>
    /// One I/O point a template expects; the drafting step matches rows to these by TagSuffix, Role
    /// or a synonym, with direction and type checked.
    /// </summary>
    public sealed class TemplateSignal
    {
        public string Role;                 // manifest key, e.g. Run_Cmd
        /// <summary>
        /// A row matches only when 'I' here agrees with an input-area address; any other value
        /// pairs with output addresses.
        /// </summary>
        public char Dir;                    // 'I' | 'Q' — signal direction (io addresses must match)
        public string Type = "Bool";
        public string Param;                // FB parameter the signal binds to
        /// <summary>
        /// Each required role left unfilled costs one point in the drafting score.
        /// </summary>
        public bool Required = true;
        /// <summary>
        /// Compared case-insensitively against the part of a row name after its last separator.
        /// </summary>
        public string TagSuffix;            // PLC-tag name suffix, when it differs from the role
        public string Comment;
    }

    public sealed class TemplateParameter
    {
        public string Name, Type, Default, Unit, Comment;
    }

    public sealed class TemplateMember
    {
        public string Name, Type = "Bool", Param, Comment;
        public bool Pulse;
    }

    public sealed class TemplateAlarm
    {
        public string Id, Class = "Errors", Priority = "medium", Category = "process";
        public string Trigger, Cause, Consequence, Action, ResponseTime;
        public Dictionary<string, string> Text = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
