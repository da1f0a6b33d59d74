/*
 * Decides which state a FiveM client is in for one server, using the process list, window titles,
 * NUI page addresses and an optional game link, and decides when an automatic connect may fire.
 * Classify sorts processes into client and game processes and picks the game whose window title
 * matches the server. It then applies a fixed precedence: link, failed capture, no clients, main
 * menu, server menu, title match, pending launch, no game process, and finally unknown.
 * AutoConnectPolicy is fed each status through Observe and then asked through CanAttempt. The
 * caller must report every try with Attempted or ManualAttempted. All policy state sits behind one
 * lock, so counters stay consistent across threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PritaZo.Core;

public sealed record FiveMProcess(int Id, string Name, string WindowTitle, bool HasWindow);

/// <summary>
/// When built by Classify, only Linked, Nickname and GameId among the init-only properties get
/// values; the rest keep their defaults.
/// </summary>
public sealed record FiveMRuntimeStatus(
    string State,
    bool Running,
    bool CanConnect,
    bool CanFocus,
    int ProcessCount,
    string WindowTitle,
    string Evidence,
    bool NuiAvailable,
    DateTimeOffset CheckedAt,
    string Message)
{
    public DateTimeOffset? AutoConnectResumeAt { get; init; }
    public int AutoConnectAttempts { get; init; }
    public bool Linked { get; init; }
    public string? Nickname { get; init; }
    public string? GameId { get; init; }
    public ReconnectSnapshot? Reconnect { get; init; }
    public LiveServerStatus? Live { get; init; }
    public string? Destination { get; init; }
    /// <summary>
    /// Absolute instant at which the next automatic Connect is planned. Null when no reconnect regime applies.
    /// </summary>
    public DateTimeOffset? AutoConnectAt { get; init; }
    /// <summary>Why the next automatic Connect will fire.</summary>
    public string? AutoConnectKind { get; init; }
}

public static partial class FiveMRuntimeRules
{
    /// <summary>
    /// Matches stems such as FiveM_GTAProcess or FiveM_b123_GameProcess_Enhanced, ignoring case;
    /// the "_b" plus digits segment and the "_Enhanced" suffix are both optional.
    /// </summary>
    [GeneratedRegex(@"^FiveM(?:_b\d+)?_(?:GTAProcess|GameProcess)(?:_Enhanced)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex GameProcessPattern();

    /// <summary>
    /// The extension is removed first, so "FiveM_GTAProcess.exe" and "FiveM_GTAProcess" both match.
    /// </summary>
    public static bool IsGameProcess(string name) =>
        GameProcessPattern().IsMatch(Path.GetFileNameWithoutExtension(name));

    public static bool IsClientProcess(string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        // A client is either a game process or a process whose stem is exactly "FiveM", compared
        // without regard to case.
        return IsGameProcess(name) || stem.Equals("FiveM", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts "FiveM" followed by any number of underscore-separated alphanumeric segments, for
    /// example "FiveM_Foo_Bar".
    /// </summary>
    [GeneratedRegex(@"^FiveM(?:_[A-Za-z0-9]+)*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FamilyProcessPattern();

    /// <summary>
    /// Matches the wider FiveM process family; client recognition remains the narrow
    /// GTAProcess/GameProcess pattern above.
    /// </summary>
    public static bool IsFamilyProcess(string name) =>
        FamilyProcessPattern().IsMatch(Path.GetFileNameWithoutExtension(name));

    /// <summary>
    /// True only when exactly one NUI address is present and, after query, fragment and trailing
    /// slashes are removed, it equals the main-menu page; a list with two pages is false even if
    /// one of them is the main menu.
    /// </summary>
    public static bool IsMainMenu(IReadOnlyList<string> nuiUrls) =>
        nuiUrls is { Count: 1 } && nuiUrls[0].Split('?', '#')[0].TrimEnd('/') == "https://nui-game-internal/ui/app/index.html";

    public static bool MatchesServer(string title, ServerDefinition server)
    {
        // The name is cleaned and capped at 240 characters; names shorter than 2 characters never
        // match, because they would match almost any title.
        var name = ServerAddress.CleanText(server.Name, 240).Trim();
        if (name.Length < 2) return false;
        if (title.Contains(name, StringComparison.OrdinalIgnoreCase))
            return true;
        // Also accepts the server name in base64 of its UTF-8 bytes; this comparison is ordinal
        // because base64 letters are case-significant.
        if (title.Contains(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(name)), StringComparison.Ordinal))
            return true;
        // The "signal" server also matches by its short name in the title; "signal" inside a longer word does not count.
        return server.Id == "signal"
            && Regex.IsMatch(title, @"(?<![a-zA-Z])signal(?![a-zA-Z])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    public static FiveMRuntimeStatus Classify(
        IReadOnlyList<FiveMProcess> processes,
        ServerDefinition server,
        IReadOnlyList<string>? nuiUrls,
        bool pendingLaunch = false,
        bool captureSucceeded = true,
        GameLinkState? link = null)
    {
        var clients = processes.Where(item => IsClientProcess(item.Name)).ToArray();
        var games = clients.Where(item => IsGameProcess(item.Name)).ToArray();
        var selected = games.FirstOrDefault(item => MatchesServer(item.WindowTitle, server));
        // Title preference: the matching game window, then the first game with a window, then the
        // first client with a window; if none of these exists, the title stays null.
        var title = selected?.WindowTitle ?? games.FirstOrDefault(item => item.HasWindow)?.WindowTitle ?? clients.FirstOrDefault(item => item.HasWindow)?.WindowTitle;
        var focus = clients.Any(item => item.HasWindow);

        // A game link overrides both the process census and the NUI evidence.
        if (link is not null)
        {
            // "lobby" maps to connecting; every other PlayerState, including an unrecognised one,
            // maps to playing. A linked status can never connect.
            var (state, connect, evidence, message) = link.PlayerState switch
            {
                "lobby" => ("connecting", false, "link", $"{server.Name}에 접속했습니다. 캐릭터 선택 화면입니다."),
                "playing" => ("playing", false, "link",
                    link.Nickname is { } playName ? $"{server.Name}에서 {playName} 님으로 플레이 중입니다." : $"{server.Name}에서 플레이 중입니다."),
                _ => ("playing", false, "link", $"{server.Name} 접속이 확인됐습니다."),
            };
            return CreateStatus(state, connect, evidence, message);
        }

        // A failed capture is checked after the link and before the process census, since an empty
        // process list would otherwise read as idle.
        if (!captureSucceeded)
            return CreateStatus("unknown", false, "unavailable", "FiveM 실행 상태를 읽지 못했습니다.");

        // With no client process, the state is idle and connectable, unless a launch is pending,
        // in which case it is starting.
        if (clients.Length == 0)
        {
            if (!pendingLaunch)
                return CreateStatus("idle", true, "process", "FiveM이 실행 중이 아닙니다.");
            return CreateStatus("starting", false, "request", "FiveM 실행 요청을 기다리고 있습니다.");
        }

        // Uses the same normalisation as IsMainMenu; a null list counts as empty here.
        var normalized = (nuiUrls ?? []).Select(value => value.Split('?', '#')[0].TrimEnd('/')).ToArray();
        var mainMenu = normalized.Length == 1 && normalized[0] == "https://nui-game-internal/ui/app/index.html";
        var serverMenu = normalized.Length == 1 && normalized[0] == "nui://game/ui/root.html";
        // On the main menu, CanConnect is the opposite of pendingLaunch, so a pending launch shows
        // starting rather than ready.
        if (mainMenu)
            return CreateStatus(pendingLaunch ? "starting" : "ready", !pendingLaunch, "nui",
                pendingLaunch ? "FiveM에서 접속을 준비하고 있습니다." : "FiveM 메인 화면이 감지됐습니다.");
        // The server menu only counts as connecting when a game window also matches the server.
        if (serverMenu && selected is not null)
            return CreateStatus("connecting", false, "title+nui", $"{server.Name} 접속 준비가 감지됐습니다.");
        // Evidence is "title" when no NUI list was captured, and "title+nui" when a list exists
        // even if it is empty.
        if (selected is not null)
            return CreateStatus("playing", false, nuiUrls is null ? "title" : "title+nui", $"{server.Name} 접속이 감지됐습니다. 창 제목과 로컬 상태를 바탕으로 판단합니다.");
        if (pendingLaunch)
            return CreateStatus("starting", false, "request", "FiveM에서 접속을 준비하고 있습니다.");
        // Clients exist but none is a game process, so only the bare FiveM process is running;
        // that state is ready and connectable.
        if (games.Length == 0)
            return CreateStatus("ready", true, "process", "FiveM 클라이언트가 실행 중입니다.");
        // A game is running but its window matches neither the server nor a known menu.
        return CreateStatus("unknown", false, "process", "FiveM이 실행 중이며 접속 서버는 확인되지 않았습니다.");

        // Running is true when any client process or a link exists. NuiAvailable records whether a
        // NUI list was supplied at all. Nickname and GameId are exposed only while the link says
        // playing.
        FiveMRuntimeStatus CreateStatus(string state, bool connect, string evidence, string message) =>
            new(state, clients.Length != 0 || link is not null, connect, focus, clients.Length, ServerAddress.CleanText(title, 200), evidence, nuiUrls is not null, DateTimeOffset.UtcNow, message)
            {
                Linked = link is not null,
                Nickname = link?.PlayerState == "playing" ? link.Nickname : null,
                GameId = link?.PlayerState == "playing" ? link.GameId : null,
            };
    }
}

/// <summary>
/// Automatic connect policy: only idle or ready clients are joined, at most three attempts
/// spaced 30 seconds apart, and none while paused.
/// </summary>
public sealed class AutoConnectPolicy
{
    /// <summary>
    /// Holds the enabled flag from the last CanAttempt call; flipping it in either direction resets
    /// the attempt count.
    /// </summary>
    private bool _enabled;
    /// <summary>
    /// Starts at MinValue so the first attempt passes the 30-second spacing check.
    /// </summary>
    private DateTimeOffset _lastAttempt = DateTimeOffset.MinValue;
    private DateTimeOffset _suspendedUntil = DateTimeOffset.MinValue;
    private int _attempts;
    private readonly object _sync = new();

    public int Attempts
    {
        get { lock (_sync) return _attempts; }
    }

    /// <summary>
    /// Returns null once the pause has passed or when no pause is set.
    /// </summary>
    public DateTimeOffset? ResumeAt(DateTimeOffset now)
    {
        lock (_sync)
            return _suspendedUntil > now ? _suspendedUntil : null;
    }

    public void Observe(FiveMRuntimeStatus status, DateTimeOffset now)
    {
        lock (_sync)
        {
            // Reaching connecting or playing restores the full budget of three attempts.
            if (status.State is "playing" or "connecting")
                _attempts = 0;
        }
    }

    public bool CanAttempt(bool enabled, bool serverOnline, FiveMRuntimeStatus status, DateTimeOffset now)
    {
        lock (_sync)
        {
            if (enabled != _enabled)
            {
                _enabled = enabled;
                _attempts = 0;
            }

            var stable = enabled && serverOnline && status.CanConnect && status.State is "idle" or "ready";
            // Example: attempts at 0 s, 30 s and 60 s are allowed; a fourth is refused until
            // Observe, ManualAttempted, Resume or an enable toggle resets the count. An attempt at
            // 45 s after one at 30 s is refused, because only 15 s have passed.
            return stable && _attempts < 3 && now >= _suspendedUntil && now - _lastAttempt >= TimeSpan.FromSeconds(30);
        }
    }

    /// <summary>
    /// Must be called after each automatic attempt; otherwise the spacing and the attempt count
    /// never advance.
    /// </summary>
    public void Attempted(DateTimeOffset now)
    {
        lock (_sync)
        {
            _lastAttempt = now;
            _attempts++;
        }
    }

    /// <summary>
    /// A deliberate Connect restarts the retry burst (back to 3) and the cooldown, so a
    /// connect-then-crash right after a manual Connect still has budget for automatic
    /// reconnects. Automatic attempts keep using <see cref="Attempted"/>, which counts against the 3.
    /// </summary>
    public void ManualAttempted(DateTimeOffset now)
    {
        lock (_sync)
        {
            _lastAttempt = now;
            _attempts = 0;
        }
    }

    /// <summary>
    /// The pause lasts 10 minutes from the given instant; calling it again restarts the pause from
    /// the new instant.
    /// </summary>
    public void Pause(DateTimeOffset now)
    {
        lock (_sync)
            _suspendedUntil = now.AddMinutes(10);
    }

    /// <summary>
    /// Clears the pause, the spacing and the count, so the next CanAttempt can pass immediately.
    /// </summary>
    public void Resume()
    {
        lock (_sync)
        {
            _suspendedUntil = DateTimeOffset.MinValue;
            _lastAttempt = DateTimeOffset.MinValue;
            _attempts = 0;
        }
    }
}
