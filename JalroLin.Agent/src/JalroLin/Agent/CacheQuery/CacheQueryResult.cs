/*
 * Holds the outcome of one cache query in public fields and turns it into a JSON object with
 * lower-case keys.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalroLin.Agent.CacheQuery;

/// <summary>Outcome of one <c>cache_query</c> run.</summary>
internal sealed class CacheQueryResult
{
    public bool Ok;
    public JToken Value;
    public List<string> Log = new();
    public string Error;
    public double Seconds;

    /// <summary>
    /// Log entries become a JArray of strings, and Seconds is rounded to three decimals, so 1.23456
    /// becomes 1.235.
    /// </summary>
    public JObject ToJson() => new()
    {
        ["ok"] = Ok,
        ["value"] = Value,
        ["log"] = new JArray(Log.Cast<object>().ToArray()),
        ["error"] = Error,
        ["seconds"] = Math.Round(Seconds, 3),
    };
}
