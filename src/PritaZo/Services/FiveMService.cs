/*
 * Finds the installed FiveM client and hands it a server's signal link, either at once or held
 * until the client's main window appears. Detect takes the first valid FiveM.exe from a fixed list
 * of candidates and works out its edition and whether that edition's protocol handler is the same
 * executable. Connect, SendPendingConnect and CloseClient each call Detect again rather than
 * keeping its result. The pending link and its deadline are shared under _pendingSync: Connect
 * sets them after starting the client, SendPendingConnect takes and clears them once, and
 * CancelPendingConnect clears them.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using PritaZo.Core;

namespace PritaZo.Services;

public sealed class FiveMService
{
    private SettingsStore _settings;
    /// <summary>
    /// Environment.TickCount64 of the last Connect that got as far as dispatching; null until then.
    /// </summary>
    private long? _lastDispatch;
    // Holds the signal:// link between handing the launch to the client and the launcher switching to
    // it. Enhanced CEF client keep earlier command-line launch arguments from reaching the main window.
    private const long PendingMilliseconds = 5 * 60 * 1000;
    private readonly object _pendingSync;
    private string? _pendingLink;
    /// <summary>
    /// Deadline on the same TickCount64 clock, for example launch time plus 300000 ms, five
    /// minutes.
    /// </summary>
    private long _pendingUntil;

    public FiveMService(SettingsStore settings)
    {
        _settings = settings;
        _pendingSync = new object();
    }

    // FiveM.exe only, at a full path that exists. The name is what gets launched and later
    // terminated, so this check has to be strict.
    public static bool IsValidClientPath(string? path) =>
        Path.IsPathFullyQualified(path)
        && string.Equals(Path.GetFileName(path), "FiveM.exe", StringComparison.OrdinalIgnoreCase)
        && File.Exists(path);

    /// <summary>
    /// Reads the default value of HKCR\&lt;scheme&gt;\shell\open\command and pulls out the
    /// executable it runs, or null if there is none.
    /// </summary>
    private static string? ProtocolExecutable(string scheme)
    {
        using var key = Registry.ClassesRoot.OpenSubKey($@"{scheme}\shell\open\command");
        if (key?.GetValue("") is not string command || string.IsNullOrWhiteSpace(command)) return null;

        string? executable;
        // A quoted command such as "C:\Games\FiveM\FiveM.exe" "%1" splits on quotes, and element 1
        // is the text inside the first pair.
        if (command.StartsWith('"'))
        {
            executable = command.Split('"')[1];
        }
        else
        {
            // Unquoted, it keeps everything up to and including the first ".exe", so
            // C:\FiveM\FiveM.exe %1 yields C:\FiveM\FiveM.exe.
            var cut = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            executable = cut < 0 ? null : command[..(cut + 4)];
        }

        // A handler that resolves to anything other than an existing FiveM.exe counts as no
        // handler.
        return executable is not null && IsValidClientPath(executable) ? executable : null;
    }

    public ClientInstallation Detect()
    {
        var remembered = _settings.Current.FiveMPath;
        var enhanced = ProtocolExecutable("cfx");
        var regular = ProtocolExecutable("fivem");

        string? appCatalog = null;
        using (var catalog = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\CitizenFX\AppID_Catalog"))
            appCatalog = catalog?.GetValue("AppFullPath") as string;

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // Order decides: the path remembered in settings wins, then the cfx handler, the fivem
        // handler, the CitizenFX app catalog, then the two default LocalAppData folders.
        var path = new[]
        {
            remembered,
            enhanced,
            regular,
            appCatalog,
            Path.Combine(local, "FiveM", "FiveM.exe"),
            Path.Combine(local, "FiveM for GTAV Enhanced", "FiveM.exe")
        }.FirstOrDefault(candidate => candidate is not null && IsValidClientPath(candidate));

        // With no candidate passing, the edition is "unknown" and no protocol counts as
        // registered.
        if (path is null) return new ClientInstallation(false, null, "unknown", false);

        // Enhanced if the path mentions Enhanced or is exactly the cfx handler's executable; any
        // other path is legacy.
        var edition = path.Contains("Enhanced", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(path, enhanced, StringComparison.OrdinalIgnoreCase)
            ? "enhanced"
            : "legacy";
        // ProtocolRegistered holds only when the edition's handler points at this exact path. For
        // example, a remembered FiveM.exe in another folder gives false, and Send then launches
        // that executable directly.
        var protocol = edition == "enhanced" ? enhanced : regular;
        return new ClientInstallation(
            true, path, edition, string.Equals(protocol, path, StringComparison.OrdinalIgnoreCase));
    }

    public LaunchDispatch Connect(ServerDefinition server, bool clientRunning)
    {
        // The CEF client hands a second signal:// over while one is already in flight, and the build
        // has crashed on it. Refuse that here as well.
        if (_lastDispatch is { } last && Environment.TickCount64 - last < 3000)
        {
            // A second call within 3000 ms of the last dispatch lands here. TickCount64 is
            // unaffected by clock changes.
            throw new LauncherException("CONNECT_PENDING", "접속 요청을 전달했습니다. FiveM 창을 확인해 주세요.");
        }

        var client = Detect();
        if (!client.Installed || client.Path is null)
            throw new LauncherException("CLIENT_MISSING", "FiveM을 설치하거나 설정에서 FiveM.exe 위치를 선택해 주세요.");

        // The link scheme follows the edition: cfx for enhanced, fivem for legacy.
        var scheme = client.Edition == "enhanced" ? "cfx" : "fivem";
        var link = ServerAddress.Parse(server.Address).ProtocolUri(scheme);

        // The throttle starts only after detection and link building succeed, so those failures
        // can be retried at once.
        _lastDispatch = Environment.TickCount64;
        if (clientRunning)
        {
            // The client is already up on a screen it can act on right now, so the link goes straight
            // across and nothing is kept pending for later.
            lock (_pendingSync) _pendingLink = null;
            Send(client, link);
            _settings.Log("server.connect", $"{server.Id} 실행 요청 전달");
            return new LaunchDispatch(server.Name, client.ProtocolRegistered ? "protocol" : "application",
                "FiveM에 실행 요청을 전달했습니다. 실제 접속 승인과 대기열은 FiveM 창에서 확인해 주세요.");
        }

        // Starts the bare client from its own folder with no link. The link waits for
        // SendPendingConnect.
        Process.Start(new ProcessStartInfo(client.Path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(client.Path)! });
        lock (_pendingSync)
        {
            _pendingLink = link;
            _pendingUntil = Environment.TickCount64 + PendingMilliseconds;
        }
        _settings.Log("server.connect", $"{server.Id} FiveM 실행, 메인 화면에서 접속 예정");
        // "deferred" tells the caller the connect is still outstanding, unlike "protocol" or
        // "application" above.
        return new LaunchDispatch(server.Name, "deferred",
            "FiveM을 실행했습니다. 메인 화면이 뜨면 시그널에 자동으로 접속합니다.");
    }

    // The CEF build only accepts a launch link on the client's own main window, and never once
    // another CitizenFX process is running on the machine. The launcher watcher calls this the first
    // time that window appears, and nothing resumes if it never does.
    public bool HasPendingConnect
    {
        // An expired link can still be stored, but it reports false here.
        get { lock (_pendingSync) return _pendingLink is not null && Environment.TickCount64 < _pendingUntil; }
    }

    public bool SendPendingConnect()
    {
        string? link;
        lock (_pendingSync)
        {
            // Reading and clearing happen in one lock, so a link is sent at most once even if two
            // callers race. An expired link is discarded as well.
            link = Environment.TickCount64 < _pendingUntil ? _pendingLink : null;
            _pendingLink = null;
        }
        if (link is null) return false;

        // The link is already cleared, so if the client can no longer be found it is dropped and
        // false is returned.
        var client = Detect();
        if (!client.Installed || client.Path is null) return false;
        Send(client, link);
        _settings.Log("server.connect", "메인 화면에서 접속 요청 전달");
        return true;
    }

    public void CancelPendingConnect()
    {
        // Used when the launch should no longer end in a connect. A later SendPendingConnect then
        // returns false.
        lock (_pendingSync) _pendingLink = null;
    }

    // The launcher closes the game on its way out, or when the player switches servers. FiveM and
    // FiveM_GTAProcess hold the script files and the character record open, so leaving them behind
    // leaves both locked for whatever is launched next.
    public int CloseClient()
    {
        var executable = Detect().Path;
        if (executable is null) return 0;
        // The trailing separator keeps C:\FiveM\ from matching processes under C:\FiveM2\.
        var folder = Path.GetDirectoryName(executable) + Path.DirectorySeparatorChar;
        var closed = 0;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // The name filter runs first, so MainModule is read only for FiveM-family
                    // processes.
                    if (!FiveMRuntimeRules.IsFamilyProcess(process.ProcessName)) continue;
                    if (process.MainModule?.FileName is not { } module
                        || !module.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) continue;
                    // Kills the whole tree and waits up to 5000 ms. The count goes up even if the
                    // wait times out.
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(5000);
                    closed++;
                }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
                {
                    // Already gone, or owned by another account; nothing the launcher can do about it.
                }
            }
        }
        return closed;
    }

    // The launcher's own working directory is the update folder, which is replaced wholesale and
    // carries no FiveM DLLs. Running the client from there makes it load nothing and sit on the
    // loading screen until it is closed.
    private static void Send(ClientInstallation client, string link)
    {
        // The client's own folder is the working directory, with App.WorkingDirectory used only
        // when that folder can't be worked out.
        var folder = client.Path is null ? App.WorkingDirectory : Path.GetDirectoryName(client.Path) ?? App.WorkingDirectory;
        if (client.ProtocolRegistered)
        {
            // With a matching handler, the shell opens the link itself and Windows routes it to
            // FiveM.
            Process.Start(new ProcessStartInfo(link) { UseShellExecute = true, WorkingDirectory = folder });
            return;
        }

        // Launch the client itself with the protocol as an argument. Without ShellExecute the CEF
        // client reads an unmatched command line as a console command and exits.
        Process.Start(new ProcessStartInfo(client.Path!)
        {
            UseShellExecute = true,
            Arguments = $"\"{link}\"",
            WorkingDirectory = folder
        });
    }

    public static void OpenLink(string key)
    {
        // Only these fixed keys map to a URL, and any other key throws INVALID_LINK, so caller
        // text never becomes the opened address.
        var url = key switch
        {
            "fivem" => "https://fivem.net/",
            "discord" or "website" or "store" or "youtube" => SiteLinks.Get(key),
            "webview" => "https://developer.microsoft.com/microsoft-edge/webview2/",
            _ => throw new LauncherException("INVALID_LINK", "허용된 링크를 찾을 수 없습니다.")
        };
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true, WorkingDirectory = App.WorkingDirectory });
    }
}
