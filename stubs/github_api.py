#!/usr/bin/env python3
"""Stand-in for GitHub's REST API (api.github.com) as the update sources use it, on 127.0.0.1, serving
one repository from a local folder:
  GET /repos/OWNER/REPO/contents/PATH      the file ROOT/PATH (raw for Accept: application/vnd.github.raw,
                                            else GitHub's JSON with base64 content)
  GET /repos/OWNER/REPO/releases/tags/TAG  the release whose assets are the files in ROOT/_release-assets/TAG
  GET /repos/OWNER/REPO/releases/assets/ID one asset (bytes for Accept: application/octet-stream)
Every request must carry "Authorization: Bearer TOKEN": a wrong token gets 401, none gets 404 (a private repo).
Usage: github_api.py --root DIR --token TOKEN [--port 8787] [--repo Obbetec/app-releases]"""
import argparse, base64, hashlib, json, os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlparse

args = None


def asset_id(tag, name):
    return int(hashlib.sha256(("%s/%s" % (tag, name)).encode()).hexdigest()[:12], 16)


def assets(tag):
    folder = os.path.join(args.root, "_release-assets", tag)
    if os.path.sep in tag or tag in ("", ".", "..") or not os.path.isdir(folder):
        return None
    return [{"id": asset_id(tag, n), "name": n.replace(" ", "."), "size": os.path.getsize(os.path.join(folder, n)),
             "path": os.path.join(folder, n)} for n in sorted(os.listdir(folder))
            if os.path.isfile(os.path.join(folder, n))]


class Api(BaseHTTPRequestHandler):
    def send(self, code, body, kind="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        auth = self.headers.get("Authorization", "")
        if not auth:
            return self.send(404, {"message": "Not Found"})
        if auth != "Bearer " + args.token:
            return self.send(401, {"message": "Bad credentials"})
        prefix = "/repos/%s/" % args.repo
        path = unquote(urlparse(self.path).path)
        if not path.lower().startswith(prefix.lower()):
            return self.send(404, {"message": "Not Found"})
        rest, accept = path[len(prefix):], self.headers.get("Accept", "")
        if rest.startswith("contents/"):
            rel = rest[len("contents/"):]
            file = os.path.realpath(os.path.join(args.root, rel))
            if not file.startswith(os.path.realpath(args.root) + os.sep) or not os.path.isfile(file) \
                    or rel.split("/")[0] == "_release-assets":
                return self.send(404, {"message": "Not Found"})
            data = open(file, "rb").read()
            if "application/vnd.github.raw" in accept:
                return self.send(200, data, "application/vnd.github.raw")
            return self.send(200, {"type": "file", "name": os.path.basename(rel), "path": rel, "size": len(data),
                                   "sha": hashlib.sha1(b"blob %d\0" % len(data) + data).hexdigest(),
                                   "encoding": "base64", "content": base64.b64encode(data).decode()})
        if rest.startswith("releases/tags/"):
            tag = rest[len("releases/tags/"):]
            found = assets(tag)
            if found is None:
                return self.send(404, {"message": "Not Found"})
            return self.send(200, {"tag_name": tag, "name": tag, "draft": False, "prerelease": False,
                                   "assets": [{k: a[k] for k in ("id", "name", "size")} for a in found]})
        if rest.startswith("releases/assets/") and rest[len("releases/assets/"):].isdigit():
            wanted = int(rest[len("releases/assets/"):])
            folder = os.path.join(args.root, "_release-assets")
            for tag in (sorted(os.listdir(folder)) if os.path.isdir(folder) else []):
                for a in assets(tag) or []:
                    if a["id"] == wanted:
                        if "application/octet-stream" in accept:
                            return self.send(200, open(a["path"], "rb").read(), "application/octet-stream")
                        return self.send(200, {k: a[k] for k in ("id", "name", "size")})
        return self.send(404, {"message": "Not Found"})


if __name__ == "__main__":
    p = argparse.ArgumentParser()
    p.add_argument("--root", required=True)
    p.add_argument("--token", required=True)
    p.add_argument("--port", type=int, default=8787)
    p.add_argument("--repo", default="Obbetec/app-releases")
    args = p.parse_args()
    ThreadingHTTPServer(("127.0.0.1", args.port), Api).serve_forever()
