/*
 * Installs the launcher package for the current Windows user. It extracts a zip stream into a
 * hidden staging folder beside the install root, checks that the required files arrived, stops
 * launcher processes running from the old or current location, and swaps the staged folder into
 * place while keeping the old folder as a rollback backup. After the swap it copies in the setup
 * program, writes shortcuts and records uninstall information in the user's registry hive, and
 * restores the backup if any of those steps throws. Uninstall reverses this, while
 * RefreshRegistration only corrects an existing matching entry. Progress runs on one 0–100 scale
 * split across extraction, file copy and registration.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PritaZo.Update;

public static class LauncherInstaller
{
    /// <summary>
    /// Files that must exist in the extracted staging folder before anything installed is touched;
    /// the first one absent aborts the install, with its relative path in the message.
    /// </summary>
    private static readonly string[] RequiredFiles =
    [
        InstallLayout.BootstrapperFileName,
        "PritaZo.Updater.exe",
        "update-settings.json",
        "version.json",
        Path.Combine("app", "PritaZo.exe")
    ];
    /// <summary>
    /// Process names matched by StopProcesses; a process with one of these names is stopped only
    /// when its executable also lies under the folder being replaced or removed.
    /// </summary>
    private static readonly string[] ProcessNames =
    [
        "PritaZo",
        "PritaZo.Bootstrapper",
        "PritaZo.Updater"
    ];

    /// <summary>
    /// Windows background-mode values for SetThreadPriority: begin lowers the thread's CPU and I/O
    /// priority, and end must be called on that same thread to leave the mode.
    /// </summary>
    private const int ThreadModeBackgroundBegin = 0x00010000;
    private const int ThreadModeBackgroundEnd = 0x00020000;
    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentThread();
    [DllImport("kernel32.dll")]
    private static extern bool SetThreadPriority(nint thread, int priority);

    public static bool IsInstalled(InstallLayout layout) => File.Exists(layout.LauncherPath);

    /// <summary>
    /// Runs the install on a dedicated long-running thread in background mode so heavy disk work
    /// competes less with the foreground, and the task's result is the installed version.
    /// Cancellation requested before start keeps the task from running; after that it is checked
    /// only inside the extract, copy and swap steps.
    /// </summary>
    public static Task<string> InstallAsync(
        InstallLayout layout,
        Stream payload,
        string? setupExecutable,
        bool desktopShortcut,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken = default)
        => Task.Factory.StartNew(() =>
        {
            var priorityChanged = SetThreadPriority(GetCurrentThread(), ThreadModeBackgroundBegin);
            try
            {
                return Install(layout, payload, setupExecutable, desktopShortcut, progress, cancellationToken);
            }
            finally
            {
                // Background mode is left only if entering it succeeded, and this happens in
                // finally so an exception does not leave the thread throttled.
                if (priorityChanged)
                    SetThreadPriority(GetCurrentThread(), ThreadModeBackgroundEnd);
            }
        }, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    /// <summary>
    /// Runs the steps in a fixed order: extract and validate, stop processes, move the old folder
    /// aside, move staging in, then shortcuts and registry. Only the steps after the old folder
    /// moves are covered by rollback; a failure before that leaves the installed folder untouched,
    /// and only staging is cleaned up.
    /// </summary>
    private static string Install(
        InstallLayout layout,
        Stream payload,
        string? setupExecutable,
        bool desktopShortcut,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        var finalRoot = Path.GetFullPath(layout.InstallRoot);
        // Staging and backup are created as siblings of the install root, which keeps every
        // Directory.Move on one volume, since that call cannot move across volumes.
        var parent = Path.GetDirectoryName(finalRoot) ?? throw new InvalidOperationException("설치 경로를 확인할 수 없습니다.");
        Directory.CreateDirectory(parent);

        // Random suffixes keep repeated or concurrent runs from colliding with leftover staging or
        // backup folders.
        var staging = Path.Combine(parent, ".PritaZo-install-" + Guid.NewGuid().ToString("N"));
        var backup = Path.Combine(parent, ".PritaZo-backup-" + Guid.NewGuid().ToString("N"));
        try
        {
            progress.Report(new InstallProgress(2, "설치 파일을 준비하고 있습니다."));
            Extract(payload, staging, progress, cancellationToken);
            var missing = RequiredFiles.FirstOrDefault(file => !File.Exists(Path.Combine(staging, file)));
            if (missing is not null)
                throw new InvalidDataException("설치 데이터에 필수 파일이 없습니다: " + missing);
            // This version is what Register writes as DisplayVersion and what the method returns.
            var version = UpdateStateStore.Read(staging, "0.0.0").Version;

            cancellationToken.ThrowIfCancellationRequested();
            progress.Report(new InstallProgress(72, "실행 중인 런처를 닫고 기존 파일을 교체하고 있습니다."));
            // A registered location different from the target means the launcher is being moved.
            // Launchers running from there are stopped too, and that folder is deleted only after
            // the new install succeeds.
            var previousRoot = PreviousInstallRoot(layout);
            if (previousRoot is not null)
                StopProcesses(previousRoot);
            StopProcesses(finalRoot);
            // Running executables lock their files, so processes are stopped first; the rename
            // still retries for about five seconds while handles close.
            if (Directory.Exists(finalRoot)) MoveWithRetry(finalRoot, backup);

            try
            {
                // From here on, any exception restores the previous folder from the backup.
                Directory.Move(staging, finalRoot);
                var setup = Path.Combine(finalRoot, InstallLayout.SetupFileName);
                // With no setup path given, the setup program is taken from the old install: the
                // backup, or the previous root when the launcher moves. This must happen before
                // either is deleted below.
                var source = setupExecutable ?? new[] { backup, previousRoot }.OfType<string>()
                    .Select(root => Path.Combine(root, InstallLayout.SetupFileName)).FirstOrDefault(File.Exists);
                if (File.Exists(source)) CopyWithProgress(source, setup, progress, cancellationToken);
                progress.Report(new InstallProgress(96, "바로가기와 제거 정보를 등록하고 있습니다."));
                CreateShortcuts(layout, desktopShortcut);
                Register(layout, version);
            }
            catch
            {
                // The partial new folder is removed and the backup is renamed back. If the root
                // did not exist before, there is no backup and the root stays absent. Shortcuts or
                // registry values already written are not undone here.
                if (Directory.Exists(finalRoot)) Directory.Delete(finalRoot, true);
                if (Directory.Exists(backup)) Directory.Move(backup, finalRoot);
                throw;
            }
            // Backup and old-location cleanup are best effort, because the new install is already
            // in place.
            TryDelete(backup);
            if (previousRoot is not null)
            {
                // The Run entry is rewritten before the old folder is deleted, so startup at logon
                // points at the new launcher.
                MoveStartupEntry(layout, previousRoot);
                TryDelete(previousRoot);
            }
            progress.Report(new InstallProgress(100, "설치가 완료되었습니다."));
            return version;
        }
        finally
        {
            // Runs on every exit path; after a successful move, staging no longer exists and this
            // does nothing.
            TryDelete(staging);
        }
    }

    /// <summary>
    /// Stops processes, then deletes the install folder, optional user data, an empty Signal
    /// parent, every shortcut variant, the uninstall key and any Run value pointing into this root.
    /// A folder that still cannot be deleted after the retries throws, and the later steps are then
    /// skipped.
    /// </summary>
    public static void Uninstall(InstallLayout layout, bool deleteUserData)
    {
        var finalRoot = Path.GetFullPath(layout.InstallRoot);
        // Guards the recursive delete: an existing folder holding neither the bootstrapper nor the
        // setup program is refused, and nothing is removed. A missing folder passes, and the rest
        // of the cleanup still runs.
        if (Directory.Exists(finalRoot)
            && !File.Exists(Path.Combine(finalRoot, InstallLayout.BootstrapperFileName))
            && !File.Exists(Path.Combine(finalRoot, InstallLayout.SetupFileName)))
        {
            throw new InvalidOperationException("시그널 런처 설치 폴더가 아니어서 제거를 중단했습니다.");
        }
        StopProcesses(finalRoot);
        if (Directory.Exists(finalRoot)) DeleteWithRetry(finalRoot);
        if (deleteUserData)
        {
            foreach (var userData in new[] { layout.UserDataRoot, layout.LegacyUserDataRoot })
            {
                if (userData is not null && Directory.Exists(userData)) DeleteWithRetry(userData);
            }
        }
        // The parent is removed only when it is named Signal and is empty, so a parent that still
        // holds other content stays.
        var parent = Path.GetDirectoryName(finalRoot);
        if (parent is not null
            && Path.GetFileName(parent).Equals(InstallLayout.Publisher, StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(parent)
            && !Directory.EnumerateFileSystemEntries(parent).Any())
        {
            TryDelete(parent);
        }
        foreach (var shortcut in ShortcutPaths(layout))
            if (File.Exists(shortcut)) File.Delete(shortcut);
        // Passing false makes a missing key not an error, so repeated uninstalls succeed.
        Registry.CurrentUser.DeleteSubKeyTree(layout.UninstallKeyPath, false);
        if (layout.RunValueName is not null)
        {
            using var run = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            // Quotes are trimmed and the root gets a trailing separator before comparing, so a
            // value under C:\Apps\PritaZo2 does not match the root C:\Apps\PritaZo;
            // a value pointing elsewhere is kept.
            if (run?.GetValue(layout.RunValueName) is string value
                && value.Trim('"').StartsWith(finalRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                run.DeleteValue(layout.RunValueName, false);
            }
        }
    }

    /// <summary>
    /// Updates DisplayVersion and Publisher of an existing uninstall entry only when its
    /// InstallLocation matches installRoot, ignoring case and a trailing separator; a missing key
    /// or a different location returns without writing. Each value is written only when it differs.
    /// </summary>
    public static void RefreshRegistration(
        string installRoot,
        string version,
        string keyPath = InstallLayout.DefaultUninstallKeyPath)
    {
        using var key = Registry.CurrentUser.OpenSubKey(keyPath, true);
        if (key?.GetValue("InstallLocation") as string is not { } location ||
            !string.Equals(Path.GetFullPath(location).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        if (key.GetValue("DisplayVersion") as string != version)
            key.SetValue("DisplayVersion", version);
        if (key.GetValue("Publisher") as string != InstallLayout.Publisher)
            key.SetValue("Publisher", InstallLayout.Publisher);
    }

    /// <summary>
    /// Returns the registered install location only when it differs from the target root and still
    /// holds the bootstrapper; null means there is no relocation.
    /// </summary>
    private static string? PreviousInstallRoot(InstallLayout layout)
    {
        using var key = Registry.CurrentUser.OpenSubKey(layout.UninstallKeyPath);
        if (key?.GetValue("InstallLocation") is not string value || value.Length == 0)
            return null;
        var previous = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar);
        if (previous.Equals(Path.GetFullPath(layout.InstallRoot).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            return null;
        return File.Exists(Path.Combine(previous, InstallLayout.BootstrapperFileName)) ? previous : null;
    }

    private static void MoveStartupEntry(InstallLayout layout, string previousRoot)
    {
        if (layout.RunValueName is null) return;
        using var run = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);
        if (run?.GetValue(layout.RunValueName) is not string value)
            return;
        // Only an entry pointing inside the old root is redirected, and it is written back quoted;
        // an entry pointing anywhere else is left alone.
        if (value.Trim('"').StartsWith(previousRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            run.SetValue(layout.RunValueName, "\"" + layout.LauncherPath + "\"");
    }

    /// <summary>
    /// Extracts every file entry into the staging root and reports progress from 3 to 70 percent by
    /// uncompressed bytes. Disposing the archive also disposes payload, because leaveOpen is false.
    /// </summary>
    private static void Extract(Stream payload, string stagingRoot, IProgress<InstallProgress> progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(stagingRoot);
        using var archive = new ZipArchive(payload, ZipArchiveMode.Read, leaveOpen: false);
        // Entries with an empty Name are directory entries; folders are created from each file's
        // path instead.
        var entries = archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)).ToArray();
        // Taking the max with 1 avoids division by zero when the archive holds only empty files.
        var totalBytes = Math.Max(1L, entries.Sum(entry => entry.Length));
        long copiedBytes = 0;
        var lastPercent = -1;
        var buffer = new byte[1024 * 1024];
        for (var index = 0; index < entries.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = entries[index];
            var destination = FileSystemSafety.ResolveUnderRoot(stagingRoot, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var input = entry.Open();
            // CreateNew makes a second entry with the same path throw instead of overwriting the
            // first. A buffer size of 0 turns off FileStream's own buffering, because writes
            // already arrive in 1 MB chunks.
            using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 0);
            int read;
            while ((read = ReadFull(input, buffer)) > 0)
            {
                output.Write(buffer, 0, read);
                copiedBytes += read;
                // Maps bytes into the 3 to 70 band: with 200 MB in total and 100 MB copied, 3 +
                // 100*67/200 = 36. A report is sent only when the whole percent changes.
                var percent = 3 + (int)(copiedBytes * 67L / totalBytes);
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    progress.Report(new InstallProgress(percent, $"런처 파일을 설치하고 있습니다. ({index + 1}/{entries.Length})"));
                }
            }
        }
    }

    /// <summary>
    /// Keeps reading until the buffer is full or the stream ends, because a decompression stream
    /// may return fewer bytes per Read; the result is 0 only at the end of the stream.
    /// </summary>
    private static int ReadFull(Stream input, byte[] buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = input.Read(buffer, offset, buffer.Length - offset);
            if (read == 0) break;
            offset += read;
        }
        return offset;
    }

    /// <summary>
    /// Copies the setup program into the new root, overwriting any file there, and reports progress
    /// from 74 to 95 percent; for example, 10 MB of 20 MB gives 74 + 21*10/20 = 84.
    /// </summary>
    private static void CopyWithProgress(string source, string destination, IProgress<InstallProgress> progress, CancellationToken cancellationToken)
    {
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 0);
        using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 0);
        var buffer = new byte[1024 * 1024];
        var total = Math.Max(1L, input.Length);
        long copied = 0;
        var lastPercent = -1;
        int read;
        while ((read = input.Read(buffer)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            output.Write(buffer, 0, read);
            copied += read;
            var percent = 74 + (int)(copied * 21L / total);
            if (percent != lastPercent)
            {
                lastPercent = percent;
                progress.Report(new InstallProgress(percent, "제거 프로그램을 준비하고 있습니다."));
            }
        }
    }

    /// <summary>
    /// Yields both shortcut file names in both the Start menu and desktop folders, four paths in
    /// all, for cleanup during install and uninstall.
    /// </summary>
    private static IEnumerable<string> ShortcutPaths(InstallLayout layout)
    {
        foreach (var directory in new[] { layout.StartMenuDirectory, layout.DesktopDirectory })
        {
            foreach (var fileName in new[] { InstallLayout.KoreanShortcutFileName, InstallLayout.EnglishShortcutFileName })
                yield return Path.Combine(directory, fileName);
        }
    }

    /// <summary>
    /// Always writes the Start menu shortcut and writes the desktop one only when requested, then
    /// deletes every other known shortcut path. Declining the desktop shortcut therefore also
    /// removes an existing one.
    /// </summary>
    private static void CreateShortcuts(InstallLayout layout, bool desktopShortcut)
    {
        var fileName = InstallLayout.ShortcutFileName;
        Directory.CreateDirectory(layout.StartMenuDirectory);
        var startMenuShortcut = Path.Combine(layout.StartMenuDirectory, fileName);
        CreateShortcut(startMenuShortcut, layout);

        var desktopShortcutPath = Path.Combine(layout.DesktopDirectory, fileName);
        if (desktopShortcut)
        {
            Directory.CreateDirectory(layout.DesktopDirectory);
            CreateShortcut(desktopShortcutPath, layout);
        }
        foreach (var shortcut in ShortcutPaths(layout))
        {
            if (shortcut != startMenuShortcut
                && (!desktopShortcut || shortcut != desktopShortcutPath)
                && File.Exists(shortcut))
            {
                File.Delete(shortcut);
            }
        }
    }

    private static void CreateShortcut(string path, InstallLayout layout)
        => ShellShortcut.Create(path, layout.LauncherPath, layout.InstallRoot, InstallLayout.ProductName, layout.IconPath);

    /// <summary>
    /// Writes the per-user uninstall entry, then reopens the key and throws if InstallLocation does
    /// not read back as the root, which makes Install roll back.
    /// </summary>
    private static void Register(InstallLayout layout, string version)
    {
        var root = Path.GetFullPath(layout.InstallRoot);
        using (var key = Registry.CurrentUser.CreateSubKey(layout.UninstallKeyPath)!)
        {
            key.SetValue("DisplayName", InstallLayout.ProductName);
            key.SetValue("DisplayVersion", version);
            key.SetValue("Publisher", InstallLayout.Publisher);
            key.SetValue("InstallLocation", root);
            key.SetValue("DisplayIcon", layout.IconPath);
            // The optional QA root is forwarded on the uninstall command line; the quiet variant
            // only appends --silent.
            var uninstall = "\"" + Path.Combine(root, InstallLayout.SetupFileName) + "\" --uninstall"
                + (layout.QaRoot is null ? "" : " --qa-root \"" + layout.QaRoot + "\"");
            key.SetValue("UninstallString", uninstall);
            key.SetValue("QuietUninstallString", uninstall + " --silent");
            key.SetValue("URLInfoAbout", "https://launcher.example/");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // Size in kilobytes of all files now under the root, capped at int.MaxValue to fit a
            // DWORD; for example, 52,428,800 bytes gives 51200.
            key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue,
                Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length) / 1024L), RegistryValueKind.DWord);
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        }

        using var verification = Registry.CurrentUser.OpenSubKey(layout.UninstallKeyPath);
        if (!string.Equals(verification?.GetValue("InstallLocation") as string, root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Windows 제거 정보 등록을 확인하지 못했습니다.");
    }

    /// <summary>
    /// Kills each process with a listed name whose main module lies under installRoot and waits up
    /// to five seconds for it; processes that exit meanwhile or deny access are skipped.
    /// </summary>
    private static void StopProcesses(string installRoot)
    {
        // The trailing separator keeps a sibling folder that shares the same prefix from matching.
        var root = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var name in ProcessNames)
        {
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(name))
            {
                using (process)
                {
                    try
                    {
                        // Reading MainModule can throw for a process that just exited or that this
                        // user cannot inspect; the catch below skips those.
                        var path = process.MainModule?.FileName;
                        if (path is null || !Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (!process.HasExited)
                            process.Kill(false);
                        // The wait result is not checked; the retries in MoveWithRetry and
                        // DeleteWithRetry absorb slow exits.
                        process.WaitForExit(5_000);
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
                    {
                        // 프로세스가 이미 종료된 경우 설치 진행에 영향이 없다.
                    }
                }
            }
        }
    }

    /// <summary>
    /// Attempts 0 to 9 sleep 500 ms and retry, so the total wait is about five seconds. The
    /// eleventh failure is wrapped in an IOException with a message for the user.
    /// </summary>
    private static void MoveWithRetry(string source, string destination)
    {
        const int attempts = 10;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                Directory.Move(source, destination);
                break;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < attempts)
            {
                Thread.Sleep(500);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new IOException("런처 파일이 사용 중이라 교체하지 못했습니다. 런처를 종료한 뒤 다시 시도해 주세요.", ex);
            }
        }
    }

    /// <summary>
    /// Uses the same retry schedule as MoveWithRetry, but the final failure propagates unwrapped,
    /// and a folder that is already gone counts as done.
    /// </summary>
    private static void DeleteWithRetry(string path)
    {
        const int attempts = 10;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                Directory.Delete(path, true);
                break;
            }
            catch (DirectoryNotFoundException)
            {
                break;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < attempts)
            {
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>
    /// Best-effort recursive delete for temporary and leftover folders; lock and permission errors
    /// are swallowed.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 임시 폴더 정리 실패는 이미 완료된 설치나 제거 결과를 되돌리지 않는다.
        }
    }
}
