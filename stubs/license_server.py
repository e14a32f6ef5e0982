#!/usr/bin/env python3
"""Stand-in for the maker's licensing service and its purchase page, bound to 127.0.0.1.

It refuses every licence request (no trial, unpaid) and sells nothing: the licence check stays
in force wherever this runs. Usage: python3 license_server.py [port]  (default 8765)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSAL = "This licensing service is a stand-in: it grants no trial and no subscription on this machine."
PAGE = b"<html><body><h1>Worship Maker</h1><p>Nothing can be bought here: this is a stand-in purchase page.</p></body></html>"


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.send(200, "application/json", json.dumps({"valid": False, "message": REFUSAL}).encode())

    def do_GET(self):
        self.send(200, "text/html", PAGE)

    def send(self, status, content_type, body):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
