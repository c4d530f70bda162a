#!/usr/bin/env python3
"""Stand-in for the Pi-hole admin page: GET /admin/ answers its page, / redirects there, the rest is 404.
Usage: pihole.py [--host 127.0.0.1] [--port 80]"""
import argparse
from http.server import BaseHTTPRequestHandler, HTTPServer

PAGE = b"<!doctype html><html><head><title>Pi-hole - admin</title></head><body><h1>Pi-hole</h1><p>Dashboard</p></body></html>"


class PiHole(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path in ("/admin", "/admin/", "/admin/index.php"):
            self.send_response(200)
            self.send_header("Content-Type", "text/html")
            self.send_header("Content-Length", str(len(PAGE)))
            self.end_headers()
            self.wfile.write(PAGE)
        elif self.path == "/":
            self.send_response(302)
            self.send_header("Location", "/admin/")
            self.end_headers()
        else:
            self.send_error(404)


if __name__ == "__main__":
    p = argparse.ArgumentParser()
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--port", type=int, default=80)
    a = p.parse_args()
    HTTPServer((a.host, a.port), PiHole).serve_forever()
