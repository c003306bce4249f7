#!/usr/bin/env bash
# Builds the updater and runs it, as a user would, against the stand-ins in stubs/: one check a job.
cd "$(dirname "$0")/.." || exit 1
root=$PWD
dotnet build src >/dev/null || exit 1
tmp=$(mktemp -d) && served=$tmp/served && install=$tmp/install && mkdir "$served" "$install"
mcs -out:"$served/Asgard3.exe" stubs/Asgard3.cs >/dev/null || exit 1
for f in MBNCSUtil.dll WardenHandler.dll zlib.dll Asgard3.Core.dll Asgard3WPF.exe; do echo "$f 1" >"$served/$f"; done
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 stubs/download-server.py "$port" "$served" 2>/dev/null & server=$!
trap 'kill $server; rm -rf "$tmp"' EXIT
for _ in $(seq 50); do (: >/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done

updater() { cd "$install" && MONO_IOMAP=all http_proxy=http://127.0.0.1:$port mono "$root/src/bin/Debug/net48/Asgard2Updater.exe" </dev/null 2>&1; }
passed=0 failed=0
check() { if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi; }
has() { grep -qF "$1" <<<"$out"; }
all_downloaded() { for f in "$served"/*; do has "Downloading file: ${f##*/}" && cmp -s "$f" "$install/${f##*/}" || return 1; done; }

out=$(updater)
check "downloads missing files" all_downloaded
check "reports a failed download" 'has "ERROR: Downloading File http://www.downloads.example/downloads/asgard3/Interop.iTunesLib.dll" && [ ! -e "$install/Interop.iTunesLib.dll" ]'
check "launches Asgard3.exe" 'has "Asgard3 stand-in started in $install"'

echo "zlib.dll 2" >"$served/zlib.dll" && touch -d 2000-01-01 "$install/zlib.dll"
out=$(updater)
check "checks for updates" 'has "Update needed for zlib.dll" && cmp -s "$served/zlib.dll" "$install/zlib.dll" && has "No update needed for MBNCSUtil.dll"'

[ "$failed" = 0 ] || echo "$out"
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
