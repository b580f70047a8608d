#!/usr/bin/env python3
"""Stand-in for the version service, a server that can't be had here.

Serves version.json, kept beside this script (Version, WhatsNew), at the address the program
composes (/keysound/version?lang=...). The program reaches it through
http_proxy=http://127.0.0.1:PORT, so each request names the service's own host.
Usage: serve.py [PORT]   (8765 by default; ends quietly when the port is taken already)
"""
import http.server
import pathlib
import sys
import urllib.parse

VERSION_FILE = pathlib.Path(__file__).with_name("version.json")


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if urllib.parse.urlsplit(self.path).path != "/keysound/version":
            self.send_error(404)
            return
        body = VERSION_FILE.read_bytes()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


try:
    server = http.server.HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8765), Handler)
except OSError:
    sys.exit(0)
server.serve_forever()
