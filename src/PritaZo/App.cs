/*
 * Parses command-line options into static properties, moves the process to a usable working
 * folder, and lets only one primary instance per user, with a separate one for smoke runs, create
 * the main window. A later start signals the primary's named activation event and exits, and a
 * thread-pool wait in the primary then restores its window on the UI thread. OnExit releases the
 * wait, the event and the mutex that OnStartup created.
 */
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace PritaZo;

public partial class App : Application
{
    public static string Profile { get; private set; } = "default";
    public static int LinkPort { get; private set; } = Core.GameLinkProtocol.Port;
    public static string WorkingDirectory { get; private set; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public static string? SmokeOutput { get; private set; }
    public static bool DevelopmentTarget { get; private set; }
    public static bool UpdateFailed { get; private set; }
    Mutex? _mutex;
    EventWaitHandle? _activation;
    RegisteredWaitHandle? _activationWait;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The option is only honoured when a value follows it, so a trailing "--smoke-output" with
        // nothing after it is ignored.
        var smokeOutputIndex = Array.IndexOf(e.Args, "--smoke-output");
        if (smokeOutputIndex >= 0 && smokeOutputIndex + 1 < e.Args.Length)
            SmokeOutput = Path.GetFullPath(e.Args[smokeOutputIndex + 1]);
        var profileIndex = Array.IndexOf(e.Args, "--profile");
        // A value outside 1 to 32 letters, digits or hyphens leaves the profile as "default".
        if (profileIndex >= 0 && profileIndex + 1 < e.Args.Length && Regex.IsMatch(e.Args[profileIndex + 1], "^[a-zA-Z0-9-]{1,32}$")) Profile = e.Args[profileIndex + 1];
        // Smoke output overrides any profile, so "--profile beta --smoke-output out.txt" yields
        // Profile "smoke".
        if (SmokeOutput is not null) Profile = "smoke";
        UpdateFailed = e.Args.Contains("--update-failed");
        if (string.IsNullOrEmpty(WorkingDirectory) || !Directory.Exists(WorkingDirectory))
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // A folder that cannot be entered leaves the current directory unchanged rather than
        // stopping startup.
        try { Environment.CurrentDirectory = WorkingDirectory; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        var userSid = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        // The name holds only the user's SID (or user name) plus the smoke suffix, so any
        // non-smoke profile maps to the same instance.
        var instance = "PritaZo." + userSid + (Profile == "smoke" ? ".smoke" : "");
        // primary is true only when this call created the mutex.
        _mutex = new Mutex(true, @"Local\" + instance, out var primary);
        if (!primary)
            try
            {
                using (var activation = EventWaitHandle.OpenExisting(@"Local\" + instance + ".Activate"))
                {
                    Update.WindowFocus.AllowAny();
                    activation.Set();
                }
            }
            catch (WaitHandleCannotBeOpenedException) { }
        if (!primary)
        {
            Shutdown();
            return;
        }
        // An auto-reset event wakes the wait once per Set, and the callback marshals the restore
        // onto the UI thread.
        _activation = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\" + instance + ".Activate");
        var window = new MainWindow();
        MainWindow = window;
        _activationWait = ThreadPool.RegisterWaitForSingleObject(_activation, (_, _) => Dispatcher.BeginInvoke(window.Restore), null, -1, false);
        if (SmokeOutput is not null)
        {
            window.ShowInTaskbar = false;
            window.ShowActivated = false;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = -10000;
            window.Top = -10000;
        }
        window.Show();
    }
    protected override void OnExit(ExitEventArgs e)
    {
        // Unregister the wait before disposing the event it waits on.
        _activationWait?.Unregister(null);
        _activation?.Dispose();
        _mutex?.Dispose();
        base.OnExit(e);
    }
}
