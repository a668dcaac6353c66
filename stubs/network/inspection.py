#!/usr/bin/env python3
"""Stands in for the internet services of Tools → network check (NetworkInspection):
- the public-address services (api4/api6.ipify.org): GET / answers, as plain text, the caller's
  address as this server sees it; it listens on 127.0.0.1 and [::1] on one port, so the IPv4 and
  IPv6 lookups each reach it over their own family;
- the captive-portal check endpoint (connectivitycheck.gstatic.com/generate_204): GET /generate_204
  answers 204 on an open network. Started with --portal it plays a network behind a captive portal:
  the check is redirected (302) to the sign-in page /login until someone signs in there (POST /login).
Plain HTTP on loopback. Prints `PORT <n>` first, then the setting that points the program at it:
  WELVIFEN_NETWORK_INSPECTION="ipv4=http://127.0.0.1:<n>/ ipv6=http://[::1]:<n>/ portal=http://127.0.0.1:<n>/generate_204"
"""
import http.server, socket, sys, threading

state = {"portal": "--portal" in sys.argv[1:]}


class Handler(http.server.BaseHTTPRequestHandler):
    def log_message(self, *args):
        sys.stderr.write("%s - %s\n" % (self.client_address[0], args[0] % args[1:]))

    def reply(self, status, body=b"", content_type="text/plain; charset=utf-8", headers=()):
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        if status != 204:
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if status != 204:
            self.wfile.write(body)

    def do_GET(self):
        path = self.path.split("?")[0]
        if path in ("/", "/ip"):
            caller = self.client_address[0]
            self.reply(200, (caller[7:] if caller.startswith("::ffff:") else caller).encode())
        elif path == "/generate_204":
            if state["portal"]:
                host = self.headers.get("Host") or "127.0.0.1:%d" % self.server.server_address[1]
                self.reply(302, b"", headers=[("Location", "http://%s/login" % host)])
            else:
                self.reply(204)
        elif path == "/login":
            self.reply(200, b"<html><body><form method='post' action='/login'>"
                            b"<button>Sign in</button></form></body></html>", "text/html; charset=utf-8")
        else:
            self.reply(404, b"not found")

    def do_POST(self):
        if self.path.split("?")[0] != "/login":
            return self.reply(404, b"not found")
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        state["portal"] = False
        self.reply(200, b"signed in: the network is open")


class Server6(http.server.ThreadingHTTPServer):
    address_family = socket.AF_INET6

    def server_bind(self):
        self.socket.setsockopt(socket.IPPROTO_IPV6, socket.IPV6_V6ONLY, 1)
        super().server_bind()


def main():
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
    port = server.server_address[1]
    try:
        threading.Thread(target=Server6(("::1", port), Handler).serve_forever, daemon=True).start()
    except OSError as error:
        sys.stderr.write("no [::1]:%d (%s): the IPv6 lookup will find no route\n" % (port, error))
    print("PORT", port, flush=True)
    print('WELVIFEN_NETWORK_INSPECTION="ipv4=http://127.0.0.1:%d/ ipv6=http://[::1]:%d/ '
          'portal=http://127.0.0.1:%d/generate_204"' % (port, port, port), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
