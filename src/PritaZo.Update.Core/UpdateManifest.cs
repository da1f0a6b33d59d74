/*
 * Versions, the signed update manifest and what the policy makes of it. A version is three whole
 * numbers, major.minor.patch; anything else is refused.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PritaZo.Update;

public sealed record UpdateVersion(int Major, int Minor, int Patch) : IComparable<UpdateVersion>
{
    public static UpdateVersion Parse(string? text)
    {
        var match = Regex.Match(text ?? "", @"^([0-9]{1,9})\.([0-9]{1,9})\.([0-9]{1,9})$", RegexOptions.CultureInvariant);
        if (!match.Success) throw new UpdateSecurityException("버전 형식이 올바르지 않습니다: " + text);
        int Part(int index) => int.Parse(match.Groups[index].Value, CultureInfo.InvariantCulture);
        return new UpdateVersion(Part(1), Part(2), Part(3));
    }

    public int CompareTo(UpdateVersion? other) =>
        other is null ? 1 : (Major, Minor, Patch).CompareTo((other.Major, other.Minor, other.Patch));

    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}

public enum LauncherUpdateDisposition
{
    None,
    Optional,
    Mandatory
}

/// <summary>
/// PackageUrl may be relative to the manifest's address; Sha256 is the package's hash in hex.
/// </summary>
public sealed record LauncherUpdateManifest(
    string Version,
    string MinimumVersion,
    bool Mandatory,
    string PackageUrl,
    long Size,
    string Sha256);

/// <summary>
/// A manifest whose signature checked out, with the envelope exactly as it was received.
/// </summary>
public sealed record VerifiedManifest(LauncherUpdateManifest Manifest, byte[] EnvelopeBytes);

public sealed record UpdateProgress(string Stage, string Message, double Percent, long BytesReceived, long TotalBytes);
