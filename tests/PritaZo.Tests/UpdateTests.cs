/*
 * The update check against a handed-in server with a real signature, the update policy, and the
 * safe path and zip extraction rules.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PritaZo.Update;

namespace PritaZo.Tests;

/// <summary>
/// xUnit creates a new instance for each test, so every test gets its own temporary root and its
/// own P-256 signing key, and Dispose removes both.
/// </summary>
public sealed class UpdateTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("pritazo-update-").FullName;
    readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// The archive is opened with leaveOpen so that disposing it writes the central directory into
    /// the buffer. ToArray runs only after that block closes; reading earlier would give an
    /// incomplete zip.
    /// </summary>
    internal static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var (name, data) in entries)
            {
                using var stream = zip.CreateEntry(name).Open();
                stream.Write(data);
            }
        return buffer.ToArray();
    }

    /// <summary>
    /// The package's own version.json can differ from the manifest version, which the staging test
    /// uses.
    /// </summary>
    internal static byte[] Package(string version) =>
        Zip(("version.json", Encoding.UTF8.GetBytes($$"""{"version":"{{version}}"}""")), ("app/PritaZo.exe", "new"u8.ToArray()));

    /// <summary>
    /// Signs the exact serialized manifest bytes. Tampering flips one bit of the middle byte after
    /// signing, so the signature no longer matches while the envelope stays well-formed.
    /// </summary>
    byte[] Envelope(object manifest, bool tamper = false)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonDefaults.Options);
        var signature = _key.SignData(bytes, HashAlgorithmName.SHA256);
        if (tamper) bytes[bytes.Length / 2] ^= 1;
        return JsonSerializer.SerializeToUtf8Bytes(new { manifest = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(signature) });
    }

    /// <summary>
    /// The public key is the base64 SubjectPublicKeyInfo of the test key, which VerifyEnvelope is
    /// expected to accept.
    /// </summary>
    UpdateSettings Settings => new() { ManifestUrl = "https://launcher.test/stable/manifest", PublicKey = Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()) };

    /// <summary>
    /// "../packages/p.zip" resolves against the manifest URL to /packages/p.zip, which is the path
    /// the handler serves. The hash is uppercase hex SHA-256 and the size is the exact byte count.
    /// </summary>
    static LauncherUpdateManifest Manifest(byte[] package, string version = "1.1.0") =>
        new(version, "1.0.0", false, "../packages/p.zip", package.Length, Convert.ToHexString(SHA256.HashData(package)));

    /// <summary>
    /// Routes by absolute path: the manifest and the package are served, and any other path gets
    /// 404.
    /// </summary>
    UpdateClient Client(byte[] envelope, byte[] package) => new(Settings, new TestHandler(request => request.RequestUri!.AbsolutePath switch
    {
        "/stable/manifest" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(envelope) },
        "/packages/p.zip" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(package) },
        _ => new HttpResponseMessage(HttpStatusCode.NotFound)
    }));

    sealed class Stages : IProgress<UpdateProgress>
    {
        public List<string> Seen { get; } = [];
        /// <summary>
        /// Keeps each stage name once, in first-seen order, so repeated progress reports from one
        /// stage don't change the list.
        /// </summary>
        public void Report(UpdateProgress value) { if (!Seen.Contains(value.Stage)) Seen.Add(value.Stage); }
    }

    [Fact]
    public async Task UpdateCheckVerifiesDownloadsAndStages()
    {
        var package = Package("1.1.0");
        // The manifest says "1.01.0" while the package says 1.1.0. The download file takes the
        // manifest's name, and the staged version comes from the package.
        var envelope = Envelope(Manifest(package, "1.01.0"));
        using var client = Client(envelope, package);
        var verified = await client.GetManifestAsync(default);
        // The verified result keeps the raw envelope bytes exactly as served.
        Assert.Equal(envelope, verified.EnvelopeBytes);
        Assert.Equal(LauncherUpdateDisposition.Optional, LauncherUpdatePolicy.Determine("1.0.0", verified.Manifest));
        var stages = new Stages();
        var staging = await client.DownloadAndStageAsync(verified, Path.Combine(_root, ".update"), stages, default);
        Assert.Equal(["downloading", "verifying", "extracting", "ready"], stages.Seen);
        Assert.Equal("new", File.ReadAllText(Path.Combine(staging, "app", "PritaZo.exe")));
        // Read takes the version from version.json in the given folder. The second argument is the
        // fallback, as the missing-file case in the policy test shows.
        Assert.Equal("1.1.0", UpdateStateStore.Read(staging, "0.0.0").Version);
        Assert.True(File.Exists(Path.Combine(_root, ".update", "downloads", "1.01.0.zip")));
    }

    [Fact]
    public void PolicyOutcomesAndVersionOrder()
    {
        var manifest = new LauncherUpdateManifest("1.3.0", "1.2.5", false, "p", 1, new string('0', 64));
        Assert.Equal(LauncherUpdateDisposition.None, LauncherUpdatePolicy.Determine("1.3.0", manifest));
        // 1.10.0 is newer than 1.3.0, so versions compare by number, not as text.
        Assert.Equal(LauncherUpdateDisposition.None, LauncherUpdatePolicy.Determine("1.10.0", manifest));
        // Being exactly at the second manifest field makes the update optional; anything below it
        // is mandatory.
        Assert.Equal(LauncherUpdateDisposition.Optional, LauncherUpdatePolicy.Determine("1.2.5", manifest));
        Assert.Equal(LauncherUpdateDisposition.Mandatory, LauncherUpdatePolicy.Determine("1.2.0", manifest));
        // The mandatory flag forces Mandatory even above that field.
        Assert.Equal(LauncherUpdateDisposition.Mandatory, LauncherUpdatePolicy.Determine("1.2.9", manifest with { Mandatory = true }));
        // Parsing needs three numeric parts and rejects any suffix.
        Assert.Throws<UpdateSecurityException>(() => UpdateVersion.Parse("1.2"));
        Assert.Throws<UpdateSecurityException>(() => UpdateVersion.Parse("1.2.3-beta"));
        Assert.Equal("0.9.0", UpdateStateStore.Read(_root, "0.9.0").Version);
    }

    [Fact]
    public async Task TamperedEnvelopesAndChangedPackagesAreRefused()
    {
        var package = Package("1.1.0");
        Assert.Throws<UpdateSecurityException>(() => UpdateClient.VerifyEnvelope(Envelope(Manifest(package), tamper: true), Settings.PublicKey));
        // An empty key is refused rather than skipping the check.
        Assert.Throws<UpdateSecurityException>(() => UpdateClient.VerifyEnvelope(Envelope(Manifest(package)), ""));
        // A manifest that is a number, with no signature field, is refused.
        Assert.Throws<UpdateSecurityException>(() => UpdateClient.VerifyEnvelope("{\"manifest\":1}"u8.ToArray(), Settings.PublicKey));
        // A correctly signed manifest is still refused when its version does not parse.
        Assert.Throws<UpdateSecurityException>(() => UpdateClient.VerifyEnvelope(Envelope(Manifest(package, "latest")), Settings.PublicKey));

        var changed = Package("6.6.6");
        // Array.Resize pads or truncates the other package to the original length, so the declared
        // size matches and only the content differs.
        Array.Resize(ref changed, package.Length);
        using var client = Client(Envelope(Manifest(package)), changed);
        var verified = await client.GetManifestAsync(default);
        await Assert.ThrowsAsync<UpdateSecurityException>(() => client.DownloadAndStageAsync(verified, Path.Combine(_root, ".update"), new Stages(), default));
        // A refused package leaves no staging folder behind.
        Assert.False(Directory.Exists(Path.Combine(_root, ".update", "staging")));
        // A handler cancellation while the caller's token is untouched surfaces as
        // TimeoutException.
        using var timedOut = new UpdateClient(Settings, new TestHandler(_ => throw new TaskCanceledException()));
        await Assert.ThrowsAsync<TimeoutException>(() => timedOut.GetManifestAsync(default));
    }

    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("/etc/passwd")]
    [InlineData("C:/Windows/x")]
    [InlineData("app//x")]
    [InlineData("CON")]
    [InlineData("app/com1.txt")]
    [InlineData("name.")]
    public void UnsafeRelativePathsAreRefused(string path) =>
        Assert.Throws<UpdateSecurityException>(() => FileSystemSafety.ResolveUnderRoot(_root, path));

    [Fact]
    public async Task ExtractionRefusesUnsafeArchives()
    {
        // Extracts into a fresh target and accepts any exception. It also checks that no escaping
        // entry landed in the root. The defaults are a 1 MiB size limit and a 1000:1 ratio.
        async Task Refused(byte[] zip, long limit = 1 << 20, double ratio = 1000)
        {
            var archive = Path.Combine(_root, Guid.NewGuid() + ".zip");
            File.WriteAllBytes(archive, zip);
            var target = Path.Combine(_root, "out-" + Guid.NewGuid());
            await Assert.ThrowsAnyAsync<Exception>(() => FileSystemSafety.ExtractZipSafelyAsync(archive, target, limit, maximumCompressionRatio: ratio));
            Assert.False(File.Exists(Path.Combine(_root, "evil.txt")));
        }
        await Refused(Zip(("../evil.txt", "x"u8.ToArray())));
        // Two entries with the same name are refused.
        await Refused(Zip(("a.txt", "1"u8.ToArray()), ("a.txt", "2"u8.ToArray())));
        await Refused(Zip(("big.bin", new byte[2048])), limit: 1024);
        // Eleven MiB of zeros compress far beyond 100:1, while the 1 GiB limit keeps size out of
        // play, so the ratio check must be what refuses it.
        await Refused(Zip(("zeros.bin", new byte[11 << 20])), limit: 1L << 30, ratio: 100);

        var good = Path.Combine(_root, "good.zip");
        File.WriteAllBytes(good, Zip(("data/a.txt", "a"u8.ToArray())));
        // A valid archive extracts, and its nested folders are created under the target.
        await FileSystemSafety.ExtractZipSafelyAsync(good, Path.Combine(_root, "good"), 1024);
        Assert.Equal("a", File.ReadAllText(Path.Combine(_root, "good", "data", "a.txt")));
    }
}
