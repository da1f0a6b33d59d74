/*
 * Drives automatic rejoin after a dropped session as a phase machine named by strings. The caller
 * polls Next with the game link, live server status and runtime state, then carries out the
 * returned action. A drop while playing moves to checking, which asks for a verdict; OnVerdict
 * then moves the run to waiting or ends it. Waiting schedules a randomised connect once the server
 * is open, connecting retries up to MaximumAttempts, and entering hands the ticket over once and
 * waits for OnEnterResult. All state sits behind one lock, and every failed or stopped run ends
 * through Finish.
 */
namespace PritaZo.Core;

/// <summary>
/// Automatic reconnect state machine:
/// • It runs only when FiveM disconnected after entering the live game.
/// </summary>
public sealed class ReconnectPolicy
{
    /// <summary>
    /// Counts Connect actions in one run; both connecting timeouts stop the run once _attempts
    /// reaches this, so at most five connects happen before the 'attempts' outcome.
    /// </summary>
    public const int MaximumAttempts = 5;

    /// <summary>
    /// Given n+1, returns the whole-second delay for the scheduled connect; by default it is
    /// Random.Shared.Next, which returns 0 up to but excluding its argument.
    /// </summary>
    private readonly Func<int, int> _random;
    /// <summary>
    /// Every public member takes this lock, so Next, the callbacks and Snapshot may be called from
    /// different threads.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// One of idle, playing, checking, waiting, scheduled, connecting or entering; Active is false
    /// only in idle and playing.
    /// </summary>
    private string _phase = "idle";
    private string? _ticket;
    private string? _nickname;
    private string? _cause;
    private string? _outcome;
    /// <summary>
    /// Set when SendTicket is returned, so the ticket goes out once per entering phase; cleared
    /// when entering starts and on Reset.
    /// </summary>
    private bool _ticketSent;
    /// <summary>
    /// Raised only by Finish and read-and-cleared by TakeDenied; a successful enter result leaves
    /// it down.
    /// </summary>
    private bool _denied;
    private int _attempts;
    private DateTimeOffset _droppedAt;
    private DateTimeOffset _phaseAt;
    private DateTimeOffset _outcomeAt;
    /// <summary>
    /// Time of the last AskVerdict; a drop sets it to MinValue so that the first check asks at
    /// once.
    /// </summary>
    private DateTimeOffset _verdictAt;
    /// <summary>
    /// Deadline from an allowed verdict; waiting ends as 'expired' once now reaches it.
    /// </summary>
    private DateTimeOffset? _validUntil;
    private DateTimeOffset? _scheduledAt;

    private static readonly TimeSpan PendingLimit = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan ApiOutageLimit = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan ConnectLimit = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Until a connect has lasted this long, the runtime state is ignored; after that, an idle or
    /// ready runtime counts as a refused attempt.
    /// </summary>
    private static readonly TimeSpan ConnectRejected = TimeSpan.FromSeconds(75);
    private static readonly TimeSpan EnterLimit = TimeSpan.FromMinutes(2);
    /// <summary>
    /// A reboot due within this margin keeps the server closed to reconnects; a reboot already in
    /// the past does not.
    /// </summary>
    private static readonly TimeSpan RebootMargin = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Live status older than this counts as closed, so a stale 'online' never leads to a connect.
    /// </summary>
    private static readonly TimeSpan LiveFresh = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan OutcomeVisible = TimeSpan.FromMinutes(2);

    public ReconnectPolicy(Func<int, int>? random = null) => _random = random ?? Random.Shared.Next;

    public string? Ticket { get { lock (_sync) return _ticket; } }
    public string? Nickname { get { lock (_sync) return _nickname; } }

    /// <summary>
    /// True while the policy owes the player a decision about the current session (a cancel button
    /// should be offered).
    /// </summary>
    public bool Active { get { lock (_sync) return _phase is not ("idle" or "playing"); } }

    /// <summary>Whether a reconnect run just ended — consumed once.</summary>
    public bool TakeDenied()
    {
        // Read and clear happen under one lock, so each Finish yields exactly one true.
        lock (_sync)
        {
            var value = _denied;
            _denied = false;
            return value;
        }
    }

    /// <summary>
    /// Each call returns the single action the caller must perform. For example, a drop at 12:00:00
    /// enters checking and returns AskVerdict on the same call, because _verdictAt was reset to
    /// MinValue.
    /// </summary>
    public ReconnectAction Next(ReconnectInput input)
    {
        lock (_sync)
        {
            var now = input.Now;
            var link = input.Link;

            // The game link is the truth about the FiveM session.
            if (link?.PlayerState == "playing")
            {
                // A playing link without a ticket drops the policy to idle, so such a session is
                // never watched; a new ticket while already playing replaces the stored one and
                // zeroes the attempts.
                if (_phase != "playing" || (link.Ticket is not null && link.Ticket != _ticket))
                {
                    // Reaching playing during entering records 'restored' without Finish, so the
                    // denied flag stays down.
                    if (_phase == "entering") Outcome("restored", now);
                    _phase = link.Ticket is null ? "idle" : "playing";
                    _ticket = link.Ticket;
                    _nickname = link.Nickname;
                    _attempts = 0;
                }
                return ReconnectAction.None;
            }

            // Back in the lobby, or reconnecting is disabled: stay idle and let the manual flow
            // take over. A lost link starts the check.
            if (_phase == "playing")
            {
                // While playing, a lobby link ends tracking quietly and any other non-null link is
                // ignored; only a missing link starts the check, and only when reconnecting is
                // enabled.
                if (link?.PlayerState == "lobby")
                {
                    Reset();
                    return ReconnectAction.None;
                }
                if (link is not null) return ReconnectAction.None;
                if (!input.Enabled)
                {
                    Reset();
                    return ReconnectAction.None;
                }
                Enter("checking", now);
                _droppedAt = now;
                _verdictAt = DateTimeOffset.MinValue;
            }

            if (_phase == "idle") return ReconnectAction.None;

            // Idle has already returned, so turning reconnect off can only finish a run that is
            // under way.
            if (!input.Enabled)
            {
                Finish("disabled", now);
                return ReconnectAction.None;
            }

            // The server lets the ticket in: hand it over, but only once.
            if (link?.PlayerState == "lobby" && _phase is "waiting" or "scheduled" or "connecting")
            {
                // The pattern tests _phase against all three phases, so a lobby link jumps
                // straight to entering even before Connect was returned.
                Enter("entering", now);
                _ticketSent = false;
            }

            switch (_phase)
            {
                case "checking":
                    // Checking gives up 30 minutes after the drop when verdicts never arrive; a
                    // pending verdict ends it sooner in OnVerdict.
                    if (now - _phaseAt > ApiOutageLimit)
                    {
                        Finish("unreachable", now);
                        return ReconnectAction.None;
                    }
                    // Re-check at most every 5s while the verdict is pending.
                    if (now - _verdictAt < TimeSpan.FromSeconds(5)) return ReconnectAction.None;
                    _verdictAt = now;
                    return ReconnectAction.AskVerdict;

                case "waiting":
                    // Expiry is checked before openness, so a window that ends while the server is
                    // closed finishes as 'expired'.
                    if (_validUntil is { } until && now >= until)
                    {
                        Finish("expired", now);
                        return ReconnectAction.None;
                    }
                    if (!Open(input.Live, now)) return ReconnectAction.None;
                    // The first try spreads over the server's SpreadSeconds and retries over 15s.
                    // For example, a spread of 30 draws _random(31), a delay of 0 to 30 seconds; a
                    // spread of zero or less connects at once.
                    var spread = _attempts == 0 ? input.Live.SpreadSeconds : 15;
                    _scheduledAt = now.AddSeconds(spread <= 0 ? 0 : _random(spread + 1));
                    Enter("scheduled", now);
                    return ReconnectAction.None;

                case "scheduled":
                    // If the server closes before the slot, the run goes back to waiting and draws
                    // a new delay when it reopens.
                    if (!Open(input.Live, now))
                    {
                        Enter("waiting", now);
                        return ReconnectAction.None;
                    }
                    // The attempt is counted only when Connect is actually returned, after the
                    // drawn time, the caller's permission and an idle or ready runtime.
                    if (now < _scheduledAt || !input.CanConnect) return ReconnectAction.None;
                    if (input.RuntimeState is not ("idle" or "ready")) return ReconnectAction.None;
                    _attempts++;
                    Enter("connecting", now);
                    return ReconnectAction.Connect;

                case "connecting":
                    // A connect still unresolved after three minutes counts as failed; below the
                    // limit, waiting draws a fresh delay of 0 to 15 seconds.
                    if (now - _phaseAt > ConnectLimit)
                    {
                        if (_attempts >= MaximumAttempts) Finish("attempts", now);
                        else Enter("waiting", now);
                        return ReconnectAction.None;
                    }
                    if (now - _phaseAt <= ConnectRejected) return ReconnectAction.None;
                    // The client went back to work without a status line from us: it turned us
                    // away at its front door — try again.
                    if (input.RuntimeState is "idle" or "ready")
                    {
                        if (_attempts >= MaximumAttempts) Finish("attempts", now);
                        else Enter("waiting", now);
                    }
                    return ReconnectAction.None;

                case "entering":
                    // Measured from when the lobby link appeared, whether or not the ticket was
                    // sent.
                    if (now - _phaseAt > EnterLimit)
                    {
                        Finish("enter-timeout", now);
                        return ReconnectAction.None;
                    }
                    // Hand the ticket over once, and only to a session in the lobby.
                    if (_ticketSent || link?.PlayerState != "lobby") return ReconnectAction.None;
                    // Set before returning, so later polls never resend, even if OnEnterResult
                    // never arrives.
                    _ticketSent = true;
                    return ReconnectAction.SendTicket;

                default:
                    return ReconnectAction.None;
            }
        }
    }

    public void OnVerdict(ReconnectVerdict? verdict, DateTimeOffset now)
    {
        lock (_sync)
        {
            // Outside checking a late answer changes nothing; a null verdict is ignored, and Next
            // asks again after 5s.
            if (_phase != "checking" || verdict is null) return;
            switch (verdict.Verdict)
            {
                case "pending":
                    // Measured from the drop: a drop at 12:00 with a pending answer at 12:03:01
                    // finishes as 'pending'.
                    if (now - _droppedAt > PendingLimit) Finish("pending", now);
                    return;
                case "allowed" when verdict.ValidUntil is { } until && until > now:
                    _cause = verdict.Cause;
                    _validUntil = verdict.ValidUntil;
                    Enter("waiting", now);
                    return;
                default:
                    // An allowed verdict without a future ValidUntil ends as 'expired'; any other
                    // verdict ends with its cause, or with the verdict text when there is no
                    // cause.
                    Finish(verdict.Verdict == "allowed" ? "expired" : verdict.Cause ?? verdict.Verdict, now);
                    return;
            }
        }
    }

    public void OnEnterResult(bool ok, string? reason, DateTimeOffset now)
    {
        lock (_sync)
        {
            if (_phase != "entering") return;
            // Success records 'restored' and resets without raising denied; failure keeps the
            // caller's reason only when it has 1 to 32 characters.
            if (ok)
            {
                Outcome("restored", now);
                Reset();
                return;
            }
            Finish(reason is { Length: > 0 and <= 32 } ? reason : "failed", now);
        }
    }

    public void Cancel(DateTimeOffset now)
    {
        lock (_sync)
        {
            // With nothing in progress this does nothing, so no 'cancelled' message appears.
            if (_phase is not ("idle" or "playing")) Finish("cancelled", now);
        }
    }

    public ReconnectSnapshot Snapshot(DateTimeOffset now, LiveServerStatus? live)
    {
        lock (_sync)
        {
            // Outside a run, the snapshot shows only the recent outcome message, which disappears
            // after two minutes.
            var phase = _phase == "playing" ? "idle" : _phase;
            var message = phase switch
            {
                "checking" => "접속이 끊겼습니다. 다시 접속할 수 있는지 확인하고 있습니다.",
                "waiting" => WaitingMessage(live, now),
                "scheduled" => "서버가 열려 있습니다. 곧 다시 접속합니다.",
                "connecting" => "시그널에 다시 접속하고 있습니다.",
                "entering" => "로비에서 이전 캐릭터로 자동 입장하고 있습니다.",
                _ => _outcome is not null && now - _outcomeAt < OutcomeVisible ? OutcomeMessage(_outcome) : null,
            };
            return new ReconnectSnapshot(phase, _attempts, MaximumAttempts, phase == "scheduled" ? _scheduledAt : null, _cause, message);
        }
    }

    // ---------- helpers ----------

    private static bool Open(LiveServerStatus? live, DateTimeOffset now) =>
        live is
        {
            // Needs all four flags, a status younger than 20s and no reboot within ten minutes; a
            // reboot due at 12:08, seen at 12:00, keeps the run waiting.
            Reachable: true,
            Accepting: true,
            Status: "online",
            ReconnectAllowed: true
        } &&
        now - live.CheckedAt <= LiveFresh &&
        (live.RebootAt is not { } reboot || reboot - now >= RebootMargin || reboot < now);

    /// <summary>
    /// Describes why the policy is still waiting, based on the latest server status.
    /// </summary>
    private string WaitingMessage(LiveServerStatus? live, DateTimeOffset now)
    {
        // Stale status is reported first, then an unreachable server, then a block by the
        // operators, then the reason that matches the status.
        if (live is null || now - live.CheckedAt > LiveFresh) return "서버 상태를 확인하고 있습니다. 서버가 열리면 자동으로 다시 접속합니다.";
        if (!live.Reachable) return "서버가 응답하지 않습니다. 서버가 열리면 자동으로 다시 접속합니다.";
        if (!live.ReconnectAllowed) return "운영진이 자동 재접속을 잠시 막았습니다.";
        var note = string.IsNullOrEmpty(live.Message) ? "" : $" ({live.Message})";
        return live.Status switch
        {
            "maintenance" => $"서버 점검 중입니다{note}. 서버가 열리면 자동으로 다시 접속합니다.",
            "reboot" => $"서버 리붓 중입니다{note}. 서버가 열리면 자동으로 다시 접속합니다.",
            "offline" => $"서버가 꺼져 있습니다{note}. 서버가 열리면 자동으로 다시 접속합니다.",
            "online" when live.RebootAt is { } r && r > now && r - now < RebootMargin =>
                "곧 서버 리붓이 예정되어 있어 재접속을 미룹니다.",
            "online" when !live.Accepting => "서버가 입장 준비 중입니다. 서버가 열리면 자동으로 다시 접속합니다.",
            _ => "재접속을 준비하고 있습니다.",
        };
    }

    /// <summary>
    /// Outcomes without their own text, such as 'pending', 'failed' or a verdict cause, fall
    /// through to the last message.
    /// </summary>
    private static string OutcomeMessage(string outcome) => outcome switch
    {
        "restored" => "이전 캐릭터로 다시 접속했습니다.",
        "cancelled" => "자동 재접속을 취소했습니다.",
        "expired" => "재접속 가능 시간이 지났습니다.",
        "attempts" => "여러 번 접속하지 못해 자동 재접속을 멈췄습니다.",
        "closed" => "FiveM을 닫아 자동 재접속을 멈췄습니다.",
        "unreachable" => "상태 서버에 연결하지 못해 자동 재접속을 멈췄습니다.",
        "disabled" => "자동 접속이 꺼져 재접속을 멈췄습니다.",
        "unavailable" or "login-failed" or "lobby-timeout" or "enter-timeout"
            => "자동 입장을 하지 못했습니다. 로비에서 캐릭터를 선택해 주세요.",
        _ => "자동 접속으로 시그널에 다시 접속합니다.",
    };

    /// <summary>
    /// Every phase change restamps _phaseAt, and every timeout in Next is measured from it.
    /// </summary>
    private void Enter(string phase, DateTimeOffset now) { _phase = phase; _phaseAt = now; }

    private void Outcome(string outcome, DateTimeOffset now) { _outcome = outcome; _outcomeAt = now; }

    private void Finish(string outcome, DateTimeOffset now)
    {
        Outcome(outcome, now);
        _denied = true;
        Reset();
    }

    /// <summary>
    /// Keeps _outcome and its time, so the snapshot can still show how the run ended.
    /// </summary>
    private void Reset()
    {
        _phase = "idle";
        _ticket = _nickname = _cause = null;
        _scheduledAt = _validUntil = null;
        _attempts = 0;
        _ticketSent = false;
    }
}
