#!/usr/bin/env python3
"""STAND-IN, not part of the product: the update server that src/Update.cs asks.

Answers GET /version.txt (any query string) over HTTPS with the content of version.txt beside
this file, and 404 for anything else. Usage: update-server.py CERT KEY [PORT]; the README says how
to point updates.example at this machine and make Mono trust the certificate.
"""
import http.server
import os
import ssl
import sys

VERSION_FILE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "version.txt")


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?", 1)[0] != "/version.txt" or not os.path.exists(VERSION_FILE):
            self.send_error(404)
            return
        with open(VERSION_FILE, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    cert, key = sys.argv[1], sys.argv[2]
    port = int(sys.argv[3]) if len(sys.argv) > 3 else 443
    server = http.server.HTTPServer(("127.0.0.1", port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
