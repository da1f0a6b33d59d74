/*
 * The update settings of one install, read from update-settings.json in the install root; new()
 * gives the defaults. The manifest is fetched from ManifestUrl and must be signed by the ECDSA
 * P-256 key whose SubjectPublicKeyInfo, in base64, is PublicKey.
 */
using System.Text.Json;

namespace PritaZo.Update;

public sealed class UpdateSettings
{
    public const string FileName = "update-settings.json";

    public string ProductId { get; init; } = "pritazo";
    public bool Enabled { get; init; } = true;
    public string Channel { get; init; } = "stable";
    public string ManifestUrl { get; init; } = "https://launcher.example/pritazo/stable/manifest";
    public string PublicKey { get; init; } = "";
    public string LauncherRelativePath { get; init; } = Path.Combine("app", "PritaZo.exe");
    public string UpdaterRelativePath { get; init; } = "PritaZo.Updater.exe";
    public int HealthTimeoutSeconds { get; init; } = 30;

    public static UpdateSettings Load(string installRoot) =>
        JsonSerializer.Deserialize<UpdateSettings>(File.ReadAllBytes(Path.Combine(installRoot, FileName)), JsonDefaults.Options)
        ?? throw new InvalidDataException("업데이트 설정이 비어 있습니다.");
}
