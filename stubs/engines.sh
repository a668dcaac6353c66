#!/usr/bin/env bash
# Lays out engines/ for the desktop program with the stand-ins and a fresh manifest:
#   bash stubs/engines.sh DEST     (e.g. Dalneto.Desktop/bin/Debug/net10.0/engines)
# DEST/welvifen-engine-guard  the product's guard, built here from Dalneto.Desktop/engines/ with cc
# DEST/xray/xray              stubs/xray/xray (hands on to Debian's v2ray)
# DEST/sing-box/              stubs/sing-box/ (the TUN stand-in, sing-box/sing-box); where it is missing, a
#                             placeholder that refuses to run, so proxy mode still verifies
# DEST/manifest.json          the SHA-256 of every file above, as VpnEngine verifies them
set -euo pipefail
[ $# -eq 1 ] || { echo "usage: $0 DEST" >&2; exit 2; }
stubs="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
root="$(dirname "$stubs")"
dest="$1"
mkdir -p "$dest/xray" "$dest/sing-box"
cc -O2 -Wall -o "$dest/welvifen-engine-guard" "$root/Dalneto.Desktop/engines/welvifen-engine-guard.c"
install -m 755 "$stubs/xray/xray" "$dest/xray/xray"
if [ -f "$stubs/sing-box/sing-box" ]; then
  cp -a "$stubs/sing-box/." "$dest/sing-box/"
  rm -rf "$dest/sing-box/__pycache__"
else
  printf '#!/bin/sh\necho "sing-box stand-in (stubs/sing-box/sing-box) is not laid out" >&2\nexit 1\n' > "$dest/sing-box/sing-box"
  chmod 755 "$dest/sing-box/sing-box"
fi
( cd "$dest" && find . -type f ! -name manifest.json -printf '%P\n' | LC_ALL=C sort | while read -r file; do
    printf '%s\t%s\n' "$file" "$(sha256sum "$file" | cut -d' ' -f1)"
  done ) | python3 -c 'import json, sys; print(json.dumps(dict(l.rstrip("\n").split("\t") for l in sys.stdin), indent=2))' \
  > "$dest/manifest.json"
