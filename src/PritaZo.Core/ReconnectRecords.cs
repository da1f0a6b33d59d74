/*
 * Immutable records holding one reconnection evaluation's inputs and its reported outcome.
 */
namespace PritaZo.Core;

/// <summary>
/// The current time comes in as a field instead of being read from a clock.
/// </summary>
public sealed record ReconnectInput(
    DateTimeOffset Now,
    bool Enabled,
    GameLinkState Link,
    bool ProcessRunning,
    string RuntimeState,
    bool CanConnect,
    LiveServerStatus Live);

public sealed record ReconnectSnapshot(
    string Phase,
    int Attempts,
    int MaximumAttempts,
    DateTimeOffset? NextAt,
    string Cause,
    string Message);
