/*
 * Runtime classification, automatic connect spacing, stall timing, deferred connect decisions
 * and the automatic rejoin machine.
 */
using PritaZo.Core;

namespace PritaZo.Tests;

/// <summary>
/// Each fact builds its own policy objects, so the only shared state is the static fixtures. Every
/// timestamp is an offset from T0, which keeps the timing checks independent of the real clock.
/// </summary>
public class RuntimeRulesTests
{
    /// <summary>
    /// Window titles in the classification cases contain this display name, the id in another
    /// letter case, or neither. That is how title evidence is exercised.
    /// </summary>
    static readonly ServerDefinition Server = new("signal", "시그널", "127.0.0.1:30120");
    static readonly DateTimeOffset T0 = new(2026, 12, 18, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The NUI page that the rules under test treat as the game's main menu, as the ready and
    /// MainMenu cases show.
    /// </summary>
    const string MainMenu = "https://nui-game-internal/ui/app/index.html?x=1";
    /// <summary>
    /// Carried by the Playing link state; the rejoin test expects SendTicket once a lobby link
    /// appears after the drop.
    /// </summary>
    const string Ticket = "AllowedTicket000000000000000000000000000000";

    /// <summary>
    /// Every game process gets id 7 and the same process name, with a window and an empty title
    /// unless the case says otherwise.
    /// </summary>
    static FiveMProcess Game(string title = "", bool window = true) => new(7, "FiveM_b3095_GTAProcess.exe", title, window);
    /// <summary>
    /// Capture defaults to true and pending to false, so each case names only what differs from a
    /// plain idle check.
    /// </summary>
    static FiveMRuntimeStatus Classify(FiveMProcess[] processes, string[]? nui = null, bool pending = false, bool capture = true, GameLinkState? link = null) =>
        FiveMRuntimeRules.Classify(processes, Server, nui, pending, capture, link);

    [Fact]
    public void ClassificationFollowsItsPrecedence()
    {
        var link = new GameLinkState("socket", "playing", "하늘", "42", T0);
        // A link takes precedence: the state, the "link" evidence and the nickname all come from
        // it, even with no process listed and capture turned off.
        Assert.Equal(("playing", "link", "하늘"), Triple(Classify([], link: link, capture: false), status => status.Nickname));
        // The same link reporting "lobby" instead of "playing" classifies as connecting.
        Assert.Equal("connecting", Classify([], link: link with { PlayerState = "lobby" }).State);
        // A running game process without capture gives unknown/unavailable, so process evidence
        // alone does not produce a state here.
        Assert.Equal(("unknown", "unavailable"), Pair(Classify([Game()], capture: false)));
        // A non-FiveM process whose title matches the server is ignored and leaves the state idle.
        // An empty process list reports CanConnect as true.
        Assert.Equal(("idle", true), (Classify([new(1, "notepad", "시그널", true)]).State, Classify([]).CanConnect));
        Assert.Equal("starting", Classify([], pending: true).State);
        // A server-titled game showing the main menu is ready, with evidence from NUI, so the main
        // menu outranks the title.
        Assert.Equal(("ready", "nui"), Pair(Classify([Game("시그널")], [MainMenu])));
        // A pending launch outranks the main menu: the state stays starting, while the evidence is
        // still "nui".
        Assert.Equal(("starting", "nui"), Pair(Classify([Game()], [MainMenu], pending: true)));
        // The id in another case, plus a NUI page that is not the main menu, gives connecting with
        // combined evidence.
        Assert.Equal(("connecting", "title+nui"), Pair(Classify([Game("SIGNAL RP")], ["nui://game/ui/root.html"])));
        // A title containing the display name, with no NUI list, is enough for playing.
        Assert.Equal(("playing", "title"), Pair(Classify([Game("FiveM® - 시그널")])));
        // A longer word that contains the id does not count as a title match, so the state is
        // unknown.
        Assert.Equal("unknown", Classify([Game("signals")]).State);
        // A FiveM.exe process with no window and no title still gives ready, with plain process
        // evidence.
        Assert.Equal(("ready", "process"), Pair(Classify([new(2, "FiveM.exe", "", false)])));
        Assert.Equal("starting", Classify([Game("other")], [], pending: true).State);
        // The test expects false for a list holding the main menu URL twice.
        Assert.False(FiveMRuntimeRules.IsMainMenu([MainMenu, MainMenu]));

        static (string, string) Pair(FiveMRuntimeStatus status) => (status.State, status.Evidence);
        // Adds one caller-chosen field to the state and evidence; here that field is the nickname.
        static (string, string, string?) Triple(FiveMRuntimeStatus status, Func<FiveMRuntimeStatus, string?> extra) => (status.State, status.Evidence, extra(status));
    }

    [Fact]
    public void AutomaticConnectIsSpacedAndBudgeted()
    {
        var policy = new AutoConnectPolicy();
        var idle = Classify([]);
        // With the second flag false, no attempt is allowed even for an idle client.
        Assert.False(policy.CanAttempt(true, false, idle, T0));
        // No attempt is allowed while the runtime already shows this server.
        Assert.False(policy.CanAttempt(true, true, Classify([Game("시그널")]), T0));
        // Three attempts 30 seconds apart are each allowed, while a retry 15 seconds after any of
        // them is refused. This bounds the spacing between 15 and 30 seconds.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            Assert.True(policy.CanAttempt(true, true, idle, T0.AddSeconds(30 * attempt)));
            policy.Attempted(T0.AddSeconds(30 * attempt));
            Assert.False(policy.CanAttempt(true, true, idle, T0.AddSeconds(30 * attempt + 15)));
        }
        // After three attempts the budget is spent, and the policy still refuses five minutes
        // after the first one.
        Assert.False(policy.CanAttempt(true, true, idle, T0.AddMinutes(5)));
        // Observing a status that shows the server restores the budget, so an attempt is allowed
        // again at the same instant.
        policy.Observe(Classify([Game("시그널")]), T0.AddMinutes(5));
        Assert.True(policy.CanAttempt(true, true, idle, T0.AddMinutes(5)));
        policy.Pause(T0.AddMinutes(5));
        // The resume time is ten minutes after the pause, whatever instant it is queried at.
        Assert.Equal(T0.AddMinutes(15), policy.ResumeAt(T0.AddMinutes(6)));
        Assert.False(policy.CanAttempt(true, true, idle, T0.AddMinutes(14)));
        // Resume lifts the pause at once, well before the ten minutes have passed.
        policy.Resume();
        Assert.True(policy.CanAttempt(true, true, idle, T0.AddMinutes(6)));
    }

    [Fact]
    public void StallReportsOnceAfterTheLimit()
    {
        var policy = new StalledClientPolicy();
        FiveMProcess[] family = [new(3, "FiveM.exe", "", false)];
        // The first observation only starts the clock.
        Assert.False(policy.Observe(true, false, family, [], T0));
        Assert.False(policy.Observe(true, false, family, [], T0.AddSeconds(119)));
        // 119 seconds is not enough, and exactly 120 seconds reports, so the limit is inclusive.
        Assert.True(policy.Observe(true, false, family, [], T0.AddSeconds(120)));
        // Right after the report the policy answers false again, so the stall is reported once.
        Assert.False(policy.Observe(true, false, family, [], T0.AddSeconds(121)));
        // Seeing the main menu answers false and restarts the timing. The observation a minute
        // later is then measured from it, not from T0.
        Assert.False(policy.Observe(true, false, family, [MainMenu], T0.AddMinutes(5)));
        Assert.False(policy.Observe(true, false, family, [], T0.AddMinutes(6)));
        // With the second flag set, nothing is reported even four minutes after the last main menu
        // sighting.
        Assert.False(policy.Observe(true, true, family, [], T0.AddMinutes(9)));
    }

    [Fact]
    public void DeferredConnectWaitsForEvidence()
    {
        var starting = Classify([Game()], pending: true);
        // A status that already shows the server decides AlreadyConnected, whatever the other
        // arguments are.
        Assert.Equal(DeferredConnectDecision.AlreadyConnected, DeferredConnectRules.Decide(Classify([Game("시그널")]), null, T0, true, T0));
        Assert.Equal(DeferredConnectDecision.MainMenu, DeferredConnectRules.Decide(starting, [MainMenu], null, false, T0));
        // IsReady is true for "legacy" and false for "enhanced", so only the first picks the link
        // IPC path.
        Assert.Equal(DeferredConnectDecision.LinkIpc, DeferredConnectRules.Decide(starting, null, T0, FiveMConnectIpc.IsReady("legacy"), T0));
        Assert.False(FiveMConnectIpc.IsReady("enhanced"));
        // With a start time of T0 and no evidence, the rules wait at 29 seconds and fall back to
        // the window at exactly 30 seconds.
        Assert.Equal(DeferredConnectDecision.Wait, DeferredConnectRules.Decide(starting, [], T0, false, T0.AddSeconds(29)));
        Assert.Equal(DeferredConnectDecision.WindowFallback, DeferredConnectRules.Decide(starting, [], T0, false, T0.AddSeconds(30)));
    }

    // ---------- rejoin ----------

    static LiveServerStatus Live(DateTimeOffset at, bool open = true) =>
        new(open ? "online" : "maintenance", true, true, null, null, true, 0, 60, 5, at, null, null);

    /// <summary>
    /// The null-forgiving link goes in alongside a presence flag, so a null link reads as absent.
    /// The live server status is built for the same instant.
    /// </summary>
    static ReconnectInput Input(DateTimeOffset now, GameLinkState? link, string runtime = "idle", bool enabled = true) =>
        new(now, enabled, link!, link is not null, runtime, true, Live(now));

    static readonly GameLinkState Playing = new("socket", "playing", "하늘", "42", T0, Ticket);
    static readonly GameLinkState Lobby = new("socket", "lobby", null, null, T0);
    /// <summary>
    /// Valid until ten minutes after T0, which the expiry case relies on.
    /// </summary>
    static readonly ReconnectVerdict Allowed = new("allowed", "crash", false, T0.AddMinutes(10));

    /// <summary>
    /// Brings a fresh policy to the point just after a drop: a playing link yields None, then the
    /// link's absence a second later yields AskVerdict. The constructor's function argument returns
    /// zero for any input.
    /// </summary>
    static ReconnectPolicy Dropped()
    {
        var policy = new ReconnectPolicy(_ => 0);
        Assert.Equal(ReconnectAction.None, policy.Next(Input(T0, Playing)));
        Assert.Equal(ReconnectAction.AskVerdict, policy.Next(Input(T0.AddSeconds(1), null)));
        return policy;
    }

    [Fact]
    public void RejoinRestoresThePreviousCharacter()
    {
        var policy = Dropped();
        policy.OnVerdict(Allowed, T0.AddSeconds(2));
        // Even after an allowed verdict, the next step only schedules, and Connect comes on the
        // step after it.
        Assert.Equal(ReconnectAction.None, policy.Next(Input(T0.AddSeconds(3), null)));
        Assert.Equal("scheduled", policy.Snapshot(T0.AddSeconds(3), Live(T0.AddSeconds(3))).Phase);
        Assert.Equal(ReconnectAction.Connect, policy.Next(Input(T0.AddSeconds(4), null)));
        // Once a lobby link appears after the connect, the saved ticket is sent, and the following
        // step shows it is sent only once.
        Assert.Equal(ReconnectAction.SendTicket, policy.Next(Input(T0.AddSeconds(30), Lobby)));
        Assert.Equal(ReconnectAction.None, policy.Next(Input(T0.AddSeconds(31), Lobby)));
        // A successful enter result ends the machine with no denial pending and leaves the success
        // message in the snapshot.
        policy.OnEnterResult(true, null, T0.AddSeconds(32));
        Assert.False(policy.Active);
        Assert.False(policy.TakeDenied());
        Assert.Equal("이전 캐릭터로 다시 접속했습니다.", policy.Snapshot(T0.AddSeconds(33), null).Message);
    }

    [Fact]
    public void RejoinEndsOnDenialExpiryAttemptsCancelAndDisable()
    {
        var denied = Dropped();
        denied.OnVerdict(new("denied", "banned", false, null), T0.AddSeconds(2));
        // The denial flag is consumed by reading it, so a second read returns false.
        Assert.True(denied.TakeDenied());
        Assert.False(denied.TakeDenied());

        var pending = Dropped();
        pending.OnVerdict(new("pending", null, true, null), T0.AddMinutes(1));
        Assert.True(pending.Active);
        // A verdict still pending just over three minutes after the drop ends the machine, while
        // the one at one minute kept it active.
        pending.OnVerdict(new("pending", null, true, null), T0.AddMinutes(3).AddSeconds(2));
        Assert.False(pending.Active);

        var expired = Dropped();
        expired.OnVerdict(Allowed, T0.AddSeconds(2));
        // At eleven minutes the allowed verdict has lapsed, and the snapshot carries the expiry
        // message.
        expired.Next(new(T0.AddMinutes(11), true, null!, false, "idle", true, Live(T0, open: false)));
        Assert.Equal("재접속 가능 시간이 지났습니다.", expired.Snapshot(T0.AddMinutes(11), null).Message);

        var attempts = Dropped();
        // Validity is pushed two hours out, so only the attempt count can end this run.
        attempts.OnVerdict(Allowed with { ValidUntil = T0.AddHours(2) }, T0.AddSeconds(2));
        var now = T0.AddSeconds(2);
        for (var attempt = 1; attempt <= ReconnectPolicy.MaximumAttempts; attempt++)
        {
            // The assignment inside each argument advances the shared clock. Each round schedules,
            // connects a second later, then sees a ready runtime with no link 76 seconds on, and
            // that round counts against MaximumAttempts.
            attempts.Next(Input(now = now.AddSeconds(1), null));
            Assert.Equal(ReconnectAction.Connect, attempts.Next(Input(now = now.AddSeconds(1), null)));
            Assert.Equal(ReconnectAction.None, attempts.Next(Input(now = now.AddSeconds(76), null, runtime: "ready")));
        }
        Assert.False(attempts.Active);
        Assert.Equal("여러 번 접속하지 못해 자동 재접속을 멈췄습니다.", attempts.Snapshot(now, null).Message);

        var cancelled = Dropped();
        cancelled.Cancel(T0.AddSeconds(2));
        Assert.Equal("자동 재접속을 취소했습니다.", cancelled.Snapshot(T0.AddSeconds(3), null).Message);

        var disabled = Dropped();
        disabled.Next(Input(T0.AddSeconds(2), null, enabled: false));
        Assert.Equal("자동 접속이 꺼져 재접속을 멈췄습니다.", disabled.Snapshot(T0.AddSeconds(3), null).Message);
        // The stop message is still shown 117 seconds after stopping and is gone 178 seconds
        // after, so it lasts only a bounded time.
        Assert.Equal("자동 접속이 꺼져 재접속을 멈췄습니다.", disabled.Snapshot(T0.AddSeconds(119), null).Message);
        Assert.Null(disabled.Snapshot(T0.AddMinutes(3), null).Message);
    }
}
