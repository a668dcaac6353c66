#!/usr/bin/env python3
"""Stands in for the publisher's report endpoint (the brand file's reportUrl, which
ProductIdentity.Current.ReportUrl and AutomaticReportClient use): an HTTPS server on 127.0.0.1 that
takes the daily JSON diagnostics report on POST /reports, checks its shape, keeps each accepted
report as <folder>/<n>.json and answers 202 with {"id": n}. A malformed report gets 400, a report
over 1 MiB 413, any other path 404.

Usage: python3 stubs/report/server.py <folder> [port]   (after `. stubs/env.sh`; prints PORT <n> first)
"""
import json, os, sys, threading

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
from common import Handler, serve

LIMIT = 1 << 20
folder = sys.argv[1]
lock = threading.Lock()


def valid(report):
    return (isinstance(report, dict) and isinstance(report.get("createdAt"), str)
            and isinstance(report.get("version"), str) and isinstance(report.get("context"), dict)
            and isinstance(report.get("events"), list)
            and all(isinstance(e, dict) and isinstance(e.get("code"), str) for e in report["events"]))


class Reports(Handler):
    def do_POST(self):
        if self.path != "/reports":
            return self.reply(404)
        length = int(self.headers.get("Content-Length") or 0)
        if length > LIMIT:
            return self.reply(413)
        if not (self.headers.get("Content-Type") or "").startswith("application/json"):
            return self.reply(415)
        try:
            report = json.loads(self.rfile.read(length))
        except (ValueError, UnicodeDecodeError):
            report = None
        if not valid(report):
            return self.reply(400, b"malformed report")
        with lock:
            number = len([n for n in os.listdir(folder) if n.endswith(".json")]) + 1
            with open(os.path.join(folder, "%d.json" % number), "w", encoding="utf-8") as out:
                json.dump(report, out, ensure_ascii=False, indent=1)
        self.reply(202, json.dumps({"id": number}).encode(), "application/json")


if __name__ == "__main__":
    os.makedirs(folder, exist_ok=True)
    serve(Reports, int(sys.argv[2]) if len(sys.argv) > 2 else 0)
