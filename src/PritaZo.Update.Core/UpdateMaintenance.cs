/*
 * Removes what earlier updates left in the install root's .update folder: runner copies, staging,
 * downloads, backups and stored manifests. Best effort: an entry in use stays for a later start,
 * and nothing is removed while an apply record still waits for recovery.
 */
namespace PritaZo.Update;

public static class UpdateMaintenance
{
    private static readonly string[] Folders = ["runner", "staging", "downloads", "backups", "manifests"];

    public static void Cleanup(string installRoot)
    {
        if (File.Exists(UpdateTransaction.JournalPath(installRoot))) return;
        foreach (var folder in Folders)
        {
            var path = Path.Combine(installRoot, ".update", folder);
            if (!Directory.Exists(path)) continue;
            foreach (var entry in Directory.EnumerateFileSystemEntries(path))
            {
                try
                {
                    if (Directory.Exists(entry)) Directory.Delete(entry, true);
                    else File.Delete(entry);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
