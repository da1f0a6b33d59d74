/*
 * Queries a game server's status over HTTP by fetching two JSON resources in parallel and merging
 * them into a ServerStatus. GetAsync validates and parses the address, then starts both fetches
 * through GetResourceAsync. GetResourceAsync turns failed status codes, non-object roots, timeouts
 * and known request or parse errors into null, so one missing resource still yields an online
 * status. An offline status with a message is returned only when both fetches are null or
 * validation or a request fails. One HttpClient is shared by all calls and released by Dispose.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace PritaZo.Core;

public sealed class ServerStatusClient : IDisposable
{
    private readonly HttpClient _http;

    public ServerStatusClient(HttpMessageHandler? handler = null)
    {
        // Redirects and cookies are disabled only on the default handler; a supplied handler is
        // used as given.
        _http = new HttpClient(handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        })
        {
            // A timeout surfaces as OperationCanceledException, which the filtered catches below
            // map to null or an offline status unless the caller's token was cancelled.
            Timeout = TimeSpan.FromSeconds(7)
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("PritaZo/0.1.0");
    }

    public async Task<ServerStatus> GetAsync(ServerDefinition server, CancellationToken cancellationToken = default)
    {
        ServerAddress.ValidateServer(server);
        var endpoint = ServerAddress.Parse(server.Address);
        var timer = Stopwatch.StartNew();

        try
        {
            // Both requests start before either is awaited, so their latency overlaps and the
            // timer measures roughly the slower one.
            var dynamicTask = GetResourceAsync(endpoint.Resource("dynamic.json"), cancellationToken);
            var infoTask = GetResourceAsync(endpoint.Resource("info.json"), cancellationToken);
            await Task.WhenAll(dynamicTask, infoTask);
            // WhenAll has already completed both tasks, so these awaits only take their results.
            using var dynamic = await dynamicTask;
            using var info = await infoTask;
            timer.Stop();

            if (dynamic is null && info is null)
            {
                return Offline(server, "서버 정보를 조회하지 못했습니다. FiveM에서 직접 접속을 시도할 수 있습니다.");
            }

            // Players come only from the dynamic document; for example, if dynamic.json fails but
            // info vars hold sv_maxClients 64, max becomes 64 and players stays null.
            var players = dynamic is null ? null : JsonHttp.Number(dynamic.RootElement, "clients");
            var max = dynamic is null ? null : JsonHttp.Number(dynamic.RootElement, "sv_maxclients");
            string? name = null;
            string? build = null;
            int? queue = null;

            if (info is not null && info.RootElement.TryGetProperty("vars", out var vars) && vars.ValueKind == JsonValueKind.Object)
            {
                name = ServerAddress.CleanText(JsonHttp.Text(vars, "sv_projectDesc"), 240);
                build = JsonHttp.Text(vars, "sv_enforceGameBuild");
                max ??= JsonHttp.Number(vars, "sv_maxClients") ?? JsonHttp.Number(vars, "sv_maxclients");
                queue = JsonHttp.Number(vars, "queueCount") ?? JsonHttp.Number(vars, "queue_count");
            }

            return new ServerStatus(
                server.Id,
                "online",
                players,
                max,
                queue,
                timer.ElapsedMilliseconds,
                name,
                build,
                DateTimeOffset.UtcNow,
                null);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Offline(server, "서버 상태 조회 시간이 초과되었습니다.");
        }
        catch (HttpRequestException)
        {
            return Offline(server, "서버 정보를 조회할 수 없습니다. 네트워크 연결을 확인해 주세요.");
        }
        catch (JsonException)
        {
            return Offline(server, "서버 상태 응답 형식을 확인할 수 없습니다.");
        }
        catch (LauncherException exception)
        {
            return Offline(server, exception.Message);
        }
    }

    private async Task<JsonDocument?> GetResourceAsync(Uri uri, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            var document = await JsonHttp.ReadAsync(response, 1048576, cancellationToken);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                return document;
            }
            // The caller receives only object documents, so any other root is disposed here, and
            // the null still lets the other resource count.
            document.Dispose();
            return null;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or LauncherException)
        {
            return null;
        }
    }

    private static ServerStatus Offline(ServerDefinition server, string message) =>
        new(server.Id, "offline", null, null, null, null, null, null, DateTimeOffset.UtcNow, message);

    /// <summary>
    /// HttpClient built this way also disposes its handler, including a caller-supplied one.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
