/*
 * Parses the server web service's JSON into status, reconnect-verdict and account records, and
 * makes the HTTP calls that fetch them. SignalApiProtocol holds the parsing. Each reader returns
 * null or a default for any shape it does not accept, and it clamps numbers to a fixed range
 * instead of rejecting them. SignalApiClient builds per-server endpoint URLs, sends each request,
 * passes a size limit to JsonHttp.ReadAsync, and hands the root element to the matching reader.
 * The client keeps the last parsed status and its ETag, so a repeated status poll can be answered
 * with 304 Not Modified.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PritaZo.Core;

public static partial class SignalApiProtocol
{
    /// <summary>
    /// Matches exactly 43 characters drawn from letters, digits, underscore and hyphen; the same
    /// check guards both reconnect tickets and account tokens.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{43}$", RegexOptions.CultureInvariant)]
    private static partial Regex TicketPattern();

    public static bool IsTicket(string? value) => value is not null && TicketPattern().IsMatch(value);

    /// <summary>
    /// A non-object root or an unlisted status string yields null rather than a partial status, so
    /// callers never see a status outside the five accepted values.
    /// </summary>
    public static LiveServerStatus? ReadStatus(JsonElement root, DateTimeOffset now)
    {
        if (root.ValueKind != JsonValueKind.Object) { return null; }
        var status = JsonHttp.Text(root, "status");
        if (status is not ("online" or "reboot" or "maintenance" or "offline" or "unknown")) { return null; }
        // A missing or non-object reconnect or poll section becomes a default element whose
        // ValueKind is Undefined; later reads test ValueKind first because TryGetProperty throws
        // on non-object elements.
        var reconnect = root.TryGetProperty("reconnect", out var reconnectSection) && reconnectSection.ValueKind == JsonValueKind.Object ? reconnectSection : default;
        var poll = root.TryGetProperty("poll", out var pollSection) && pollSection.ValueKind == JsonValueKind.Object ? pollSection : default;
        var message = ServerAddress.CleanText(JsonHttp.Text(root, "message"), 200);
        DateTimeOffset? rebootAt = DateTimeOffset.TryParse(JsonHttp.Text(root, "rebootAt"), out var reboot) ? reboot : null;
        var address = JsonHttp.Text(root, "address");
        // Reconnect counts as allowed when the section is absent or its flag is not a JSON
        // boolean. Numbers are clamped, not rejected: spreadSec 900 becomes 600, normalSec 5
        // becomes 15, and a missing waitingSec gives 5. The address is kept only if
        // SignalServer.IsApiAddress accepts it.
        return new LiveServerStatus(status, Flag(root, "accepting"), Flag(root, "reachable"), message.Length > 0 ? message : null,
            rebootAt, reconnect.ValueKind != JsonValueKind.Object || Flag(reconnect, "allowed", true), ReadBoundedInt(reconnect, "spreadSec", 90, 0, 600),
            ReadBoundedInt(poll, "normalSec", 60, 15, 600), ReadBoundedInt(poll, "waitingSec", 5, 2, 60), now, SignalServer.IsApiAddress(address) ? address : null,
            root.TryGetProperty("links", out var links) ? SiteLinks.Read(links) : null);
    }

    /// <summary>
    /// Returns null for an unlisted verdict; the validity time is required only when the verdict is
    /// allowed.
    /// </summary>
    public static ReconnectVerdict? ReadVerdict(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) { return null; }
        var verdict = JsonHttp.Text(root, "verdict");
        if (verdict is not ("unknown" or "pending" or "allowed" or "denied")) { return null; }
        var cause = JsonHttp.Text(root, "cause");
        DateTimeOffset? valid = DateTimeOffset.TryParse(JsonHttp.Text(root, "validUntil"), out var expires) ? expires : null;
        // An allowed verdict without a parseable validUntil is turned into a denial with cause
        // invalid, so an allowed result always carries an expiry.
        if (verdict == "allowed" && valid is null) { return new ReconnectVerdict("denied", "invalid", false, null); }
        // A cause longer than 32 characters becomes null rather than being truncated.
        return new ReconnectVerdict(verdict, cause is not null && cause.Length <= 32 ? cause : null, Flag(root, "waitForOnline"), valid);
    }

    public static GameAccount? ReadAccount(JsonElement root)
    {
        // A body without a characters array is rejected as a whole, whereas a malformed single row
        // is only skipped.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("characters", out var rows) || rows.ValueKind != JsonValueKind.Array) { return null; }
        var characters = new List<GameAccountCharacter>();
        // Take(10) runs before filtering, so skipped rows count against the limit: with twelve
        // rows where the first is invalid, at most nine characters are kept. Groups below follow
        // the same rule.
        foreach (var row in rows.EnumerateArray().Take(10))
        {
            var citizen = row.ValueKind == JsonValueKind.Object ? JsonHttp.Text(row, "citizenid") : null;
            // The citizen id must be 1 to 32 ASCII letters or digits; a non-object row also fails
            // here, which keeps every later property read on object elements.
            if (citizen is null || !Regex.IsMatch(citizen, "^[A-Za-z0-9]{1,32}$")) { continue; }
            var gid = JsonHttp.Text(row, "gid");
            var groups = new List<GameAccountGroup>();
            if (row.TryGetProperty("groups", out var groupRows) && groupRows.ValueKind == JsonValueKind.Array)
            {
                foreach (var group in groupRows.EnumerateArray().Take(10))
                {
                    if (group.ValueKind != JsonValueKind.Object) { continue; }
                    var name = Label(group, "name");
                    // A group without a usable name is dropped, while grade may be null.
                    if (name is not null) { groups.Add(new GameAccountGroup(name, Label(group, "grade"), Flag(group, "primary"))); }
                }
            }

            DateTimeOffset? lastPlayed = null;
            // Only integer Unix seconds strictly between zero and the upper bound are converted;
            // anything else leaves the time null.
            if (row.TryGetProperty("lastPlayedAt", out var playedValue) && playedValue.ValueKind == JsonValueKind.Number && playedValue.TryGetInt64(out var playedSeconds) && playedSeconds is > 0 and < 253402300800)
            {
                lastPlayed = DateTimeOffset.FromUnixTimeSeconds(playedSeconds);
            }
            // Playtime is capped at 100,000,000 and today's minutes at 1440 before the cast, so
            // the clamped long always fits in an int. An invalid gid becomes null instead of
            // discarding the character.
            characters.Add(new GameAccountCharacter(citizen, gid is not null && Regex.IsMatch(gid, "^[A-Za-z0-9_-]{1,24}$") ? gid : null,
                Label(row, "nickname"), Label(row, "name"), groups, Money(row, "cash"), Money(row, "bank"), Money(row, "scash"),
                (int)Math.Min(Money(row, "playtimeMinutes"), 100_000_000), lastPlayed, Flag(row, "active"), Avatar(JsonHttp.Text(row, "avatar")),
                (int)Math.Min(Money(row, "todayMinutes"), 1440), Day(JsonHttp.Text(row, "todayDate"))));
        }

        // An unparseable timestamp becomes null and never fails the account.
        DateTimeOffset? updatedAt = DateTimeOffset.TryParse(JsonHttp.Text(root, "updatedAt"), out var updated) ? updated : null;
        DateTimeOffset? linkedUntil = DateTimeOffset.TryParse(JsonHttp.Text(root, "linkedUntil"), out var linked) ? linked : null;
        return new GameAccount(Flag(root, "online"), updatedAt, linkedUntil, characters);
    }

    /// <summary>
    /// Tests only the four-two-two digit shape; any other text yields null.
    /// </summary>
    private static string? Day(string? value) => value is not null && Regex.IsMatch(value, "^[0-9]{4}-[0-9]{2}-[0-9]{2}$") ? value : null;

    /// <summary>
    /// Accepts a preset name with one to three digits, or an https URL of at most 256 characters
    /// with no whitespace, quotes, angle brackets or backslashes.
    /// </summary>
    private static string? Avatar(string? value) => value is not null && value.Length <= 256
        && Regex.IsMatch(value, "^(?:preset-[0-9]{1,3}|https://[^\\s\"'<>\\\\]+)$", RegexOptions.CultureInvariant) ? value : null;

    private static string? Label(JsonElement element, string name)
    {
        // Passes a limit of 64 to CleanText, turns line breaks and tabs into spaces, and trims the
        // edges; a label left empty after this returns null.
        var value = ServerAddress.CleanText(JsonHttp.Text(element, name), 64).Replace('\n', ' ').Replace('\t', ' ').Trim();
        return value.Length > 0 ? value : null;
    }

    /// <summary>
    /// Non-numbers, fractions and values outside Int64 give 0; a negative amount such as -5 also
    /// becomes 0, and the top is capped at 10^18.
    /// </summary>
    private static long Money(JsonElement element, string name) => element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var amount) ? Math.Clamp(amount, 0L, 1_000_000_000_000_000L) : 0L;

    /// <summary>
    /// Only the JSON literals true and false count; a string "true" or a number returns the
    /// fallback.
    /// </summary>
    private static bool Flag(JsonElement element, string name, bool fallback = false) => element.TryGetProperty(name, out var value)
        ? value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => fallback
        } : fallback;

    internal static int ReadBoundedInt(JsonElement element, string name, int fallback, int minimum, int maximum)
    {
        // A non-object element, such as the default one from ReadStatus, returns the fallback
        // without a property lookup. A present number is clamped, but the fallback itself is
        // returned unclamped.
        if (element.ValueKind != JsonValueKind.Object || JsonHttp.Number(element, name) is not { } number) { return fallback; }
        return Math.Clamp(number, minimum, maximum);
    }
}

/// <summary>
/// Owns one HttpClient per instance; Dispose releases it together with its handler, whether the
/// handler was supplied or created here.
/// </summary>
public sealed class SignalApiClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly Uri _base;
    private readonly string _serverId;
    private string? _etag;
    private LiveServerStatus? _last;

    public SignalApiClient(Uri baseUri, string serverId, HttpMessageHandler? handler = null)
    {
        // The id is concatenated into the URL path, so it is restricted to lowercase letters,
        // digits and hyphens before any request is built.
        if (!Regex.IsMatch(serverId, "^[a-z0-9-]{1,32}$")) { throw new ArgumentException("Invalid API server id.", nameof(serverId)); }
        _base = baseUri;
        _serverId = serverId;
        // The default handler follows no redirects and keeps no cookies; every request times out
        // after eight seconds.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("PritaZo/0.4");
    }

    /// <summary>
    /// The path is resolved relative to the base URI, so the base needs a trailing slash to keep
    /// its last path segment.
    /// </summary>
    private Uri Endpoint(string name) => new(_base, "v1/servers/" + _serverId + "/" + name);

    public async Task<LiveServerStatus?> GetStatusAsync(CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint("status"));
        // The ETag is sent only while a parsed status is cached, because a 304 reply is answered
        // from that cache.
        if (_etag is not null && _last is not null) { request.Headers.TryAddWithoutValidation("If-None-Match", _etag); }
        // An HttpClient timeout surfaces as OperationCanceledException while the caller's token is
        // not cancelled, and is reported as null; cancellation by the caller still propagates.
        try
        {
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A 304 reuses the cached status and only refreshes CheckedAt.
            if (response.StatusCode == HttpStatusCode.NotModified && _last is not null) { return _last = _last with { CheckedAt = DateTimeOffset.UtcNow }; }
            if (!response.IsSuccessStatusCode) { return null; }
            using var document = await JsonHttp.ReadAsync(response, 16 * 1024, cancellationToken);
            var parsed = SignalApiProtocol.ReadStatus(document.RootElement, DateTimeOffset.UtcNow);
            if (parsed is null) { return null; }
            // The ETag and the cache are replaced only after a body parses, so a rejected body
            // leaves the previous pair in place; no failure path clears the cache.
            _etag = response.Headers.ETag?.ToString();
            _last = parsed;
            return parsed;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return null; }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or LauncherException) { return null; }
    }

    public async Task<ReconnectVerdict?> GetVerdictAsync(string ticket, CancellationToken cancellationToken)
    {
        // A malformed ticket gets an unknown verdict without any request, whereas network and
        // parse failures give null, so callers can tell the two apart.
        if (!SignalApiProtocol.IsTicket(ticket)) { return new ReconnectVerdict("unknown", null, false, null); }
        using var content = new StringContent(JsonSerializer.Serialize(new { ticket }), System.Text.Encoding.UTF8, "application/json");
        try
        {
            using var response = await _http.PostAsync(Endpoint("reconnect"), content, cancellationToken);
            if (!response.IsSuccessStatusCode) { return null; }
            using var document = await JsonHttp.ReadAsync(response, 16 * 1024, cancellationToken);
            return SignalApiProtocol.ReadVerdict(document.RootElement);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return null; }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or LauncherException) { return null; }
    }

    public async Task<GameAccountResult> GetAccountAsync(string token, CancellationToken cancellationToken)
    {
        // Only a malformed token or a 401 reply yields unlinked; every other failure, including a
        // body that ReadAccount rejects, yields unavailable. The size limit passed here is 64 KiB,
        // against 16 KiB for status and verdict.
        if (!SignalApiProtocol.IsTicket(token)) { return new GameAccountResult("unlinked", null); }
        using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint("me"));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        try
        {
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized) { return new GameAccountResult("unlinked", null); }
            if (!response.IsSuccessStatusCode) { return new GameAccountResult("unavailable", null); }
            using var document = await JsonHttp.ReadAsync(response, 64 * 1024, cancellationToken);
            var account = SignalApiProtocol.ReadAccount(document.RootElement);
            return account is null ? new GameAccountResult("unavailable", null) : new GameAccountResult("ok", account);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return new GameAccountResult("unavailable", null); }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or LauncherException) { return new GameAccountResult("unavailable", null); }
    }

    public async Task<bool> UnlinkAccountAsync(string token, CancellationToken cancellationToken)
    {
        // True means the token no longer needs unlinking: a malformed token, a success reply and a
        // 401 all count. Only other statuses, timeouts and transport errors return false.
        if (!SignalApiProtocol.IsTicket(token)) { return true; }
        using var request = new HttpRequestMessage(HttpMethod.Delete, Endpoint("me"));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        try
        {
            // No body is read here, so only transport and timeout failures are caught.
            using var response = await _http.SendAsync(request, cancellationToken);
            return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Unauthorized;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return false; }
        catch (HttpRequestException) { return false; }
    }

    public void Dispose() => _http.Dispose();
}
