#!/usr/bin/python3
"""Stands in for the publisher's release tooling: turns a folder (e.g. the build output built with a
newer -p:Version) into what the update feed serves, and signs the release.

  publish.py SOURCE VERSION FEED [--app-id ID] [--architecture linux-x64] [--notes TEXT] ...

writes FEED/VERSION/package.zip (the full package), FEED/VERSION/catalog.br (Brotli JSON: every
distinct 1 MiB block once, each file as its list of blocks), FEED/VERSION/chunks/<sha256>.br (each
block Brotli-compressed, named by the blob's SHA-256) and FEED/release.json: the manifest, signed with
keygen.sh's key (openssl, ECDSA P-256/SHA-256, DER) as {"manifest": base64, "signature": base64}.
Needs Debian's python3-brotli.
"""
import argparse, base64, datetime, hashlib, json, os, platform, subprocess, zipfile
import brotli

BLOCK = 1024 * 1024  # UpdateChunks.BlockBytes


def sha(data):
    return hashlib.sha256(data).hexdigest()


def main():
    state = os.environ.get("WELVIFEN_STUB_STATE") or os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", ".run")
    machine = {"x86_64": "x64", "aarch64": "arm64"}.get(platform.machine(), platform.machine())
    parser = argparse.ArgumentParser()
    parser.add_argument("source")
    parser.add_argument("version")
    parser.add_argument("feed")
    parser.add_argument("--app-id", default="example.client.app")
    parser.add_argument("--architecture", default="linux-" + machine)
    parser.add_argument("--notes")
    parser.add_argument("--changelog")
    parser.add_argument("--rollout", type=int, default=100)
    parser.add_argument("--minimum-version")
    parser.add_argument("--days", type=int, default=30)
    parser.add_argument("--key", default=os.path.join(state, "update-feed", "publisher.key"))
    args = parser.parse_args()

    out = os.path.join(args.feed, args.version)
    os.makedirs(os.path.join(out, "chunks"), exist_ok=True)
    paths = []
    for folder, dirs, files in os.walk(args.source):
        dirs.sort()
        for name in sorted(files):
            path = os.path.join(folder, name)
            if os.path.islink(path):
                raise SystemExit("links are not packaged: " + path)
            paths.append(os.path.relpath(path, args.source).replace(os.sep, "/"))
    chunks, index, files = [], {}, []
    for relative in paths:
        path = os.path.join(args.source, relative)
        whole, blocks = hashlib.sha256(), []
        with open(path, "rb") as handle:
            while block := handle.read(BLOCK):
                whole.update(block)
                key = sha(block)
                if key not in index:
                    blob = brotli.compress(block, quality=9)
                    with open(os.path.join(out, "chunks", sha(blob) + ".br"), "wb") as target:
                        target.write(blob)
                    index[key] = len(chunks)
                    chunks.append({"sha256": key, "bytes": len(block), "downloadSha256": sha(blob), "downloadBytes": len(blob)})
                blocks.append(index[key])
        files.append({"path": relative, "bytes": os.path.getsize(path), "sha256": whole.hexdigest(), "chunks": blocks,
                      "executable": bool(os.stat(path).st_mode & 0o111)})
    catalog = brotli.compress(json.dumps({"chunks": chunks, "files": files}).encode(), quality=9)
    with open(os.path.join(out, "catalog.br"), "wb") as handle:
        handle.write(catalog)
    package = os.path.join(out, "package.zip")
    with zipfile.ZipFile(package, "w", zipfile.ZIP_DEFLATED) as archive:
        for relative in paths:
            archive.write(os.path.join(args.source, relative), relative)
    with open(package, "rb") as handle:
        package_sha = sha(handle.read())

    now = datetime.datetime.now(datetime.timezone.utc).replace(microsecond=0)
    manifest = {
        "appId": args.app_id, "version": args.version, "architecture": args.architecture,
        "published": now.isoformat(), "expires": (now + datetime.timedelta(days=args.days)).isoformat(),
        "rollout": args.rollout, "minimumVersion": args.minimum_version, "notes": args.notes, "changelogUrl": args.changelog,
        "url": args.version + "/package.zip", "sha256": package_sha, "bytes": os.path.getsize(package),
        "catalog": args.version + "/catalog.br", "catalogSha256": sha(catalog), "catalogBytes": len(catalog),
        "chunks": args.version + "/chunks/",
    }
    payload = json.dumps(manifest).encode()
    signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", args.key], input=payload, capture_output=True, check=True).stdout
    with open(os.path.join(args.feed, "release.json"), "w", encoding="utf-8") as handle:
        json.dump({"manifest": base64.b64encode(payload).decode(), "signature": base64.b64encode(signature).decode()}, handle)
    print("published %s: %d files, %d blocks, package %d bytes" % (args.version, len(files), len(chunks), os.path.getsize(package)))


if __name__ == "__main__":
    main()
