/*
 * The launcher's main window. It creates the services once and joins them: settings, the FiveM
 * client, game-server status, the CMS, the linked game account, the launcher's updates, the
 * loopback game link for in-game pages and the runtime loop. A one-second timer shows the runtime
 * status, rejoin message and countdown and links the account that the game link reports; the
 * server status and the CMS lists are refreshed now and then. Closing cancels the loop, closes the
 * client and disposes the services. A smoke run writes its first runtime status and the game
 * link's port to the smoke output file and closes.
 */
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using PritaZo.Core;
using PritaZo.Services;

namespace PritaZo;

public partial class MainWindow
{
    /// <summary>
    /// Builds major.minor.build from the assembly version; an unset build number is -1, so Math.Max
    /// turns an assembly version of 1.4 into "1.4.0", and "0.1.0" is used only when the assembly
    /// has no version at all.
    /// </summary>
    private static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version is { } version
        ? $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}" : "0.1.0";
    private readonly CancellationTokenSource _cancellation = new();
    private readonly SettingsStore _settings = new();
    private readonly FiveMService _client;
    private readonly ServerStatusClient _servers = new();
    private readonly SignalCmsClient _cms = new();
    private readonly GameAccountService _accounts;
    private readonly LauncherUpdateService _updates = new(Version);
    private readonly GameLinkServer _link;
    private readonly FiveMRuntimeService _runtime;
    private readonly DispatcherTimer _timer;
    private DateTimeOffset _nextServerRefresh = DateTimeOffset.MinValue;
    private DateTimeOffset _nextNewsRefresh = DateTimeOffset.MinValue;
    private string? _accountToken;

    public MainWindow()
    {
        InitializeComponent();
        // A saved address for the API server id replaces the default API address; this runs first,
        // before any service below is constructed.
        if (_settings.Current.ServerAddresses?.TryGetValue(SignalServer.ApiServerId, out var address) == true)
            SignalServer.UseApiAddress(address);
        _client = new FiveMService(_settings);
        _accounts = new GameAccountService(_settings);
        // A smoke run takes a free port, so it never answers the player's in-game pages.
        _link = new GameLinkServer(LauncherInfo, _settings.Log, App.SmokeOutput is null ? App.LinkPort : 0);
        _link.Start();
        // The first delegate is read again on every call, so automatic connecting stops as soon as
        // a later update check marks the update mandatory, without rebuilding the runtime.
        _runtime = new FiveMRuntimeService(_settings, _client, _servers, () => !_updates.View.Mandatory, App.SmokeOutput is null,
            () => _link.Current, _link.SendReconnect);
        _link.ReconnectResult += _runtime.OnReconnectResult;
        // The runtime may raise CountdownStarted off the UI thread; BeginInvoke queues Restore
        // onto the window's dispatcher, where its window properties may be changed.
        _runtime.CountdownStarted = () => Dispatcher.BeginInvoke(Restore);
        _runtime.Start(_cancellation.Token);
        // Background priority lets input and layout go first; the timer is started only in
        // StartAsync, and a smoke run never starts it.
        _timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += async (_, _) => await TickAsync();
        ShowSettings();
        ShowUpdate();
        // Work that awaits the network waits for Loaded, so the constructor only wires services
        // and fills the settings and update panels.
        Loaded += async (_, _) => await StartAsync();
        Closing += OnClosing;
    }

    /// <summary>
    /// Back from minimized or hidden, and to the front.
    /// </summary>
    public void Restore()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Setting Topmost and clearing it at once lifts the window above other windows without
        // leaving it pinned on top.
        Topmost = true;
        Topmost = false;
    }

    private GameLinkLauncherInfo LauncherInfo()
    {
        var update = _updates.View;
        var settings = _settings.Current;
        // A failed update counts as available, so the game link offers a retry; the shown version
        // falls back to the current one when no check has found a newer version.
        return new GameLinkLauncherInfo(Version, update.State is "available" or "failed", update.Mandatory, update.LatestVersion ?? update.CurrentVersion,
            settings.AutoLogin, settings.MuteLoadingMusic);
    }

    private async Task StartAsync()
    {
        try
        {
            // A smoke run refreshes the runtime once, writes its state, message and the link port,
            // and closes before the timer, account or update check start.
            if (App.SmokeOutput is not null)
            {
                var status = await _runtime.RefreshAsync(_cancellation.Token);
                await File.WriteAllTextAsync(App.SmokeOutput, JsonSerializer.Serialize(new
                {
                    status.State,
                    status.Message,
                    LinkPort = _link.Port
                }, JsonHttp.Options));
                Close();
                return;
            }
            // The timer runs while the account and update check are still awaited; once the check
            // ends, the buttons and the game link are both refreshed with its result.
            _timer.Start();
            await AccountAsync(false);
            await _updates.CheckAsync(_cancellation.Token);
            ShowUpdate();
            _link.PublishLauncherInfo();
        }
        catch (OperationCanceledException) { }
    }

    private async Task TickAsync()
    {
        var status = _runtime.Current;
        StatusText.Text = status.Message;
        ReconnectText.Text = status.Reconnect?.Message ?? "";
        // The seconds are rounded up and never below zero: a countdown due in 4.2 s shows 5, and
        // one already past shows 0. With no countdown, a paused auto-connect shows its local
        // resume time.
        CountdownText.Text = status.AutoConnectAt is { } due
            ? $"{Math.Max(0, (int)Math.Ceiling((due - DateTimeOffset.UtcNow).TotalSeconds))}초 후 자동 {(status.AutoConnectKind == "reconnect" ? "재접속" : "접속")}"
            : status.AutoConnectResumeAt is { } resume ? $"자동 접속 일시 정지 ({resume.ToLocalTime():HH:mm}까지)" : "";
        // Cancel is offered while a countdown is pending or a reconnect is in any phase other than
        // idle or none.
        CancelButton.IsEnabled = status.AutoConnectAt is not null || status.Reconnect?.Phase is not (null or "idle");
        try
        {
            // Remembering the last token means the account is linked once per new token, not on
            // every tick.
            if (_link.CurrentAccountToken is { } token && token != _accountToken)
            {
                _accountToken = token;
                _accounts.Link(token);
                await AccountAsync(false);
            }
            var now = DateTimeOffset.UtcNow;
            // The next refresh time is set before the await, so ticks that fire while the request
            // is pending do not start another one; after a failure the next try waits the full 30
            // s.
            if (now >= _nextServerRefresh)
            {
                _nextServerRefresh = now.AddSeconds(30);
                var server = await _servers.GetAsync(SignalServer.Definition, _cancellation.Token);
                // Unknown player counts show "?" and an unknown queue shows 0; an offline server
                // shows its own message or a default one.
                ServerText.Text = server.State == "online"
                    ? $"{server.Name ?? SignalServer.Definition.Name} · {server.Players?.ToString() ?? "?"} / {server.MaxPlayers?.ToString() ?? "?"}명 · 대기 {server.Queue ?? 0}명"
                    : server.Message ?? "서버에 연결할 수 없습니다.";
            }
            if (now >= _nextNewsRefresh)
            {
                _nextNewsRefresh = now.AddMinutes(5);
                // The three lists load one after another; an exception in one skips the rest until
                // the next five-minute round.
                EventList.ItemsSource = (await _cms.GetEventsAsync(_cancellation.Token)).Select(item => item.Title).ToArray();
                StoreList.ItemsSource = (await _cms.GetStoreAsync(_cancellation.Token)).Select(item => $"{item.Title} · {item.Price:N0}원").ToArray();
                VideoList.ItemsSource = (await _cms.GetVideosAsync(_cancellation.Token)).Select(item => item.Title).ToArray();
            }
        }
        catch (OperationCanceledException) { }
        catch (LauncherException exception) { MessageText.Text = exception.Message; }
    }

    private async Task AccountAsync(bool refresh)
    {
        var view = await _accounts.GetAsync(refresh, _cancellation.Token);
        // Three cases: nothing linked, linked with status "ok" (adding an online mark), or linked
        // but not loaded.
        AccountText.Text = !view.Linked ? "연동된 게임 계정이 없습니다. 게임에 접속하면 자동으로 연동됩니다."
            : view.Status == "ok" ? $"게임 계정이 연동되어 있습니다{(view.Account!.Online ? " (접속 중)" : "")}."
            : "계정 정보를 불러오지 못했습니다. 잠시 후 다시 시도해 주세요.";
        // With no account the list source becomes null and empties; playtime is shown in whole
        // hours, so 125 minutes shows 2.
        CharacterList.ItemsSource = view.Account?.Characters
            .Select(character => $"{character.Nickname} · 현금 {character.Cash:N0} · 은행 {character.Bank:N0} · {character.PlaytimeMinutes / 60}시간")
            .ToArray();
    }

    private void ShowSettings()
    {
        var settings = _settings.Current;
        AutoConnectBox.IsChecked = settings.AutoConnect;
        DelayBox.Text = settings.AutoConnectDelay.ToString();
        AutoLoginBox.IsChecked = settings.AutoLogin;
        MuteMusicBox.IsChecked = settings.MuteLoadingMusic;
        // The saved path wins, then the detected client, then a not-found message.
        FiveMPathText.Text = settings.FiveMPath ?? _client.Detect().Path ?? "FiveM을 찾지 못했습니다.";
    }

    private void ShowUpdate()
    {
        var update = _updates.View;
        UpdateText.Text = $"현재 버전 {update.CurrentVersion}" + (update.Message is null ? "" : " · " + update.Message);
        UpdateButton.IsEnabled = update.State is "available" or "failed";
        // This matches the runtime delegate: a mandatory update blocks both manual and automatic
        // connecting.
        ConnectButton.IsEnabled = !update.Mandatory;
    }

    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The runtime's Actions semaphore keeps this connect from overlapping the runtime's
            // own actions; it is released in finally even when Connect throws.
            await _runtime.Actions.WaitAsync(_cancellation.Token);
            try
            {
                var status = await _runtime.RefreshAsync(_cancellation.Token);
                MessageText.Text = _client.Connect(SignalServer.Definition, status.ProcessCount > 0).Message;
                _runtime.MarkLaunch();
            }
            finally { _runtime.Actions.Release(); }
        }
        catch (OperationCanceledException) { }
        catch (LauncherException exception) { MessageText.Text = exception.Message; }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // A pending countdown is cancelled first; only without one does the button cancel the
        // reconnect.
        if (_runtime.CountdownAt is not null) _runtime.CancelCountdown();
        else _runtime.CancelReconnect();
    }

    private void PauseButton_Click(object sender, RoutedEventArgs e) => _runtime.PauseAutomatic();

    private void ResumeButton_Click(object sender, RoutedEventArgs e) => _runtime.ResumeAutomatic();

    private void FocusButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_runtime.Focus()) MessageText.Text = "FiveM 창을 찾지 못했습니다.";
    }

    private async void AccountRefreshButton_Click(object sender, RoutedEventArgs e) => await AccountAsync(true);

    private async void UnlinkButton_Click(object sender, RoutedEventArgs e)
    {
        await _accounts.UnlinkAsync(_cancellation.Token);
        await AccountAsync(false);
    }

    private void SettingsChanged(object sender, RoutedEventArgs e)
    {
        // Text that is not a number keeps the saved delay, and a number is clamped to 0–60, so
        // "90" is saved and shown as 60.
        var delay = int.TryParse(DelayBox.Text, out var seconds) ? Math.Clamp(seconds, 0, 60) : _settings.Current.AutoConnectDelay;
        _settings.Save(_settings.Current with
        {
            AutoConnect = AutoConnectBox.IsChecked == true,
            AutoConnectDelay = delay,
            AutoLogin = AutoLoginBox.IsChecked == true,
            MuteLoadingMusic = MuteMusicBox.IsChecked == true
        });
        DelayBox.Text = delay.ToString();
        // Auto-login and the music setting are part of the launcher info, so the game link gets
        // the new values at once.
        _link.PublishLauncherInfo();
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "FiveM|FiveM.exe", Title = "FiveM.exe 선택" };
        if (dialog.ShowDialog(this) != true) return;
        if (!FiveMService.IsValidClientPath(dialog.FileName))
        {
            MessageText.Text = "FiveM.exe 파일을 선택해 주세요.";
            return;
        }
        _settings.Save(_settings.Current with { FiveMPath = dialog.FileName });
        ShowSettings();
    }

    private void LinkButton_Click(object sender, RoutedEventArgs e)
    {
        // Each link button carries its target in Tag.
        try { FiveMService.OpenLink((string)((Button)sender).Tag); }
        catch (Exception exception) when (exception is LauncherException or Win32Exception) { MessageText.Text = exception.Message; }
    }

    private void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        try { _updates.StartUpdate(); }
        catch (Exception exception) when (exception is LauncherException or Win32Exception) { MessageText.Text = exception.Message; }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        _timer.Stop();
        // The timer is stopped and the token cancelled before disposal, so pending ticks and
        // awaits end with OperationCanceledException instead of using disposed services.
        _cancellation.Cancel();
        // The launcher closes the game on its way out; a smoke run leaves the player's game alone.
        if (App.SmokeOutput is null) _client.CloseClient();
        _runtime.Dispose();
        _link.Dispose();
        _accounts.Dispose();
        _servers.Dispose();
        _cms.Dispose();
    }
}
