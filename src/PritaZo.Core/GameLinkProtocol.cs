/*
 * Handles the local link between in-game pages and the launcher. Origin, host and user-agent
 * checks gate incoming requests. ReadPlayer turns a JSON object into a checked player record. The
 * byte builders serialize the launcher, reconnect, loading-settings and status replies with the
 * shared JsonHttp options. Every member is static and keeps no state, so calls can come in any
 * order.
 */
using System.Text.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace PritaZo.Core;

public sealed record GameLinkState(
    string Mode,
    string PlayerState,
    string? Nickname,
    string? GameId,
    DateTimeOffset UpdatedAt,
    string? Ticket = null);

public sealed record GameLinkPlayer(
    string State,
    string? Nickname,
    string? GameId,
    string? Ticket = null,
    string? Account = null);

public sealed record GameLinkLauncherInfo(
    string Version,
    bool UpdateAvailable,
    bool UpdateMandatory,
    string LatestVersion,
    bool AutoLogin = false,
    bool MuteLoadingMusic = false);

public static partial class GameLinkProtocol
{
    public const int Port = 13180;
    public const string AllowedOrigin = "https://cfx-nui-sig_grid";
    public const int MaximumMessageBytes = 4096;
    public const string LoadingOrigin = "https://cfx-nui-sig_loading";
    public const string LoadingNuiOrigin = "nui://sig_loading";
    /// <summary>
    /// A game id is 1 to 24 letters, digits, underscores or hyphens.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{1,24}$", RegexOptions.CultureInvariant)]
    private static partial Regex GameIdPattern();
    public static bool IsAllowedOrigin(string? origin)
        => string.Equals(origin, AllowedOrigin, StringComparison.Ordinal);

    /// <summary>
    /// Only GET or OPTIONS on exactly /loading passes. An opaque "null" origin is admitted only
    /// when the user agent carries the in-game browser marker.
    /// </summary>
    public static bool IsLoadingRequest(string? origin, string? userAgent, string method, string path)
        => (method is "GET" or "OPTIONS") && path == "/loading"
           && (origin is LoadingOrigin or LoadingNuiOrigin || origin == "null" && IsFiveMBrowser(userAgent));

    /// <summary>
    /// The opaque "null" origin gets no value back here, even when IsLoadingRequest accepted it.
    /// </summary>
    public static string? LoadingAllowedOrigin(string? origin)
        => origin is LoadingOrigin or LoadingNuiOrigin ? origin : null;

    /// <summary>
    /// A null user agent makes the comparison null == true, which is false.
    /// </summary>
    public static bool IsFiveMBrowser(string? userAgent)
        => userAgent?.Contains(" CitizenFX/", StringComparison.Ordinal) == true;

    public static byte[] LoadingSettings(GameLinkLauncherInfo info)
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            ok = true,
            service = "pritazo",
            muteMusic = info.MuteLoadingMusic
        }, JsonHttp.Options);

    public static bool IsLocalHost(string host, int port)
        => host is not null && (host.Equals($"localhost:{port}", StringComparison.OrdinalIgnoreCase)
                                || host == $"127.0.0.1:{port}"
                                || host == $"[::1]:{port}");

    /// <summary>
    /// Builds the WebSocket handshake accept value: the client key joined to the fixed GUID, hashed
    /// with SHA-1, then Base64-encoded.
    /// </summary>
    public static string AcceptKey(string key)
        => Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));

    /// <summary>
    /// A root that is not an object yields null, so ReadPlayer rejects arrays or strings before
    /// reading any property.
    /// </summary>
    public static string? MessageType(JsonElement root)
        => root.ValueKind == JsonValueKind.Object ? JsonHttp.Text(root, "type") : null;

    public static GameLinkPlayer? ReadPlayer(JsonElement root)
    {
        if (MessageType(root) != "player") return null;
        var state = JsonHttp.Text(root, "state");
        if (state is not ("lobby" or "playing")) return null;
        // Newlines and tabs become spaces and the ends are trimmed, so a whitespace-only nickname
        // ends up empty and is stored as null.
        var nickname = ServerAddress.CleanText(JsonHttp.Text(root, "nickname"), 32)
            .Replace('\n', ' ').Replace('\t', ' ').Trim();
        // A numeric gameId keeps its raw JSON text: 42 becomes "42", while 4.5 becomes "4.5" and
        // then fails the pattern because of the dot.
        string? game = root.TryGetProperty("gameId", out var gameValue)
            ? gameValue.ValueKind switch
            {
                JsonValueKind.String => gameValue.GetString(),
                JsonValueKind.Number => gameValue.GetRawText(),
                _ => null
            }
            : null;
        var ticket = JsonHttp.Text(root, "ticket");
        var account = JsonHttp.Text(root, "account");
        // A lobby state drops every other field. For a playing state, each field that fails its
        // check becomes null instead of rejecting the whole message.
        return state == "lobby"
            ? new GameLinkPlayer("lobby", null, null)
            : new GameLinkPlayer(
                state,
                nickname.Length > 0 ? nickname : null,
                game is not null && GameIdPattern().IsMatch(game) ? game : null,
                SignalApiProtocol.IsTicket(ticket) ? ticket : null,
                SignalApiProtocol.IsTicket(account) ? account : null);
    }

    public static byte[] ReconnectMessage(string ticket, string nickname)
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = "reconnect",
            ticket,
            nickname
        }, JsonHttp.Options);

    public static byte[] LauncherMessage(GameLinkLauncherInfo info)
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = "launcher",
            service = "pritazo",
            protocol = 1,
            version = info.Version,
            update = new
            {
                available = info.UpdateAvailable,
                mandatory = info.UpdateMandatory,
                latestVersion = info.LatestVersion
            },
            autoLogin = info.AutoLogin
        }, JsonHttp.Options);

    /// <summary>
    /// ts is the current Unix time in milliseconds, taken when the reply is serialized, so each
    /// call returns different bytes.
    /// </summary>
    public static byte[] LegacyStatus(GameLinkLauncherInfo info, int port)
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            ok = true,
            port,
            service = "pritazo",
            version = info.Version,
            ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        }, JsonHttp.Options);
}
