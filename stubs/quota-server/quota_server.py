#!/usr/bin/env python3
# Loopback stand-in for the quota and token hosts the quota views call (ChatGPT wham/usage and the
# auth.openai.com token refresh, OpenCode Go usage, the Command Code billing API, the Z.ai monitor).
# Usage is counted from the calls this server receives, per key, since it started:
#   python3 quota_server.py [--port N]   (0 picks a free port; prints "listening on http://127.0.0.1:N")
# Point the server at it with AGENT_CHATGPT_BASE_URL, AGENT_CODEX_AUTH_BASE_URL, AGENT_OPENCODE_GO_BASE_URL
# and AGENT_COMMANDCODE_API_ORIGIN = http://127.0.0.1:N (Z.ai hosts are fixed by a domain check; the
# /api/monitor routes serve ZaiQuotaService called with this base URL).
# Keys starting with "revoked" are refused with 401; ChatGPT access tokens are JWT-shaped and refused
# once their exp has passed; a refresh token works once (it is rotated) and "revoked…" ones get invalid_grant.
import base64, hashlib, json, sys, time, uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

STARTED = time.time()
calls = {}          # key -> list of call times
used_refresh = set()
TOKEN_TTL = 3600


def record(key):
    calls.setdefault(key, []).append(time.time())
    return calls[key]


def iso(t):
    return datetime.fromtimestamp(t, timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")


def b64(obj):
    return base64.urlsafe_b64encode(json.dumps(obj).encode()).decode().rstrip("=")


def jwt_claims(token):
    try:
        payload = token.split(".")[1]
        return json.loads(base64.urlsafe_b64decode(payload + "=" * (-len(payload) % 4)))
    except Exception:
        return None


def window(count, per_call, start, seconds):
    reset = start + seconds
    return min(100, count * per_call), reset


class Handler(BaseHTTPRequestHandler):
    def send(self, code, obj):
        body = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def bearer(self):
        auth = self.headers.get("Authorization", "")
        return auth[7:] if auth.startswith("Bearer ") else ""

    def do_POST(self):
        if urlparse(self.path).path != "/oauth/token":
            return self.send(404, {"error": "not_found"})
        req = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        rt = req.get("refresh_token", "")
        if req.get("grant_type") != "refresh_token" or not rt or rt.startswith("revoked") or rt in used_refresh:
            return self.send(400, {"error": "invalid_grant", "error_description": "refresh token is invalid or was already used"})
        used_refresh.add(rt)
        sub = hashlib.sha256(rt.encode()).hexdigest()[:12]
        access = b64({"alg": "none"}) + "." + b64({"sub": sub, "exp": int(time.time()) + TOKEN_TTL}) + ".stub"
        self.send(200, {"access_token": access, "refresh_token": "rt_" + uuid.uuid4().hex, "id_token": access, "expires_in": TOKEN_TTL})

    def do_GET(self):
        url = urlparse(self.path)
        path, query = url.path, parse_qs(url.query)
        if path == "/backend-api/wham/usage":
            token = self.bearer()
            claims = jwt_claims(token)
            if not claims or claims.get("exp", 0) <= time.time():
                return self.send(401, {"detail": "token expired or invalid"})
            seen = record("chatgpt:" + self.headers.get("ChatGPT-Account-Id", claims.get("sub", "")))
            p, p_reset = window(len(seen), 7, seen[0], 5 * 3600)
            s, s_reset = window(len(seen), 2, seen[0], 7 * 86400)
            now = time.time()
            return self.send(200, {"plan_type": "plus", "rate_limit": {
                "primary_window": {"used_percent": p, "limit_window_seconds": 5 * 3600, "reset_after_seconds": int(p_reset - now), "reset_at": int(p_reset)},
                "secondary_window": {"used_percent": s, "limit_window_seconds": 7 * 86400, "reset_after_seconds": int(s_reset - now), "reset_at": int(s_reset)}}})
        if path == "/zen/go/v1/usage":
            key = self.bearer()
            if not key or key.startswith("revoked"):
                return self.send(401, {"error": "unauthorized"})
            seen = record("opencode:" + key)
            r, r_reset = window(len(seen), 5, seen[0], 5 * 3600)
            w, w_reset = window(len(seen), 2, seen[0], 7 * 86400)
            m, m_reset = window(len(seen), 1, seen[0], 30 * 86400)
            return self.send(200, {"usage": {"rolling": {"percent": r, "resetsAt": iso(r_reset)},
                                             "weekly": {"percent": w, "resetsAt": iso(w_reset)},
                                             "monthly": {"percent": m, "resetsAt": iso(m_reset)}}})
        if path.startswith("/alpha/"):
            key = self.bearer()
            if not key or key.startswith("revoked"):
                return self.send(401, {"error": "unauthorized"})
            checks = calls.setdefault("commandcode:" + key, [])
            if path == "/alpha/billing/credits":
                checks.append(time.time())  # each credits call is one quota check, billed half a credit
            who = hashlib.sha256(key.encode()).hexdigest()[:8]
            spent = len(checks) * 0.5
            if path == "/alpha/whoami":
                return self.send(200, {"org": {"id": "org_" + who, "login": "team-" + who}, "user": {"userName": "user-" + who}})
            if path == "/alpha/billing/credits":
                ms = int(checks[0] * 1000)
                return self.send(200, {"credits": {"monthlyCredits": max(0, 30 - spent), "purchasedCredits": 5, "freeCredits": 0, "planId": "individual-pro"},
                                       "windowLimits": {"fiveHour": {"used": len(checks), "cap": 50, "resetAt": ms + 5 * 3600 * 1000},
                                                        "weekly": {"used": len(checks), "cap": 500, "resetAt": ms + 7 * 86400 * 1000}}})
            if path == "/alpha/billing/subscriptions":
                return self.send(200, {"data": {"status": "active", "planId": "individual-pro",
                                                "currentPeriodStart": iso(STARTED), "currentPeriodEnd": iso(STARTED + 30 * 86400)}})
            if path == "/alpha/usage/summary":
                return self.send(200, {"totalCost": spent, "totalCount": len(checks)})
        if path.startswith("/api/monitor/usage/"):
            token = self.headers.get("Authorization", "")
            if not token or token.startswith("revoked"):
                return self.send(401, {"code": 401, "msg": "token invalid", "success": False})
            seen = record("zai:" + token)
            if path.endswith("/quota/limit"):
                t, t_reset = window(len(seen), 4, seen[0], 5 * 3600)
                return self.send(200, {"code": 200, "msg": "Operation successful", "success": True, "data": {"level": "pro", "limits": [
                    {"type": "TOKENS_LIMIT", "unit": 3, "number": 5, "usage": 800000000, "currentValue": len(seen) * 32000000,
                     "percentage": t, "nextResetTime": int(t_reset * 1000)},
                    {"type": "TIME_LIMIT", "unit": 5, "number": 1, "usage": 4000, "currentValue": len(seen), "remaining": 4000 - len(seen),
                     "percentage": min(100, len(seen) * 100 // 4000), "nextResetTime": int((seen[0] + 30 * 86400) * 1000),
                     "usageDetails": [{"modelCode": "search-prime", "usage": len(seen)}]}]}})
            fmt = "%Y-%m-%d %H:%M:%S"
            start = datetime.strptime(query["startTime"][0], fmt).replace(tzinfo=timezone.utc).timestamp()
            end = datetime.strptime(query["endTime"][0], fmt).replace(tzinfo=timezone.utc).timestamp()
            inside = [t for t in seen if start <= t <= end]
            if path.endswith("/model-usage"):
                return self.send(200, {"code": 200, "success": True, "data": {"totalUsage": {"totalModelCallCount": len(inside),
                                       "totalTokensUsage": len(inside) * 1000}, "x_time": [iso(t) for t in inside]}})
            if path.endswith("/tool-usage"):
                return self.send(200, {"code": 200, "success": True, "data": {"totalUsage": {"totalNetworkSearchCount": len(inside)}}})
        self.send(404, {"error": "not_found"})

    def log_message(self, fmt, *args):
        sys.stderr.write("quota-server: " + fmt % args + "\n")


if __name__ == "__main__":
    port = int(sys.argv[sys.argv.index("--port") + 1]) if "--port" in sys.argv else 0
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"listening on http://127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()
