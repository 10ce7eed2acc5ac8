#!/usr/bin/env bash
# Stand-in for the update server, not the project's code: it offers VERSION in
# link/latest_version.txt and FILE as the new exe under the name that DownloadUpdate asks for,
# served by python3 -m http.server on 127.0.0.1:PORT.
# Usage: bash stubs/update-server.sh VERSION FILE PORT
set -e
dir=$(mktemp -d)
mkdir "$dir/link"
printf '%s' "$1" > "$dir/link/latest_version.txt"
cp "$2" "$dir/link/RenlaRex_LINK.exe"
exec python3 -m http.server "$3" --bind 127.0.0.1 --directory "$dir"
