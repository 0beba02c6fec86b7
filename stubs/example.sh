#!/usr/bin/env bash
# Lays out an example working directory: one stand-in Windows machine for the programs here, after
# `dotnet build`. Usage: stubs/example.sh DIR. It holds the built programs linked into the install
# folder under their Windows names, the settings launcher package with its dependency and
# tus_version, the updater's prefs.json, the stand-in registry with two installed clients, and the
# update server stand-in's data file (server-data.json).
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
dir=$1
config=${CONFIGURATION:-Debug}
viewer="$dir/C:\\Program Files\\/Brimeto/Brimeto Update Viewer"
settings="$viewer/BrimetoUpdateSettings"
updater="$dir/C:\\Program Files (x86)\\/Brimeto/BrimetoUpdater"
mkdir -p "$settings/Dependencies/x64" "$updater" "$dir/windows"

for program in SolvaTor/SolvaTor MibeDor/BrimetoUpdate MeteredNetworkCheck/MeteredNetworkCheck; do
    ln -sf "$repo/${program%/*}/bin/$config/net10.0/${program#*/}" "$viewer/${program#*/}.exe"
done

# An AppX package is a zip that holds AppxManifest.xml; its Identity names the package.
package() {
    local work
    work=$(mktemp -d)
    printf '<?xml version="1.0" encoding="utf-8"?>\n<Package xmlns="http://schemas.microsoft.com/appx/manifest/foundation/windows10">\n  <Identity Name="%s" Version="%s" Publisher="CN=Brimeto" ProcessorArchitecture="x64" />\n</Package>\n' "$2" "$3" > "$work/AppxManifest.xml"
    (cd "$work" && python3 -m zipfile -c package.zip AppxManifest.xml)
    mv "$work/package.zip" "$1"
    rm -rf "$work"
}
package "$settings/BrimetoUpdateSettingsLauncher.msix" BrimetoUpdateSettingsLauncher-6748E521-EDA5-4B4A 1.0.2.0
package "$settings/Dependencies/x64/Brimeto.Runtime.x64.appx" Brimeto.Runtime 2.0.0.0
printf '1.0.2.0' > "$settings/tus_version"

cat > "$updater/prefs.json" <<'JSON'
{
  "eula_required": false,
  "updateclientdata": {
    "apps": {
      "{3c2b7a10-5d41-4e8f-9a36-71b0c4d2e915}": { "ap": "alpha" },
      "{a7e94f02-1b6c-4d3a-8e55-2f09d6b1c784}": { "ap": "bone" }
    }
  }
}
JSON

cat > "$dir/windows/registry.json" <<'JSON'
{
  "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Brimeto\\Update\\Clients\\{3C2B7A10-5D41-4E8F-9A36-71B0C4D2E915}": { "name": "Brimeto Control Center", "pv": "1.2.0.10" },
  "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Brimeto\\Update\\Clients\\{0B1613B8-C601-45DD-B1D6-C27BDB246F47}": { "name": "Brimeto Update Viewer", "pv": "3.0.4.1020" }
}
JSON

cp "$repo/stubs/UpdateServer/example-data.json" "$dir/server-data.json"
