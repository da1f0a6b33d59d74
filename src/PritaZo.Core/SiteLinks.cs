/*
 * Holds the current site links, starting from built-in defaults and replaced whole by updates that
 * pass an HTTPS and domain check. Read filters links out of a JSON object, Use publishes a full
 * map, and Get reads it without locking.
 */
using System.Text.Json;
using System.Threading;

namespace PritaZo.Core;

public static class SiteLinks
{
    static readonly string[] AllowedHosts = ["portal.example", "tebex.store", "tebex.io", "discord.gg",
        "discord.com", "youtube.com", "youtu.be"];

    public static readonly IReadOnlyDictionary<string, string> Defaults = new Dictionary<string, string>
    {
        ["store"] = "https://example-shop.tebex.store/",
        ["discord"] = "https://discord.gg/example-invite",
        ["website"] = "https://portal.example/",
        ["youtube"] = "https://www.youtube.com/@ExampleChannel",
        ["cms"] = "https://cms.portal.example/"
    };

    static IReadOnlyDictionary<string, string> _current = Defaults;

    /// <summary>
    /// Throws for a key outside Defaults; every published map starts as a copy of Defaults, so
    /// those keys are always present.
    /// </summary>
    public static string Get(string key) => Volatile.Read(ref _current)[key];
    public static string CmsOrigin => new Uri(Get("cms")).GetLeftPart(UriPartial.Authority);

    public static bool IsAllowed(string key, string? value)
    {
        if (!Defaults.ContainsKey(key) || value is null || value.Length > 300 ||
            !Uri.TryCreate(value, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0 || !uri.IsDefaultPort) return false;
        var host = uri.IdnHost.ToLowerInvariant();
        // A subdomain must match after a dot: cms.portal.example passes, evilportal.example does
        // not.
        bool MatchesDomain(string domain) => host == domain || host.EndsWith("." + domain, StringComparison.Ordinal);
        // The cms link is limited to portal.example and its subdomains.
        return key == "cms"
            ? MatchesDomain("portal.example")
            : Array.Exists(AllowedHosts, MatchesDomain);
    }

    public static IReadOnlyDictionary<string, string> Read(JsonElement links)
    {
        var result = new Dictionary<string, string>();
        if (links.ValueKind != JsonValueKind.Object) return result;
        foreach (var key in Defaults.Keys)
        {
            var value = JsonHttp.Text(links, key);
            // Only default keys are read; each kept value is normalized to its absolute form, and
            // invalid ones are dropped.
            if (value is not null && IsAllowed(key, value)) result[key] = new Uri(value).AbsoluteUri;
        }
        return result;
    }

    public static void Use(IReadOnlyDictionary<string, string>? links)
    {
        var result = new Dictionary<string, string>(Defaults);
        foreach (var (key, value) in links ?? new Dictionary<string, string>())
            if (IsAllowed(key, value)) result[key] = value;
        // One write of a new dictionary means readers see the whole old map or the whole new one.
        Volatile.Write(ref _current, result);
    }
}
