#!/usr/bin/env bash
# Stands in for the publisher's signing key: makes (once) an ECDSA P-256 key pair for this machine in
# $WELVIFEN_STUB_STATE/update-feed/publisher.key and prints its public half, base64
# SubjectPublicKeyInfo, for the brand file's "publicKey". publish.py signs with the private half.
set -euo pipefail
dir="${WELVIFEN_STUB_STATE:-$(cd "$(dirname "$0")/.." && pwd)/.run}/update-feed"
mkdir -p "$dir"
[ -s "$dir/publisher.key" ] || openssl ecparam -name prime256v1 -genkey -noout -out "$dir/publisher.key"
openssl pkey -in "$dir/publisher.key" -pubout -outform DER | base64 -w0
echo
