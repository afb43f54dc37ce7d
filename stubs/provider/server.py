#!/usr/bin/env python3
"""Stand-in, not part of VelviRix: the provider's API server and the public endpoints the programs
call, served on this machine from this folder's data.json.

- the tunnel canaries (generate_204, cdn-cgi/trace) that VELVIRIX_PROBE_URLS points the daemon and
  the service at; the trace's ip= and loc= lines (the client's address and data.json's "exits")
  also serve the app's exit lookup (VELVIRIX_TRACE_URLS);
- the speed test (VELVIRIX_SPEEDTEST_BASE): /__down?bytes=N sends N bytes, POST /__up takes a body;
- the provider's API (VELVIRIX_API_HOSTS): /auth/token mints signed access tokens,
  /data/group-by-service lists the groups, /data/find hands out a group's server links round by
  round, /config/get and /config/announces give the app's configuration and notices, and
  /license/* is the licence server, which refuses every activation and recheck;
- the provider's servers: a TCP listener on 127.0.0.1 for each server marked "up", so probes and
  the daemon's server test find them; the others stay closed.
Listens on 127.0.0.1, port 8787 unless given another (0 picks a free one); prints the port.
usage: python3 stubs/provider/server.py [PORT] [--require-version VERSION] [--log]
       --require-version makes /config/get demand that version (the app's update screen)
       --log writes each request to stderr
"""
import base64, hashlib, hmac, json, os, secrets, socket, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DATA = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json")))
STARTED = time.time()
SECRET = secrets.token_bytes(32)
REQUIRED = None
LOG = False
FREE, RECOMMENDED, PREMIUM = "4", "11", "5"
OPTIMAL, FASTEST = "180", "222"


def b64(raw):
    return base64.urlsafe_b64encode(raw).rstrip(b"=").decode()


def mint(device, premium):
    claims = {"dev": device, "premium": premium, "exp": int(time.time()) + DATA["tokenSeconds"]}
    body = b64(json.dumps(claims).encode())
    return body + "." + b64(hmac.new(SECRET, body.encode(), hashlib.sha256).digest())


def claims_of(header):
    """The token's claims when the Authorization header carries a valid, unexpired token."""
    if not header or not header.startswith("Bearer "):
        return None
    body, _, sig = header[7:].partition(".")
    if not hmac.compare_digest(sig, b64(hmac.new(SECRET, body.encode(), hashlib.sha256).digest())):
        return None
    claims = json.loads(base64.urlsafe_b64decode(body + "=" * (-len(body) % 4)))
    return claims if claims["exp"] > time.time() else None


def link(server):
    uid = hashlib.md5(server["name"].encode()).hexdigest()
    uid = f"{uid[:8]}-{uid[8:12]}-{uid[12:16]}-{uid[16:20]}-{uid[20:]}"
    name = server["name"].replace(" ", "%20")
    return f"vless://{uid}@127.0.0.1:{server['port']}?encryption=none&security=none&type=tcp#{name}"


def group_row(g):
    row = {k: str(g.get(k, "")) for k in ("groupId", "groupName", "groupDesc", "image", "serviceAccessType")}
    row.update(groupStatus="1", isRewardable="0")
    return row


def servers_for(group_id, premium):
    """The servers behind a group id, or None when the token may not use it."""
    if group_id == OPTIMAL:  # the free servers, nearest (lowest port) first
        tiers = (FREE,)
    elif group_id == FASTEST:
        tiers = (PREMIUM, RECOMMENDED)
    else:
        g = next((g for g in DATA["groups"] if g["groupId"] == group_id), None)
        if g is None:
            return []
        tiers = (g["serviceAccessType"],)
    if not premium and any(t != FREE for t in tiers):
        return None
    found = [s for g in DATA["groups"] if g["serviceAccessType"] in tiers and (group_id in (OPTIMAL, FASTEST) or g["groupId"] == group_id) for s in g["servers"]]
    return sorted(found, key=lambda s: s["port"]) if group_id == OPTIMAL else found


def announcements():
    now = time.time()
    out = []
    for a in DATA["announcements"]:
        at = STARTED + a["published"]
        if at <= now:  # scheduled ones appear once their time has come
            item = {k: v for k, v in a.items() if k != "published"}
            item["timestamp"] = time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime(at))
            out.append(item)
    return out


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send(self, status, body=b"", kind="text/plain"):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def reply(self, d, m="ok", status=200):
        self.send(status, json.dumps({"m": m, "d": d}).encode(), "application/json")

    def do_GET(self):
        path, _, query = self.path.partition("?")
        if path.endswith("/generate_204"):
            return self.send(204)
        if path.endswith("/cdn-cgi/trace"):
            ip = self.client_address[0]
            loc = DATA["exits"].get(ip, "XX")
            return self.send(200, f"ip={ip}\nloc={loc}\ncolo=LOCAL\n".encode())
        if path == "/__down":
            n = min(int(dict(p.partition("=")[::2] for p in query.split("&")).get("bytes") or 0), 100_000_000)
            self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
            self.send_header("Content-Length", str(n))
            self.end_headers()
            chunk = bytes(65536)
            while n > 0:
                self.wfile.write(chunk[:min(n, len(chunk))])
                n -= len(chunk)
            return
        self.send(404)

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path == "/__up":
            return self.send(200, str(len(raw)).encode())
        try:
            body = json.loads(raw or b"{}")
        except ValueError:
            return self.reply(None, "bad request", 400)
        if self.path == "/auth/token":
            device = str(body.get("device") or "")
            if not device:
                return self.reply(None, "device missing", 400)
            # No licence is ever active here (see /license/*), so no token carries premium.
            return self.reply({"token": mint(device, False)})
        claims = claims_of(self.headers.get("Authorization"))
        if claims is None:
            return self.reply(None, "unauthorized", 401)
        if self.path == "/data/group-by-service":
            return self.reply([group_row(g) for g in DATA["groups"]])
        if self.path == "/data/find":
            servers = servers_for(str(body.get("groupId", "")), claims["premium"])
            if servers is None:
                return self.reply(None, "location unavailable")
            size, n = DATA["roundSize"], max(1, int(body.get("round") or 1))
            return self.reply([{"serverName": s["name"], "link": link(s)} for s in servers[(n - 1) * size:n * size]])
        if self.path == "/config/get":
            config = dict(DATA["config"])
            if REQUIRED:
                config.update(appVersion=REQUIRED, forceUpdate="true")
            return self.reply(json.dumps(config))
        if self.path == "/config/announces":
            return self.reply(announcements())
        if self.path in ("/license/activate", "/license/check"):
            code = str(body.get("code", ""))
            shown = "-".join(code[i:i + 4] for i in range(0, len(code), 4))
            if self.path == "/license/activate":
                return self.reply(None, f"The license code {shown} does not exist.")
            return self.reply(None, f"The license code {shown} is not active on this device.")
        if self.path == "/license/remove":
            return self.reply(None)
        self.reply(None, "not found", 404)

    def log_message(self, fmt, *args):
        if LOG:
            super().log_message(fmt, *args)


def listen(port):
    """One of the provider's servers: accepts and closes, enough for a TCP probe."""
    try:
        sock = socket.create_server(("127.0.0.1", port))
    except OSError:
        return  # already served by another copy of this stand-in
    while True:
        sock.accept()[0].close()


if __name__ == "__main__":
    args = sys.argv[1:]
    LOG = "--log" in args
    args = [a for a in args if a != "--log"]
    if "--require-version" in args:
        i = args.index("--require-version")
        REQUIRED = args[i + 1]
        del args[i:i + 2]
    for s in (s for g in DATA["groups"] for s in g["servers"] if s["up"]):
        threading.Thread(target=listen, args=(s["port"],), daemon=True).start()
    server = ThreadingHTTPServer(("127.0.0.1", int(args[0]) if args else 8787), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
