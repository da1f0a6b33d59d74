/*
 * Describes where the launcher installs and how install progress is reported. InstallLayout holds
 * the per-user folders, the uninstall registry key and an optional run value name. Default gives a
 * real per-user install, and ForQa gives an isolated test tree.
 */
using System.Globalization;
using System.IO;

namespace PritaZo.Update;

public sealed record InstallProgress(int Percent, string Message);

public sealed record InstallLayout(
    string InstallRoot,
    string StartMenuDirectory,
    string DesktopDirectory,
    string UserDataRoot,
    string UninstallKeyPath,
    string? RunValueName,
    string? QaRoot = null,
    string? LegacyUserDataRoot = null)
{
    public const string ProductName = "시그널 런처";
    public const string Publisher = "Signal";
    public const string SetupFileName = "PritaZo.Setup.exe";
    public const string BootstrapperFileName = "PritaZo.Bootstrapper.exe";
    public const string KoreanShortcutFileName = "시그널 런처.lnk";
    public const string EnglishShortcutFileName = "PritaZo.lnk";
    public const string DefaultUninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PritaZo";

    /// <summary>
    /// Evaluated on each access, so it follows the UI culture current when it is read; only the
    /// two-letter code ko picks the Korean name.
    /// </summary>
    public static string ShortcutFileName =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ko"
            ? KoreanShortcutFileName
            : EnglishShortcutFileName;

    public static InstallLayout Default
    {
        get
        {
            // The install and data folders sit side by side under LocalApplicationData\Signal.
            // LegacyUserDataRoot is set only here, to LocalApplicationData\PritaZo.
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return new InstallLayout(
                Path.Combine(localApp, Publisher, "Launcher"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Path.Combine(localApp, Publisher, "LauncherData"),
                DefaultUninstallKeyPath,
                "PritaZo",
                null,
                Path.Combine(localApp, "PritaZo"));
        }
    }

    public static InstallLayout ForQa(string root)
    {
        // Resolved once, so every folder shares one absolute base even when root is relative. The
        // registry key differs from the default, and RunValueName is null.
        var fullRoot = Path.GetFullPath(root);
        return new InstallLayout(
            Path.Combine(fullRoot, "install"),
            Path.Combine(fullRoot, "start-menu"),
            Path.Combine(fullRoot, "desktop"),
            Path.Combine(fullRoot, "data"),
            @"Software\PritaZo.QA\Uninstall",
            null,
            fullRoot);
    }

    /// <summary>
    /// The launcher is the bootstrapper in the install root, while the icon comes from the app
    /// subfolder.
    /// </summary>
    public string LauncherPath => Path.Combine(InstallRoot, BootstrapperFileName);
    public string IconPath => Path.Combine(InstallRoot, "app", "PritaZo.exe");
}
