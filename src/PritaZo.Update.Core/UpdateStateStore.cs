/*
 * Reads the installed version from version.json in an install root ({"version": "1.2.3"}); an
 * install without that file reports the fallback version.
 */
using System.Text.Json;

namespace PritaZo.Update;

public sealed record UpdateState(string Version);

public static class UpdateStateStore
{
    public static UpdateState Read(string root, string fallbackVersion)
    {
        var path = Path.Combine(root, "version.json");
        if (!File.Exists(path)) return new UpdateState(fallbackVersion);
        using var document = JsonDocument.Parse(File.ReadAllBytes(path));
        var version = document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("version", out var value)
            && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        return new UpdateState(UpdateVersion.Parse(version).ToString());
    }
}
