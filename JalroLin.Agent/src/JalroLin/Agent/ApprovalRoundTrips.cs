using System.Collections.Concurrent;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace JalroLin.Agent;

/// <summary>
/// The pending approvals of the MCP multi-round-trip flow: Issue hands out the opaque request
/// state sent with the elicitation form, Redeem takes it back once, on the repeated call with the
/// same tool and arguments. Kept in this process only; thread-safe.
/// </summary>
internal sealed class ApprovalRoundTrips
{
    private sealed record Pending(string Tool, JObject Args, string? Binding);

    private readonly ConcurrentDictionary<string, Pending> _pending = new(StringComparer.Ordinal);

    public string Issue(string tool, JObject args, string? binding)
    {
        var state = "rt-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _pending[state] = new Pending(tool, (JObject)args.DeepClone(), binding);
        return state;
    }

    /// <summary>Null when the state was issued for this tool and these arguments (and is then
    /// used up), else why not.</summary>
    public string? Redeem(string requestState, string tool, JObject args, out string? binding)
    {
        binding = null;
        // Removed before it is compared: a mismatching attempt uses it up too.
        if (!_pending.TryRemove(requestState, out var p)) return "unknown or already used request state";
        if (p.Tool != tool) return $"it was issued for {p.Tool}";
        if (!JToken.DeepEquals(p.Args, args)) return "the arguments changed";
        binding = p.Binding;
        return null;
    }
}
