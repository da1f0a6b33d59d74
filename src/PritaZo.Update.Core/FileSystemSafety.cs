/*
 * Unpacks a zip archive into a destination folder only after the whole archive has been vetted.
 * ExtractZipSafelyAsync first checks the entry count, the summed uncompressed size, each large
 * entry's compression ratio and the free disk space, and only then writes anything. Each entry
 * path goes through ValidateRelativePath and ResolveUnderRoot. Every directory between the target
 * and the root is checked for reparse points both before and after parent folders are created.
 * Pause and cancellation are honoured between entries and between buffer writes, and every
 * rejection is raised as UpdateSecurityException.
 */
using System.IO;
using System.IO.Compression;

namespace PritaZo.Update;

public static class FileSystemSafety
{
    /// <summary>
    /// Returns the absolute path for relativePath inside root, comparing without regard to case.
    /// The trailing separator added to root stops a sibling such as C:\app2\x from passing a prefix
    /// test against C:\app.
    /// </summary>
    public static string ResolveUnderRoot(string root, string relativePath)
    {
        ValidateRelativePath(relativePath);
        var fullRoot = EnsureTrailingSeparator(Path.GetFullPath(root));
        var full = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateSecurityException("업데이트 경로가 허용된 루트를 벗어났습니다.");
        }

        return full;
    }

    /// <summary>
    /// Both / and \ count as separators. A segment is rejected if it is empty (from doubled,
    /// leading or trailing separators), is . or .., ends in a space or dot, holds an invalid
    /// file-name character, or is a reserved device name.
    /// </summary>
    public static void ValidateRelativePath(string path)
    {
        var parts = path.Split('/', '\\');
        if (string.IsNullOrWhiteSpace(path)
            || Path.IsPathRooted(path)
            || path.Contains('\0')
            || path.Contains(':')
            || parts.Any(part =>
                part is "." or ".."
                || part.Length == 0
                || part != part.TrimEnd(' ', '.')
                || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || IsReservedWindowsName(part)))
        {
            throw new UpdateSecurityException("안전하지 않은 상대 경로입니다: " + path);
        }
    }

    public static async Task ExtractZipSafelyAsync(
        string archivePath,
        string destinationRoot,
        long maximumExtractedBytes,
        int maximumEntries = 200_000,
        double maximumCompressionRatio = 1000,
        CancellationToken cancellationToken = default,
        UpdateOperationControl? operationControl = null)
    {
        if (maximumExtractedBytes <= 0 || maximumEntries <= 0 || maximumCompressionRatio <= 0)
        {
            throw new UpdateSecurityException("압축 해제 보안 제한값이 올바르지 않습니다.");
        }

        Directory.CreateDirectory(destinationRoot);
        RejectReparsePoint(destinationRoot);
        using var archive = ZipFile.OpenRead(archivePath);
        if (archive.Entries.Count > maximumEntries)
        {
            throw new UpdateSecurityException("압축 파일 항목 수가 허용 한도를 초과했습니다.");
        }

        long total = 0;
        foreach (var entry in archive.Entries)
        {
            // checked turns an overflowing sum of declared sizes into an OverflowException, so a
            // wrapped negative total cannot slip under the limit.
            total = checked(total + entry.Length);
            if (total > maximumExtractedBytes)
            {
                throw new UpdateSecurityException("압축 해제 크기가 허용 한도를 초과했습니다.");
            }

            // Only entries over 10 MiB face the ratio test. A 20 MiB entry stored in 10 KiB gives
            // a ratio of 2048, above the default 1000, and is rejected; a compressed length of
            // zero is rejected outright.
            if (entry.Length > 10L * 1024 * 1024)
            {
                if (entry.CompressedLength <= 0
                    || entry.Length / (double)entry.CompressedLength > maximumCompressionRatio)
                {
                    throw new UpdateSecurityException("비정상적으로 높은 압축률의 파일이 포함되어 있습니다.");
                }
            }
        }

        EnsureDiskCapacity(destinationRoot, total);
        total = 0;
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (operationControl is not null)
            {
                await operationControl.WaitIfPausedAsync(cancellationToken);
            }

            // Entry names use /, so they are mapped to the platform separator and a trailing one
            // is dropped. This lets directory entries like data/ pass the empty-segment rule.
            var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
            if (relative.Length == 0)
            {
                continue;
            }

            var target = ResolveUnderRoot(destinationRoot, relative);
            EnsureNoReparsePointInPath(destinationRoot, target);
            // An empty Name means the entry ends in a separator, that is, it is a directory entry.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(target);
                RejectReparsePoint(target);
                continue;
            }

            total = checked(total + entry.Length);
            if (total > maximumExtractedBytes)
            {
                throw new UpdateSecurityException("압축 해제 크기가 허용 한도를 초과했습니다.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Checked again because CreateDirectory above may have just created parents that did
            // not exist during the first walk.
            EnsureNoReparsePointInPath(destinationRoot, target);
            await using var input = entry.Open();
            // CreateNew throws if the file already exists, so extraction never overwrites a file,
            // and a duplicated entry name fails on its second copy.
            await using var output = new FileStream(
                target,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                128 * 1024,
                FileOptions.Asynchronous);
            var buffer = new byte[128 * 1024];
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
            {
                if (operationControl is not null)
                {
                    await operationControl.WaitIfPausedAsync(cancellationToken);
                }

                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            }
        }
    }

    public static bool IsUnderRoot(string root, string candidate)
    {
        var fullRoot = EnsureTrailingSeparator(Path.GetFullPath(root));
        var full = Path.GetFullPath(candidate);
        return full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
    }

    private static string EnsureTrailingSeparator(string path) =>
        path.EndsWith(Path.DirectorySeparatorChar) ? path : path + Path.DirectorySeparatorChar;

    /// <summary>
    /// Matches on the name before its last extension. For example, com1.txt gives com1: four
    /// letters, a COM prefix and the digit 1, so it is reserved; COM0 is not.
    /// </summary>
    private static bool IsReservedWindowsName(string segment)
    {
        var nameWithoutExtension = Path.GetFileNameWithoutExtension(segment).TrimEnd(' ', '.');
        return nameWithoutExtension.Equals("CON", StringComparison.OrdinalIgnoreCase)
            || nameWithoutExtension.Equals("PRN", StringComparison.OrdinalIgnoreCase)
            || nameWithoutExtension.Equals("AUX", StringComparison.OrdinalIgnoreCase)
            || nameWithoutExtension.Equals("NUL", StringComparison.OrdinalIgnoreCase)
            || (nameWithoutExtension.Length == 4
                && (nameWithoutExtension.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                    || nameWithoutExtension.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                && nameWithoutExtension[3] is >= '1' and <= '9');
    }

    private static void EnsureDiskCapacity(string destinationRoot, long bytes)
    {
        var root = Path.GetPathRoot(Path.GetFullPath(destinationRoot));
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new UpdateSecurityException("설치 드라이브 정보를 확인할 수 없습니다.");
        }

        var drive = new DriveInfo(root);
        // Requires the payload plus the larger of 512 MiB or a tenth of the payload. A 2 GiB
        // payload needs 2.5 GiB free, and a 10 GiB payload needs 11 GiB.
        var requiredFreeBytes = checked(bytes + Math.Max(512L * 1024 * 1024, bytes / 10));
        if (drive.AvailableFreeSpace < requiredFreeBytes)
        {
            throw new UpdateSecurityException("업데이트를 안전하게 적용할 디스크 공간이 부족합니다.");
        }
    }

    /// <summary>
    /// Walks up from the target's parent, checking each directory that exists. IsUnderRoot is false
    /// for the root path itself when it has no trailing separator, so the walk ends before reaching
    /// it; the extraction checks the root separately.
    /// </summary>
    private static void EnsureNoReparsePointInPath(string root, string target)
    {
        var current = Path.GetDirectoryName(target);
        var fullRoot = Path.GetFullPath(root);
        while (current is not null && IsUnderRoot(fullRoot, current))
        {
            if (Directory.Exists(current))
            {
                RejectReparsePoint(current);
            }

            if (string.Equals(Path.GetFullPath(current), fullRoot, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            current = Path.GetDirectoryName(current);
        }
    }

    private static void RejectReparsePoint(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new UpdateSecurityException("재분석 지점은 업데이트 경로로 사용할 수 없습니다: " + path);
        }
    }
}
