using System;
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace PritaZo;

public partial class App : Application {
    private Mutex? _mutex;
    private EventWaitHandle? _activation;
    private RegisteredWaitHandle? _activationWait;
    public static string SmokeOutput { get; private set; } = null!;
    public static string Profile { get; private set; } = "default";

    protected override void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);
        var smokeArg = Array.IndexOf(e.Args, "--smoke-output");
        if (smokeArg >= 0 && smokeArg + 1 < e.Args.Length)
            SmokeOutput = Path.GetFullPath(e.Args[smokeArg + 1]);
        var profileArg = Array.IndexOf(e.Args, "--profile");
        if (profileArg >= 0 && profileArg + 1 < e.Args.Length &&
            Regex.IsMatch(e.Args[profileArg + 1], "^[a-zA-Z0-9-]{1,32}$"))
            Profile = e.Args[profileArg + 1];
        // Test runs always use their own profile, so they never signal a user's running window.
        if (SmokeOutput is not null) Profile = "smoke";
        var sid = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        var baseName = "PritaZo." + sid + "." + Profile;
        // Owner is false when another process of this user and profile already holds the name.
        _mutex = new Mutex(true, "Local\\" + baseName, out var owner);
        if (!owner) {
            try {
                using var existing = EventWaitHandle.OpenExisting("Local\\" + baseName + ".Activate");
                existing.Set();
            } catch (WaitHandleCannotBeOpenedException) { /* peer exited between checks */ }
            Shutdown();
            return;
        }
        _activation = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\" + baseName + ".Activate");
        var window = new MainWindow();
        MainWindow = window;
        // The callback runs on a thread-pool thread, so Restore is marshalled to the UI
        // dispatcher; executeOnlyOnce is false so every later launch restores the window.
        _activationWait = ThreadPool.RegisterWaitForSingleObject(_activation, (_, _) =>
           Dispatcher.BeginInvoke(window.Restore), null, Timeout.Infinite, false);
        if (SmokeOutput is not null) {
            window.ShowInTaskbar = false;
            window.ShowActivated = false;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = -10000;
            window.Top = -10000;
        }
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e) {
        // Stop the wait before disposing the event it watches.
        _activationWait?.Unregister(null);
        _activation?.Dispose();
        _mutex?.Dispose();
        base.OnExit(e);
    }
}
