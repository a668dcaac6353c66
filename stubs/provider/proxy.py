#!/usr/bin/env python3
"""Stand-in for the VPN provider's servers: Debian's v2ray on 127.0.0.1 with one inbound for each
share-link kind the subscription parser reads - VLESS over WebSocket, VMess over TCP, Trojan over
TLS (the certificate stubs/env.sh made) and Shadowsocks (chacha20-ietf-poly1305) - and an HTTPS
health endpoint that answers 204 at /generate_204 (any path answers 204).

    python3 stubs/provider/proxy.py --links FILE [--keep FILE]

writes the four share links, one per line, to FILE (stubs/provider/subscription.py serves that
file), then prints 'PORT <health port>' and serves until stopped; v2ray stops with it. Each start
makes new ids, passwords and ports; with --keep (the run command's) they are kept in that file and
served again on later starts, so the share links stay the same (a kept port that is taken is replaced).
"""
import argparse, base64, ctypes, json, os, secrets, shutil, signal, socket, subprocess, sys, time, uuid
from urllib.parse import quote

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
import common  # noqa: E402


def free_port(port=0):
    with socket.socket() as s:
        s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        try:
            s.bind(("127.0.0.1", port))
        except OSError:
            s.bind(("127.0.0.1", 0))
        return s.getsockname()[1]


class Health(common.Handler):
    def do_GET(self):
        self.reply(204)

    do_HEAD = do_GET


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--links", required=True, help="file the share links are written to")
    parser.add_argument("--keep", help="file the ids, passwords and ports are kept in between starts")
    args = parser.parse_args()
    state = os.environ.get("WELVIFEN_STUB_STATE") or os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", ".run")
    kept = {}
    if args.keep and os.path.exists(args.keep):
        with open(args.keep, encoding="utf-8") as f:
            kept = json.load(f)
    vless_id, vmess_id, trojan_password, ss_password = kept.get("secrets") or (
        str(uuid.uuid4()), str(uuid.uuid4()), secrets.token_hex(16), secrets.token_hex(16))
    ports = {kind: free_port(kept.get("ports", {}).get(kind, 0)) for kind in ("vless", "vmess", "trojan", "shadowsocks")}
    if args.keep:
        with open(args.keep, "w", encoding="utf-8") as f:
            json.dump({"secrets": [vless_id, vmess_id, trojan_password, ss_password], "ports": ports}, f)
    config = {
        "log": {"loglevel": "warning"},
        "inbounds": [
            {"tag": "vless", "listen": "127.0.0.1", "port": ports["vless"], "protocol": "vless",
             "settings": {"clients": [{"id": vless_id}], "decryption": "none"},
             "streamSettings": {"network": "ws", "wsSettings": {"path": "/vless"}}},
            {"tag": "vmess", "listen": "127.0.0.1", "port": ports["vmess"], "protocol": "vmess",
             "settings": {"clients": [{"id": vmess_id, "alterId": 0}]}},
            {"tag": "trojan", "listen": "127.0.0.1", "port": ports["trojan"], "protocol": "trojan",
             "settings": {"clients": [{"password": trojan_password}]},
             "streamSettings": {"network": "tcp", "security": "tls", "tlsSettings": {"certificates": [
                 {"certificateFile": os.path.join(state, "server.pem"), "keyFile": os.path.join(state, "server.key")}]}}},
            {"tag": "shadowsocks", "listen": "127.0.0.1", "port": ports["shadowsocks"], "protocol": "shadowsocks",
             "settings": {"method": "chacha20-ietf-poly1305", "password": ss_password, "network": "tcp,udp"}},
        ],
        "outbounds": [{"protocol": "freedom"}],
    }
    v2ray = os.environ.get("WELVIFEN_V2RAY") or shutil.which("v2ray") or "/usr/bin/v2ray"
    server = subprocess.Popen([v2ray, "-config", "stdin:", "-format", "json"], stdin=subprocess.PIPE, stdout=sys.stderr,
                              preexec_fn=lambda: ctypes.CDLL(None).prctl(1, signal.SIGKILL))
    server.stdin.write(json.dumps(config).encode())
    server.stdin.close()
    signal.signal(signal.SIGTERM, lambda *_: (server.terminate(), sys.exit(0)))
    deadline = time.monotonic() + 10
    for port in ports.values():
        while True:
            if server.poll() is not None:
                sys.exit("proxy.py: v2ray exited with %s" % server.returncode)
            try:
                socket.create_connection(("127.0.0.1", port), timeout=0.2).close()
                break
            except OSError:
                if time.monotonic() > deadline:
                    sys.exit("proxy.py: v2ray did not listen on %d" % port)
                time.sleep(0.05)
    vmess = {"v": "2", "ps": "🇳🇱 Амстердам VMess", "add": "127.0.0.1", "port": str(ports["vmess"]), "id": vmess_id,
             "aid": "0", "scy": "auto", "net": "tcp", "type": "none", "host": "", "path": "", "tls": ""}
    userinfo = base64.urlsafe_b64encode(("chacha20-ietf-poly1305:" + ss_password).encode()).decode().rstrip("=")
    links = [
        "vless://%s@127.0.0.1:%d?encryption=none&security=none&type=ws&host=localhost&path=%%2Fvless#%s"
        % (vless_id, ports["vless"], quote("🇳🇱 Амстердам VLESS")),
        "vmess://" + base64.b64encode(json.dumps(vmess, ensure_ascii=False).encode()).decode(),
        "trojan://%s@127.0.0.1:%d?security=tls&sni=localhost&type=tcp#%s"
        % (trojan_password, ports["trojan"], quote("🇳🇱 Амстердам Trojan")),
        "ss://%s@127.0.0.1:%d#%s" % (userinfo, ports["shadowsocks"], quote("🇳🇱 Амстердам Shadowsocks")),
    ]
    with open(args.links + ".tmp", "w", encoding="utf-8") as out:
        out.write("\n".join(links) + "\n")
    os.replace(args.links + ".tmp", args.links)
    try:
        common.serve(Health)
    finally:
        server.terminate()


if __name__ == "__main__":
    main()
