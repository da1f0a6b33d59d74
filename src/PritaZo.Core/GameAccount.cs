namespace PritaZo.Core;

/// <summary>
/// Group membership (name and grade) for a game character.
/// </summary>
public sealed record GameAccountGroup(string Name, string Grade, bool Primary);

/// <summary>
/// One playable character belonging to an account.
/// </summary>
public sealed record GameAccountCharacter(
    string Citizenid,
    string? Gid,
    string Nickname,
    string? Name,
    IReadOnlyList<GameAccountGroup> Groups,
    long Cash,
    long Bank,
    long Scash,
    int PlaytimeMinutes,
    DateTimeOffset? LastPlayedAt,
    bool Active,
    string? Avatar = null,
    int TodayMinutes = 0,
    string? TodayDate = null);

/// <summary>
/// Everything returned for one linked account.
/// </summary>
public sealed record GameAccount(
    bool Online,
    DateTimeOffset? UpdatedAt,
    DateTimeOffset? LinkedUntil,
    IReadOnlyList<GameAccountCharacter> Characters);

/// <summary>
/// Result of an account lookup: a status and, when available, the account.
/// </summary>
public sealed record GameAccountResult(string Status, GameAccount? Account = null);
