// STAND-IN of the vendor's licence and update API. The real one is a sign-in service and is not
// rebuilt here. This one lets torvenex-agent's licence and update commands run against this machine:
//   - every licence call (POST /api/license/activate, trial, refresh, deactivate) is REFUSED with
//     HTTP 403 and a JSON reason {"error": "..."}, the way the client expects a licence server to
//     refuse; it never issues, renews or releases a licence;
//   - GET /api/releases/latest?channel=stable|beta answers with the newest release of that channel
//     from the releases file (a JSON array of {version, channel, publishedAt, url, sha256, notesUrl,
//     minSupported}), read on every request.
// Usage: dotnet run --project stubs/LicenseServer -- <port> <releases.json>
//        then JALROLIN_LICENSE_SERVER=http://127.0.0.1:<port>
using System.Text.Json.Nodes;

if (args.Length != 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: license-server-standin <port> <releases.json>");
    return 64;
}
var releasesFile = Path.GetFullPath(args[1]);
if (!File.Exists(releasesFile))
{
    Console.Error.WriteLine("releases file not found: " + releasesFile);
    return 64;
}

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

const string Refusal = "Refused by the local stand-in of the licence server: it knows no licence key and issues no licence.";
foreach (var call in new[] { "activate", "trial", "refresh", "deactivate" })
    app.MapPost("/api/license/" + call, () => Results.Json(new { error = Refusal }, statusCode: 403));

app.MapGet("/api/releases/latest", (string? channel) =>
{
    channel = string.IsNullOrWhiteSpace(channel) ? "stable" : channel.Trim();
    var releases = JsonNode.Parse(File.ReadAllText(releasesFile)) as JsonArray ?? new JsonArray();
    JsonNode? newest = null;
    foreach (var release in releases)
    {
        if (!string.Equals((string?)release?["channel"], channel, StringComparison.OrdinalIgnoreCase)) continue;
        if (newest == null || Newer((string?)release!["version"], (string?)newest["version"])) newest = release;
    }
    return newest == null
        ? Results.Json(new { error = "no release on the " + channel + " channel" }, statusCode: 404)
        : Results.Content(newest.ToJsonString(), "application/json");
});
app.MapFallback(() => Results.Json(new { error = "not_found" }, statusCode: 404));

Console.WriteLine($"licence server stand-in on http://127.0.0.1:{port} (refuses every licence call; releases from {releasesFile})");
app.Run();
return 0;

// "1.2.0" > "1.2.0-beta.12" > "1.2.0-beta.3" > "1.1.9": numeric parts first, then a release above its
// pre-releases, which compare their numeric identifiers as numbers.
static bool Newer(string? a, string? b)
{
    static (Version Number, string? Pre) Parse(string? v)
    {
        var text = (v ?? "").Trim().TrimStart('v');
        var dash = text.IndexOf('-');
        var number = dash >= 0 ? text[..dash] : text;
        if (!number.Contains('.')) number += ".0";
        return (Version.TryParse(number, out var n) ? n : new Version(0, 0), dash >= 0 ? text[(dash + 1)..] : null);
    }
    var (na, pa) = Parse(a);
    var (nb, pb) = Parse(b);
    if (na != nb) return na > nb;
    if (pa == null || pb == null) return pa == null && pb != null;
    static string Padded(string p) => System.Text.RegularExpressions.Regex.Replace(p, @"(?<=^|\.)\d+(?=\.|$)", m => m.Value.PadLeft(20, '0'));
    return string.CompareOrdinal(Padded(pa), Padded(pb)) > 0;
}
