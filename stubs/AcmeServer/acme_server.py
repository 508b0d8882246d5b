#!/usr/bin/env python3
"""Stand-in for an ACME certificate authority (Let's Encrypt) on the loopback interface.

Speaks the RFC 8555 subset the Certes stand-in uses: directory, nonces, accounts, orders,
http-01 authorizations, finalize, certificate download. The http-01 check fetches
http://<domain>:<--http-port>/.well-known/acme-challenge/<token> and compares it with
token + "." + the account key's JWK thumbprint. Certificates are signed with a local CA
(created with the openssl CLI in --state-dir). JWS signatures are decoded but not verified.

Usage: acme_server.py --port 14000 --http-port 5000 [--state-dir DIR]
Point the agent at it with CERTES_ACME_DIRECTORY=http://127.0.0.1:14000/directory
"""
import argparse, base64, hashlib, itertools, json, os, secrets, subprocess, tempfile, threading, urllib.request
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ARGS = None
LOCK = threading.Lock()
COUNTER = itertools.count(1)
ACCOUNTS, ORDERS, AUTHZS, CHALLS, CERTS = {}, {}, {}, {}, {}


def b64u_decode(text):
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


def thumbprint(jwk):
    canonical = json.dumps({"e": jwk["e"], "kty": "RSA", "n": jwk["n"]}, separators=(",", ":"))
    return base64.urlsafe_b64encode(hashlib.sha256(canonical.encode()).digest()).rstrip(b"=").decode()


def ensure_ca():
    key, cert = os.path.join(ARGS.state_dir, "ca.key"), os.path.join(ARGS.state_dir, "ca.pem")
    if not os.path.exists(cert):
        os.makedirs(ARGS.state_dir, exist_ok=True)
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", cert,
                        "-days", "3650", "-subj", "/CN=ACME stand-in CA"], check=True, capture_output=True)
    return key, cert


def sign_csr(csr_der, domain):
    ca_key, ca_cert = ensure_ca()
    with tempfile.TemporaryDirectory() as tmp:
        csr, ext, out = (os.path.join(tmp, n) for n in ("req.der", "ext.cnf", "cert.pem"))
        open(csr, "wb").write(csr_der)
        open(ext, "w").write(f"subjectAltName=DNS:{domain}\n")
        subprocess.run(["openssl", "x509", "-req", "-inform", "DER", "-in", csr, "-CA", ca_cert, "-CAkey", ca_key,
                        "-CAcreateserial", "-CAserial", os.path.join(ARGS.state_dir, "ca.srl"), "-days", "90",
                        "-extfile", ext, "-out", out], check=True, capture_output=True)
        return open(out).read() + open(ca_cert).read()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def url(self, path):
        return f"http://{self.headers['Host']}{path}"

    def reply(self, status, body=None, location=None, content_type="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body or {}).encode()
        self.send_response(status)
        self.send_header("Replay-Nonce", secrets.token_urlsafe(16))
        self.send_header("Content-Type", content_type)
        if location:
            self.send_header("Location", location)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_HEAD(self):
        self.reply(200, b"")

    def do_GET(self):
        if self.path == "/directory":
            return self.reply(200, {"newNonce": self.url("/new-nonce"), "newAccount": self.url("/new-account"),
                                    "newOrder": self.url("/new-order")})
        self.reply(404, {"detail": "not found"})

    def do_POST(self):
        jws = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        header = json.loads(b64u_decode(jws["protected"]))
        payload = json.loads(b64u_decode(jws["payload"])) if jws["payload"] else None
        kind, _, ident = self.path.strip("/").partition("/")
        with LOCK:
            account = ACCOUNTS.get(header.get("kid"))
            if kind == "new-account":
                kid = self.url(f"/acct/{next(COUNTER)}")
                ACCOUNTS[kid] = {"thumbprint": thumbprint(header["jwk"]), "contact": payload.get("contact")}
                return self.reply(201, {"status": "valid", "contact": payload.get("contact")}, kid)
            if account is None:
                return self.reply(401, {"detail": "unknown account"})
            if kind == "new-order":
                oid = str(next(COUNTER))
                authz_urls = []
                for identifier in payload["identifiers"]:
                    aid, cid = str(next(COUNTER)), str(next(COUNTER))
                    CHALLS[cid] = {"type": "http-01", "url": self.url(f"/chall/{cid}"), "token": secrets.token_urlsafe(24),
                                   "status": "pending", "authz": aid}
                    AUTHZS[aid] = {"identifier": identifier, "status": "pending", "challenges": [cid], "order": oid}
                    authz_urls.append(self.url(f"/authz/{aid}"))
                ORDERS[oid] = {"status": "pending", "identifiers": payload["identifiers"], "authorizations": authz_urls,
                               "finalize": self.url(f"/finalize/{oid}"), "thumbprint": account["thumbprint"]}
                return self.reply(201, ORDERS[oid], self.url(f"/order/{oid}"))
            if kind == "order" and ident in ORDERS:
                return self.reply(200, ORDERS[ident])
            if kind == "authz" and ident in AUTHZS:
                authz = AUTHZS[ident]
                return self.reply(200, {**authz, "challenges": [CHALLS[c] for c in authz["challenges"]]})
            if kind == "cert" and ident in CERTS:
                return self.reply(200, CERTS[ident].encode(), content_type="application/pem-certificate-chain")
            if kind == "chall" and ident in CHALLS:
                chall = CHALLS[ident]
                authz = AUTHZS[chall["authz"]]
                order = ORDERS[authz["order"]]
        if kind == "chall" and ident in CHALLS:
            if payload is not None and chall["status"] == "pending":
                self.validate(chall, authz, order)
            return self.reply(200, chall)
        if kind == "finalize" and ident in ORDERS:
            return self.finalize(ident, payload)
        self.reply(404, {"detail": "not found"})

    def validate(self, chall, authz, order):
        domain = authz["identifier"]["value"]
        expected = chall["token"] + "." + order["thumbprint"]
        url = f"http://{domain}:{ARGS.http_port}/.well-known/acme-challenge/{chall['token']}"
        try:
            with urllib.request.urlopen(url, timeout=10) as response:
                answer = response.read().decode().strip()
            ok, detail = answer == expected, f"{url} answered {answer!r}, expected {expected!r}"
        except Exception as ex:
            ok, detail = False, f"fetching {url} failed: {ex}"
        with LOCK:
            chall["status"] = authz["status"] = "valid" if ok else "invalid"
            if not ok:
                chall["error"] = {"type": "urn:ietf:params:acme:error:unauthorized", "detail": detail}
            if all(AUTHZS[a.rsplit("/", 1)[1]]["status"] == "valid" for a in order["authorizations"]):
                order["status"] = "ready"
            elif not ok:
                order["status"] = "invalid"

    def finalize(self, oid, payload):
        order = ORDERS[oid]
        if order["status"] != "ready":
            return self.reply(403, {"detail": f"order is {order['status']}, not ready"})
        try:
            chain = sign_csr(b64u_decode(payload["csr"]), order["identifiers"][0]["value"])
        except subprocess.CalledProcessError as ex:
            return self.reply(400, {"detail": f"bad CSR: {ex.stderr.decode(errors='replace')}"})
        with LOCK:
            CERTS[oid] = chain
            order["status"] = "valid"
            order["certificate"] = self.url(f"/cert/{oid}")
        return self.reply(200, order, self.url(f"/order/{oid}"))

    def log_message(self, fmt, *args):
        print("acme-stub:", fmt % args, flush=True)


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--port", type=int, default=14000)
    parser.add_argument("--http-port", type=int, default=80, help="port of the http-01 challenge answers")
    parser.add_argument("--state-dir", default=os.path.join(tempfile.gettempdir(), "acme-stub"))
    ARGS = parser.parse_args()
    ensure_ca()
    print(f"ACME stand-in on http://127.0.0.1:{ARGS.port}/directory", flush=True)
    ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler).serve_forever()
