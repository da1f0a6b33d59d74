/*
 * Server addresses, game-server status, the server API client, the CMS client and site links,
 * through the real classes with requests answered by a handler.
 */
using System.Net;
using System.Text.Json;
using PritaZo.Core;
using static PritaZo.Tests.TestHandler;

namespace PritaZo.Tests;

/// <summary>
/// Each test runs the real client against a TestHandler whose lambda picks a response by request
/// path. handler.Requests records every request that reaches it, which the tests use to count
/// network calls.
/// </summary>
public class CoreClientTests
{
    const string Ticket = "AllowedTicket000000000000000000000000000000";

    [Fact]
    public void AddressParsingFillsThePortAndBuildsTargets()
    {
        // Surrounding spaces are trimmed and a missing port becomes 30120. An explicit port, as in
        // play.example:80, is kept.
        var bare = ServerAddress.Parse(" 203.0.113.5 ");
        Assert.Equal("203.0.113.5:30120", bare.ConnectTarget);
        Assert.Equal("http://203.0.113.5:30120/info.json", bare.Resource("info.json").AbsoluteUri);
        Assert.Equal("fivem://connect/203.0.113.5:30120", bare.ProtocolUri("fivem"));
        Assert.Equal("play.example:80", ServerAddress.Parse("play.example:80").ConnectTarget);
        var secure = ServerAddress.Parse("https://play.example");
        // An https address is used as a full URL, with a trailing slash added, inside a quoted
        // connect command.
        Assert.Equal("connect \"https://play.example/\"", secure.ConsoleCommand);
        // A bracketed IPv6 literal also gets the default port.
        Assert.Equal("[::1]:30120", ServerAddress.Parse("[::1]").ConnectTarget);
    }

    /// <summary>
    /// Each input is rejected with the INVALID_ADDRESS code: an empty string, an address with user
    /// info, and a URL with a path.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("user@host:1")]
    [InlineData("http://host/path")]
    public void AddressRulesRejectOtherForms(string input) =>
        Assert.Equal("INVALID_ADDRESS", Assert.Throws<LauncherException>(() => ServerAddress.Parse(input)).Code);

    [Fact]
    public void ServerTextAndEntriesAreChecked()
    {
        // Colour codes such as ^2, tags such as ~r~ and the control character are all removed,
        // leaving "시그널 서버".
        Assert.Equal("시그널 서버", ServerAddress.CleanText("^2시그널~r~ 서버\u0001"));
        Assert.Throws<LauncherException>(() => ServerAddress.ValidateServer(new ServerDefinition("bad id", "x", "host")));
        // Resource accepted info.json above but refuses players.json with an ArgumentException.
        Assert.Throws<ArgumentException>(() => ServerAddress.Parse("host").Resource("players.json"));
    }

    [Fact]
    public async Task StatusReadsBothDocuments()
    {
        // info.json gets the vars and every other path gets the dynamic document.
        var handler = new TestHandler(request => request.RequestUri!.AbsolutePath == "/info.json"
            ? Json("""{"vars":{"sv_projectDesc":"^2시그널","sv_enforceGameBuild":"3095","sv_maxClients":"64","queueCount":"4"}}""")
            : Json("""{"clients":12,"sv_maxclients":"128"}"""));
        using var client = new ServerStatusClient(handler);
        var status = await client.GetAsync(new ServerDefinition("signal", "시그널", "127.0.0.1:30120"));
        // MaxPlayers comes out as 128, the dynamic document's value, rather than the 64 in
        // info.json. The name is cleaned of ^2, Queue comes from queueCount, and GameBuild comes
        // from sv_enforceGameBuild.
        Assert.Equal(("online", 12, 128, 4, "시그널", "3095"), (status.State, status.Players, status.MaxPlayers, status.Queue, status.Name, status.GameBuild));
        Assert.Equal(2, handler.Requests.Count);
    }

    [Fact]
    public async Task StatusGoesOfflineOnlyWhenBothDocumentsFail()
    {
        var server = new ServerDefinition("signal", "시그널", "127.0.0.1:30120");
        // info.json fails with 500, but the dynamic document alone keeps the state online.
        using var half = new ServerStatusClient(new TestHandler(request => request.RequestUri!.AbsolutePath == "/info.json"
            ? new HttpResponseMessage(HttpStatusCode.InternalServerError) : Json("""{"clients":"7"}""")));
        var partial = await half.GetAsync(server);
        // "7" given as a string still reads as 7. With no sv_maxclients, MaxPlayers stays null.
        Assert.Equal(("online", 7, (int?)null), (partial.State, partial.Players, partial.MaxPlayers));
        // An oversized body and a non-object root both count as failed documents.
        using var none = new ServerStatusClient(new TestHandler(request => request.RequestUri!.AbsolutePath == "/info.json"
            ? Json("[1]") : Json("{\"x\":\"" + new string('a', 1048576) + "\"}")));
        var offline = await none.GetAsync(server);
        Assert.Equal("offline", offline.State);
        Assert.NotNull(offline.Message);
        // So does a body cut off mid-read, as when the connection drops.
        using var cut = new ServerStatusClient(new TestHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new CutStream()) }));
        Assert.Equal("offline", (await cut.GetAsync(server)).State);
    }

    [Fact]
    public async Task ApiClientUsesEtagsVerdictsAndAccounts()
    {
        // normalSec is 5 here, yet the client reports 15.
        var statusBody = """{"status":"online","accepting":true,"reachable":true,"address":"127.0.0.1:5080","poll":{"normalSec":5}}""";
        // The first status request gets a body tagged "v1". A request carrying that tag gets 304.
        var handler = new TestHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/v1/servers/signal/status" when request.Headers.TryGetValues("If-None-Match", out var tags) && tags.First() == "\"v1\""
                => new HttpResponseMessage(HttpStatusCode.NotModified),
            "/api/v1/servers/signal/status" => WithTag(Json(statusBody)),
            "/api/v1/servers/signal/reconnect" => Json("""{"verdict":"allowed","validUntil":"2030-01-01T00:00:00Z","cause":"crash"}"""),
            "/api/v1/servers/signal/me" when request.Method == HttpMethod.Delete => new HttpResponseMessage(HttpStatusCode.NoContent),
            "/api/v1/servers/signal/me" when request.Headers.Authorization?.Parameter == Ticket
                => Json("""{"online":true,"characters":[{"citizenid":"AB1","nickname":"하늘","cash":-5,"lastPlayedAt":null,"groups":[{"name":"경찰"}]}]}"""),
            _ => new HttpResponseMessage(HttpStatusCode.Unauthorized)
        });
        using var api = new SignalApiClient(new Uri("http://127.0.0.1/api/"), "signal", handler);
        var first = await api.GetStatusAsync(default);
        var second = await api.GetStatusAsync(default);
        // The second call got 304 with no body, yet it still returns "online", so the client
        // reuses its earlier status.
        Assert.Equal("online", second!.Status);
        Assert.Equal(15, first!.NormalPollSeconds);
        Assert.Equal("127.0.0.1:5080", first.Address);
        Assert.Equal("\"v1\"", handler.Requests[1].Headers.GetValues("If-None-Match").Single());

        var verdict = await api.GetVerdictAsync(Ticket, default);
        Assert.Equal(("allowed", "crash"), (verdict!.Verdict, verdict.Cause));
        // The handler answers every reconnect path with allowed, so this "unknown" comes from the
        // client's own handling of the short ticket.
        Assert.Equal("unknown", (await api.GetVerdictAsync("short", default))!.Verdict);

        var account = await api.GetAccountAsync(Ticket, default);
        Assert.Equal("ok", account.Status);
        var character = Assert.Single(account.Account!.Characters);
        // Cash of -5 comes out as 0, and a null lastPlayedAt stays null.
        Assert.Equal(("하늘", 0L, "경찰", (DateTimeOffset?)null), (character.Nickname, character.Cash, character.Groups[0].Name, character.LastPlayedAt));
        // Replacing 'A' changes the token, so the Authorization parameter no longer matches. The
        // handler then answers 401, which the client reports as "unlinked".
        Assert.Equal("unlinked", (await api.GetAccountAsync(Ticket.Replace('A', 'B'), default)).Status);
        // The DELETE is answered with 204, which the client reports as true.
        Assert.True(await api.UnlinkAccountAsync(Ticket, default));

        static HttpResponseMessage WithTag(HttpResponseMessage response)
        {
            response.Headers.ETag = new("\"v1\"");
            return response;
        }
    }

    [Fact]
    public void StatusVerdictAndAccountParsingLimits()
    {
        var now = DateTimeOffset.UtcNow;
        JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;
        // An unrecognised status value makes the whole status null.
        Assert.Null(SignalApiProtocol.ReadStatus(Parse("""{"status":"busy"}"""), now));
        var live = SignalApiProtocol.ReadStatus(Parse("""{"status":"reboot","reconnect":{"allowed":false,"spreadSec":900},"poll":{"waitingSec":1},"address":"a b"}"""), now)!;
        // Traced from the input: spreadSec 900 becomes 600, waitingSec 1 becomes 2, the missing
        // normalSec gives 60, and the address with a space becomes null.
        Assert.Equal((false, 600, 2, 60, (string?)null), (live.ReconnectAllowed, live.SpreadSeconds, live.WaitingPollSeconds, live.NormalPollSeconds, live.Address));
        // Without a reconnect section, reconnecting counts as allowed.
        Assert.True(SignalApiProtocol.ReadStatus(Parse("""{"status":"online"}"""), now)!.ReconnectAllowed);

        // An allowed verdict with no validUntil is read as denied with the cause "invalid".
        Assert.Equal(("denied", "invalid"), Pair(SignalApiProtocol.ReadVerdict(Parse("""{"verdict":"allowed"}"""))));
        Assert.Null(SignalApiProtocol.ReadVerdict(Parse("""{"verdict":"maybe"}""")));
        // The overlong cause is dropped to null while the verdict itself is kept.
        Assert.Null(SignalApiProtocol.ReadVerdict(Parse("""{"verdict":"denied","cause":"aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa"}"""))!.Cause);

        // A characters value that is an object rather than an array makes the whole account null.
        Assert.Null(SignalApiProtocol.ReadAccount(Parse("""{"characters":{}}""")));
        // Twelve rows: the first has an id with a space, and the other eleven have valid ids, a
        // huge playtime and a plain-http avatar.
        var rows = string.Join(",", Enumerable.Range(0, 12).Select(index => index == 0 ? "{\"citizenid\":\"bad id\"}" : $"{{\"citizenid\":\"C{index}\",\"playtimeMinutes\":9000000000,\"avatar\":\"http://x\"}}"));
        var account = SignalApiProtocol.ReadAccount(Parse($$"""{"characters":[{{rows}}]}"""))!;
        // The bad id is dropped, leaving 11 valid rows, but only 9 are kept.
        Assert.Equal(9, account.Characters.Count);
        // A playtime of 9,000,000,000 becomes 100,000,000, and the plain-http avatar is dropped.
        Assert.Equal((100_000_000, (string?)null), (account.Characters[0].PlaytimeMinutes, account.Characters[0].Avatar));

        static (string, string?) Pair(ReconnectVerdict? verdict) => (verdict!.Verdict, verdict.Cause);
    }

    [Fact]
    public async Task CmsListsAreParsedAndCachedForAMinute()
    {
        // Setting this flag makes every later request fail with 502.
        var fail = false;
        var handler = new TestHandler(request => fail ? new HttpResponseMessage(HttpStatusCode.BadGateway) : request.RequestUri!.AbsolutePath switch
        {
            "/items/events" => Json("""{"data":[{"id":"e1","title":"^1겨울 축제","event_status":"progress","active_color":"red","main_image":{"id":"0B6F1C2E-9A4D-4F7E-8C1A-2D3E4F5A6B7C","type":"image/gif"}},{"id":"e2","title":" "}]}"""),
            "/items/store" => Json("""{"data":[{"id":"s1","title":"VIP","sort":5,"price":-1,"category":"vip, Bad Cat, vip"},{"id":"s2","title":"슬롯","sort":1,"price":4900},{"id":"s3","title":"신규","sort":null}]}"""),
            _ => Json("""{"data":[{"id":"v1","title":"소개","video_id":" dQw4w9WgXcQ ","created":"2026-11-01T10:00"},{"id":"v2","title":"x","video_id":"short"}]}""")
        });
        using var cms = new SignalCmsClient(handler);
        var events = await cms.GetEventsAsync(default);
        var item = Assert.Single(events);
        // The blank-titled e2 is dropped. The title loses its ^1 code, and the colour "red" reads
        // as null.
        Assert.Equal(("겨울 축제", "progress", (string?)null), (item.Title, item.Status, (string?)item.Color));
        // The image id is lowercased and placed under the CMS origin's assets path.
        Assert.Equal("https://cms.portal.example/assets/0b6f1c2e-9a4d-4f7e-8c1a-2d3e4f5a6b7c", item.Image);
        Assert.Contains("filter[status][_eq]=published", handler.Requests[0].RequestUri!.OriginalString);
        var store = await cms.GetStoreAsync(default);
        Assert.Equal(["s2", "s3", "s1"], store.Select(entry => entry.Id));
        // store[2] is s1, whose price of -1 reads as 0.
        Assert.Equal(0L, store[2].Price);
        // The category list "vip, Bad Cat, vip" keeps a single "vip".
        Assert.Equal(["vip"], store[2].Categories);
        var video = Assert.Single(await cms.GetVideosAsync(default));
        // The video id is trimmed and the "short" id is dropped. The created timestamp keeps only
        // its date.
        Assert.Equal(("dQw4w9WgXcQ", "2026-11-01"), (video.VideoId, video.Created));

        fail = true;
        // With the handler failing, events still come back from the cache. The count of 3 shows
        // that this call made no request at all.
        Assert.Single(await cms.GetEventsAsync(default));
        Assert.Equal(3, handler.Requests.Count);
    }

    [Fact]
    public void SiteLinksKeepOnlyAllowedHttpsLinks()
    {
        var links = SiteLinks.Read(JsonDocument.Parse("""
            {"discord":"https://discord.gg/new","store":"https://evil.example/","website":"http://portal.example/",
             "cms":"https://cms.portal.example/x","youtube":"https://user@youtube.com/","other":"https://portal.example/"}
            """).RootElement);
        // Only cms and discord survive. The store link points to another host, the website link is
        // plain http, the youtube link carries user info, and "other" is not a known key.
        Assert.Equal(["cms", "discord"], links.Keys.Order());
        // A host that merely ends in the allowed name is refused, as are a non-default port and a
        // host that belongs to a different key.
        Assert.False(SiteLinks.IsAllowed("website", "https://evilportal.example/"));
        Assert.False(SiteLinks.IsAllowed("website", "https://portal.example:8443/"));
        Assert.False(SiteLinks.IsAllowed("cms", "https://discord.gg/"));
        try
        {
            // Use changes process-wide state, so the finally block resets it with null and other
            // tests see the defaults.
            SiteLinks.Use(links);
            Assert.Equal("https://discord.gg/new", SiteLinks.Get("discord"));
            // Store was refused, so it falls back to the default. The CMS origin drops the /x
            // path.
            Assert.Equal(SiteLinks.Defaults["store"], SiteLinks.Get("store"));
            Assert.Equal("https://cms.portal.example", SiteLinks.CmsOrigin);
        }
        finally { SiteLinks.Use(null); }
    }

    [Fact]
    public async Task BodiesPastTheLimitAreRefused()
    {
        using var response = Json("{\"a\":\"" + new string('x', 100) + "\"}");
        // The body is over the 64-byte limit, so it fails with RESPONSE_TOO_LARGE before any JSON
        // is parsed.
        Assert.Equal("RESPONSE_TOO_LARGE", (await Assert.ThrowsAsync<LauncherException>(() => JsonHttp.ReadAsync(response, 64, default))).Code);
        using var bad = Json("{oops");
        // A malformed body under the limit raises a JsonException instead; ThrowsAnyAsync also
        // accepts derived types.
        await Assert.ThrowsAnyAsync<JsonException>(() => JsonHttp.ReadAsync(bad, 64, default));
    }

    [Fact]
    public void ApiAddressSwitchesOnlyToAcceptedNewAddresses()
    {
        var original = SignalServer.Definition.Address;
        // An invalid address and the address already in use both return false and leave the
        // definition as it is.
        Assert.False(SignalServer.UseApiAddress("not an address"));
        Assert.False(SignalServer.UseApiAddress(original));
        Assert.True(SignalServer.UseApiAddress("127.0.0.1:30121"));
        Assert.Equal("127.0.0.1:30121", SignalServer.Definition.Address);
        // The definition is shared static state, so the original address is put back for other
        // tests.
        SignalServer.UseApiAddress(original);
    }
}
