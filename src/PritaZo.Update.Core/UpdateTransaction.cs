/*
 * Applies a staged update to an install root with a way back. Apply first writes a record of the
 * top-level entries it will replace to .update/transaction.json, then moves each replaced entry
 * into the backup folder and the staged entry into its place. RecoverIncomplete reads that record
 * and puts back whatever an unfinished or failed apply moved, and Commit drops the record and the
 * backup once the new launcher has started.
 */
using System.Text.Json;

namespace PritaZo.Update;

public sealed class UpdateTransaction
{
    private sealed record Journal(string InstallRoot, string StagingRoot, string BackupRoot, JournalEntry[] Entries);

    /// <summary>
    /// Existed tells whether the install root held the entry before the update.
    /// </summary>
    private sealed record JournalEntry(string Name, bool Existed);

    public static string JournalPath(string installRoot) => Path.Combine(Path.GetFullPath(installRoot), ".update", "transaction.json");

    public void Apply(ApplyUpdateRequest request)
    {
        var root = Path.GetFullPath(request.InstallRoot);
        var updateRoot = Path.Combine(root, ".update");
        var staging = Path.GetFullPath(request.StagingRoot);
        var backup = Path.GetFullPath(request.BackupRoot);
        if (!FileSystemSafety.IsUnderRoot(updateRoot, staging) || !FileSystemSafety.IsUnderRoot(updateRoot, backup))
            throw new UpdateSecurityException("업데이트 폴더가 설치 폴더의 .update 밖에 있습니다.");
        if (File.Exists(JournalPath(root)))
            throw new InvalidOperationException("끝나지 않은 업데이트가 있습니다.");

        var entries = Directory.EnumerateFileSystemEntries(staging).Select(path =>
        {
            var name = Path.GetFileName(path);
            FileSystemSafety.ValidateRelativePath(name);
            if (name.Equals(".update", StringComparison.OrdinalIgnoreCase))
                throw new UpdateSecurityException("업데이트에 허용되지 않은 항목이 있습니다: " + name);
            return new JournalEntry(name, Exists(Path.Combine(root, name)));
        }).ToArray();
        Directory.CreateDirectory(backup);
        var journal = JournalPath(root);
        File.WriteAllBytes(journal + ".tmp", JsonSerializer.SerializeToUtf8Bytes(new Journal(root, staging, backup, entries), JsonDefaults.Options));
        File.Move(journal + ".tmp", journal, overwrite: true);

        foreach (var entry in entries)
        {
            var target = Path.Combine(root, entry.Name);
            if (entry.Existed) Move(target, Path.Combine(backup, entry.Name));
            Move(Path.Combine(staging, entry.Name), target);
        }
    }

    /// <summary>
    /// Puts back what the recorded apply moved and drops the record; true when there was one.
    /// An entry whose old copy never left stays as it is, and an entry the update added is removed
    /// only once it has left the staging folder.
    /// </summary>
    public bool RecoverIncomplete(string installRoot)
    {
        var path = JournalPath(installRoot);
        if (!File.Exists(path)) return false;
        var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(path), JsonDefaults.Options)
            ?? throw new InvalidDataException("업데이트 기록을 읽지 못했습니다.");
        foreach (var entry in journal.Entries.Reverse())
        {
            var target = FileSystemSafety.ResolveUnderRoot(journal.InstallRoot, entry.Name);
            var saved = FileSystemSafety.ResolveUnderRoot(journal.BackupRoot, entry.Name);
            if (entry.Existed ? Exists(saved) : !Exists(FileSystemSafety.ResolveUnderRoot(journal.StagingRoot, entry.Name)))
            {
                Delete(target);
                if (entry.Existed) Move(saved, target);
            }
        }
        File.Delete(path);
        return true;
    }

    public void Commit(string installRoot)
    {
        var path = JournalPath(installRoot);
        var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(path), JsonDefaults.Options);
        File.Delete(path);
        try
        {
            if (journal is not null && Directory.Exists(journal.BackupRoot)) Directory.Delete(journal.BackupRoot, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A leftover backup is removed by UpdateMaintenance on a later start.
        }
    }

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    private static void Move(string source, string destination)
    {
        if (Directory.Exists(source)) Directory.Move(source, destination);
        else File.Move(source, destination);
    }

    private static void Delete(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, true);
        else File.Delete(path);
    }
}
