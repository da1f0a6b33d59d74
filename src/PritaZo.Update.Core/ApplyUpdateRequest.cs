/*
 * What the bootstrapper hands the updater in request.json: where to apply which staged update,
 * how to check it again, and how to restart the launcher afterwards. The arguments are either
 * plain (RestartArguments) or DPAPI-protected with HealthToken as context, never both.
 */
using System.Text.Json;

namespace PritaZo.Update;

public sealed record ApplyUpdateRequest(
    string InstallRoot,
    string StagingRoot,
    string BackupRoot,
    string LauncherRelativePath,
    string Channel,
    string FromVersion,
    string ToVersion,
    string HealthToken,
    int ParentProcessId,
    int HealthTimeoutSeconds,
    string ManifestPath,
    string PackagePath,
    string[] RestartArguments,
    string? ProtectedRestartArguments);

public static class JsonDefaults
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
