#!/usr/bin/python3
"""Stands in for the publisher's update feed (the brand's updateUrl): HTTPS on 127.0.0.1 serving the
folder that publish.py filled, as a static host or CDN would: release.json (the signed manifest) and
each version's package, catalog and blocks, with Range requests so interrupted downloads resume.

  serve.py FEED [PORT]     prints "PORT <n>"; the manifest is https://127.0.0.1:<n>/release.json
"""
import os, re, shutil, sys

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
from common import Handler, serve

FEED = os.path.abspath(sys.argv[1])


class Feed(Handler):
    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        path = os.path.realpath(os.path.join(FEED, self.path.split("?")[0].lstrip("/")))
        if not path.startswith(FEED + os.sep) or not os.path.isfile(path):
            return self.reply(404, b"not found")
        size = os.path.getsize(path)
        start, end, status = 0, size - 1, 200
        wanted = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", ""))
        if wanted:
            start, status = int(wanted.group(1)), 206
            end = min(int(wanted.group(2)), size - 1) if wanted.group(2) else size - 1
            if start >= size or start > end:
                return self.reply(416, headers={"Content-Range": "bytes */%d" % size})
        self.send_response(status)
        self.send_header("Content-Type", "application/json" if path.endswith(".json") else "application/octet-stream")
        self.send_header("Content-Length", str(end - start + 1))
        self.send_header("Accept-Ranges", "bytes")
        if status == 206:
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, end, size))
        self.end_headers()
        if self.command == "GET":
            with open(path, "rb") as handle:
                handle.seek(start)
                shutil.copyfileobj(_Limited(handle, end - start + 1), self.wfile)


class _Limited:
    def __init__(self, handle, left):
        self.handle, self.left = handle, left

    def read(self, size=-1):
        data = self.handle.read(self.left if size < 0 else min(size, self.left))
        self.left -= len(data)
        return data


if __name__ == "__main__":
    serve(Feed, int(sys.argv[2]) if len(sys.argv) > 2 else 0)
