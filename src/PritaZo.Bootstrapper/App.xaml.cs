/*
 * Allows one bootstrapper per Windows user and install folder through a named mutex held until
 * exit. Unless --wait-for-process is given, it first signals a running launcher's activation event
 * and exits; otherwise, or when no such event exists, it opens the update window and starts its
 * run without awaiting it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using PritaZo.Shared;
using PritaZo.Update;

namespace PritaZo.Bootstrapper;

public partial class App
{
    private Mutex? _instance;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        SmoothWindow.UseCpuRendering();
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var user = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        // Upper-casing the full path makes folders that differ only in letter case share one
        // mutex; 16 hex characters keep 8 of the 32 hash bytes.
        var installHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(AppContext.BaseDirectory).ToUpperInvariant()))).Substring(0, 16);
        _instance = new Mutex(true, $@"Local\PritaZo.Bootstrapper.{user}.{installHash}", out var first);
        if (!first)
        {
            Shutdown();
            return;
        }
        if (!e.Args.Contains("--wait-for-process", StringComparer.OrdinalIgnoreCase))
        {
            var profileIndex = Array.IndexOf(e.Args, "--profile");
            var profile = profileIndex >= 0 && profileIndex + 1 < e.Args.Length &&
                Regex.IsMatch(e.Args[profileIndex + 1], "^[a-zA-Z0-9-]{1,32}$")
                    ? e.Args[profileIndex + 1] : "default";
            if (e.Args.Contains("--smoke-output")) { profile = "smoke"; }
            try
            {
                // OpenExisting throws when no launcher for this user and profile created the
                // event, and the catch falls through to the update window.
                using var existing = EventWaitHandle.OpenExisting($@"Local\PritaZo.{user}{(profile == "smoke" ? ".smoke" : "")}.Activate");
                WindowFocus.AllowAny();
                existing.Set();
                Shutdown();
                return;
            }
            catch (WaitHandleCannotBeOpenedException) { }
        }

        var window = new UpdateWindow(e.Args);
        MainWindow = window;
        _ = window.RunAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _instance?.Dispose();
        base.OnExit(e);
    }
}
