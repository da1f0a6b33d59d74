/*
 * Installs or uninstalls the launcher with the options of the registered uninstall command:
 * --uninstall, --qa-root DIR (an isolated test tree) and --silent (no window). An uninstall
 * started from inside the install folder first reruns itself from a temporary copy, since the
 * folder it deletes holds this program.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using PritaZo.Shared;
using PritaZo.Update;

namespace PritaZo.Setup;

public partial class App
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        SmoothWindow.UseCpuRendering();
        var qaIndex = Array.IndexOf(e.Args, "--qa-root");
        var layout = qaIndex >= 0 && qaIndex + 1 < e.Args.Length ? InstallLayout.ForQa(e.Args[qaIndex + 1]) : InstallLayout.Default;
        var uninstall = e.Args.Contains("--uninstall");
        var self = Environment.ProcessPath!;
        if (uninstall && FileSystemSafety.IsUnderRoot(layout.InstallRoot, self))
        {
            var copy = Path.Combine(Path.GetTempPath(), $"PritaZo.Setup-{Guid.NewGuid():N}.exe");
            File.Copy(self, copy);
            var info = new ProcessStartInfo(copy) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
            foreach (var argument in e.Args) info.ArgumentList.Add(argument);
            Process.Start(info);
            Shutdown();
            return;
        }
        if (!e.Args.Contains("--silent"))
        {
            MainWindow = new SetupWindow(layout, uninstall, self);
            MainWindow.Show();
            return;
        }
        try
        {
            if (uninstall) LauncherInstaller.Uninstall(layout, deleteUserData: false);
            else await LauncherInstaller.InstallAsync(layout, SetupWindow.OpenPackage(self), self, true, new Progress<InstallProgress>());
            Shutdown(0);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception.Message);
            Shutdown(1);
        }
    }
}
