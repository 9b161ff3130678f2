#!/usr/bin/env python3
# Stand-in for the RECON website's two companion calls, written from RECON's callers:
#   POST /api/companion/pair {code}: a one-time code issued at start gives protocol 1, a token,
#     device_id, player_name and profile_url; a wrong or used code gets 400 with a detail.
#   POST /api/companion/observations with "Authorization: Bearer TOKEN": records kept by id (a
#     repeated id is kept once) and every id of the batch acknowledged; an unknown token gets 401.
# It prints the code it issues and every request it receives.
#   --http-port N  plain http on 127.0.0.1:N (SyncTransport's test mode)
#   --https        https on companion.example:443 for the program: maps companion.example to
#                  127.0.0.1 in /etc/hosts and makes a fresh certificate that the system and Mono
#                  trust (needs root); the certificate and key are made at each start, never kept.
import argparse, json, os, secrets, shutil, ssl, subprocess, tempfile, threading
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Site:
    def __init__(self, player):
        self.player, self.lock = player, threading.Lock()
        self.codes, self.tokens, self.records = {secrets.token_urlsafe(30): player}, {}, {}

    def pair(self, body, token):
        with self.lock:
            player = self.codes.pop(str(body.get("code") or ""), None)
            if player is None:
                return 400, {"ok": False, "detail": "Unknown or already used pairing code."}
            token, device = secrets.token_urlsafe(48), secrets.token_hex(16)
            self.tokens[token] = device
            self.records[device] = {}
        return 200, {"ok": True, "protocol": 1, "token": token, "device_id": device, "player_name": player,
                     "profile_url": "https://stats-portal.example/companion?player=" + device}

    def observations(self, body, token):
        with self.lock:
            device = self.tokens.get(token)
            if device is None:
                return 401, {"ok": False, "detail": "Unknown device token. Pair this PC again."}
            batch = body.get("records") or []
            for record in batch:
                self.records[device].setdefault(record["id"], record)
            return 200, {"ok": True, "acknowledged": [r["id"] for r in batch],
                         "received_utc": datetime.now(timezone.utc).isoformat()}


def handler(site):
    routes = {"/api/companion/pair": site.pair, "/api/companion/observations": site.observations}

    class Handler(BaseHTTPRequestHandler):
        def do_POST(self):
            auth = self.headers.get("Authorization") or ""
            raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
            print("POST", self.path, raw.decode("utf-8", "replace"), flush=True)
            try:
                body = json.loads(raw or b"{}")
                status, reply = routes[self.path](body, auth[7:] if auth.startswith("Bearer ") else "") if self.path in routes \
                    else (404, {"ok": False, "detail": "Not found."})
            except (ValueError, KeyError, TypeError, AttributeError) as e:
                status, reply = 400, {"ok": False, "detail": "Invalid request: " + str(e)}
            data = json.dumps(reply).encode()
            self.send_response(status)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def log_message(self, *args):
            pass

    return Handler


def trusted_certificate():
    folder = tempfile.mkdtemp(prefix="recon-website-")
    key, cert = os.path.join(folder, "key.pem"), os.path.join(folder, "cert.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-keyout", key, "-out", cert,
                    "-subj", "/CN=companion.example", "-addext", "subjectAltName=DNS:companion.example",
                    "-addext", "basicConstraints=critical,CA:TRUE"], check=True, capture_output=True)
    with open("/etc/hosts") as hosts:
        mapped = any("companion.example" in line.split() for line in hosts)
    if not mapped:
        with open("/etc/hosts", "a") as hosts:
            hosts.write("127.0.0.1 companion.example\n")
    shutil.copy(cert, "/usr/local/share/ca-certificates/recon-website-stand-in.crt")
    subprocess.run(["update-ca-certificates", "--fresh"], check=True, capture_output=True)
    subprocess.run(["cert-sync", "/etc/ssl/certs/ca-certificates.crt"], check=True, capture_output=True)
    return cert, key


def main():
    options = argparse.ArgumentParser(description="RECON website stand-in")
    options.add_argument("--player", default="RECON_TEST", help="player name the pairing code is for")
    options.add_argument("--http-port", type=int, help="plain http on 127.0.0.1 at this port")
    options.add_argument("--https", action="store_true", help="https on companion.example:443")
    args = options.parse_args()
    if not args.https and not args.http_port:
        options.error("give --http-port, --https or both")
    site = Site(args.player)
    servers = []
    if args.http_port:
        servers.append(ThreadingHTTPServer(("127.0.0.1", args.http_port), handler(site)))
    if args.https:
        cert, key = trusted_certificate()
        secure = ThreadingHTTPServer(("127.0.0.1", 443), handler(site))
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(cert, key)
        secure.socket = context.wrap_socket(secure.socket, server_side=True)
        servers.append(secure)
    for code, player in site.codes.items():
        print("Pairing code for " + player + ": " + code, flush=True)
    print("Serving " + ", ".join("%s:%d" % s.server_address for s in servers), flush=True)
    for server in servers[1:]:
        threading.Thread(target=server.serve_forever, daemon=True).start()
    servers[0].serve_forever()


if __name__ == "__main__":
    main()
