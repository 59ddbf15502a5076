#!/usr/bin/env python3
"""Stand-in for the speed test server: GET /__down?bytes=N answers N bytes, POST /__up reads the
whole body and answers 200. Threaded, HTTP/1.1 keep-alive. Usage: speed_server.py ADDRESS PORT"""
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

BLOCK = bytes(65536)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, length):
        self.send_response(status)
        self.send_header("Content-Length", str(length))
        self.send_header("Content-Type", "application/octet-stream")
        self.end_headers()

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != "/__down":
            self.answer(404, 0)
            return
        remaining = int(parse_qs(url.query).get("bytes", ["0"])[0])
        self.answer(200, remaining)
        while remaining > 0:
            self.wfile.write(BLOCK[:min(remaining, len(BLOCK))])
            remaining -= len(BLOCK)

    def do_POST(self):
        remaining = int(self.headers.get("Content-Length", 0))
        while remaining > 0:
            remaining -= len(self.rfile.read(min(remaining, 1 << 20)) or b"\0" * remaining)
        self.answer(200 if urlsplit(self.path).path == "/__up" else 404, 0)

    def log_message(self, *args):
        pass


ThreadingHTTPServer.daemon_threads = True
ThreadingHTTPServer.handle_error = lambda *args: None  # a client that stops mid-transfer
ThreadingHTTPServer((sys.argv[1], int(sys.argv[2])), Handler).serve_forever()
