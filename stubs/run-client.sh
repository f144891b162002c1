#!/usr/bin/env bash
# Lays out a client folder for runs here and starts the launcher in it, with the stand-ins of this
# folder: the Windows API library (winapi.c) and its dllmap config, the updater's config, the game
# and Option.exe (game.c), the patch server (PatchServer.cs, on RELEASE_FOLDER as release N), the
# login server (a TCP listener on 16100) and the browser (browser.sh, through xdg-open).
# Use: bash stubs/run-client.sh [--lay] FOLDER [RELEASE_FOLDER N]
#   --lay: lay out the folder only. ARENA_BIN: a folder with a built IronArenaLauncher.exe
#   (default: the Release build, built here). The window opens on $DISPLAY (Xvfb 1920x1080x24).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
lay=0; if [ "${1:-}" = --lay ]; then lay=1; shift; fi
dir=${1:?usage: run-client.sh [--lay] FOLDER [RELEASE_FOLDER N]}
mkdir -p "$dir/.standins"; dir=$(cd "$dir" && pwd); s=$dir/.standins
bin=${ARENA_BIN:-}
if [ -z "$bin" ]; then dotnet build "$here/../IronArena.sln" -c Release -v q -nologo >&2; bin=$here/../IronArenaLauncher/bin/Release/net48; fi
cp "$bin/IronArenaLauncher.exe" "$here/IronArenaLauncher.exe.config" "$dir/"
grep -v dllmap "$here/IronArenaLauncher.exe.config" > "$dir/ObvoDexUpdater.exe.config"
gcc -shared -fPIC -o "$dir/libarenawinapi.so" "$here/winapi.c" -lX11
gcc -o "$dir/KnightOnLine.exe" "$here/game.c" && cp "$dir/KnightOnLine.exe" "$dir/Option.exe"
mcs -r:System.Web.Extensions -out:"$s/PatchServer.exe" "$here/PatchServer.cs" >/dev/null
cp "$here/patch-key.xml" "$s/" && cp "$here/browser.sh" "$s/browser"
grep -q 'dl\.game-server\.example' /etc/hosts || echo "127.0.0.1 dl.game-server.example" >> /etc/hosts
[ $lay = 1 ] && exit 0
pids=()
if [ -n "${2:-}" ]; then mono "$s/PatchServer.exe" "$2" "${3:?release number}" >> "$s/patch-server.log" 2>&1 & pids+=($!); fi
python3 -m http.server 16100 --bind 127.0.0.1 >> "$s/login.log" 2>&1 & pids+=($!)
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
BROWSER=$s/browser mono "$dir/IronArenaLauncher.exe" || true
# The updater and the launcher that it restarts outlive the first launcher: the stand-ins stay
# until none of them runs in this folder.
sleep 2; while pgrep -f "$dir/(IronArenaLauncher|ObvoDexUpdater).exe" >/dev/null; do sleep 1; done
