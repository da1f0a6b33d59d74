/*
 * The updater's job through its own entry, on an install tree, a staged update and a request
 * of our own; recovery after an interrupted apply; and the failures that lead to a rollback.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PritaZo.Update;
using PritaZo.Updater;

namespace PritaZo.Tests;

/// <summary>
/// Builds a real install in a temporary folder whose launcher is a shell script. Each start appends
/// the launcher's name and arguments to started.txt, which records which launcher ran and with
/// what. SetUnixFileMode and /bin/sh tie these tests to Unix-like systems.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("pritazo-install-").FullName;
    readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_root, true);
    }

    string Started => Path.Combine(_root, "started.txt");

    static void Launcher(string folder, string name, int exitCode)
    {
        Directory.CreateDirectory(Path.Combine(folder, "app"));
        var path = Path.Combine(folder, "app", "PritaZo.exe");
        // The script writes to the parent of its own folder, so once staged files are moved in,
        // the new launcher also writes to the install root's started.txt. Its exit code decides
        // whether the start counts as a failure.
        File.WriteAllText(path, $"#!/bin/sh\necho \"{name} $*\" >> \"$(dirname \"$0\")/../started.txt\"\nexit {exitCode}\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// An installed 0.4.0 with its settings, a staged 0.5.0 with a new file, the package and its
    /// signed manifest, and the request that the bootstrapper would write.
    /// </summary>
    ApplyUpdateRequest Prepare(int newExitCode = 0, string toVersion = "0.5.0")
    {
        // The installed version is 0.4.0, which AssertOldInstall expects after every rollback.
        File.WriteAllText(Path.Combine(_root, "version.json"), """{"version":"0.4.0"}""");
        File.WriteAllText(Path.Combine(_root, UpdateSettings.FileName),
            $$"""{"publicKey":"{{Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo())}}","launcherRelativePath":"app/PritaZo.exe"}""");
        Launcher(_root, "old", 0);
        var staging = Path.Combine(_root, ".update", "staging", "s1");
        Launcher(staging, "new", newExitCode);
        // The staged version stays 0.5.0 whatever toVersion is, so a different requested version
        // disagrees with both this file and the signed manifest.
        File.WriteAllText(Path.Combine(staging, "version.json"), """{"version":"0.5.0"}""");
        // This file exists only in staging, so its presence shows the update was applied.
        File.WriteAllText(Path.Combine(staging, "added.txt"), "added");

        var package = UpdateTests.Package("0.5.0");
        // The package sits in downloads under its version name; Cleanup is expected to empty this
        // folder.
        var packagePath = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, ".update", "downloads")).FullName, "0.5.0.zip");
        File.WriteAllBytes(packagePath, package);
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new LauncherUpdateManifest("0.5.0", "0.1.0", false, "p.zip", package.Length,
            Convert.ToHexString(SHA256.HashData(package))), JsonDefaults.Options);
        var manifestPath = Path.Combine(_root, ".update", "manifest.json");
        File.WriteAllBytes(manifestPath, JsonSerializer.SerializeToUtf8Bytes(new
        {
            manifest = Convert.ToBase64String(manifest),
            signature = Convert.ToBase64String(_key.SignData(manifest, HashAlgorithmName.SHA256))
        }));
        // The launcher arguments at the end must come back unchanged in started.txt, with
        // --update-failed appended after a rollback.
        return new ApplyUpdateRequest(_root, staging, Path.Combine(_root, ".update", "backups", "0.4.0-op"), "app/PritaZo.exe", "stable",
            "0.4.0", toVersion, "op", int.MaxValue, 5, manifestPath, packagePath, ["--profile", "beta"], null);
    }

    int Run(ApplyUpdateRequest request)
    {
        var path = Path.Combine(_root, "request.json");
        File.WriteAllText(path, JsonSerializer.Serialize(request, JsonDefaults.Options));
        // Serializes the request with the shared JSON options and runs the updater's entry point,
        // returning its exit code.
        return UpdaterProgram.Main(["--request", path]);
    }

    async Task<string> StartedLine(string last = "")
    {
        // The launcher runs separately, so this polls up to 100 times at 50 ms until the file
        // holds the wanted text. It then reads the file regardless, which throws if the file never
        // appeared.
        for (var wait = 0; wait < 100 && !(File.Exists(Started) && File.ReadAllText(Started).Contains(last)); wait++) await Task.Delay(50);
        return File.ReadAllText(Started).Trim();
    }

    void AssertOldInstall()
    {
        Assert.Equal("0.4.0", UpdateStateStore.Read(_root, "?").Version);
        Assert.False(File.Exists(Path.Combine(_root, "added.txt")));
        // After a rollback, no journal is left in the install.
        Assert.False(File.Exists(UpdateTransaction.JournalPath(_root)));
    }

    [Fact]
    public async Task UpdaterAppliesTheRequestAndStartsTheLauncher()
    {
        Assert.Equal(0, Run(Prepare()));
        Assert.Equal("0.5.0", UpdateStateStore.Read(_root, "?").Version);
        Assert.Equal("added", File.ReadAllText(Path.Combine(_root, "added.txt")));
        Assert.Equal("new --profile beta", await StartedLine());
        Assert.False(File.Exists(UpdateTransaction.JournalPath(_root)));
        // A successful apply removes both the journal and its backup folder.
        Assert.False(Directory.Exists(Path.Combine(_root, ".update", "backups", "0.4.0-op")));
    }

    [Fact]
    public void RecoveryPutsBackAnInterruptedApply()
    {
        var request = Prepare();
        // Calling Apply alone leaves the new files in place with the journal still present, the
        // same state an interrupted updater leaves behind.
        new UpdateTransaction().Apply(request);
        Assert.Equal("0.5.0", UpdateStateStore.Read(_root, "?").Version);
        Assert.True(new UpdateTransaction().RecoverIncomplete(_root));
        AssertOldInstall();
        Assert.Contains("old", File.ReadAllText(Path.Combine(_root, "app", "PritaZo.exe")));
        // Recovery removes the journal, so a second call finds nothing to do.
        Assert.False(new UpdateTransaction().RecoverIncomplete(_root));
        UpdateMaintenance.Cleanup(_root);
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(_root, ".update", "downloads")));
    }

    [Fact]
    public async Task ChangedManifestOrPackageIsRefused()
    {
        // A requested version that differs from the signed manifest exits with 1. The old install
        // stays, and the old launcher is started with --update-failed.
        Assert.Equal(1, Run(Prepare(toVersion: "0.6.0")));
        AssertOldInstall();
        Assert.Equal("old --profile beta --update-failed", await StartedLine());

        File.Delete(Started);
        var request = Prepare();
        // One appended byte changes the package's size and hash, and the updater's log records the
        // exception type.
        File.AppendAllText(request.PackagePath, "x");
        Assert.Equal(1, Run(request));
        AssertOldInstall();
        Assert.Contains("적용 실패: UpdateSecurityException", File.ReadAllText(Path.Combine(_root, ".update", "updater.log")));
    }

    [Fact]
    public async Task FailingLauncherLeadsToRollback()
    {
        Assert.Equal(1, Run(Prepare(newExitCode: 3)));
        AssertOldInstall();
        // The new launcher ran first and exited 3, then the rollback started the old one. Carriage
        // returns are stripped so the comparison holds on any line ending.
        Assert.Equal("new --profile beta" + "\n" + "old --profile beta --update-failed", (await StartedLine("--update-failed")).Replace("\r", ""));
    }
}
