"""Shared by the stand-in servers: an HTTPS (or plain HTTP) server on loopback with the
certificate stubs/env.sh made. Each server prints 'PORT <n>' on its first line of output."""
import http.server, os, ssl, sys


def serve(handler, port=0, tls=True):
    try:
        server = http.server.ThreadingHTTPServer(("127.0.0.1", port), handler)
    except OSError:  # the port asked for is taken: a free one, as with 0
        server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), handler)
    if tls:
        state = os.environ.get("WELVIFEN_STUB_STATE") or os.path.join(os.path.dirname(__file__), ".run")
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(os.path.join(state, "server.pem"), os.path.join(state, "server.key"))
        server.socket = context.wrap_socket(server.socket, server_side=True)
    print("PORT", server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


class Handler(http.server.BaseHTTPRequestHandler):
    def log_message(self, *args):
        sys.stderr.write("%s - %s\n" % (self.address_string(), args[0] % args[1:]))

    def reply(self, status, body=b"", content_type="text/plain; charset=utf-8", headers=None):
        self.send_response(status)
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        if status != 204:
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if status != 204 and self.command != "HEAD":
            self.wfile.write(body)
