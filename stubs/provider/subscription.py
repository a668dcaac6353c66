#!/usr/bin/env python3
"""Stand-in for the VPN provider's subscription server: the HTTPS address a subscription link points at.

HTTPS on 127.0.0.1 with the local CA of stubs/env.sh (prints 'PORT <n>' first). Paths:
  /sub/<token>    the share links of --links FILE (one per line, re-read on every request), base64-wrapped,
                  with the provider's metadata headers (subscription-userinfo, profile-title, support-url,
                  profile-web-page-url, channel-url, logo-url, announce)
  /json/<token>   the provider Xray JSON document of --xray FILE, with the same headers
  /moved/<token>  a permanent redirect to /sub/<token>: the provider moved the subscription
  /logo.png       the provider's logo, a PNG drawn here; /, /support, /channel: small provider pages
Usage: python3 stubs/provider/subscription.py --links FILE [--xray FILE] [--token T] [--port N]
         [--title NAME] [--announce TEXT] [--expire-days N] [--total-gb N] [--used-gb N]
"""
import argparse, base64, os, struct, sys, time, zlib

sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from common import Handler, serve

parser = argparse.ArgumentParser()
parser.add_argument("--links", required=True)
parser.add_argument("--xray")
parser.add_argument("--token", default="demo")
parser.add_argument("--port", type=int, default=0)
parser.add_argument("--title", default="Welvifen Demo")
parser.add_argument("--announce", default="Плановые работы в воскресенье с 02:00 до 03:00.")
parser.add_argument("--expire-days", type=float, default=30)
parser.add_argument("--total-gb", type=float, default=100)
parser.add_argument("--used-gb", type=float, default=12.5)
args = parser.parse_args()


def b64(text):
    return "base64:" + base64.b64encode(text.encode()).decode()


def logo():
    # A 32x32 PNG in the accent colour with a lighter diagonal, built with zlib alone.
    rows = b"".join(b"\0" + b"".join(bytes((40, 233, 245, 255) if abs(x - y) > 2 else (255, 255, 255, 255)) for x in range(32)) for y in range(32))
    chunk = lambda kind, data: struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", 32, 32, 8, 6, 0, 0, 0)) + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b"")


class Subscription(Handler):
    def do_GET(self):
        base = "https://127.0.0.1:%d" % self.server.server_address[1]
        path = self.path.split("?")[0]
        if path == "/sub/" + args.token:
            with open(args.links, encoding="utf-8") as f:
                links = "\n".join(line.strip() for line in f if line.strip())
            return self.reply(200, base64.b64encode(links.encode()), headers=self.metadata(base))
        if path == "/json/" + args.token and args.xray:
            with open(args.xray, "rb") as f:
                return self.reply(200, f.read(), "application/json", self.metadata(base))
        if path == "/moved/" + args.token:
            return self.reply(301, headers={"Location": "%s/sub/%s" % (base, args.token)})
        if path == "/logo.png":
            return self.reply(200, logo(), "image/png")
        if path in ("/", "/support", "/channel"):
            return self.reply(200, ("<h1>%s</h1><p>%s</p>" % (args.title, path)).encode(), "text/html; charset=utf-8")
        self.reply(404, b"unknown subscription")

    def metadata(self, base):
        gb = 1024 ** 3
        return {
            "subscription-userinfo": "upload=0; download=%d; total=%d; expire=%d"
                                     % (args.used_gb * gb, args.total_gb * gb, time.time() + args.expire_days * 86400),
            "profile-title": b64(args.title),
            "announce": b64(args.announce),
            "support-url": base + "/support",
            "channel-url": base + "/channel",
            "profile-web-page-url": base + "/",
            "logo-url": base + "/logo.png",
        }


if __name__ == "__main__":
    serve(Subscription, args.port)
