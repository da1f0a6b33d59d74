/*
 * The game link server over real loopback sockets, with a ClientWebSocket as the in-game page.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using PritaZo.Core;

namespace PritaZo.Tests;

/// <summary>
/// Each test starts a real GameLinkServer on port 0, so the system picks a free loopback port,
/// which is then read from server.Port.
/// </summary>
public class GameLinkTests
{
    const string Ticket = "AllowedTicket000000000000000000000000000000";
    const string Account = "AccountToken000000000000000000000000000000";

    static GameLinkServer Start(List<string> log, bool mute = true)
    {
        // The info callback reports the launcher as 0.4.0 with 0.5.0 available and AutoLogin on.
        // The log callback locks because the server calls it from its own threads.
        var server = new GameLinkServer(() => new GameLinkLauncherInfo("0.4.0", true, false, "0.5.0", AutoLogin: true, MuteLoadingMusic: mute),
            (area, message) => { lock (log) log.Add(area + ":" + message); }, port: 0);
        Assert.True(server.Start());
        return server;
    }

    /// <summary>
    /// Reads a single frame into a 4096-byte buffer. The five-second timeout makes a missing
    /// message fail the test instead of hanging it.
    /// </summary>
    static async Task<string> Receive(ClientWebSocket socket)
    {
        var buffer = new byte[4096];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var result = await socket.ReceiveAsync(buffer, timeout.Token);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    static Task Send(ClientWebSocket socket, string json) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, default);

    /// <summary>
    /// Polls up to 100 times at 50 ms, about five seconds, because the server applies socket
    /// messages on its own. The final assert reports a timeout as a failure.
    /// </summary>
    static async Task Until(Func<bool> condition)
    {
        for (var wait = 0; wait < 100 && !condition(); wait++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task InGamePageTalksToTheLauncherOverTheWebSocket()
    {
        var log = new List<string>();
        using var server = Start(log);
        using var http = new HttpClient();
        var loading = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{server.Port}/loading");
        loading.Headers.Add("Origin", GameLinkProtocol.LoadingOrigin);
        using var loadingResponse = await http.SendAsync(loading);
        // The loading endpoint echoes the loading origin in its CORS header. muteMusic is true
        // because Start defaults mute to true.
        Assert.Equal(GameLinkProtocol.LoadingOrigin, loadingResponse.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.True(JsonDocument.Parse(await loadingResponse.Content.ReadAsStringAsync()).RootElement.GetProperty("muteMusic").GetBoolean());

        using var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Origin", GameLinkProtocol.AllowedOrigin);
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{server.Port}/ws"), default);
        // The server speaks first, with a "launcher" message carrying the latest version 0.5.0 and
        // the autoLogin flag.
        var hello = JsonDocument.Parse(await Receive(socket)).RootElement;
        Assert.Equal(("launcher", "0.5.0", true), (hello.GetProperty("type").GetString(), hello.GetProperty("update").GetProperty("latestVersion").GetString(), hello.GetProperty("autoLogin").GetBoolean()));

        await Send(socket, """{"type":"hello","resource":"sig_grid"}""");
        await Send(socket, $$"""{"type":"player","state":"playing","nickname":"하늘\t","gameId":42,"ticket":"{{Ticket}}","account":"{{Account}}0"}""");
        await Until(() => server.Current?.PlayerState == "playing");
        // The tab is trimmed from the nickname, and the numeric gameId 42 reads as the string
        // "42".
        Assert.Equal(("socket", "하늘", "42", Ticket), (server.Current!.Mode, server.Current.Nickname, server.Current.GameId, server.Current.Ticket));
        Assert.Equal(Account + "0", server.CurrentAccountToken);

        await Send(socket, """{"type":"player","state":"lobby","nickname":"x"}""");
        await Until(() => server.Current?.PlayerState == "lobby");
        // Moving to the lobby clears the account token.
        Assert.Null(server.CurrentAccountToken);
        // With one page connected, SendReconnect returns 1 and that page then receives the ticket.
        Assert.Equal(1, server.SendReconnect(Ticket, "하늘"));
        var reconnect = JsonDocument.Parse(await Receive(socket)).RootElement;
        Assert.Equal(("reconnect", Ticket), (reconnect.GetProperty("type").GetString(), reconnect.GetProperty("ticket").GetString()));
        // PublishLauncherInfo pushes another launcher message to the page.
        server.PublishLauncherInfo();
        Assert.Contains("\"launcher\"", await Receive(socket));

        var results = new List<(bool, string?)>();
        server.ReconnectResult += (ok, reason) => { lock (results) results.Add((ok, reason)); };
        await Send(socket, """{"type":"reconnect-result","ok":"true","reason":"^1lobby-timeout"}""");
        await Until(() => { lock (results) return results.Count == 1; });
        // An ok given as the string "true" reads as false, and the reason loses its ^1 code.
        Assert.Equal((false, "lobby-timeout"), results[0]);
        lock (log) Assert.Contains("game.link:게임 연동 확인: sig_grid", log);
    }

    [Fact]
    public async Task LegacyPlayerAndRequestChecks()
    {
        using var server = Start([]);
        using var http = new HttpClient();
        async Task<HttpStatusCode> Send(HttpMethod method, string path, string? origin, string? body = null)
        {
            var request = new HttpRequestMessage(method, $"http://127.0.0.1:{server.Port}{path}");
            if (origin is not null) request.Headers.Add("Origin", origin);
            if (body is not null) request.Content = new StringContent(body);
            using var response = await http.SendAsync(request);
            return response.StatusCode;
        }
        // A foreign Origin is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, await Send(HttpMethod.Get, "/", "https://evil.example"));
        // A POST with no Origin is refused with 400, as is an unknown player state.
        Assert.Equal(HttpStatusCode.BadRequest, await Send(HttpMethod.Post, "/player", null, "{}"));
        Assert.Equal(HttpStatusCode.BadRequest, await Send(HttpMethod.Post, "/player", GameLinkProtocol.AllowedOrigin, """{"type":"player","state":"dead"}"""));
        Assert.Equal(HttpStatusCode.NoContent, await Send(HttpMethod.Post, "/player", GameLinkProtocol.AllowedOrigin,
            $$"""{"type":"player","state":"playing","nickname":"바다","account":"{{Account}}1"}"""));
        // A player posted over plain HTTP is recorded with the legacy mode.
        Assert.Equal(("legacy", "바다"), (server.Current!.Mode, server.Current.Nickname));
        Assert.Equal(Account + "1", server.CurrentAccountToken);
        Assert.Equal(HttpStatusCode.OK, await Send(HttpMethod.Get, "/", GameLinkProtocol.AllowedOrigin));
        // A GET from the allowed origin returns 200 and leaves the stored player unchanged.
        Assert.Equal("바다", server.Current!.Nickname);
        Assert.Equal(HttpStatusCode.NotFound, await Send(HttpMethod.Get, "/nothing", null));

        // A Host other than this loopback port is refused with 421.
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, server.Port);
        var stream = tcp.GetStream();
        await stream.WriteAsync("GET / HTTP/1.1\r\nHost: evil.example\r\n\r\n"u8.ToArray());
        // Reading 64 bytes is enough to reach the status line.
        var reply = new byte[64];
        var read = await stream.ReadAsync(reply);
        Assert.StartsWith("HTTP/1.1 421", Encoding.ASCII.GetString(reply, 0, read));
    }
}
