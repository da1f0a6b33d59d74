/*
 * Keeps the launcher's settings as JSON in the per-user data folder, with a subfolder of its own
 * for any profile other than default, so a smoke run never touches the player's data. A missing or
 * unreadable file gives the defaults. Log appends one timestamped line to launcher.log there.
 */
using System.IO;
using System.Text.Json;
using PritaZo.Core;
using PritaZo.Update;

namespace PritaZo.Services;

/// <summary>
/// AutoConnectDelay is in seconds; ServerAddresses holds the saved connect address per server id.
/// </summary>
public sealed record LauncherSettings(
    string? FiveMPath = null,
    bool AutoConnect = true,
    int AutoConnectDelay = 10,
    bool AutoLogin = false,
    bool MuteLoadingMusic = false,
    IReadOnlyDictionary<string, string>? ServerAddresses = null);

public sealed class SettingsStore
{
    private readonly object _sync = new();
    private readonly string _path;
    private volatile LauncherSettings _current;

    public SettingsStore()
    {
        var root = InstallLayout.Default.UserDataRoot;
        DirectoryPath = App.Profile == "default" ? root : Path.Combine(root, "profiles", App.Profile);
        Directory.CreateDirectory(DirectoryPath);
        _path = Path.Combine(DirectoryPath, "settings.json");
        _current = Load();
    }

    public string DirectoryPath { get; }

    public LauncherSettings Current => _current;

    public void Save(LauncherSettings settings)
    {
        lock (_sync)
        {
            _current = settings;
            try
            {
                File.WriteAllBytes(_path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(settings, JsonHttp.Options));
                File.Move(_path + ".tmp", _path, overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Log("settings", "설정을 저장하지 못했습니다: " + exception.GetType().Name);
            }
        }
    }

    public void SaveServerAddress(string serverId, string address)
    {
        lock (_sync)
        {
            var addresses = new Dictionary<string, string>(_current.ServerAddresses ?? new Dictionary<string, string>()) { [serverId] = address };
            Save(_current with { ServerAddresses = addresses });
        }
    }

    public void Log(string area, string message)
    {
        lock (_sync)
        {
            try { File.AppendAllText(Path.Combine(DirectoryPath, "launcher.log"), $"{DateTimeOffset.Now:O} [{area}] {message}{Environment.NewLine}"); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    private LauncherSettings Load()
    {
        try
        {
            return File.Exists(_path) ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllBytes(_path), JsonHttp.Options) ?? new() : new();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            Log("settings", "설정을 읽지 못해 기본값을 사용합니다: " + exception.GetType().Name);
            return new();
        }
    }
}
