#!/usr/bin/env python3
"""Stand-in for GitHub's contents API and raw file host, for vbe's GITHUB and GITHUB_RAW.

    python3 stubs/github_api.py PORT ROOT

serves on 127.0.0.1:PORT each folder ROOT/OWNER/REPO as a repository: GET
/repos/OWNER/REPO/contents/PATH lists a folder as the API does, and each file's download_url,
/raw/OWNER/REPO/main/PATH, serves its bytes. Point VBE_GITHUB_API at http://127.0.0.1:PORT."""
import json, os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import quote, unquote, urlsplit

PORT, ROOT = int(sys.argv[1]), os.path.abspath(sys.argv[2])
BASE = f"http://127.0.0.1:{PORT}"


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = unquote(urlsplit(self.path).path).strip("/").split("/")
        if len(parts) >= 4 and parts[0] == "repos" and parts[3] == "contents":
            repo, inner = "/".join(parts[1:3]), "/".join(parts[4:])
            folder = os.path.join(ROOT, repo, inner)
            if os.path.isdir(folder):
                entries = []
                for name in sorted(os.listdir(folder)):
                    path = f"{inner}/{name}".lstrip("/")
                    is_dir = os.path.isdir(os.path.join(folder, name))
                    entries.append({"type": "dir" if is_dir else "file", "name": name, "path": path,
                                    "url": f"{BASE}/repos/{repo}/contents/{quote(path)}?ref=main",
                                    "download_url": None if is_dir else f"{BASE}/raw/{repo}/main/{quote(path)}"})
                return self.answer(200, json.dumps(entries).encode())
        if len(parts) >= 5 and parts[0] == "raw":
            file = os.path.join(ROOT, parts[1], parts[2], *parts[4:])
            if os.path.isfile(file):
                with open(file, "rb") as f:
                    return self.answer(200, f.read())
        self.answer(404, b'{"message": "Not Found"}')

    def answer(self, code, body):
        self.send_response(code)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
