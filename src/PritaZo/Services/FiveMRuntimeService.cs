/*
 * Runs a background loop that snapshots the game client's processes and, while the game runs, the
 * page URLs reported by a local HTTP endpoint, then classifies them into a status that drives
 * three behaviours: a deferred connect held by the client service, a countdown that ends in an
 * automatic connect or rejoin, and closing a client the stall policy flags. Live server status is
 * polled from the server API on its own schedule and feeds the rejoin policy and the open check
 * before an automatic connect. Anything that connects or closes the client holds Actions and
 * re-runs RefreshAsync inside it, so it acts on fresh state. Countdown fields have their own lock
 * because public methods clear them from other threads.
 */
namespace PritaZo.Services;

using System.Net;
using System.Diagnostics;
using System.Text.Json;
using System.Runtime.InteropServices;
using PritaZo.Core;

public sealed class FiveMRuntimeService : IDisposable
{
    private readonly SettingsStore _settings;
    private readonly FiveMService _client;
    private readonly ServerStatusClient _servers;
    private readonly Func<bool> _updatesAllowPlay;
    private readonly bool _allowAutomaticConnect;
    private readonly Func<GameLinkState?>? _link;
    private readonly Func<string, string, int>? _sendReconnect;
    /// <summary>
    /// Used only for the local endpoint: no redirects, proxy or cookies, and a 700 ms timeout so a
    /// silent endpoint delays a 1500 ms loop pass only briefly.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false, UseCookies = false })
    {
        Timeout = TimeSpan.FromMilliseconds(700)
    };
    /// <summary>
    /// Makes RefreshAsync exclusive, so the capture fields are written by one caller at a time;
    /// holders of Actions call RefreshAsync, so the lock order is always Actions, then this.
    /// </summary>
    private readonly SemaphoreSlim _refresh = new(1, 1);
    private readonly AutoConnectPolicy _automatic = new();
    private readonly SignalApiClient _api = new(
        SignalServer.ApiBase,
        SignalServer.ApiServerId);
    private readonly ReconnectPolicy _reconnect = new();
    private LiveServerStatus? _live;
    /// <summary>
    /// Next time PollLiveAsync may query the API, and how many queries in a row returned nothing,
    /// which sets the backoff.
    /// </summary>
    private DateTimeOffset _nextLiveCheck = DateTimeOffset.MinValue;
    private int _liveFailures;
    private bool _reconnectWasActive;
    private FiveMProcess[] _processes = [];
    private FiveMProcess[] _family = [];
    private readonly StalledClientPolicy _stalled = new();
    private string[]? _nui;
    private bool _captureSucceeded;
    /// <summary>
    /// Kept as raw ticks and milliseconds in longs so Interlocked can read and write them from the
    /// loop and from MarkLaunch callers on other threads.
    /// </summary>
    private long _pendingUntilTicks;
    private long _capturedAtMilliseconds;
    private DateTimeOffset _nextServerCheck = DateTimeOffset.MinValue;
    private string _lastState = "";
    /// <summary>
    /// When the current windowed game process was first seen; it is kept only while the same
    /// process id stays windowed.
    /// </summary>
    private DateTimeOffset? _gameWindowSince;
    private int? _gameWindowProcess;
    /// <summary>
    /// Set once client processes appear while a deferred connect is pending, so that their later
    /// disappearance can cancel it.
    /// </summary>
    private bool _pendingClientSeen;

    public FiveMRuntimeService(
        SettingsStore settings,
        FiveMService client,
        ServerStatusClient servers,
        Func<bool> updatesAllowPlay,
        bool allowAutomaticConnect,
        Func<GameLinkState?>? link = null,
        Func<string, string, int>? sendReconnect = null)
    {
        _settings = settings;
        _client = client;
        _servers = servers;
        _updatesAllowPlay = updatesAllowPlay;
        _allowAutomaticConnect = allowAutomaticConnect;
        _link = link;
        _sendReconnect = sendReconnect;
    }

    /// <summary>
    /// Serializes every action that connects, closes or cancels the client, across the loop and
    /// outside callers.
    /// </summary>
    public SemaphoreSlim Actions { get; } = new(1, 1);

    /// <summary>
    /// Connect counts as pending for 60 s after MarkLaunch or while the client service holds one;
    /// the capture counts as good only if it was complete and under 8000 ms old, so a capture taken
    /// 9 s ago reads as failed.
    /// </summary>
    public FiveMRuntimeStatus Current => FiveMRuntimeRules.Classify(
        _processes,
        SignalServer.Definition,
        _nui,
        DateTimeOffset.UtcNow.Ticks < Interlocked.Read(ref _pendingUntilTicks) || _client.HasPendingConnect,
        _captureSucceeded && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Interlocked.Read(ref _capturedAtMilliseconds) < 8000,
        _link?.Invoke()) with
    {
        CheckedAt = DateTimeOffset.FromUnixTimeMilliseconds(Interlocked.Read(ref _capturedAtMilliseconds)),
        AutoConnectResumeAt = _automatic.ResumeAt(DateTimeOffset.UtcNow),
        AutoConnectAttempts = _automatic.Attempts,
        Reconnect = _reconnect.Snapshot(DateTimeOffset.UtcNow, _live),
        Live = _live,
        Destination = SignalServer.Definition.Address,
        AutoConnectAt = CountdownAt,
        AutoConnectKind = _countdownKind
    };

    /// <summary>
    /// Lists every process, keeps those the rules count as family and returns the client subset of
    /// them; a failed name read skips the process, a failed title read keeps an empty title and no
    /// window, and an exception from the enumeration itself returns what was gathered so far with
    /// Complete false.
    /// </summary>
    public static (FiveMProcess[] Clients, FiveMProcess[] Family, bool Complete) Capture()
    {
        List<FiveMProcess> family = [];
        FiveMProcess[] Clients() => family.Where(item => FiveMRuntimeRules.IsClientProcess(item.Name)).ToArray();
        try
        {
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    string name;
                    try { name = process.ProcessName; } catch { continue; }
                    if (!FiveMRuntimeRules.IsFamilyProcess(name)) continue;
                    string title = "";
                    bool hasWindow = false;
                    try
                    {
                        title = process.MainWindowTitle;
                        hasWindow = process.MainWindowHandle != IntPtr.Zero;
                    }
                    catch { }
                    family.Add(new(process.Id, name, title, hasWindow));
                }
            }
            return (Clients(), family.ToArray(), true);
        }
        catch { return (Clients(), family.ToArray(), false); }
    }

    public async Task<FiveMRuntimeStatus> RefreshAsync(CancellationToken cancellation)
    {
        await _refresh.WaitAsync(cancellation);
        try
        {
            (_processes, _family, _captureSucceeded) = await Task.Run(Capture, cancellation);
            FiveMProcess? game = _processes.FirstOrDefault(process => FiveMRuntimeRules.IsGameProcess(process.Name) && process.HasWindow);
            // The timestamp survives only when the same process id still has a window; a new id
            // restarts it at now, and no windowed game process clears it.
            _gameWindowSince = game is not null &&
                game.Id == _gameWindowProcess
                ? _gameWindowSince
                : game is null ? null : DateTimeOffset.UtcNow;
            _gameWindowProcess = game?.Id;
            Interlocked.Exchange(ref _capturedAtMilliseconds, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // Cleared on every refresh, so null means the endpoint was not asked or did not
            // answer, and a list from a closed game never outlives it.
            _nui = null;
            if (_processes.Any(process => FiveMRuntimeRules.IsGameProcess(process.Name)))
                try
                {
                    using HttpResponseMessage response = await _http.GetAsync(
                        "http://127.0.0.1:13172/json/list",
                        HttpCompletionOption.ResponseHeadersRead,
                        cancellation);
                    using JsonDocument document = await JsonHttp.ReadAsync(response, 131072, cancellation);
                    // Reads at most 131072 bytes and 256 entries, and keeps only string url
                    // properties of object entries that are at most 2048 characters long.
                    if (response.StatusCode == HttpStatusCode.OK && document.RootElement.ValueKind == JsonValueKind.Array)
                        _nui = document.RootElement.EnumerateArray().Take(256)
                            .Where(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("url", out JsonElement url) && url.ValueKind == JsonValueKind.String)
                            .Select(item => item.GetProperty("url").GetString() ?? "")
                            .Where(url => url.Length <= 2048)
                            .ToArray();
                }
                catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or LauncherException)
                {
                    // Failures leave _nui null, including the 700 ms timeout; only the caller's
                    // own cancellation is rethrown.
                    cancellation.ThrowIfCancellationRequested();
                }
            return Current;
        }
        finally { _refresh.Release(); }
    }

    /// <summary>
    /// Each pass refreshes, feeds the status to the policies, handles a stall, the deferred
    /// connect, live polling, the rejoin step and the countdown in that order, then may start an
    /// automatic countdown, and waits 1500 ms; cancellation ends the loop quietly and any other
    /// exception is logged by type name and stops it.
    /// </summary>
    public void Start(CancellationToken cancellation)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                while (!cancellation.IsCancellationRequested)
                {
                    FiveMRuntimeStatus state = await RefreshAsync(cancellation);
                    DateTimeOffset now = DateTimeOffset.UtcNow;
                    _automatic.Observe(state, now);
                    if (state.State != _lastState)
                    {
                        _lastState = state.State;
                        _settings.Log("client.state", state.State);
                    }
                    // Automatic behaviour needs the constructor flag, the user setting and the
                    // update check all to allow it.
                    bool automatic = _allowAutomaticConnect && _settings.Current.AutoConnect && _updatesAllowPlay();
                    if (_stalled.Observe(automatic, state.Linked, _family, _nui, now))
                        await CloseStalledClientAsync(cancellation);
                    await SendPendingConnectAsync(state, now, cancellation);
                    await PollLiveAsync(cancellation);
                    await ReconnectStepAsync(state, automatic, cancellation);
                    // A denied rejoin lets the automatic check below run at once instead of
                    // waiting out its 30 s spacing.
                    if (_reconnect.TakeDenied() && automatic) _nextServerCheck = DateTimeOffset.MinValue;
                    await RunCountdownAsync(automatic, cancellation);
                    // The server status check runs at most every 30 s and only when no rejoin or
                    // countdown is in progress and the status allows connecting.
                    if (automatic && !_reconnect.Active && CountdownAt is null && state.CanConnect && now >= _nextServerCheck)
                    {
                        _nextServerCheck = now.AddSeconds(30);
                        ServerDefinition server = SignalServer.Definition;
                        ServerStatus current = await _servers.GetAsync(server, cancellation);
                        // Acceptance from live status is trusted only while it is under 3 minutes
                        // old; missing or older live status leaves the decision to the online
                        // state alone.
                        bool open = current.State == "online" &&
                            (_live is null || DateTimeOffset.UtcNow - _live.CheckedAt > TimeSpan.FromMinutes(3) || _live.Accepting);
                        await Actions.WaitAsync(cancellation);
                        try
                        {
                            state = await RefreshAsync(cancellation);
                            // Rechecked under Actions with a fresh refresh, since an outside
                            // action may have changed things during the status request.
                            if (_settings.Current.AutoConnect && _updatesAllowPlay() && !_reconnect.Active && _automatic.CanAttempt(true, open, state, now) && _client.Detect().Installed)
                            {
                                _automatic.Attempted(now);
                                StartCountdown("auto");
                            }
                        }
                        finally { Actions.Release(); }
                    }
                    await Task.Delay(1500, cancellation);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { _settings.Log("client.monitor", exception.GetType().Name); }
        }, cancellation);
    }

    /// <summary>
    /// Sends the connect the client service has queued once the deferred rules allow it, or drops
    /// it when the game has already moved on; the cheap decision is made first without the lock,
    /// then repeated under Actions on fresh state.
    /// </summary>
    private async Task SendPendingConnectAsync(
        FiveMRuntimeStatus state,
        DateTimeOffset now,
        CancellationToken cancellation)
    {
        if (!_client.HasPendingConnect)
        {
            _pendingClientSeen = false;
            return;
        }
        // If client processes were seen and then none remain, the client exited before it was
        // ready and the queued connect is dropped.
        if (state.ProcessCount > 0)
            _pendingClientSeen = true;
        else if (_pendingClientSeen)
        {
            _client.CancelPendingConnect();
            _pendingClientSeen = false;
            _settings.Log("server.connect", "메인 화면 전에 FiveM이 종료되어 접속 예약 취소");
            return;
        }
        // The connect IPC path is considered only once a game window exists and the detected
        // edition supports it.
        bool connectIpc = _gameWindowSince is not null &&
            FiveMConnectIpc.IsReady(_client.Detect().Edition);
        DeferredConnectDecision decision = DeferredConnectRules.Decide(
            state, _nui, _gameWindowSince, connectIpc, now);
        if (decision == DeferredConnectDecision.Wait) return;
        await Actions.WaitAsync(cancellation);
        try
        {
            state = await RefreshAsync(cancellation);
            now = DateTimeOffset.UtcNow;
            connectIpc = _gameWindowSince is not null &&
                FiveMConnectIpc.IsReady(_client.Detect().Edition);
            decision = DeferredConnectRules.Decide(state, _nui, _gameWindowSince, connectIpc, now);
            if (decision == DeferredConnectDecision.Wait) return;
            // AlreadyConnected means the game is already connecting, so the queued connect and the
            // pending window are both cleared instead of sending a second connect.
            if (decision == DeferredConnectDecision.AlreadyConnected)
            {
                _client.CancelPendingConnect();
                Interlocked.Exchange(ref _pendingUntilTicks, 0);
                _settings.Log("server.connect", "게임 접속이 이미 진행되어 접속 예약 취소");
                return;
            }
            if (_client.SendPendingConnect())
            {
                // 이 지연은 도착 지점 자체에서 시작했으므로 수동/자동 재시도 창을 다시 열지 않습니다.
                MarkLaunch(false);
                // Log value only: how long the game window had existed at the time of the
                // decision, 0 when there was none.
                double milliseconds = _gameWindowSince is DateTimeOffset since
                    ? Math.Max(0, (now - since).TotalMilliseconds)
                    : 0;
                _settings.Log(
                    "server.connect",
                    $"접속 준비 확인: {decision}, 게임 창 {milliseconds:N0}ms, NUI {(_nui is null ? "응답 없음" : _nui.Length + "개")}");
            }
        }
        catch (Exception exception)
        {
            _settings.Log("server.connect", exception.GetType().Name);
        }
        finally { Actions.Release(); }
    }

    /// <summary>
    /// Drops any queued connect and the pending window before closing the client, then resets the
    /// server check so the next pass may start a fresh automatic connect.
    /// </summary>
    private async Task CloseStalledClientAsync(CancellationToken cancellation)
    {
        await Actions.WaitAsync(cancellation);
        try
        {
            _client.CancelPendingConnect();
            Interlocked.Exchange(ref _pendingUntilTicks, 0);
            int closed = await Task.Run(_client.CloseClient, cancellation);
            _settings.Log("client.auto", "FiveM이 창 없이 멈춰 있어 관련 프로세스 " + closed + "개를 종료하고 다시 접속합니다");
            _nextServerCheck = DateTimeOffset.MinValue;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _settings.Log("client.auto", exception.GetType().Name);
        }
        finally { Actions.Release(); }
    }

    /// <summary>
    /// Polls the server API when due; each successful answer replaces _live and the site links and
    /// may update the saved server address.
    /// </summary>
    private async Task PollLiveAsync(CancellationToken cancellation)
    {
        bool active = _reconnect.Active;
        // Entering an active rejoin forces an immediate poll rather than waiting out the normal
        // interval.
        if (active && !_reconnectWasActive) _nextLiveCheck = DateTimeOffset.MinValue;
        _reconnectWasActive = active;
        if (DateTimeOffset.UtcNow < _nextLiveCheck) return;
        LiveServerStatus? status = await _api.GetStatusAsync(cancellation);
        _liveFailures = status is null ? _liveFailures + 1 : 0;
        if (status is not null)
        {
            _live = status;
            SiteLinks.Use(status.Links);
        }
        string? address = status?.Address;
        if (address is not null && SignalServer.UseApiAddress(address))
        {
            _settings.SaveServerAddress(SignalServer.ApiServerId, address);
            _settings.Log("server.address", "접속 주소 " + address);
        }
        // Without an answer during a rejoin the delay doubles from 5 s per failure, 5, 10, 20,
        // then 30 from the fourth on; outside a rejoin it is 60 s; with an answer the server
        // supplies the interval. Up to 2 s of random jitter is added.
        int seconds = status is null
            ? active ? Math.Min(30, 5 << Math.Min(_liveFailures - 1, 3)) : 60
            : active ? status.WaitingPollSeconds : status.NormalPollSeconds;
        _nextLiveCheck = DateTimeOffset.UtcNow.AddSeconds(seconds + Random.Shared.NextDouble() * 2);
    }

    /// <summary>
    /// Last logged rejoin phase, used only to log each change once.
    /// </summary>
    private string _reconnectPhase = "idle";

    private async Task ReconnectStepAsync(
        FiveMRuntimeStatus state,
        bool automatic,
        CancellationToken cancellation)
    {
        GameLinkState? link = _link?.Invoke();
        ReconnectAction action = _reconnect.Next(new(
            DateTimeOffset.UtcNow,
            automatic,
            link,
            state.ProcessCount > 0,
            state.State,
            state.CanConnect,
            _live));
        // A held ticket with no active rejoin is reported as playing, whatever the snapshot phase
        // says.
        string phase = _reconnect.Ticket is not null && !_reconnect.Active
            ? "playing"
            : _reconnect.Snapshot(DateTimeOffset.UtcNow, _live).Phase;
        if (phase != _reconnectPhase)
        {
            // Leaving playing with no link and automatic off gets a reason appended; settling back
            // to idle appends the snapshot's message when there is one.
            string suffix = link is null && _reconnectPhase == "playing" && !automatic
                ? " (자동 접속이 꺼져 있거나 업데이트 대기 중)"
                : phase == "idle" &&
                _reconnect.Snapshot(DateTimeOffset.UtcNow, _live).Message is string settled
                    ? " · " + settled
                    : "";
            _settings.Log("client.reconnect", "재접속 단계 " + _reconnectPhase + " → " + phase + suffix);
            _reconnectPhase = phase;
        }
        switch (action)
        {
            // AskVerdict and SendTicket act only while a ticket is held; any other action does
            // nothing this pass.
            case ReconnectAction.AskVerdict when _reconnect.Ticket is string ticket:
                ReconnectVerdict? verdict = await _api.GetVerdictAsync(ticket, cancellation);
                _reconnect.OnVerdict(verdict, DateTimeOffset.UtcNow);
                _settings.Log("client.reconnect", "재접속 판정 " + (verdict is null ? "응답 없음" : verdict.Verdict + (verdict.Cause is null ? "" : " (" + verdict.Cause + ")")));
                break;
            case ReconnectAction.Connect:
                StartCountdown("reconnect");
                break;
            case ReconnectAction.SendTicket when _reconnect.Ticket is string ticket:
                // Logs how many places took the lobby entry request, 0 when no sender was given.
                _settings.Log("client.reconnect", "로비 자동 입장 요청 " + (_sendReconnect?.Invoke(ticket, _reconnect.Nickname) ?? 0) + "곳");
                break;
        }
    }

    private readonly object _countdownSync = new();
    private DateTimeOffset? _countdownAt;
    private string? _countdownKind;
    public Action? CountdownStarted { get; set; }

    public DateTimeOffset? CountdownAt
    {
        get { lock (_countdownSync) return _countdownAt; }
    }

    /// <summary>
    /// Only one countdown runs at a time; a second start, even of another kind, is ignored and
    /// keeps the first due time and kind. The delay comes from the AutoConnectDelay setting, and
    /// the event is raised outside the lock.
    /// </summary>
    private void StartCountdown(string kind)
    {
        lock (_countdownSync)
        {
            if (_countdownAt is not null) return;
            _countdownAt = DateTimeOffset.UtcNow.AddSeconds(_settings.Current.AutoConnectDelay);
            _countdownKind = kind;
        }
        _settings.Log(kind == "reconnect" ? "client.reconnect" : "client.auto",
            _settings.Current.AutoConnectDelay + "초 후 자동 " + (kind == "reconnect" ? "재접속" : "접속") + " 시작");
        CountdownStarted?.Invoke();
    }

    public void ClearCountdown()
    {
        lock (_countdownSync) { _countdownAt = null; _countdownKind = null; }
    }

    /// <summary>
    /// Unlike ClearCountdown, also stops the rejoin and drops any queued connect, so a cancelled
    /// countdown is not replaced by another path.
    /// </summary>
    public void CancelCountdown()
    {
        ClearCountdown();
        _reconnect.Cancel(DateTimeOffset.UtcNow);
        _client.CancelPendingConnect();
        _settings.Log("client.auto", "카운트다운에서 자동 접속 취소");
    }

    /// <summary>
    /// Abandons the countdown if automatic behaviour was turned off or a rejoin countdown lost its
    /// active rejoin; once due it is cleared before connecting, so each countdown makes one attempt
    /// even if that attempt is skipped or fails.
    /// </summary>
    private async Task RunCountdownAsync(bool automatic, CancellationToken cancellation)
    {
        string kind;
        DateTimeOffset due;
        lock (_countdownSync)
        {
            if (_countdownAt is not DateTimeOffset value) return;
            (kind, due) = (_countdownKind ?? "auto", value);
        }
        if (!automatic || (kind == "reconnect" && !_reconnect.Active))
        {
            ClearCountdown();
            return;
        }
        if (DateTimeOffset.UtcNow < due) return;
        ClearCountdown();
        string area = kind == "reconnect" ? "client.reconnect" : "client.auto";
        await Actions.WaitAsync(cancellation);
        try
        {
            FiveMRuntimeStatus snapshot = await RefreshAsync(cancellation);
            if (!snapshot.CanConnect || !_client.Detect().Installed)
            {
                _settings.Log(area, "FiveM 상태 때문에 이번 자동 접속을 건너뜀");
                return;
            }
            // Tells Connect whether a client is already running, then opens the pending window
            // without counting a manual attempt.
            _client.Connect(SignalServer.Definition, snapshot.ProcessCount > 0);
            MarkLaunch(false);
            _settings.Log(area, kind == "reconnect" ? "자동 재접속 요청 전달" : "자동 접속 요청 전달");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _settings.Log(area, exception.GetType().Name);
        }
        finally { Actions.Release(); }
    }

    public void OnReconnectResult(bool ok, string reason)
    {
        _reconnect.OnEnterResult(ok, reason, DateTimeOffset.UtcNow);
        _settings.Log("client.reconnect", ok ? "로비 자동 입장 완료" : "로비 자동 입장 실패 " + reason);
    }

    public void CancelReconnect()
    {
        _reconnect.Cancel(DateTimeOffset.UtcNow);
        _client.CancelPendingConnect();
    }

    /// <summary>
    /// Opens a 60 s window in which Current reports a pending connect; only manual launches are
    /// recorded with the automatic policy.
    /// </summary>
    public void MarkLaunch(bool manual = true)
    {
        Interlocked.Exchange(ref _pendingUntilTicks, DateTimeOffset.UtcNow.AddSeconds(60).Ticks);
        if (manual) _automatic.ManualAttempted(DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Pausing also stops any rejoin and queued connect, so nothing connects while paused.
    /// </summary>
    public void PauseAutomatic()
    {
        _automatic.Pause(DateTimeOffset.UtcNow);
        _reconnect.Cancel(DateTimeOffset.UtcNow);
        _client.CancelPendingConnect();
    }

    /// <summary>
    /// Resets the server check so an automatic connect may be considered on the next loop pass.
    /// </summary>
    public void ResumeAutomatic()
    {
        _automatic.Resume();
        _nextServerCheck = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Throws unless a complete capture found no client processes; an incomplete capture is treated
    /// as running.
    /// </summary>
    public static void RequireStopped()
    {
        var (processes, _, complete) = Capture();
        if (!complete || processes.Length > 0)
            throw new LauncherException("CLIENT_RUNNING", "FiveM을 완전히 종료한 뒤 적용해 주세요.");
    }

    /// <summary>
    /// Tries windows whose title matches the server first, since OrderByDescending places true
    /// before false, and returns the first SetForegroundWindow result.
    /// </summary>
    public bool Focus()
    {
        ServerDefinition server = SignalServer.Definition;
        foreach (FiveMProcess candidate in _processes.OrderByDescending(process => FiveMRuntimeRules.MatchesServer(process.WindowTitle, server)))
            try
            {
                using Process process = Process.GetProcessById(candidate.Id);
                // The process is re-opened by id and its name rechecked, so an id now held by
                // another program is skipped; processes that exited or have no main window are
                // skipped too.
                if (!FiveMRuntimeRules.IsClientProcess(process.ProcessName)) continue;
                IntPtr window = process.MainWindowHandle;
                if (window == IntPtr.Zero) continue;
                // Only a minimized window gets the ShowWindowAsync call before
                // SetForegroundWindow.
                if (IsIconic(window)) _ = ShowWindowAsync(window, 9);
                return SetForegroundWindow(window);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
            }
        return false;
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(IntPtr handle, int command);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr handle);

    /// <summary>
    /// Disposes the local HTTP client and the API client; stop the loop first, since it still uses
    /// both.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
        _api.Dispose();
    }
}
