/*
 * Drives one update attempt from a borderless progress window. RunAsync loads settings, optionally
 * waits for an earlier launcher to exit, and runs recovery and cleanup. It then fetches the
 * verified manifest and chooses between launching the installed launcher, asking the user, or
 * updating without asking. An update is downloaded and staged off the UI thread, then handed to a
 * copied updater through a request file before this process shuts down. The buttons answer the
 * pending prompt or, after a mandatory failure, retry or exit; closing the window cancels
 * everything.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

using PritaZo.Shared;
using PritaZo.Update;

namespace PritaZo.Bootstrapper;

public partial class UpdateWindow
{
    private readonly CancellationTokenSource _cancellation = new();
    private readonly string[] _startupArguments;
    private readonly string _installRoot;
    private readonly WindowDrag _drag;
    /// <summary>
    /// Completed by the Update or Later button with true or false; Closed cancels it, so an
    /// awaiting RunAsync ends in its silent cancellation handler.
    /// </summary>
    private TaskCompletionSource<bool>? _updateChoice;
    private bool _mandatoryUpdate;
    /// <summary>
    /// Set only after a mandatory update fails, turning the two buttons into retry and exit.
    /// </summary>
    private bool _retryMode;

    public UpdateWindow(string[] startupArguments)
    {
        InitializeComponent();
        _drag = new WindowDrag(this, TitleBar);
        _startupArguments = startupArguments;
        _installRoot = Path.GetFullPath(AppContext.BaseDirectory);
        // A smoke run keeps the window off-screen, out of the taskbar and unactivated, even when
        // EnsureVisible shows it.
        if (startupArguments.Contains("--smoke-output"))
        {
            ShowInTaskbar = false;
            ShowActivated = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = -10000;
            Top = -10000;
        }
        // Closing ends the process in every state, and cancels pending work first so awaiting
        // steps stop instead of continuing.
        Closed += (_, _) =>
        {
            _cancellation.Cancel();
            _updateChoice?.TrySetCanceled();
            Application.Current.Shutdown();
        };
    }

    public async Task RunAsync()
    {
        var settings = new UpdateSettings();
        try
        {
            settings = UpdateSettings.Load(_installRoot);
            // Waiting happens before the product check, recovery and cleanup, so the earlier
            // launcher has exited before those steps run.
            await WaitForPreviousLauncherAsync(settings);
            if (settings.ProductId != "pritazo")
            {
                throw new UpdateSecurityException("시그널 런처용 업데이트 설정이 아닙니다.");
            }
            // Recovery and cleanup run before any installed version is read, so both reads below
            // see the state they leave.
            new UpdateTransaction().RecoverIncomplete(_installRoot);
            UpdateMaintenance.Cleanup(_installRoot);
            try
            {
                var installedForRegistration = UpdateStateStore.Read(_installRoot, GetBootstrapperVersion());
                LauncherInstaller.RefreshRegistration(_installRoot, installedForRegistration.Version);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // Registry repair must not prevent launching or updating an otherwise valid install.
            }

            if (!settings.Enabled)
            {
                LaunchCurrent(settings);
                return;
            }

            using var client = new UpdateClient(settings);
            var verified = await client.GetManifestAsync(_cancellation.Token);
            // The installed version comes from the stored update state, read again after the
            // manifest fetch, with this bootstrapper's version passed along.
            var installed = UpdateStateStore.Read(_installRoot, GetBootstrapperVersion());
            var disposition = LauncherUpdatePolicy.Determine(installed.Version, verified.Manifest);
            if (disposition == LauncherUpdateDisposition.None)
            {
                LaunchCurrent(settings);
                return;
            }
            // Kept in a field because the catch block and the retry buttons depend on it.
            _mandatoryUpdate = disposition == LauncherUpdateDisposition.Mandatory;

            // A mandatory update or --accept-update skips the prompt; the window still appears,
            // with the Later button hidden.
            var updateAccepted = _startupArguments.Any(argument =>
                string.Equals(argument, "--accept-update", StringComparison.OrdinalIgnoreCase));
            if (!_mandatoryUpdate && !updateAccepted)
            {
                if (!await AskForUpdateAsync(installed.Version, verified.Manifest.Version))
                {
                    LaunchCurrent(settings);
                    return;
                }
            }
            else
            {
                EnsureVisible();
                TitleText.Text = _mandatoryUpdate ? "필수 업데이트" : "런처 업데이트";
                StatusText.Text = $"시그널 런처 {verified.Manifest.Version} 버전을 설치합니다.";
                LaterButton.Visibility = Visibility.Collapsed;
            }
            ActionPanel.Visibility = Visibility.Collapsed;

            // Created here on the UI thread, which its timer needs, while Report is called from
            // the pool thread running the download below.
            var progress = new ThrottledProgress<UpdateProgress>(value => SetStatus(
                value.Stage == "extracting" ? "파일 준비 중" : "런처 업데이트 중",
                LocalizeProgress(value), value.Percent));
            var updateRoot = Path.Combine(_installRoot, ".update");
            string stagingRoot;
            try
            {
                // Task.Run keeps download and staging off the UI thread; the finally stops the
                // timer and shows the last pending progress even when staging fails.
                stagingRoot = await Task.Run(() => client.DownloadAndStageAsync(
                    verified,
                    updateRoot,
                    progress,
                    _cancellation.Token));
            }
            finally
            {
                progress.Stop();
            }

            var manifestDirectory = Path.Combine(updateRoot, "manifests");
            Directory.CreateDirectory(manifestDirectory);
            // A GUID suffix gives each attempt its own file, for example 2.4.0-<32 hex
            // digits>.json, so a retry never overwrites an earlier manifest.
            var manifestPath = Path.Combine(
                manifestDirectory,
                $"{verified.Manifest.Version}-{Guid.NewGuid():N}.json");
            // The envelope bytes are stored as received, not a re-serialized manifest, and this
            // path goes into the request.
            await File.WriteAllBytesAsync(manifestPath, verified.EnvelopeBytes, _cancellation.Token);
            var packagePath = Path.Combine(updateRoot, "downloads", verified.Manifest.Version + ".zip");
            var runnerRoot = CopyUpdaterToRunner(settings, updateRoot);
            // One ID names the backup folder, is carried in the request and keys the protection of
            // the restart arguments.
            var operationId = Guid.NewGuid().ToString("N");
            var backupRoot = Path.Combine(
                updateRoot,
                "backups",
                $"{installed.Version}-{operationId}");
            var request = new ApplyUpdateRequest(
                _installRoot,
                stagingRoot,
                backupRoot,
                settings.LauncherRelativePath,
                settings.Channel,
                installed.Version,
                verified.Manifest.Version,
                operationId,
                Environment.ProcessId,
                settings.HealthTimeoutSeconds,
                manifestPath,
                packagePath,
                Array.Empty<string>(),
                RestartArgumentProtection.Protect(
                    FilterRestartArguments(_startupArguments),
                    operationId));
            var requestPath = Path.Combine(runnerRoot, "request.json");
            await File.WriteAllTextAsync(requestPath, System.Text.Json.JsonSerializer.Serialize(
                request, JsonDefaults.Options), _cancellation.Token);
            // Only the file name of UpdaterRelativePath is used, because the runner folder is
            // flat; the updater is not awaited before shutdown.
            Process.Start(new ProcessStartInfo(Path.Combine(
                runnerRoot,
                Path.GetFileName(settings.UpdaterRelativePath)))
            {
                UseShellExecute = false,
                WorkingDirectory = runnerRoot,
                ArgumentList = { "--request", requestPath }
            });
            Application.Current.Shutdown();
        }
        catch (OperationCanceledException)
        {
            // User closed the bootstrapper before resource application. Never launch the launcher.
        }
        catch (Exception exception)
        {
            // A mandatory failure then offers retry or exit, while an optional one leaves the
            // message up for 2.2 seconds and launches the installed version.
            EnsureVisible();
            SetStatus("업데이트를 완료하지 못했습니다",
                _mandatoryUpdate
                    ? exception.Message + "\n필수 업데이트이므로 다시 시도해야 합니다."
                    : exception.Message + "\n현재 설치된 런처를 실행합니다.", 0);
            if (_mandatoryUpdate)
            {
                _retryMode = true;
                UpdateButton.Content = "다시 시도";
                LaterButton.Content = "종료";
                LaterButton.Visibility = Visibility.Visible;
                ActionPanel.Visibility = Visibility.Visible;
            }
            else
            {
                await Task.Delay(2200);
                LaunchCurrent(settings);
            }
        }
    }

    /// <summary>
    /// RunContinuationsAsynchronously keeps a button's TrySetResult from resuming the rest of
    /// RunAsync inside the click handler itself.
    /// </summary>
    private Task<bool> AskForUpdateAsync(string current, string latest)
    {
        EnsureVisible();
        _updateChoice = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        TitleText.Text = "새 런처 업데이트";
        StatusText.Text = current + " → " + latest + "\n지금 업데이트하시겠습니까?";
        UpdateProgress.Value = 0;
        ActionPanel.Visibility = Visibility.Visible;
        LaterButton.Visibility = Visibility.Visible;
        return _updateChoice.Task;
    }

    private void EnsureVisible()
    {
        if (!IsVisible)
        {
            Show();
        }
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        if (!_startupArguments.Contains("--smoke-output"))
        {
            Activate();
        }
    }

    private static string GetBootstrapperVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return version is null
            ? "0.1.0"
            : $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
    }

    /// <summary>
    /// Throws if the updater is absent, else copies it into a fresh GUID folder under
    /// .update/runner, plus two named libraries. Only top-level install files are scanned; for
    /// Updater.exe, files such as Updater.dll and Updater.runtimeconfig.json match the
    /// name-plus-dot prefix. The new folder means overwrite: false cannot collide.
    /// </summary>
    private string CopyUpdaterToRunner(UpdateSettings settings, string updateRoot)
    {
        var sourceUpdater = FileSystemSafety.ResolveUnderRoot(_installRoot, settings.UpdaterRelativePath);
        if (!File.Exists(sourceUpdater))
        {
            throw new FileNotFoundException("외부 업데이트 실행 파일이 설치되어 있지 않습니다.", sourceUpdater);
        }
        var runner = Path.Combine(updateRoot, "runner", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(runner);
        var updaterName = Path.GetFileNameWithoutExtension(sourceUpdater);
        foreach (var source in Directory.EnumerateFiles(_installRoot))
        {
            var name = Path.GetFileName(source);
            if (name.StartsWith(updaterName + ".", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "System.Security.Cryptography.ProtectedData.dll", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "PritaZo.Update.Core.dll", StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(source, Path.Combine(runner, name), overwrite: false);
            }
        }
        return runner;
    }

    /// <summary>
    /// Starts the installed launcher with the filtered startup arguments; the process always shuts
    /// down afterwards, showing a message box first if starting fails.
    /// </summary>
    private void LaunchCurrent(UpdateSettings settings)
    {
        try
        {
            var launcher = FileSystemSafety.ResolveUnderRoot(_installRoot, settings.LauncherRelativePath);
            var info = new ProcessStartInfo(launcher) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(launcher)! };
            foreach (var argument in FilterRestartArguments(_startupArguments)) { info.ArgumentList.Add(argument); }
            Process.Start(info);
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "시그널 런처", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Drops the three handoff options together with the value after each, and --accept-update
    /// alone. Example: --wait-for-process 1234 --profile beta --accept-update becomes --profile
    /// beta.
    /// </summary>
    private static string[] FilterRestartArguments(string[] arguments)
    {
        var filtered = new List<string>();
        for (var index = 0; index < arguments.Length; index++)
        {
            var argument = arguments[index];
            if (argument is "--update-health-file" or "--update-install-root" or "--wait-for-process")
            {
                index++;
                continue;
            }
            // --accept-update is this Bootstrapper's visual transparency protocol,
            // not a launcher argument. Do not forward it into the app's startup
            // parser or it can look like an unknown option to the updated launcher.
            if (string.Equals(argument, "--accept-update", StringComparison.OrdinalIgnoreCase)) { continue; }
            filtered.Add(argument);
        }
        return filtered.ToArray();
    }

    /// <summary>
    /// Maps the known stages to fixed texts and shows the updater's own message for any other
    /// stage.
    /// </summary>
    private static string LocalizeProgress(UpdateProgress progress)
    {
        return progress.Stage switch
        {
            "downloading" => "업데이트 다운로드 중 · " + FormatBytes(progress.BytesReceived) + " / " + FormatBytes(progress.TotalBytes),
            "verifying" => "다운로드한 파일의 무결성과 서명을 확인하고 있습니다.",
            "extracting" => "새 런처 파일을 안전하게 준비하고 있습니다.",
            "ready" => "업데이트 적용을 준비합니다.",
            _ => progress.Message
        };
    }

    /// <summary>
    /// Returns at once without the option, and throws for a missing, non-numeric or non-positive
    /// ID. A vanished process counts as exited; a live one must run the configured launcher path or
    /// the wait is refused.
    /// </summary>
    private async Task WaitForPreviousLauncherAsync(UpdateSettings settings)
    {
        var index = Array.IndexOf(_startupArguments, "--wait-for-process");
        if (index < 0) { return; }
        if (index + 1 >= _startupArguments.Length ||
            !int.TryParse(_startupArguments[index + 1], out var processId) || processId <= 0)
        {
            throw new InvalidDataException("종료할 런처 프로세스 정보가 올바르지 않습니다.");
        }

        Process process;
        try { process = Process.GetProcessById(processId); }
        catch (ArgumentException) { return; }
        using var processHandle = process;
        if (processHandle.HasExited) { return; }

        var expectedPath = FileSystemSafety.ResolveUnderRoot(_installRoot, settings.LauncherRelativePath);
        if (!string.Equals(processHandle.MainModule?.FileName, expectedPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateSecurityException("다른 프로그램의 종료를 기다릴 수 없습니다.");
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cancellation.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        // A timeout becomes TimeoutException; a cancellation from closing the window propagates
        // unchanged to the silent handler in RunAsync.
        try
        {
            await processHandle.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!_cancellation.IsCancellationRequested)
        {
            throw new TimeoutException("이전 런처가 30초 안에 종료되지 않았습니다. 런처를 모두 닫은 뒤 다시 실행해 주세요.");
        }
    }

    /// <summary>
    /// Binary units with one decimal in the current culture: 1536 gives 1.5 KB, 5242880 gives 5.0
    /// MB, and values below 1024 stay in KB, 512 giving 0.5 KB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024) { return (bytes / 1024d / 1024 / 1024).ToString("0.0") + " GB"; }
        if (bytes >= 1024L * 1024) { return (bytes / 1024d / 1024).ToString("0.0") + " MB"; }
        return (bytes / 1024d).ToString("0.0") + " KB";
    }

    private void SetStatus(string title, string status, double percent)
    {
        TitleText.Text = title;
        StatusText.Text = status;
        UpdateProgress.Value = Math.Clamp(percent, 0, 100);
    }

    /// <summary>
    /// In retry mode this restores the default button texts and reruns RunAsync from loading
    /// settings onward; otherwise it answers the prompt with true, and later clicks are ignored by
    /// TrySetResult.
    /// </summary>
    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_retryMode)
        {
            _retryMode = false;
            UpdateButton.Content = "지금 업데이트";
            LaterButton.Content = "나중에";
            ActionPanel.Visibility = Visibility.Collapsed;
            await RunAsync();
            return;
        }
        _updateChoice?.TrySetResult(true);
    }

    private void LaterButton_Click(object sender, RoutedEventArgs e)
    {
        if (_retryMode)
        {
            Application.Current.Shutdown();
            return;
        }
        // Answers the prompt with false, which makes RunAsync launch the installed version; in
        // retry mode it exits instead.
        _updateChoice?.TrySetResult(false);
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
