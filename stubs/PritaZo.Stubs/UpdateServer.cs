/*
 * Stand-in for the launcher update server: builds the manifest from the package zip (version from
 * its version.json, its size and SHA-256, the minimum version and mandatory flag from
 * data/update.json), signs it with this stand-in's own ECDSA P-256 key (data/update-key.pem, made
 * on first use) and serves the envelope, the package and the public key for update-settings.json.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PritaZo.Stubs;

internal static class UpdateServer
{
    public static void MapUpdateServer(this WebApplication app, string data)
    {
        var package = app.Configuration["UpdatePackage"] ?? Path.Combine(data, "launcher-package.zip");
        app.MapGet("/update/public-key", () => Convert.ToBase64String(Key(data).ExportSubjectPublicKeyInfo()));
        app.MapGet("/update/package", () => File.Exists(package) ? Results.File(Path.GetFullPath(package), "application/zip") : Results.NotFound());
        app.MapGet("/update/manifest", (HttpRequest request) =>
        {
            if (!File.Exists(package)) return Results.NotFound();
            var bytes = File.ReadAllBytes(package);
            using var zip = new ZipArchive(new MemoryStream(bytes));
            using var versionFile = zip.GetEntry("version.json")?.Open() ?? throw new InvalidDataException("version.json missing");
            var settings = StubData.Read(data, "update.json");
            var manifest = JsonSerializer.SerializeToUtf8Bytes(new JsonObject
            {
                ["version"] = JsonNode.Parse(versionFile)?["version"]?.DeepClone(),
                ["minimumVersion"] = settings["minimumVersion"]?.DeepClone(),
                ["mandatory"] = settings["mandatory"]?.DeepClone() ?? false,
                ["packageUrl"] = $"{request.Scheme}://{request.Host}/update/package",
                ["size"] = bytes.LongLength,
                ["sha256"] = Convert.ToHexString(SHA256.HashData(bytes))
            });
            var signature = Key(data).SignData(manifest, HashAlgorithmName.SHA256);
            return Results.Json(new { manifest = Convert.ToBase64String(manifest), signature = Convert.ToBase64String(signature) });
        });
    }

    private static ECDsa Key(string data)
    {
        var path = Path.Combine(data, "update-key.pem");
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(path)) key.ImportFromPem(File.ReadAllText(path));
        else File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem());
        return key;
    }
}
