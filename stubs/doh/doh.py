#!/usr/bin/env python3
"""Stand-in for the public DNS-over-HTTPS resolvers that DnsBootstrap asks before a tunnel exists
(Cloudflare's https://1.1.1.1/dns-query and Google's https://8.8.8.8/resolve, JSON API): answers
GET ?name=NAME&type=1|28 with application/dns-json, resolving NAME through this machine's own
resolver. HTTPS on 127.0.0.1 with the local CA (stubs/env.sh); prints 'PORT <n>' first.
Point the program at it with WELVIFEN_DOH_URLS=https://127.0.0.1:<n>/dns-query
"""
import json, os, socket, sys
from urllib.parse import parse_qs, urlparse

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
import common  # noqa: E402

FAMILIES = {1: socket.AF_INET, 28: socket.AF_INET6}


class Resolver(common.Handler):
    def do_GET(self):
        query = parse_qs(urlparse(self.path).query)
        name = query.get("name", [""])[0].rstrip(".")
        try:
            kind = int(query.get("type", ["1"])[0])
        except ValueError:
            return self.reply(400, b"bad type")
        if not name or kind not in FAMILIES:
            return self.reply(400, b"name and type 1 or 28 required")
        status, answers = 0, []
        try:
            answers = sorted({info[4][0] for info in socket.getaddrinfo(name, None, FAMILIES[kind], socket.SOCK_STREAM)})
        except socket.gaierror:
            status = 3  # NXDOMAIN
        body = {"Status": status, "Question": [{"name": name, "type": kind}],
                "Answer": [{"name": name, "type": kind, "TTL": 60, "data": address} for address in answers]}
        self.reply(200, json.dumps(body).encode(), "application/dns-json")


if __name__ == "__main__":
    common.serve(Resolver)
