#!/usr/bin/env python3
"""Stand-in for the NeoMate update server, for running and testing the updater on this machine.

Serves a folder of package zips on 127.0.0.1 with only the routes the updater calls:
  POST /api/client/updates/check   the newest zip above current_version that is not installed
  GET  /downloads/<file name>      a zip's bytes
  POST /api/client/updates/events  appends the event to events.jsonl in the folder (needs a bearer token)
Usage: python3 stubs/update_server.py PORT FOLDER
"""
import hashlib
import json
import os
import sys
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def version_key(version):
    return tuple(int(part) if part.isdigit() else 0 for part in str(version).split("."))


def read_manifest_version(zip_path):
    """The version of the release-manifest.json closest to the zip's top."""
    with zipfile.ZipFile(zip_path) as archive:
        names = [n for n in archive.namelist() if n.rsplit("/", 1)[-1] == "release-manifest.json"]
        if not names:
            return None
        with archive.open(min(names, key=lambda n: n.count("/"))) as manifest:
            return json.load(manifest).get("version")


def packages(folder):
    found = []
    for name in sorted(os.listdir(folder)):
        path = os.path.join(folder, name)
        if name.endswith(".zip") and os.path.isfile(path):
            version = read_manifest_version(path)
            if version:
                found.append((name[:-len(".zip")], name, path, version))
    return found


class Handler(BaseHTTPRequestHandler):
    folder = "."

    def send_json(self, status, payload):
        body = json.dumps(payload).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def read_body(self):
        return json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")

    def do_POST(self):
        if self.path == "/api/client/updates/check":
            self.check(self.read_body())
        elif self.path == "/api/client/updates/events":
            if not (self.headers.get("Authorization") or "").startswith("Bearer "):
                self.send_json(401, {"error": "unauthorized"})
                return
            event = self.read_body()
            with open(os.path.join(self.folder, "events.jsonl"), "a", encoding="utf-8") as events:
                events.write(json.dumps(event, ensure_ascii=False) + "\n")
            self.send_json(200, {"ok": True})
        else:
            self.send_json(404, {"error": "not found"})

    def check(self, body):
        current = version_key(body.get("current_version") or "0.0.0")
        installed = set(body.get("installed_package_ids") or [])
        all_packages = packages(self.folder)
        candidates = [p for p in all_packages
                      if version_key(p[3]) > current and p[0] not in installed]
        if not candidates:
            self.send_json(200, {"update_available": False})
            return
        package_id, name, path, version = max(candidates, key=lambda p: version_key(p[3]))
        with open(path, "rb") as package:
            sha256 = hashlib.sha256(package.read()).hexdigest()
        self.send_json(200, {"update_available": True, "package": {
            "package_id": package_id,
            "file_name": name,
            "download_url": f"http://{self.headers.get('Host')}/downloads/{name}",
            "size_bytes": os.path.getsize(path),
            "sha256": sha256,
            "version": version,
            "supersedes": [p[0] for p in all_packages if version_key(p[3]) < version_key(version)],
        }})

    def do_GET(self):
        name = os.path.basename(self.path)
        path = os.path.join(self.folder, name)
        if not (self.path == "/downloads/" + name and name.endswith(".zip") and os.path.isfile(path)):
            self.send_json(404, {"error": "not found"})
            return
        self.send_response(200)
        self.send_header("Content-Type", "application/zip")
        self.send_header("Content-Length", str(os.path.getsize(path)))
        self.end_headers()
        with open(path, "rb") as package:
            self.wfile.write(package.read())


if __name__ == "__main__":
    Handler.folder = sys.argv[2]
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
