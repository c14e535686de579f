using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalroLin.Scripting
{
    /// <summary>
    /// One saved extension: its extension.json, where it was loaded from and its code. A "script"
    /// extension is C# that runs live against a project (extension_run); a "cache" extension is
    /// JavaScript over the scanned cache (cache_query).
    /// </summary>
    public sealed class ExtensionManifest
    {
        /// <summary>Lower-case id, also the folder name.</summary>
        public static readonly Regex IdPattern = new Regex("^[a-z][a-z0-9_]{2,63}$");

        public static readonly string[] Kinds = { "script", "cache" };

        public string Id, Title, Description, Category;
        public string Kind = "script";
        public string Mode = "read";
        public string Status = "unverified";
        public string MinTia;
        /// <summary>JSON Schema (type object) of the arguments.</summary>
        public JObject Parameters;
        public List<string> Tags = new List<string>();
        public JObject Provenance;

        /// <summary>builtin, user or workspace; set when loaded.</summary>
        public string Origin;
        /// <summary>The folder it was loaded from; null for a built-in.</summary>
        public string Folder;
        public string Code;

        public bool IsCache => Kind == "cache";
        public bool IsWrite => Mode == "write";
        public string CodeFile => IsCache ? "query.js" : "script.cs";

        /// <summary>Everything wrong with the manifest; empty when it can be saved and run.</summary>
        public IList<string> Validate()
        {
            var problems = new List<string>();
            if (Id == null || !IdPattern.IsMatch(Id))
                problems.Add($"id '{Id}' must match {IdPattern} (lower case, digits, _; 3 to 64 characters)");
            if (string.IsNullOrWhiteSpace(Title)) problems.Add("title is required");
            if (string.IsNullOrWhiteSpace(Description) || Description.Trim().Length < 20)
                problems.Add("description must say what it does in 20 characters or more");
            if (Array.IndexOf(Kinds, Kind) < 0) problems.Add("kind must be one of " + string.Join(", ", Kinds));
            if (Mode != "read" && Mode != "write") problems.Add("mode must be read or write");
            if (IsCache && IsWrite) problems.Add("a cache extension is read-only");
            if (Parameters != null && (string)Parameters["type"] != "object") problems.Add("parameters must be a JSON Schema of type object");
            if (MinTia != null && !Regex.IsMatch(MinTia, "^V(1[5-9]|2[0-9])$")) problems.Add("min_tia must look like V19");
            return problems;
        }

        /// <summary>The extension.json text.</summary>
        public string ToJson()
        {
            var j = new JObject
            {
                ["id"] = Id, ["title"] = Title, ["description"] = Description, ["category"] = Category,
                ["kind"] = Kind, ["mode"] = Mode, ["status"] = Status, ["min_tia"] = MinTia,
                ["parameters"] = Parameters, ["tags"] = new JArray(Tags.ToArray()), ["provenance"] = Provenance,
            };
            foreach (var empty in j.Properties().Where(p => p.Value.Type == JTokenType.Null).ToList()) empty.Remove();
            return j.ToString(Formatting.Indented);
        }

        /// <summary>Reads extension.json; the code and origin are the caller's to fill.</summary>
        public static ExtensionManifest Parse(string json)
        {
            var j = JObject.Parse(json);
            return new ExtensionManifest
            {
                Id = (string)j["id"], Title = (string)j["title"], Description = (string)j["description"],
                Category = (string)j["category"], Kind = (string)j["kind"] ?? "script", Mode = (string)j["mode"] ?? "read",
                Status = (string)j["status"] ?? "unverified", MinTia = (string)j["min_tia"],
                Parameters = j["parameters"] as JObject,
                Tags = (j["tags"] as JArray)?.Select(t => (string)t).ToList() ?? new List<string>(),
                Provenance = j["provenance"] as JObject,
            };
        }
    }
}
