/*
 * Classifies an update. It is none when the installed version is equal or newer, and optional when
 * it is not flagged mandatory and the installed version meets the minimum. Anything else is
 * mandatory: installed 1.2.0, available 1.3.0 and minimum 1.2.5 give mandatory.
 */
namespace PritaZo.Update;

public static class LauncherUpdatePolicy
{
    public static LauncherUpdateDisposition Determine(string installedVersion, LauncherUpdateManifest manifest)
    {
        var installed = UpdateVersion.Parse(installedVersion);
        var available = UpdateVersion.Parse(manifest.Version);
        if (installed.CompareTo(available) >= 0)
            return LauncherUpdateDisposition.None;

        var minimum = UpdateVersion.Parse(manifest.MinimumVersion);
        if (!manifest.Mandatory && installed.CompareTo(minimum) >= 0)
            return LauncherUpdateDisposition.Optional;
        return LauncherUpdateDisposition.Mandatory;
    }
}
