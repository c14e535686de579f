using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace JalroLin.Agent.Logging;

/// <summary>
/// Removes secrets and personal data from text before it is written into a
/// <see cref="SupportBundle"/> (or anywhere else it must not leak). Pure: no I/O,
/// no environment access apart from the optional user/host names.
/// </summary>
internal sealed class Redactor
{
    public const string Mask = "[redacted]";

    /// <summary>JSON property names whose value is masked at any depth.</summary>
    public static readonly string[] SecretKeys =
    {
        "licenseKey", "license_key", "token", "httpToken", "bearer_token", "Authorization",
        "password", "secret", "apiKey", "api_key", "accessToken", "access_token",
        "refreshToken", "refresh_token", "privateKey", "private_key", "client_secret",
    };

    private readonly List<(Regex Re, string Replacement)> _rules = new();

    public Redactor(IEnumerable<string>? userNames = null, IEnumerable<string>? hostNames = null)
    {
        const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        // `"token": "abc…"` and friends. One match covers JSON property strings, which
        // is what the license, workspace and engine files all are.
        var keys = string.Join("|", SecretKeys.Select(Regex.Escape));
        // Rule order matters. This JSON rule runs first and leaves `"key": "[redacted]"`, which
        // the later rules skip through their (?!Mask) lookaheads. Escaped quotes inside the value
        // are consumed, so `"token":"a\"b"` is masked whole.
        _rules.Add((new Regex("(\"(?:" + keys + ")\"\\s*:\\s*)\"(?:[^\"\\\\]|\\\\.)*\"", Opt), "$1\"" + Mask + "\""));

        // "Authorization: Bearer <opaque>": the shape of the agent's bearer token
        // in any run log or captured command line.
        _rules.Add((new Regex("\\bBearer\\s+(?!" + Regex.Escape(Mask) + @")[A-Za-z0-9._~+/=-]+", Opt), "Bearer " + Mask));

        // Secret-shaped assignments anywhere: `httpToken=…`, `token: …`,
        // `password=…` — in free text, config text and command lines.
        _rules.Add((new Regex("(\\b(?:" + keys + @")\s*[=:]\s*)(?!" + Regex.Escape(Mask) + @")[^\s,;""']+", Opt), "$1" + Mask));

        // TORVENEX licence/update tokens, legacy JalroLin tokens, TORVENEX licence keys.
        _rules.Add((new Regex(@"\btt_[A-Za-z0-9_-]{8,}", Opt), "tt_" + Mask));
        // Both dot-separated segments are required, so a bare "TT1." prefix is left alone.
        _rules.Add((new Regex(@"\bTT1\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+", Opt), "TT1." + Mask));
        // Needs at least two groups of three or more characters, for example TT-ABC-123.
        // IgnoreCase also lets lowercase keys match.
        _rules.Add((new Regex(@"\bTT-[A-Z0-9]{3,}(?:-[A-Z0-9]{3,})+\b", Opt), "TT-" + Mask));

        // E-mail addresses.
        _rules.Add((new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}", Opt), "[email]"));

        // User folders carry the OS account name.
        _rules.Add((new Regex(@"([A-Za-z]:(?:\\\\|\\|/)(?:Users|Documents and Settings)(?:\\\\|\\|/))[^\\/""'\s:*?<>|]+", Opt), "$1<user>"));
        // A Unix home path counts only after a start of line, whitespace, quote or one of `=(:,[`,
        // so something like "/api/home/x" inside a URL is not rewritten.
        _rules.Add((new Regex(@"((?:^|[\s""'=(:,\[])/(?:home|Users))/[^/""'\s]+", Opt), "$1/<user>"));

        // Names come longest first, so a longer name is replaced before a shorter one that could
        // split it into fragments.
        foreach (var name in Names(userNames))
        {
            _rules.Add((Word(name), "<user>"));
        }

        foreach (var name in Names(hostNames))
        {
            _rules.Add((Word(name), "<host>"));
        }
    }

    /// <summary>The current machine's OS user and host name: the only identity this tool can know.</summary>
    public static Redactor ForThisMachine() => new(new[] { Environment.UserName }, new[] { Environment.MachineName });

    /// <summary>
    /// Distinct names, longest first, and never so short that masking them would
    /// destroy ordinary words or code identifiers.
    /// </summary>
    private static IEnumerable<string> Names(IEnumerable<string>? names) =>
        (names ?? Enumerable.Empty<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n) && n.Trim().Length >= 3)
            .Select(n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(n => n.Length);

    /// <summary>
    /// The boundaries are letters and digits only, so "bob" is masked in "bob_x" or "bob.log" but
    /// not inside "bobby".
    /// </summary>
    private static Regex Word(string literal) =>
        new(@"(?<![A-Za-z0-9])" + Regex.Escape(literal) + @"(?![A-Za-z0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Redact free text (log lines, command lines, JSON dumps).</summary>
    [return: NotNullIfNotNull(nameof(s))]
    public string? Text(string? s)
    {
        // Null and empty strings come back unchanged. The attribute promises a non-null result for
        // non-null input.
        if (string.IsNullOrEmpty(s))
        {
            return s;
        }

        foreach (var (re, repl) in _rules)
        {
            // Each rule runs on the output of the one before, so a later rule sees masks and
            // placeholders that earlier rules inserted.
            s = re.Replace(s, repl);
        }

        return s;
    }

    /// <summary>
    /// Structural redaction: known-secret keys are masked unless null,
    /// other values recurse, and strings are run through <see cref="Text"/>.
    /// </summary>
    public JToken? Json(JToken? t)
    {
        switch (t)
        {
            case JObject o:
                var copy = new JObject();
                foreach (var p in o.Properties())
                {
                    // Key matching here ignores case, like the text rules. A null secret stays
                    // null so the bundle still shows that the value was never set.
                    var secret = SecretKeys.Any(k => string.Equals(k, p.Name, StringComparison.OrdinalIgnoreCase));
                    // Property names are redacted too, because a key can itself be a user or host
                    // name. If two names redact to the same text, the later one overwrites the
                    // earlier.
                    copy[Text(p.Name)] = secret && p.Value.Type != JTokenType.Null
                        ? Mask
                        : Json(p.Value);
                }

                return copy;
            case JArray a:
                return new JArray(a.Select(Json));
            case JValue v when v.Type == JTokenType.String:
                // Only string values are rewritten. Numbers, booleans and nulls are cloned
                // unchanged.
                return new JValue(Text((string)v!));
            default:
                // Every branch builds new tokens, so the caller's tree is never modified.
                return t?.DeepClone();
        }
    }
}
