#!/usr/bin/env python3
"""Stand-in, not part of VelviRix: the public endpoints the programs call, served on this machine.

Serves the tunnel canaries (generate_204, cdn-cgi/trace) that VELVIRIX_PROBE_URLS points the
daemon and the service at. Listens on 127.0.0.1, port 8787 unless given another.
usage: python3 stubs/provider/server.py [PORT]
"""
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send(self, status, body=b"", kind="text/plain"):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = self.path.split("?", 1)[0]
        if path.endswith("/generate_204"):
            return self.send(204)
        if path.endswith("/cdn-cgi/trace"):
            ip = self.client_address[0]
            return self.send(200, f"ip={ip}\nloc=XX\ncolo=LOCAL\n".encode())
        self.send(404)

    def log_message(self, fmt, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8787
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
