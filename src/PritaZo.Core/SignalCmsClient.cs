/*
 * Fetches the published events, store items and videos from the CMS and keeps each list in its own
 * one-minute cache. All three getters share one semaphore, so only one cache check or fetch runs
 * at a time. A caller that arrives during a fetch then finds the fresh cache and does not fetch
 * again. Each getter passes a query path and a parser to ReadAsync, which turns a failed request
 * into null. The getter then returns the old list, stale or not, or an empty one if nothing was
 * ever cached.
 */
using System.Net.Http;
using System.Text.Json;

namespace PritaZo.Core;

// Фронтовый клиент Directus: итемы и расписание меняются без перевыпуска лаунчера.
// Кэш 60 с, чтобы переключение страниц не било по нему лишний раз.
public sealed class SignalCmsClient : IDisposable
{
    /// <summary>
    /// A passed handler is used as is, so the no-redirect and no-cookie settings apply only to the
    /// default one; the client owns the handler and disposes it.
    /// </summary>
    public SignalCmsClient(HttpMessageHandler? handler = null)
    {
        _http = new HttpClient(handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        }) { Timeout = TimeSpan.FromSeconds(8) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("PritaZo/0.4");
    }

    public async Task<IReadOnlyList<CmsEvent>> GetEventsAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // An entry younger than CacheLife is returned without a request: one cached 59 s ago
            // is served, one cached 61 s ago is fetched again.
            if (_events is { } cached && DateTimeOffset.UtcNow - cached.At < CacheLife) return cached.Value;
            var value = await ReadAsync(
                "items/events?limit=12&sort=sort&filter[status][_eq]=published&" +
                "fields=id,title,event_status,active_color,sort,main_image.id,main_image.type",
                SignalCmsProtocol.ReadEvents, cancellationToken);
            // On failure the old timestamp stays, so the next call tries again instead of waiting
            // another minute.
            if (value is not null) _events = (DateTimeOffset.UtcNow, value);
            return _events?.Value ?? [];
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<CmsStoreItem>> GetStoreAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_store is { } cached && DateTimeOffset.UtcNow - cached.At < CacheLife) return cached.Value;
            var value = await ReadAsync(
                "items/store?limit=120&sort=sort&filter[status][_eq]=published&" +
                "fields=id,sort,title,price,category,main_image.id,main_image.type,description,hot,discount," +
                "origin_price,tags,limited_count,limited_time,limited",
                SignalCmsProtocol.ReadStore, cancellationToken);
            if (value is not null) _store = (DateTimeOffset.UtcNow, value);
            return _store?.Value ?? [];
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<CmsVideo>> GetVideosAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_videos is { } cached && DateTimeOffset.UtcNow - cached.At < CacheLife) return cached.Value;
            // The leading minus sorts by creation time descending, newest first.
            var value = await ReadAsync(
                "items/video?limit=120&sort=-created&filter[status][_eq]=published&" +
                "fields=id,title,video_id,created",
                SignalCmsProtocol.ReadVideos, cancellationToken);
            if (value is not null) _videos = (DateTimeOffset.UtcNow, value);
            return _videos?.Value ?? [];
        }
        finally { _gate.Release(); }
    }

    async Task<IReadOnlyList<T>?> ReadAsync<T>(string path, Func<JsonElement, IReadOnlyList<T>> read,
        CancellationToken cancellationToken)
    {
        try
        {
            // The slash after the origin makes the path resolve under it instead of replacing a
            // last path segment.
            using var response = await _http.GetAsync(new Uri(new Uri(SignalCmsProtocol.Origin + "/"), path),
                HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // The default handler follows no redirects, so a 3xx answer also ends here as a
            // failure.
            if (!response.IsSuccessStatusCode) return null;
            using var payload = await JsonHttp.ReadAsync(response, 524288, cancellationToken);
            return read(payload.RootElement);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return null; }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or LauncherException) { return null; }
    }

    public void Dispose()
    {
        _http.Dispose();
        _gate.Dispose();
    }

    static readonly TimeSpan CacheLife = TimeSpan.FromMinutes(1);

    readonly HttpClient _http;
    readonly SemaphoreSlim _gate = new(1, 1);
    (DateTimeOffset At, IReadOnlyList<CmsEvent> Value)? _events;
    (DateTimeOffset At, IReadOnlyList<CmsStoreItem> Value)? _store;
    (DateTimeOffset At, IReadOnlyList<CmsVideo> Value)? _videos;
}
