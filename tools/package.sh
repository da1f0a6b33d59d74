#!/usr/bin/env bash
# Makes the launcher package: artifacts/PritaZo.Package.zip holds the published bootstrapper,
# updater and app (Windows x64, on the installed .NET) in the layout that LauncherInstaller
# requires, and artifacts/PritaZo.Setup.exe installs it. Optional arguments write the update
# server's manifest URL and public key into the package's update-settings.json and turn updates
# on; without them the package ships with updates off.
#   bash tools/package.sh [MANIFEST_URL PUBLIC_KEY]
set -euo pipefail
cd "$(dirname "$0")/.."
out=artifacts
package=$out/package
rm -rf "$out"
publish() { dotnet publish "$1" -c Release -r win-x64 --self-contained false -p:DebugType=none -o "$2" "${@:3}"; }
publish src/PritaZo.Bootstrapper "$package"
publish src/PritaZo.Updater "$package"
publish src/PritaZo "$package/app"
publish src/PritaZo.Setup "$out" -p:PublishSingleFile=true
version=$(dotnet msbuild src/PritaZo/PritaZo.csproj -getProperty:Version)
python3 - "$package" "$version" "$out/PritaZo.Package.zip" "$@" <<'PY'
import json, os, sys, zipfile
package, version, target = sys.argv[1:4]
with open(os.path.join(package, "version.json"), "w") as f:
    json.dump({"version": version}, f)
if len(sys.argv) > 5:
    path = os.path.join(package, "update-settings.json")
    settings = json.load(open(path))
    settings.update(enabled=True, manifestUrl=sys.argv[4], publicKey=sys.argv[5])
    json.dump(settings, open(path, "w"), indent=2)
with zipfile.ZipFile(target, "w", zipfile.ZIP_DEFLATED) as z:
    for folder, _, files in os.walk(package):
        for name in sorted(files):
            full = os.path.join(folder, name)
            z.write(full, os.path.relpath(full, package).replace(os.sep, "/"))
PY
rm -rf "$package"
echo "made $out/PritaZo.Package.zip and $out/PritaZo.Setup.exe"
