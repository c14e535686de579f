using System.Security.Cryptography;
using System.Text;

namespace JalroLin.Services;

/// <summary>
/// Server-issued, single-use confirmation tokens for destructive actions. The agent issues
/// a token bound to the action + arguments; the gated action only runs when the exact token
/// is presented before it expires.
/// </summary>
public static class ConfirmGate
{
    // Per-process random secret.
    private static readonly byte[] Secret = Guid.NewGuid().ToByteArray();

    /// <summary>
    /// Maps each issued token to its UTC expiry; entries leave only when redeemed, and reissuing
    /// the same action and arguments yields the same token and just resets its expiry.
    /// </summary>
    private static readonly Dictionary<string, DateTime> Issued = new();

    /// <summary>Issues a short-lived token for an exact action + canonical argument string.</summary>
    public static string Issue(string action, string canonicalArgs, DateTime? now = null)
    {
        var token = Token(action, canonicalArgs);
        lock (Issued)
        {
            // Tokens live ten minutes from now; the optional clock lets callers pin time, and an
            // expiry is checked with a strict less-than, so it is still valid at exactly that
            // instant.
            Issued[token] = (now ?? DateTime.UtcNow).AddMinutes(10);
        }
        return token;
    }

    /// <summary>True (and consumes the token) when <paramref name="token"/> matches a live grant.</summary>
    public static bool Redeem(string action, string canonicalArgs, string token, DateTime? now = null)
    {
        if (string.IsNullOrWhiteSpace(token))
            return false;
        var expected = Token(action, canonicalArgs);
        lock (Issued)
        {
            // The token is recomputed from the action and arguments rather than looked up alone,
            // so a token issued for different arguments never redeems here; case and surrounding
            // whitespace are ignored.
            if (!string.Equals(expected, token.Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
            if (!Issued.TryGetValue(expected, out var expires) || expires < (now ?? DateTime.UtcNow))
                return false;
            Issued.Remove(expected); // single-use
            return true;
        }
    }

    private static string Token(string action, string args)
    {
        using var h = new HMACSHA256(Secret);
        var bytes = h.ComputeHash(Encoding.UTF8.GetBytes(action + "\n" + args));
        // Keeps only the first 10 hex characters of the HMAC, i.e. 40 bits, after the "CONFIRM-"
        // prefix; the secret is per process, so tokens die with a restart.
        return "CONFIRM-" + BitConverter.ToString(bytes).Replace("-", "")[..10];
    }
}
