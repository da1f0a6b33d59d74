/*
 * The updater that the bootstrapper starts from a runner copy with --request <path>. It checks the
 * stored manifest and the package again, waits for the bootstrapper to exit, applies the staged
 * update and starts the launcher with the restart arguments. When any step fails, or the started
 * launcher cannot start or exits with a non-zero code within the health timeout, it puts the
 * previous files back and starts the installed launcher with --update-failed. Each outcome is
 * appended to .update/updater.log in the install root.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using PritaZo.Update;

namespace PritaZo.Updater;

public static class UpdaterProgram
{
    public static int Main(string[] args)
    {
        var index = Array.IndexOf(args, "--request");
        if (index < 0 || index + 1 >= args.Length)
        {
            Console.Error.WriteLine("사용법: PritaZo.Updater --request <request.json>");
            return 2;
        }
        var request = JsonSerializer.Deserialize<ApplyUpdateRequest>(File.ReadAllBytes(args[index + 1]), JsonDefaults.Options)
            ?? throw new InvalidDataException("업데이트 요청이 비어 있습니다.");
        var root = Path.GetFullPath(request.InstallRoot);
        var launcher = FileSystemSafety.ResolveUnderRoot(root, request.LauncherRelativePath);
        var transaction = new UpdateTransaction();
        string[] arguments = [];
        try
        {
            arguments = RestartArgumentProtection.Read(request);
            var settings = UpdateSettings.Load(root);
            var manifest = UpdateClient.VerifyEnvelope(File.ReadAllBytes(request.ManifestPath), settings.PublicKey).Manifest;
            if (manifest.Version != request.ToVersion) throw new UpdateSecurityException("업데이트 정보의 버전이 요청과 다릅니다.");
            UpdateClient.VerifyPackage(request.PackagePath, manifest);
            WaitForExit(request.ParentProcessId);
            transaction.Apply(request);
            if (StartedHealthy(launcher, arguments, request.HealthTimeoutSeconds))
            {
                transaction.Commit(root);
                Log(root, $"{request.FromVersion} → {request.ToVersion} 적용 완료");
                return 0;
            }
            Log(root, $"{request.ToVersion} 런처가 정상적으로 시작되지 않았습니다.");
        }
        catch (Exception exception)
        {
            Log(root, $"{request.ToVersion} 적용 실패: {exception.GetType().Name}: {exception.Message}");
        }
        transaction.RecoverIncomplete(root);
        Log(root, $"{request.FromVersion}(으)로 되돌렸습니다.");
        try { Start(launcher, [.. arguments, "--update-failed"]).Dispose(); }
        catch (Win32Exception exception) { Log(root, "런처를 시작하지 못했습니다: " + exception.Message); }
        return 1;
    }

    /// <summary>
    /// A process that is already gone counts as exited; one still running after 30 s fails the update.
    /// </summary>
    private static void WaitForExit(int processId)
    {
        try
        {
            using var parent = Process.GetProcessById(processId);
            if (!parent.WaitForExit(TimeSpan.FromSeconds(30)))
                throw new TimeoutException("부트스트래퍼가 30초 안에 종료되지 않았습니다.");
        }
        catch (ArgumentException)
        {
        }
    }

    private static bool StartedHealthy(string launcher, string[] arguments, int timeoutSeconds)
    {
        try
        {
            using var process = Start(launcher, arguments);
            return !process.WaitForExit(TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 1, 600))) || process.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    private static Process Start(string launcher, IEnumerable<string> arguments)
    {
        var info = new ProcessStartInfo(launcher) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(launcher)! };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        return Process.Start(info) ?? throw new Win32Exception("런처를 시작하지 못했습니다.");
    }

    private static void Log(string root, string message)
    {
        try
        {
            Directory.CreateDirectory(Path.Combine(root, ".update"));
            File.AppendAllText(Path.Combine(root, ".update", "updater.log"), $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
