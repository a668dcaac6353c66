#!/usr/bin/env bash
# Starts the desktop program with the stand-ins of this folder (the README's run command):
#   bash stubs/run-app.sh [program arguments]
# It builds the program, lays out engines/ (stubs/engines.sh), starts the provider (proxy.py and
# subscription.py, with the same servers and subscription address as the last run), the report
# endpoint, the update feed and the network-check services on 127.0.0.1, writes a brand file that
# points the program at them, starts Xvfb when there is no display, and runs the program. The
# stand-ins stop when the program ends, or after an update's restart, when the version it started ends.
set -euo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
cd "$root"
. stubs/env.sh
export GSETTINGS_BACKEND=keyfile
state="$WELVIFEN_STUB_STATE"
out="$root/Dalneto.Desktop/bin/Debug/net10.0"
dotnet build Dalneto.Desktop -v q -nologo >/dev/null
bash stubs/engines.sh "$out/engines"
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
start() {  # start NAME COMMAND...: runs a stand-in in this shell, waits for its 'PORT <n>' line and sets $NAME to n
  local name="$1"; shift
  "$@" > "$state/$name.out" 2> "$state/$name.log" & pids+=($!)
  for _ in $(seq 100); do grep -q '^PORT ' "$state/$name.out" 2>/dev/null && break; sleep 0.1; done
  printf -v "$name" '%s' "$(port_of "$name")"
}
port_of() { awk '/^PORT /{print $2; exit}' "$state/$1.out" 2>/dev/null; }  # port_of NAME: the port NAME printed at its last start
# The provider keeps its servers and subscription address from one run to the next.
last=$(port_of subscription || true)
start proxy python3 stubs/provider/proxy.py --links "$state/links.txt" --keep "$state/servers.json"
start subscription python3 stubs/provider/subscription.py --links "$state/links.txt" --token demo --port "${last:-0}"
start report python3 stubs/report/server.py "$state/reports"
key=$(bash stubs/update-feed/keygen.sh)
mkdir -p "$state/feed"
start feed /usr/bin/python3 stubs/update-feed/serve.py "$state/feed"
start network python3 stubs/network/inspection.py
cat > "$state/brand.json" <<JSON
{"name": "Welvifen", "appId": "example.client.app", "reportUrl": "https://127.0.0.1:$report/reports",
 "updateUrl": "https://127.0.0.1:$feed/release.json", "publicKey": "$key"}
JSON
export WELVIFEN_BRAND_FILE="$state/brand.json"
export WELVIFEN_CONNECTIVITY_URLS="https://127.0.0.1:$proxy/generate_204"
export WELVIFEN_NETWORK_INSPECTION="ipv4=http://127.0.0.1:$network/ ipv6=http://[::1]:$network/ portal=http://127.0.0.1:$network/generate_204"
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :77 -screen 0 1280x800x24 >/dev/null 2>&1 & pids+=($!)
  export DISPLAY=:77
  sleep 1
fi
echo "Subscription link for the Providers page: https://127.0.0.1:$subscription/sub/demo"
echo "Publish an update: /usr/bin/python3 stubs/update-feed/publish.py <folder> <version> $state/feed --app-id example.client.app"
"$out/Welvifen" "$@"
# An update's restart ends the program and starts the new version in $out through a helper run from
# the per-user update folder; the stand-ins stay while any of these still runs.
while pgrep -f "^($out|${XDG_DATA_HOME:-$HOME/.local/share}/Welvifen)/.*Welvifen" >/dev/null; do sleep 1; done
