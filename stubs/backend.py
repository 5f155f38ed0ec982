#!/usr/bin/env python3
# Stand-in for the MapleLeaf back-end server, on 127.0.0.1. Usage: backend.py PORT DIR
#   GET  /config?license=KEY  DIR/configs/KEY.ini, or 404 for an unknown licence
#   POST /config-changed      appends the posted body to DIR/config-changed.log
#   GET  /core-version        DIR/core-version (the newest core version)
#   GET  /portal              DIR/portal.txt (the captive-portal check text)
#   POST /license             the licence check: refuses every key, always (403)
import os, sys, time
from http.server import HTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, parse_qs

port, data = int(sys.argv[1]), sys.argv[2]

class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body=b""):
        self.send_response(code)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        files = {"/core-version": "core-version", "/portal": "portal.txt"}
        if url.path == "/config":
            key = parse_qs(url.query).get("license", [""])[0]
            name = os.path.join(data, "configs", os.path.basename(key) + ".ini")
        else:
            name = os.path.join(data, files.get(url.path, "\0"))
        if os.path.isfile(name):
            with open(name, "rb") as f:
                return self.answer(200, f.read())
        self.answer(404)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        if self.path == "/config-changed":
            with open(os.path.join(data, "config-changed.log"), "a") as f:
                f.write(time.strftime("%Y-%m-%d %H:%M:%S ") + body + "\n")
            return self.answer(200)
        self.answer(403 if self.path == "/license" else 404)

HTTPServer(("127.0.0.1", port), Handler).serve_forever()
