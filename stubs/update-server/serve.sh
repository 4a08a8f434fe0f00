#!/usr/bin/env bash
# Stand-in for WelriDor's update site (not part of the program): serves one installer and its
# version.json manifest on 127.0.0.1 so that the update job can be tried on one machine.
# Usage: bash stubs/update-server/serve.sh <installer> <version> <port>
# Then start WelriDor with the WELRIDOR_UPDATE_URL that it prints.
set -euo pipefail
installer=$1
version=$2
port=$3
dir=$(mktemp -d)
name=$(basename "$installer")
cp "$installer" "$dir/$name"
sha=$(sha256sum "$dir/$name" | cut -d' ' -f1)
cat > "$dir/version.json" <<JSON
{"product":"WelriDor","latest":"$version","platform":"win-x64","versions":[{"version":"$version","downloadUrl":"http://127.0.0.1:$port/$name","sha256":"$sha","notes":"Serveur de mise à jour local"}]}
JSON
echo "WELRIDOR_UPDATE_URL=http://127.0.0.1:$port/version.json"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$dir"
