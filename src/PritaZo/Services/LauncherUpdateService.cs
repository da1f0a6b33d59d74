/*
 * The launcher's view of its own updates. The install root is the folder above the app's; an
 * install that has update-settings.json there supports updates. CheckAsync asks the update server
 * for the signed manifest and records what the policy makes of it; StartUpdate hands over to the
 * bootstrapper, which waits for this process to exit and installs without asking.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using PritaZo.Update;

namespace PritaZo.Services;

/// <summary>
/// Keeps one LauncherUpdateView record that each step replaces whole with `with`; the field is
/// volatile so View can be read from any thread while CheckAsync swaps in a new record, and no lock
/// is taken.
/// </summary>
public sealed class LauncherUpdateService
{
    /// <summary>
    /// Combining with ".." and then calling GetFullPath resolves the parent, so a base directory of
    /// C:\Launcher\app\ gives C:\Launcher.
    /// </summary>
    private readonly string _installRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
    private volatile LauncherUpdateView _view;

    public LauncherUpdateService(string appVersion)
    {
        // Updates are supported only when the settings file exists under the install root. Without
        // it nothing else is read, and the version stays the appVersion passed in.
        var supported = File.Exists(Path.Combine(_installRoot, UpdateSettings.FileName));
        // TryLoad turns an unreadable or malformed file into null, so Enabled comes out false
        // while Supported stays true.
        var settings = supported ? TryLoad() : null;
        var current = supported ? UpdateStateStore.Read(_installRoot, appVersion).Version : appVersion;
        // App.UpdateFailed takes precedence: it gives "failed" and its message even for an
        // unsupported install. LatestVersion starts null and Mandatory starts false until a check
        // succeeds.
        _view = new LauncherUpdateView(supported, settings?.Enabled == true, App.UpdateFailed ? "failed" : supported ? "idle" : "unsupported",
            current, null, false, settings?.Channel,
            App.UpdateFailed ? "업데이트를 적용하지 못해 이전 버전으로 실행했습니다." : supported ? null : "설치된 런처에서만 업데이트할 수 있습니다.");
    }

    public LauncherUpdateView View => _view;

    public async Task<LauncherUpdateView> CheckAsync(CancellationToken cancellationToken)
    {
        // An unsupported or disabled install makes no request and returns the view unchanged.
        if (!_view.Supported || !_view.Enabled) return _view;
        try
        {
            // The settings are loaded again here with Load, not TryLoad, so a file that has become
            // unreadable since startup throws and ends in the error state below.
            using var client = new UpdateClient(UpdateSettings.Load(_installRoot));
            var manifest = (await client.GetManifestAsync(cancellationToken)).Manifest;
            var disposition = LauncherUpdatePolicy.Determine(_view.CurrentVersion, manifest);
            // Only a None disposition gives "current". After a failed apply, a newer version shows
            // as "failed" rather than "available". Mandatory is true only for the Mandatory
            // disposition.
            _view = _view with
            {
                LatestVersion = manifest.Version,
                Mandatory = disposition == LauncherUpdateDisposition.Mandatory,
                State = disposition == LauncherUpdateDisposition.None ? "current" : App.UpdateFailed ? "failed" : "available",
                Message = disposition switch
                {
                    LauncherUpdateDisposition.None => "최신 버전입니다.",
                    LauncherUpdateDisposition.Mandatory => $"필수 업데이트 {manifest.Version}을(를) 설치해야 플레이할 수 있습니다.",
                    _ => $"새 버전 {manifest.Version}을(를) 설치할 수 있습니다."
                }
            };
        }
        catch (Exception exception) when (exception is HttpRequestException or UpdateSecurityException or IOException or JsonException or TimeoutException
            or OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // The filter's `&&` applies to the whole type test, so any of these exceptions
            // propagates once the caller has cancelled. Because `with` changes only State and
            // Message, LatestVersion and Mandatory from the last good check are kept.
            _view = _view with { State = "error", Message = "업데이트 정보를 확인하지 못했습니다: " + exception.Message };
        }
        return _view;
    }

    public void StartUpdate()
    {
        // If this throws, neither the bootstrapper nor the shutdown below takes place.
        FiveMRuntimeService.RequireStopped();
        // The bootstrapper gets this process id to wait on, the current profile, and
        // --accept-update. ArgumentList passes each value as its own argument.
        Process.Start(new ProcessStartInfo(Path.Combine(_installRoot, InstallLayout.BootstrapperFileName))
        {
            UseShellExecute = false,
            WorkingDirectory = _installRoot,
            ArgumentList = { "--wait-for-process", Environment.ProcessId.ToString(), "--profile", App.Profile, "--accept-update" }
        });
        // Shutting down after the start lets the bootstrapper's wait on this process id end.
        Application.Current.Shutdown();
    }

    private UpdateSettings? TryLoad()
    {
        try { return UpdateSettings.Load(_installRoot); }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }
}
