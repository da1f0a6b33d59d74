/*
 * Runs a loopback HTTP listener that routes each connection by method and path. A loading-settings
 * request is answered with its own CORS rules. GET / and POST /player feed a legacy state that
 * expires after a time limit, and GET /ws upgrades the connection to a WebSocket session. The
 * session list, the legacy state and the legacy account are all guarded by _sync, and readers pick
 * the session whose UpdatedAt is newest. Start must run before any connection is accepted, sends
 * to one session go one at a time through that session's Send semaphore, and Dispose cancels the
 * shared lifetime token to end every loop.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace PritaZo.Core;

/// <summary>
/// Owns its listeners, sessions and legacy state until Dispose; the public getters lock _sync, so
/// they can be read from any thread while handlers update state.
/// </summary>
public sealed class GameLinkServer : IDisposable {
    private readonly Func<GameLinkLauncherInfo> info;
    private readonly Action<string, string>? log;
    /// <summary>
    /// The header cap bounds one request read; at most 16 TCP handlers run at once, at most 4 of
    /// them as WebSocket sessions; a session that sends more than 30 messages in a 10-second window
    /// is closed.
    /// </summary>
    private const int MaximumHeaderBytes = 8192, MaximumConnections = 16, MaximumSockets = 4, MaximumMessagesPer10Seconds = 30;
    /// <summary>구형 하트비트가 길어진 게임 프레임의 틈에도 로딩을 계속 비우지 않는다.</summary>
    private static readonly TimeSpan LegacyWindow = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Cancelled only by Dispose; every accept, read and send uses this token or one linked to it,
    /// so shutdown stops them all.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Counts in-flight connections: the accept loop takes a slot without waiting, and the handler
    /// task returns it in its finally block.
    /// </summary>
    private readonly SemaphoreSlim _connections = new(MaximumConnections, MaximumConnections);
    private readonly object _sync = new();
    private readonly List<Session> _sessions = [];
    private readonly List<TcpListener> _listeners = [];
    /// <summary>
    /// State last reported over plain HTTP; it is ignored once its UpdatedAt is older than
    /// LegacyWindow.
    /// </summary>
    private GameLinkState? _legacy;
    private string? _legacyAccount;
    /// <summary>
    /// Start overwrites this with the port actually bound, so a port of 0 becomes the one the OS
    /// assigned.
    /// </summary>
    private int _port;
    public GameLinkServer(Func<GameLinkLauncherInfo> info, Action<string, string>? log = null, int port = GameLinkProtocol.Port) {
        (this.info, this.log, _port) = (info, log, port);
    }
    public int Port => _port;
    public event Action<bool, string?>? ReconnectResult;
    public GameLinkState? Current {
        get {
            lock (_sync) {
                // Any WebSocket session wins over legacy state; of two sessions updated 1 s and 5
                // s ago, the one updated 1 s ago is returned.
                if (_sessions.Count > 0)
                    return _sessions.MaxBy(session => session.State.UpdatedAt)!.State;
                return _legacy != null && DateTimeOffset.UtcNow - _legacy.UpdatedAt < LegacyWindow ? _legacy : null;
            }
        }
    }
    /// <summary>계정은 실제 접속과 게임 상태가 함께 있을 때만 보여준다.</summary>
    public string? CurrentAccountToken {
        get {
            lock (_sync) {
                if (_sessions.Count > 0) {
                    var session = _sessions.MaxBy(value => value.State.UpdatedAt)!;
                    // Same newest-session rule as Current, but the account is shown only while
                    // that socket is still Open and its state is "playing"; otherwise null, even
                    // if an account was reported.
                    return session.Socket.State == WebSocketState.Open && session.State.PlayerState == "playing" ? session.Account : null;
                }
                return _legacy?.PlayerState == "playing" && DateTimeOffset.UtcNow - _legacy.UpdatedAt < LegacyWindow ? _legacyAccount : null;
            }
        }
    }
    /// <summary>
    /// Returns false only when the IPv4 bind fails; the IPv6 listener is optional.
    /// </summary>
    public bool Start() {
        try {
            var ipv4 = new TcpListener(IPAddress.Loopback, _port) { ExclusiveAddressUse = true };
            ipv4.Start();
            // Reads the bound port back so the IPv6 bind and the Host checks use the same number.
            _port = ((IPEndPoint)ipv4.LocalEndpoint).Port;
            _listeners.Add(ipv4);
        } catch (SocketException exception) { log?.Invoke("game.link", "게임 연동 포트 " + _port + "를 열지 못했습니다: " + exception.SocketErrorCode); return false; }
        if (Socket.OSSupportsIPv6) {
            // IPv6가 이미 있으면 Windows에서 이중 바인드가 막힌다. 그래도 시작은 막지 않는다.
            try { var ipv6 = new TcpListener(IPAddress.IPv6Loopback, _port) { ExclusiveAddressUse = true }; ipv6.Start(); _listeners.Add(ipv6); } catch (SocketException) { }
        }
        // Accept loops run without being awaited; each ends quietly on cancellation or a socket
        // error.
        foreach (var listener in _listeners)
            _ = AcceptLoopAsync(listener);
        return true;
    }
    public int SendReconnect(string ticket, string nickname) {
        Session[] sessions;
        // Sessions in "lobby" are copied under the lock and sent to outside it, so a slow socket
        // never holds _sync; the return value counts the sessions targeted, not the sends that
        // succeeded.
        lock (_sync) sessions = _sessions.Where(session => session.State.PlayerState == "lobby").ToArray();
        var message = GameLinkProtocol.ReconnectMessage(ticket, nickname);
        // 게임 프레임이 발행을 느리게 해도 알림이 시작 명령의 실패 경로를 막지 않는다.
        foreach (var session in sessions) _ = SendAsync(session, message);
        return sessions.Length;
    }
    /// <summary>한 클라이언트의 닫힘이 다른 세션이나 UI를 멈추지 않게 개별적으로 운행한다.</summary>
    private async Task SendAsync(Session session, byte[] message) {
        try {
            // A WebSocket allows only one send in flight, so this waits for the session's slot; a
            // send that fails is dropped silently so one closed client cannot affect the caller.
            await session.Send.WaitAsync(_lifetime.Token);
            try {
                await session.Socket.SendAsync(message, WebSocketMessageType.Text, true, _lifetime.Token);
            } finally {
                session.Send.Release();
            }
        } catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException or OperationCanceledException or IOException) {
        }
    }
    public void PublishLauncherInfo() {
        Session[] sessions;
        // Copies the list under the lock so the sends run without holding it.
        lock (_sync) sessions = [.. _sessions];
        foreach (var session in sessions) _ = SendInfoAsync(session);
    }
    private async Task AcceptLoopAsync(TcpListener listener) {
        while (!_lifetime.IsCancellationRequested) {
            TcpClient client;
            try {
                client = await listener.AcceptTcpClientAsync(_lifetime.Token);
                // When 16 handlers are already running, the new client is closed at once with no
                // response instead of being queued.
                if (!_connections.Wait(0)) {
                    client.Dispose();
                    continue;
                }
            } catch (Exception exception) when (exception is ObjectDisposedException or OperationCanceledException or SocketException) {
                return;
            }
            // The handler task owns the client: whatever way it ends, the client is disposed and
            // the connection slot is released.
            _ = Task.Run(async () => {
                try {
                    await HandleAsync(client);
                } catch (Exception exception) when (exception is IOException or SocketException or WebSocketException or ObjectDisposedException or OperationCanceledException) {
                } finally {
                    client.Dispose();
                    _connections.Release();
                }
            });
        }
    }
    private async Task HandleAsync(TcpClient client) {
        client.NoDelay = true;
        var stream = client.GetStream();
        Request? request;
        byte[] rest;
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token)) {
            // The whole header must arrive within 5 seconds; a POST body gets its own 5-second
            // limit later.
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            (request, rest) = await ReadRequestAsync(stream, timeout.Token);
        }
        // A request that is malformed, closed early or has headers over 8192 bytes gets no
        // response at all.
        if (request == null) return;
        // Only a Host naming localhost on this port is served, so any other Host name gets 421.
        if (!GameLinkProtocol.IsLocalHost(request.Header("host"), _port)) { await RespondAsync(stream, 421, "Misdirected Request", null, false); return; }
        var origin = request.Header("origin");
        // Loading requests are answered before the origin check and use their own allowed origin;
        // when that is null, the response has no Allow-Origin header and a browser will not expose
        // it.
        if (GameLinkProtocol.IsLoadingRequest(origin, request.Header("user-agent"), request.Method, request.Path)) {
            var allowed = GameLinkProtocol.LoadingAllowedOrigin(origin);
            var cors = (allowed == null ? "" : "Access-Control-Allow-Origin: " + allowed + "\r\n") + "Vary: Origin\r\n";
            if (request.Method == "OPTIONS") await RespondAsync(stream, 204, "No Content", null, false, cors +
                "Access-Control-Allow-Methods: GET\r\nAccess-Control-Allow-Private-Network: true\r\nAccess-Control-Max-Age: 600\r\n");
            else await RespondAsync(stream, 200, "OK", GameLinkProtocol.LoadingSettings(info()), false, cors);
            return;
        }
        // A request without Origin is served but not accepted, which blocks POST and WebSocket and
        // leaves out CORS; an Origin that is present but not allowed gets 403.
        var trusted = origin != null && GameLinkProtocol.IsAllowedOrigin(origin);
        if (origin != null && !trusted) { await RespondAsync(stream, 403, "Forbidden", null, false); return; }
        var accepted = origin != null;
        switch (request.Method, request.Path) {
            case ("GET", "/"):
                // Only a GET that carries an allowed origin refreshes the legacy timestamp, which
                // keeps earlier player fields alive.
                if (accepted) TouchLegacy(null);
                await RespondAsync(stream, 200, "OK", GameLinkProtocol.LegacyStatus(info(), _port), accepted);
                break;
            case ("POST", "/player"): await ReceivePlayerAsync(stream, request, rest, accepted); break;
            case ("OPTIONS", _): await RespondAsync(stream, accepted ? 204 : 403, accepted ? "No Content" : "Forbidden", null, accepted,
                accepted ? "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\nAccess-Control-Allow-Headers: Content-Type\r\nAccess-Control-Allow-Private-Network: true\r\nAccess-Control-Max-Age: 600\r\n" : null); break;
            case ("GET", "/ws"): await AcceptSocketAsync(stream, request, rest, accepted); break;
            default: await RespondAsync(stream, 404, "Not Found", null, accepted); break;
        }
    }
    private async Task ReceivePlayerAsync(Stream stream, Request request, byte[] rest, bool trusted) {
        // Content-Length must be 1 to 4096, and the bytes already read past the header must not
        // exceed it; with a length of 100 and 40 bytes in rest, 60 more bytes are read.
        if (!trusted || !int.TryParse(request.Header("content-length"), out var length) || length is < 1 or > GameLinkProtocol.MaximumMessageBytes || rest.Length > length) {
            await RespondAsync(stream, 400, "Bad Request", null, trusted);
            return;
        }
        var body = new byte[length];
        rest.CopyTo(body, 0);
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token)) {
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            await stream.ReadExactlyAsync(body.AsMemory(rest.Length), timeout.Token);
        }
        var player = ParsePlayer(body);
        // Only a body that parses into a player updates the legacy state; anything else gets 400.
        if (player != null) TouchLegacy(player);
        await RespondAsync(stream, player == null ? 400 : 204, player == null ? "Bad Request" : "No Content", null, true);
    }
    private async Task AcceptSocketAsync(Stream stream, Request request, byte[] rest, bool trusted) {
        var key = request.Header("sec-websocket-key");
        // The upgrade needs an accepted origin, no bytes after the header, the websocket Upgrade,
        // an upgrade token in Connection, version 13 and a well-formed key.
        if (!trusted || rest.Length != 0 || !string.Equals(request.Header("upgrade"), "websocket", StringComparison.OrdinalIgnoreCase) ||
            !(request.Header("connection") ?? "").Split(',').Any(token => token.Trim().Equals("upgrade", StringComparison.OrdinalIgnoreCase)) ||
            request.Header("sec-websocket-version") != "13" || key == null || !IsWebSocketKey(key)) { await RespondAsync(stream, trusted ? 400 : 403, trusted ? "Bad Request" : "Forbidden", null, trusted); return; }
        Session? session = null;
        // The slot is reserved and the session registered under the lock before 101 is sent, so
        // concurrent upgrades cannot exceed four sessions.
        lock (_sync) {
            if (_sessions.Count < MaximumSockets) {
                session = new(WebSocket.CreateFromStream(stream, new() {
                    IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(15), KeepAliveTimeout = TimeSpan.FromSeconds(30)
                }));
                _sessions.Add(session);
            }
        }
        if (session == null) { await RespondAsync(stream, 503, "Service Unavailable", null, true); return; }
        try {
            // CreateFromStream expects a stream that is already upgraded, so the 101 handshake
            // response is written by hand first.
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " +
                GameLinkProtocol.AcceptKey(key) + "\r\n\r\n"), _lifetime.Token);
            log?.Invoke("game.link", "게임 연동 연결");
            await SendInfoAsync(session);
            await ReceiveLoopAsync(session);
        } finally {
            lock (_sync) _sessions.Remove(session);
            session.Socket.Dispose();
            log?.Invoke("game.link", "게임 연동 종료");
        }
    }
    private async Task ReceiveLoopAsync(Session session) {
        var socket = session.Socket;
        // One message may take at most 4096 bytes, across all its fragments.
        var buffer = new byte[GameLinkProtocol.MaximumMessageBytes];
        var window = Stopwatch.StartNew();
        var count = 0;
        while (socket.State == WebSocketState.Open) {
            int length = 0;
            ValueWebSocketReceiveResult result;
            do {
                // A message that has filled all 4096 bytes while fragments remain is closed as
                // MessageTooBig; exactly 4096 bytes in a final frame is accepted.
                if (length == buffer.Length) { await socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, null, _lifetime.Token); return; }
                result = await socket.ReceiveAsync(buffer.AsMemory(length), _lifetime.Token);
                length += result.Count;
            } while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Close) { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, _lifetime.Token); return; }
            // 유휴 연결이 이전 창 밖의 메시지 하나로 차단되지 않는다.
            if (window.Elapsed > TimeSpan.FromSeconds(10)) { window.Restart(); count = 0; }
            // Close frames are not counted; the 31st data message in one window closes the socket
            // with PolicyViolation, and binary messages count but are otherwise ignored.
            if (++count > MaximumMessagesPer10Seconds) { await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, null, _lifetime.Token); return; }
            if (result.MessageType == WebSocketMessageType.Text) Receive(session, buffer.AsSpan(0, length));
        }
    }
    /// <summary>신뢰 원본의 알려진 메시지 유형만 런처 상태에 반영한다.</summary>
    private void Receive(Session session, ReadOnlySpan<byte> data) {
        try {
            // The span is copied because the receive buffer is reused for the next message;
            // MaxDepth 8 rejects deeply nested JSON.
            using var document = JsonDocument.Parse(data.ToArray(), new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            switch (GameLinkProtocol.MessageType(root)) {
                case "player":
                    var player = GameLinkProtocol.ReadPlayer(root);
                    if (player == null) break;
                    GameLinkState previous;
                    lock (_sync) {
                        previous = session.State;
                        // Each player message replaces the whole state and stamps it with the
                        // current time, which makes this session the newest one for Current.
                        session.State = new("socket", player.State, player.Nickname, player.GameId, DateTimeOffset.UtcNow, player.Ticket);
                        session.Account = player.Account;
                    }
                    // Logs only a change of state or of whether a ticket is present, so repeated
                    // heartbeats stay quiet.
                    if (previous.PlayerState != player.State || (previous.Ticket == null) != (player.Ticket == null)) log?.Invoke("game.link", "게임 상태 " + player.State + (player.Ticket == null ? "" : " · 재접속 티켓 있음"));
                    break;
                case "reconnect-result":
                    // Only a literal JSON true counts as success; a missing field, false or the
                    // string "true" all count as failure.
                    var ok = root.TryGetProperty("ok", out var value) && value.ValueKind == JsonValueKind.True;
                    // The reason is cleaned to at most 32 characters, and an empty result is
                    // raised as null.
                    var reason = ServerAddress.CleanText(JsonHttp.Text(root, "reason"), 32);
                    ReconnectResult?.Invoke(ok, reason.Length > 0 ? reason : null);
                    break;
                case "hello":
                    log?.Invoke("game.link", "게임 연동 확인: " + ServerAddress.CleanText(JsonHttp.Text(root, "resource"), 32));
                    break;
            }
        } catch (JsonException) {
        }
    }
    private async Task SendInfoAsync(Session session) {
        var message = GameLinkProtocol.LauncherMessage(info());
        try {
            await session.Send.WaitAsync(_lifetime.Token);
            try {
                await session.Socket.SendAsync(message, WebSocketMessageType.Text, true, _lifetime.Token);
            } finally {
                session.Send.Release();
            }
        } catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException or OperationCanceledException or IOException) {
        }
    }
    private void TouchLegacy(GameLinkPlayer? player) {
        var now = DateTimeOffset.UtcNow;
        lock (_sync) {
            // Legacy fields are carried over only while still fresh; a GET after 30 seconds of
            // silence starts an empty state and also clears the account.
            var previous = _legacy != null && now - _legacy.UpdatedAt < LegacyWindow ? _legacy : null;
            _legacy = player == null
                ? new("legacy", previous?.PlayerState, previous?.Nickname, previous?.GameId, now, previous?.Ticket)
                : new("legacy", player.State, player.Nickname, player.GameId, now, player.Ticket);
            // A player report always replaces the account, even with null; a refresh without a
            // player keeps the account only while the earlier state is fresh.
            if (player != null) _legacyAccount = player.Account;
            else if (previous == null) _legacyAccount = null;
        }
    }
    private static GameLinkPlayer? ParsePlayer(byte[] body) {
        try {
            using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 8 });
            return GameLinkProtocol.ReadPlayer(document.RootElement);
        } catch (JsonException) {
            return null;
        }
    }
    private static bool IsWebSocketKey(string key) {
        Span<byte> bytes = stackalloc byte[24];
        // A valid key decodes to exactly 16 bytes; input that decodes to more than 24 bytes fails
        // the decode, and 17 to 24 bytes fails the length check.
        return Convert.TryFromBase64String(key, bytes, out var written) && written == 16;
    }
    /// <summary>
    /// Reads until the blank line that ends the header, or until 8192 bytes; bytes after that line
    /// come back as Remaining, for a body or for early WebSocket data.
    /// </summary>
    private static async Task<(Request? Request, byte[] Remaining)> ReadRequestAsync(Stream stream, CancellationToken cancellationToken) {
        var buffer = new byte[MaximumHeaderBytes];
        var length = 0;
        while (length < buffer.Length) {
            var read = await stream.ReadAsync(buffer.AsMemory(length), cancellationToken);
            if (read == 0) return (null, []);
            length += read;
            var end = buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8);
            if (end < 0) continue;
            var lines = Encoding.ASCII.GetString(buffer, 0, end).Split("\r\n");
            var line = lines[0].Split(' ');
            // The request line must be exactly three space-separated parts ending in an HTTP/1.x
            // version.
            if (line.Length != 3 || !line[2].StartsWith("HTTP/1.", StringComparison.Ordinal)) return (null, []);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in lines.Skip(1)) {
                var split = raw.IndexOf(':');
                // A line with no name, or with no colon, rejects the whole request; a repeated
                // Host or Origin is rejected, while other repeated headers keep their last value.
                if (split <= 0) return (null, []);
                var name = raw[..split].Trim();
                if (headers.ContainsKey(name) && name.ToLowerInvariant() is "host" or "origin") return (null, []);
                headers[name] = raw[(split + 1)..].Trim();
            }
            var target = line[1];
            var query = target.IndexOf('?');
            // The query is stripped, so "/player?x=1" routes as "/player".
            return (new(line[0], query < 0 ? target : target[..query], headers), buffer[(end + 4)..length]);
        }
        return (null, []);
    }
    /// <summary>
    /// Every response closes the connection and carries Content-Length, which is 0 when there is no
    /// body.
    /// </summary>
    private static async Task RespondAsync(Stream stream, int status, string reason, byte[]? body, bool cors, string? headers = null) {
        var response = new StringBuilder();
        response.Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n");
        // 진단이 상태를 캐시하거나 NUI에서 MIME 추측으로 실행될 필요가 없다.
        response.Append("Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n");
        // When cors is set, this adds the one fixed allowed origin, unlike the loading path, which
        // sends back the origin it was given.
        if (cors) response.Append("Access-Control-Allow-Origin: ").Append(GameLinkProtocol.AllowedOrigin).Append("\r\nVary: Origin\r\n");
        if (headers != null) response.Append(headers);
        if (body != null) response.Append("Content-Type: application/json; charset=utf-8\r\n");
        response.Append("Content-Length: ").Append(body?.Length ?? 0).Append("\r\n\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(response.ToString()));
        if (body != null) await stream.WriteAsync(body);
    }
    public void Dispose() {
        // Cancelling first makes every loop see the cancellation; stopping the listeners ends
        // pending accepts, and aborting the sockets ends the receive loops, whose finally blocks
        // then remove the sessions.
        _lifetime.Cancel();
        foreach (var listener in _listeners) listener.Stop();
        lock (_sync) foreach (var session in _sessions) session.Socket.Abort();
    }
    private sealed class Session(WebSocket socket) {
        public WebSocket Socket { get; } = socket;
        public SemaphoreSlim Send { get; } = new(1, 1);
        /// <summary>
        /// A new session starts with empty fields and the current time, so it counts as the newest
        /// state at once.
        /// </summary>
        public GameLinkState State { get; set; } = new("socket", null, null, null, DateTimeOffset.UtcNow, null);
        public string? Account { get; set; }
    }
    /// <summary>
    /// Header lookups ignore case because the dictionary is built with an ordinal case-insensitive
    /// comparer.
    /// </summary>
    private sealed record Request(string Method, string Path, Dictionary<string, string> Headers) { public string? Header(string name) => Headers.TryGetValue(name, out var value) ? value : null; }
}
