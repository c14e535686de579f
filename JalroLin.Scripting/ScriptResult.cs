using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalroLin.Scripting
{
    /// <summary>What one script run produced: the result file `torvenex script` writes
    /// (jalrolin.script-result/1) and the MCP server reads back.</summary>
    public sealed class ScriptResult
    {
        /// <summary>The format tag a reader checks before trusting the rest.</summary>
        [JsonProperty("format")]
        public string Format = "jalrolin.script-result/1";

        [JsonProperty("mode")]
        public string Mode;

        [JsonProperty("assembly_sha256")]
        public string AssemblySha256;

        [JsonProperty("ok")]
        public bool Ok;

        /// <summary>What Run returned, as JSON.</summary>
        [JsonProperty("value")]
        public JToken Value;

        [JsonProperty("error")]
        public string Error;

        [JsonProperty("error_type")]
        public string ErrorType;

        [JsonProperty("seconds")]
        public double Seconds;

        [JsonProperty("log")]
        public List<string> Log = new List<string>();

        /// <summary>The run was inside an Openness transaction.</summary>
        [JsonProperty("transaction")]
        public bool Transaction;

        /// <summary>The transaction was committed and the project saved.</summary>
        [JsonProperty("committed")]
        public bool Committed;
    }
}
