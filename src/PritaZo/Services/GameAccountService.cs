/*
 * Keeps one account-link token per Windows user, encrypted with DPAPI in the settings directory,
 * and asks the signal API which account it belongs to. Link stores a new token. GetAsync loads it,
 * returns a cached answer or fetches a new one, and forgets the link when the server says it is
 * unlinked. UnlinkAsync tells the server and forgets the link locally whatever the answer. _sync
 * guards the stored link and its file, while _fetch lets one GetAsync run at a time around the
 * cache fields.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PritaZo.Core;

namespace PritaZo.Services;

// What the player is identified as from the signal:// link the server lists hand us. The token is
// opaque to us: signed, scoped and short-lived, issued and checked by the signal server, so nothing
// here can become the account being claimed.
//
// It is also the only proof there is that this machine was given the server's name. A player who
// enters an address or finds one online has no token, and stays unlinked.
//
// Kept per user and machine rather than beside the launcher, because the launcher directory is
// replaced wholesale on every update and would drop the link each time.
public sealed class GameAccountService : IDisposable
{
    private SettingsStore _settings;
    private readonly SignalApiClient _api = new(SignalServer.ApiBase, SignalServer.ApiServerId);
    /// <summary>
    /// Only one GetAsync at a time, so two refreshes never both call the API or interleave cache
    /// writes.
    /// </summary>
    private readonly SemaphoreSlim _fetch = new(1, 1);
    private readonly object _sync = new();

    private readonly string _path;
    private StoredLink? _link;
    /// <summary>
    /// Set before reading, so a failed or rejected file is not retried during this run and the user
    /// stays unlinked until Link is called.
    /// </summary>
    private bool _loaded;
    private GameAccountResult? _last;
    private string? _lastToken;
    private DateTimeOffset _lastAt;
    /// <summary>
    /// Extra DPAPI input: a file protected with a different value fails to unprotect, which is
    /// logged and treated as no link.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PritaZo.GameAccount.v1");
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(30);
    /// <summary>
    /// A cached answer lasts 30 s, but a refresh request reuses it only up to 5 s. For example, a
    /// 10 s old answer serves a plain call, while a refresh fetches again.
    /// </summary>
    private static readonly TimeSpan RefreshAfter = TimeSpan.FromSeconds(5);

    public GameAccountService(SettingsStore settings)
    {
        _settings = settings;
        _path = Path.Combine(settings.DirectoryPath, "game-account.dat");
    }

    private sealed record StoredLink(string ServerId, string Token, DateTimeOffset LinkedAt);

    // `Linked` is whether a link is held, not whether the server still honours it: `Status` is what
    // would happen if something asked now. Opening the launcher makes no request unless a link is
    // already held, so the server never hears about someone who strayed onto it.
    public sealed record View(bool Linked, string Status, GameAccount? Account, DateTimeOffset? CheckedAt,
        DateTimeOffset? LinkedAt);

    public void Link(string token)
    {
        // Tokens that fail IsTicket are ignored without logging.
        if (!SignalApiProtocol.IsTicket(token)) return;
        lock (_sync)
        {
            // Relinking the same token writes nothing and logs nothing.
            if (Load()?.Token == token) return;
            _link = new StoredLink(SignalServer.ApiServerId, token, DateTimeOffset.UtcNow);
            // Dropping the cached answer makes the next GetAsync fetch for the new token.
            _last = null;
            // If saving fails, the link still lives in memory for this run.
            Save(_link);
        }

        _settings.Log("account.link", "게임 계정 연동");
    }

    public async Task<View> GetAsync(bool refresh, CancellationToken cancellation)
    {
        await _fetch.WaitAsync(cancellation);
        try
        {
            StoredLink? link;
            lock (_sync) link = Load();
            // Without a held link, no request is made.
            if (link is null) return new View(false, "unlinked", null, null, null);

            var age = DateTimeOffset.UtcNow - _lastAt;
            // The cache counts only for the token it was fetched with.
            if (_last is not null && _lastToken == link.Token && age <= CacheFor && (!refresh || age <= RefreshAfter))
            {
                return new View(true, _last.Status, _last.Account, _lastAt, link.LinkedAt);
            }

            var result = await _api.GetAccountAsync(link.Token, cancellation);

            // A transient failure leaves the last known answer in place: logging out because a
            // request timed out or a boot briefly failed would be worse than a stale status.
            _last = result.Status == "unavailable" && _lastToken == link.Token && _last?.Account is not null
                ? _last with { Status = "unavailable" }
                : result;
            _lastToken = link.Token;
            _lastAt = DateTimeOffset.UtcNow;

            // The link is forgotten only if it is still the one that was checked, since Link runs
            // outside _fetch and may have replaced it meanwhile.
            if (result.Status == "unlinked")
            {
                lock (_sync) { if (_link?.Token == link.Token) Forget(); }
                _settings.Log("account.link", "게임 계정 연동이 만료되었거나 해제되었습니다.");
                return new View(false, "unlinked", null, _lastAt, null);
            }

            return new View(true, _last.Status, _last.Account, _lastAt, link.LinkedAt);
        }
        finally
        {
            _fetch.Release();
        }
    }

    public async Task<bool> UnlinkAsync(CancellationToken cancellation)
    {
        StoredLink? link;
        lock (_sync) link = Load();
        if (link is null) return true;

        // Whatever the server answers, the local link is forgotten below. A false result only
        // changes the log line.
        var ok = await _api.UnlinkAccountAsync(link.Token, cancellation);
        lock (_sync)
        {
            if (_link?.Token == link.Token) Forget();
        }
        _settings.Log("account.link", ok ? "게임 계정 연동 해제" : "게임 계정 연동 해제 (서버에 알리지 못함, 마지막 접속 3일 뒤 만료)");
        return ok;
    }

    private StoredLink? Load()
    {
        if (_loaded) return _link;
        _loaded = true;
        try
        {
            if (!File.Exists(_path)) return null;
            var json = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            var stored = JsonSerializer.Deserialize<StoredLink>(json, JsonHttp.Options);
            // A file for another server id, or holding a malformed token, is treated as no link.
            _link = stored is not null && stored.ServerId == SignalServer.ApiServerId
                    && SignalApiProtocol.IsTicket(stored.Token)
                ? stored
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            _settings.Log("account.link", $"저장된 게임 계정 연동을 읽지 못했습니다: {e.GetType().Name}");
        }
        return _link;
    }

    private void Save(StoredLink link)
    {
        try
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(link, JsonHttp.Options);
            var protectedBytes = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
            // Writing to a .tmp file and then moving it over the real one means an interrupted
            // write leaves the previous file intact.
            File.WriteAllBytes(_path + ".tmp", protectedBytes);
            File.Move(_path + ".tmp", _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            _settings.Log("account.link", $"게임 계정 연동을 저장하지 못했습니다 (이번 실행 동안만 유지): {e.GetType().Name}");
        }
    }

    private void Forget()
    {
        _link = null;
        _last = null;
        // File.Delete does not throw when the file is already gone.
        try { File.Delete(_path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _settings.Log("account.link", $"게임 계정 연동 파일을 지우지 못했습니다: {e.GetType().Name}");
        }
    }

    public void Dispose()
    {
        // The API client and the semaphore are released here, and neither may be used afterwards.
        _api.Dispose();
        _fetch.Dispose();
    }
}
