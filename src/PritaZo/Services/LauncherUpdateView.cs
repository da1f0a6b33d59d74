/*
 * Immutable record holding launcher update status fields, with value-based equality and nullable
 * optional details.
 */
namespace PritaZo.Services;

public sealed record LauncherUpdateView(
    bool Supported,
    bool Enabled,
    string State,
    string CurrentVersion,
    string? LatestVersion,
    bool Mandatory,
    string? Channel,
    string? Message);
