/*
 * Immutable records for a game server, its public status, the live status that the server API
 * reports and the API's verdict on a reconnect ticket.
 */
namespace PritaZo.Core;

public sealed record ServerDefinition(string Id, string Name, string Address);

public sealed record ServerStatus(
    string ServerId,
    string State,
    int? Players,
    int? MaxPlayers,
    int? Queue,
    long? LatencyMilliseconds,
    string? Name,
    string? GameBuild,
    DateTimeOffset CheckedAt,
    string? Message);

public sealed record LiveServerStatus(
    string Status,
    bool Accepting,
    bool Reachable,
    string? Message,
    DateTimeOffset? RebootAt,
    bool ReconnectAllowed,
    int SpreadSeconds,
    int NormalPollSeconds,
    int WaitingPollSeconds,
    DateTimeOffset CheckedAt,
    string? Address,
    IReadOnlyDictionary<string, string>? Links);

public sealed record ReconnectVerdict(string Verdict, string? Cause, bool WaitForOnline, DateTimeOffset? ValidUntil);
