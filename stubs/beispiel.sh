#!/usr/bin/env bash
# Example: runs the net10.0 ProTools-Setup on this machine against the stand-ins.
# It starts the stand-in ZallaVo server (stubs/server) with the sample catalogue (stubs/beispiel),
# lays out a stand-in Revit 2026 under $ProgramW6432, points the registry stand-in and the
# Windows folders at a folder of its own, runs the setup with the switches given, then stops the server.
#   bash stubs/beispiel.sh /silent            install
#   bash stubs/beispiel.sh /uninstall /silent remove again
# Folder: $ZALLAVO_BEISPIEL (default /tmp/zallavo-beispiel); ports: $ZALLAVO_HTTPS_PORT, $ZALLAVO_HTTP_PORT.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
wurzel=$(dirname "$stubs")
lauf=${ZALLAVO_BEISPIEL:-/tmp/zallavo-beispiel}
https=${ZALLAVO_HTTPS_PORT:-48443}
http=${ZALLAVO_HTTP_PORT:-48080}

dotnet build -v q -nologo "$wurzel/src" -f net10.0 >/dev/null
dotnet build -v q -nologo "$stubs/server" >/dev/null

mkdir -p "$lauf/katalog" "$lauf/server" "$lauf/Programme/Autodesk/Revit 2026" \
         "$lauf/Programme/dotnet/shared/Microsoft.WindowsDesktop.App/10.0.0" "$lauf/tmp"
touch "$lauf/Programme/Autodesk/Revit 2026/Revit.exe"
cp "$stubs/beispiel/"*.zip "$stubs/beispiel/"*.txt "$lauf/katalog/"
sed -e "s#{server}#https://127.0.0.1:$https#g" -e "s#{beispiel}#$lauf#g" \
    "$stubs/beispiel/version.json" > "$lauf/katalog/version.json"

"$stubs/server/bin/Debug/net10.0/ZallaVo-Server" --ordner "$lauf/katalog" --daten "$lauf/server" \
    --https "$https" --http "$http" > "$lauf/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 100); do grep -q bereit "$lauf/server.log" && break; sleep 0.2; done

set +e
SSL_CERT_FILE="$lauf/server/zertifikat.pem" ZALLAVO_REGISTRY="$lauf/registry" \
ZALLAVO_LIZENZSERVER="http://127.0.0.1:$http/" ProgramW6432="$lauf/Programme" \
ProgramData="$lauf/ProgramData" APPDATA="$lauf/AppData/Roaming" LOCALAPPDATA="$lauf/AppData/Local" TMPDIR="$lauf/tmp" \
    "$wurzel/src/bin/Debug/net10.0/ProTools-Setup" "/manifest=https://127.0.0.1:$https/version.json" "/ziel=$lauf/ProTools" "$@"
code=$?
echo "ProTools-Setup ended with exit code $code"
exit $code
