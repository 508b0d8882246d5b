#!/usr/bin/env python3
"""Stand-in for a Sentry server (the real one can't be reached here): a loopback HTTP server on
127.0.0.1 that takes envelopes on POST /api/<project>/envelope/?sentry_key=..., checks the key and
the envelope's three lines (header, item header, item), keeps the items and answers {"id": event_id}
as Sentry does. GET /api/<project>/events lists the kept items of that project, newest last.

    python3 sentry_receiver.py [port] [key]    (defaults 9000, public-key-placeholder; port 0 = any)
    prints "listening http://127.0.0.1:<port>" once it accepts connections.
    AGENT_SENTRY_DSN=http://<key>@127.0.0.1:<port>/3   points the server's forwarding here.
"""
import json, re, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

KEY = sys.argv[2] if len(sys.argv) > 2 else "public-key-placeholder"
EVENTS = {}                                   # project id -> [item]


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        url = urllib.parse.urlparse(self.path)
        m = re.fullmatch(r"/api/(\w+)/envelope/", url.path)
        if not m:
            return self.reply(404, {"detail": "not found"})
        if urllib.parse.parse_qs(url.query).get("sentry_key") != [KEY]:
            return self.reply(401, {"detail": "invalid sentry_key"})
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        try:
            header, item_header, item = [json.loads(line) for line in body.strip().split("\n")]
        except ValueError:
            return self.reply(400, {"detail": "invalid envelope"})
        item["_type"] = item_header.get("type")
        EVENTS.setdefault(m.group(1), []).append(item)
        self.reply(200, {"id": item.get("event_id")})

    def do_GET(self):
        m = re.fullmatch(r"/api/(\w+)/events", urllib.parse.urlparse(self.path).path)
        self.reply(200, EVENTS.get(m.group(1), [])) if m else self.reply(404, {"detail": "not found"})

    def reply(self, status, obj):
        out = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(out)))
        self.end_headers()
        self.wfile.write(out)

    def log_message(self, fmt, *args):
        sys.stderr.write("sentry-receiver: " + fmt % args + "\n")


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 9000), Handler)
    print(f"listening http://127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()
