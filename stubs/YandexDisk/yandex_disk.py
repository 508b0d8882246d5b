#!/usr/bin/env python3
"""Stand-in for the Yandex Disk REST API (the real host can't be reached here): a loopback server that
keeps the disk in a local folder. Point the agent at it with
AGENT_YANDEX_DISK_API_URL=http://127.0.0.1:PORT/v1/disk (and any AGENT_YANDEX_DISK_TOKEN).

  GET    /v1/disk/resources?path=P&limit=N       folder listing (_embedded.items) or file metadata; 404
  PUT    /v1/disk/resources?path=P               create a folder: 201; 409 when it exists or its parent doesn't
  DELETE /v1/disk/resources?path=P&permanently=B 204; without permanently=true the item goes to <root>/.trash
  GET    /v1/disk/resources/download?path=P      {"href"} of a link on this server that GETs the file
  GET    /v1/disk/resources/upload?path=P&overwrite=B  {"href","method":"PUT"} of a link that PUTs the file
Paths "app:/a/b" and "disk:/a/b" live in <root>/app/a/b and <root>/disk/a/b, so dropping a file into
<root>/app/Yandex.Disk/ is dropping it into the agent's default folder. API calls need
"Authorization: OAuth <token>" (the --token value when one is given), else 401.

Usage: python3 yandex_disk.py --root DIR [--port N] [--host 127.0.0.1] [--token T]
Port 0 picks a free port; the first stdout line is "listening http://HOST:PORT".
"""
import argparse, json, mimetypes, os, shutil, time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, urlparse


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def local(self, disk_path):
        """Maps "app:/a/b" to <root>/app/a/b; None for a path outside the disk."""
        scheme, _, rest = (disk_path or "").partition(":/")
        parts = [p for p in rest.split("/") if p]
        if scheme not in ("app", "disk") or ".." in parts:
            return None
        return os.path.join(self.server.root, scheme, *parts)

    def resource(self, disk_path, local):
        stat = os.stat(local)
        item = {"name": os.path.basename(local), "path": disk_path.rstrip("/"),
                "type": "dir" if os.path.isdir(local) else "file",
                "created": iso(stat.st_ctime), "modified": iso(stat.st_mtime)}
        if item["type"] == "file":
            item["size"] = stat.st_size
            item["mime_type"] = item["media_type"] = mimetypes.guess_type(local)[0] or "application/octet-stream"
        return item

    def handle_api(self, method):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path in ("/download", "/upload"):
            return self.transfer(method, url.path, query)
        auth = self.headers.get("Authorization") or ""
        if not auth.startswith("OAuth ") or (self.server.token and auth[6:] != self.server.token):
            return self.send(401, {"error": "UnauthorizedError", "message": "Unauthorized"})
        disk_path, local = query.get("path", ""), self.local(query.get("path"))
        if local is None:
            return self.send(400, {"error": "FieldValidationError", "message": "Bad path " + disk_path})
        route = url.path.rstrip("/")
        exists = os.path.exists(local)
        if route == "/v1/disk/resources" and method == "GET":
            if not exists:
                return self.send(404, {"error": "DiskNotFoundError", "message": "Resource not found."})
            body = self.resource(disk_path, local)
            if body["type"] == "dir":
                names = sorted(os.listdir(local))
                limit, offset = int(query.get("limit", 20)), int(query.get("offset", 0))
                base = disk_path.rstrip("/")
                body["_embedded"] = {"path": base, "limit": limit, "offset": offset, "total": len(names),
                                     "items": [self.resource(base + "/" + n, os.path.join(local, n))
                                               for n in names[offset:offset + limit]]}
            return self.send(200, body)
        if route == "/v1/disk/resources" and method == "PUT":
            if exists or not os.path.isdir(os.path.dirname(local.rstrip("/"))):
                return self.send(409, {"error": "DiskPathPointsToExistentDirectoryError" if exists
                                       else "DiskPathDoesntExistsError", "message": "Can't create " + disk_path})
            os.mkdir(local)
            return self.send(201, {"href": self.link("/v1/disk/resources", disk_path), "method": "GET"})
        if route == "/v1/disk/resources" and method == "DELETE":
            if not exists:
                return self.send(404, {"error": "DiskNotFoundError", "message": "Resource not found."})
            if query.get("permanently") == "true":
                shutil.rmtree(local) if os.path.isdir(local) else os.remove(local)
            else:
                trash = os.path.join(self.server.root, ".trash")
                os.makedirs(trash, exist_ok=True)
                shutil.move(local, os.path.join(trash, "%d-%s" % (time.time_ns(), os.path.basename(local))))
            return self.send(204, None)
        if route == "/v1/disk/resources/download" and method == "GET":
            if not os.path.isfile(local):
                return self.send(404, {"error": "DiskNotFoundError", "message": "Resource not found."})
            return self.send(200, {"href": self.link("/download", disk_path), "method": "GET", "templated": False})
        if route == "/v1/disk/resources/upload" and method == "GET":
            if not os.path.isdir(os.path.dirname(local)):
                return self.send(409, {"error": "DiskPathDoesntExistsError", "message": "Parent folder is missing."})
            if exists and query.get("overwrite") != "true":
                return self.send(409, {"error": "DiskResourceAlreadyExistsError", "message": "Resource already exists."})
            return self.send(200, {"href": self.link("/upload", disk_path), "method": "PUT", "templated": False})
        return self.send(405 if route.startswith("/v1/disk/resources") else 404,
                         {"error": "NotFoundError", "message": "Unknown call %s %s" % (method, url.path)})

    def transfer(self, method, kind, query):
        """The links handed out above: GET a file's bytes, or PUT new ones."""
        local = self.local(query.get("path"))
        if local is None:
            return self.send(400, {"error": "FieldValidationError", "message": "Bad path"})
        if kind == "/download" and method == "GET" and os.path.isfile(local):
            with open(local, "rb") as f:
                data = f.read()
            self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            return self.wfile.write(data)
        if kind == "/upload" and method == "PUT" and os.path.isdir(os.path.dirname(local)):
            data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
            with open(local + ".part", "wb") as f:
                f.write(data)
            os.replace(local + ".part", local)
            return self.send(201, None)
        return self.send(404, {"error": "DiskNotFoundError", "message": "Resource not found."})

    def link(self, route, disk_path):
        host, port = self.server.server_address[:2]
        return "http://%s:%d%s?path=%s" % (host, port, route, quote(disk_path, safe=""))

    def send(self, status, body):
        data = json.dumps(body).encode() if body is not None else b""
        self.send_response(status)
        if body is not None:
            self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.handle_api("GET")

    def do_PUT(self):
        self.handle_api("PUT")

    def do_DELETE(self):
        self.handle_api("DELETE")


def iso(seconds):
    return datetime.fromtimestamp(seconds, timezone.utc).isoformat(timespec="seconds")


def main():
    parser = argparse.ArgumentParser(description="Loopback stand-in for the Yandex Disk REST API")
    parser.add_argument("--root", required=True, help="folder that holds the disk")
    parser.add_argument("--port", type=int, default=18090)
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--token", help="the only OAuth token accepted (any when not given)")
    args = parser.parse_args()
    os.makedirs(os.path.join(args.root, "app"), exist_ok=True)
    os.makedirs(os.path.join(args.root, "disk"), exist_ok=True)
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    server.daemon_threads = True
    server.root, server.token = os.path.abspath(args.root), args.token
    print("listening http://%s:%d" % (args.host, server.server_address[1]), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
