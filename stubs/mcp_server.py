#!/usr/bin/env python3
"""Stand-in for the Homelab MCP server (SSE transport) on 127.0.0.1: GET /sse with
"Authorization: Bearer TOKEN" answers 200 text/event-stream, sends the endpoint event and keeps the stream
open with pings; a missing or wrong token gets 401. Anything else is 404.
Usage: mcp_server.py --token TOKEN [--port 8000] [--host 127.0.0.1]"""
import argparse, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

args = None


class Mcp(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] != "/sse":
            self.send_error(404)
            return
        if self.headers.get("Authorization", "") != "Bearer " + args.token:
            self.send_response(401)
            self.send_header("WWW-Authenticate", "Bearer")
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream")
        self.send_header("Cache-Control", "no-cache")
        self.end_headers()
        try:
            self.wfile.write(b"event: endpoint\ndata: /messages/?session_id=%s\n\n" % uuid.uuid4().hex.encode())
            for _ in range(240):  # an hour at most, then the client reconnects
                self.wfile.flush()
                time.sleep(15)
                self.wfile.write(b": ping\n\n")
        except (BrokenPipeError, ConnectionResetError):
            pass


if __name__ == "__main__":
    p = argparse.ArgumentParser()
    p.add_argument("--token", required=True)
    p.add_argument("--port", type=int, default=8000)
    p.add_argument("--host", default="127.0.0.1")
    args = p.parse_args()
    ThreadingHTTPServer((args.host, args.port), Mcp).serve_forever()
