#!/usr/bin/env node
// Loopback stand-in for the quota and token hosts the quota views call (ChatGPT wham/usage and the
// auth.openai.com token refresh, OpenCode Go usage, the Command Code billing API, the Z.ai monitor).
// Usage is counted from the calls this server receives, per key, since it started:
//   node quota-server.js [--port N]   (0 or none picks a free port; prints "listening on http://127.0.0.1:N")
// Point the server at it with AGENT_CHATGPT_BASE_URL, AGENT_CODEX_AUTH_BASE_URL, AGENT_OPENCODE_GO_BASE_URL
// and AGENT_COMMANDCODE_API_ORIGIN = http://127.0.0.1:N (Z.ai hosts are fixed by a domain check; the
// /api/monitor routes serve ZaiQuotaService called with this base URL).
// Keys starting with "revoked" are refused with 401. ChatGPT access tokens are JWT-shaped and refused
// once their exp has passed; a refresh token works once (it is rotated), "revoked…" ones get invalid_grant.
const http = require("http"), crypto = require("crypto");

const started = Date.now() / 1000;
const calls = new Map();       // key -> call times (seconds)
const usedRefresh = new Set();
const TOKEN_TTL = 3600;

const record = key => { if (!calls.has(key)) calls.set(key, []); calls.get(key).push(Date.now() / 1000); return calls.get(key); };
const iso = t => new Date(t * 1000).toISOString().replace(/\.\d+Z$/, "Z");
const b64 = obj => Buffer.from(JSON.stringify(obj)).toString("base64url");
const claims = token => { try { return JSON.parse(Buffer.from(token.split(".")[1], "base64url").toString()); } catch { return null; } };
// A window whose usage grows by perCall percent with each call, resetting `seconds` after the first.
const windowOf = (seen, perCall, seconds) => ({ percent: Math.min(100, seen.length * perCall), reset: seen[0] + seconds });
const hash = s => crypto.createHash("sha256").update(s).digest("hex").slice(0, 8);

function handle(req, body, send) {
  const url = new URL(req.url, "http://127.0.0.1");
  const path = url.pathname, now = Date.now() / 1000;
  const auth = req.headers.authorization || "";
  const bearer = auth.startsWith("Bearer ") ? auth.slice(7) : "";

  if (req.method === "POST" && path === "/oauth/token") {
    let grant = {};
    try { grant = JSON.parse(body || "{}"); } catch { }
    const rt = grant.refresh_token || "";
    if (grant.grant_type !== "refresh_token" || !rt || rt.startsWith("revoked") || usedRefresh.has(rt))
      return send(400, { error: "invalid_grant", error_description: "refresh token is invalid or was already used" });
    usedRefresh.add(rt);
    const access = b64({ alg: "none" }) + "." + b64({ sub: hash(rt), exp: Math.floor(now) + TOKEN_TTL }) + ".stub";
    return send(200, { access_token: access, refresh_token: "rt_" + crypto.randomBytes(16).toString("hex"), id_token: access, expires_in: TOKEN_TTL });
  }
  if (path === "/backend-api/wham/usage") {
    const c = claims(bearer);
    if (!c || !(c.exp > now)) return send(401, { detail: "token expired or invalid" });
    const seen = record("chatgpt:" + (req.headers["chatgpt-account-id"] || c.sub));
    const w = (perCall, seconds) => { const x = windowOf(seen, perCall, seconds);
      return { used_percent: x.percent, limit_window_seconds: seconds, reset_after_seconds: Math.floor(x.reset - now), reset_at: Math.floor(x.reset) }; };
    return send(200, { plan_type: "plus", rate_limit: { primary_window: w(7, 5 * 3600), secondary_window: w(2, 7 * 86400) } });
  }
  if (path === "/zen/go/v1/usage") {
    if (!bearer || bearer.startsWith("revoked")) return send(401, { error: "unauthorized" });
    const seen = record("opencode:" + bearer);
    const w = (perCall, seconds) => { const x = windowOf(seen, perCall, seconds); return { percent: x.percent, resetsAt: iso(x.reset) }; };
    return send(200, { usage: { rolling: w(5, 5 * 3600), weekly: w(2, 7 * 86400), monthly: w(1, 30 * 86400) } });
  }
  if (path.startsWith("/alpha/")) {
    if (!bearer || bearer.startsWith("revoked")) return send(401, { error: "unauthorized" });
    const key = "commandcode:" + bearer;
    if (!calls.has(key)) calls.set(key, []);
    const checks = calls.get(key);
    if (path === "/alpha/billing/credits") checks.push(now); // each credits call is one quota check, billed half a credit
    const spent = checks.length * 0.5, who = hash(bearer);
    if (path === "/alpha/whoami") return send(200, { org: { id: "org_" + who, login: "team-" + who }, user: { userName: "user-" + who } });
    if (path === "/alpha/billing/credits") {
      const ms = Math.floor(checks[0] * 1000);
      return send(200, { credits: { monthlyCredits: Math.max(0, 30 - spent), purchasedCredits: 5, freeCredits: 0, planId: "individual-pro" },
        windowLimits: { fiveHour: { used: checks.length, cap: 50, resetAt: ms + 5 * 3600 * 1000 },
                        weekly: { used: checks.length, cap: 500, resetAt: ms + 7 * 86400 * 1000 } } });
    }
    if (path === "/alpha/billing/subscriptions")
      return send(200, { data: { status: "active", planId: "individual-pro", currentPeriodStart: iso(started), currentPeriodEnd: iso(started + 30 * 86400) } });
    if (path === "/alpha/usage/summary") return send(200, { totalCost: spent, totalCount: checks.length });
  }
  if (path.startsWith("/api/monitor/usage/")) {
    // Z.ai sends the raw token as the whole Authorization value.
    if (!auth || auth.startsWith("revoked")) return send(401, { code: 401, msg: "token invalid", success: false });
    const seen = record("zai:" + auth);
    if (path.endsWith("/quota/limit")) {
      const t = windowOf(seen, 4, 5 * 3600);
      return send(200, { code: 200, msg: "Operation successful", success: true, data: { level: "pro", limits: [
        { type: "TOKENS_LIMIT", unit: 3, number: 5, usage: 800000000, currentValue: seen.length * 32000000, percentage: t.percent, nextResetTime: Math.floor(t.reset * 1000) },
        { type: "TIME_LIMIT", unit: 5, number: 1, usage: 4000, currentValue: seen.length, remaining: 4000 - seen.length,
          percentage: Math.floor(seen.length * 100 / 4000), nextResetTime: Math.floor((seen[0] + 30 * 86400) * 1000),
          usageDetails: [{ modelCode: "search-prime", usage: seen.length }] }] } });
    }
    // startTime/endTime are "yyyy-MM-dd HH:mm:ss" in UTC.
    const at = name => Date.parse((url.searchParams.get(name) || "").replace(" ", "T") + "Z") / 1000;
    const inside = seen.filter(t => t >= at("startTime") && t <= at("endTime"));
    if (path.endsWith("/model-usage"))
      return send(200, { code: 200, success: true, data: { totalUsage: { totalModelCallCount: inside.length, totalTokensUsage: inside.length * 1000 }, x_time: inside.map(iso) } });
    if (path.endsWith("/tool-usage"))
      return send(200, { code: 200, success: true, data: { totalUsage: { totalNetworkSearchCount: inside.length } } });
  }
  send(404, { error: "not_found" });
}

const server = http.createServer((req, res) => {
  let body = "";
  req.on("data", chunk => body += chunk);
  req.on("end", () => handle(req, body, (code, obj) => {
    res.writeHead(code, { "Content-Type": "application/json" });
    res.end(JSON.stringify(obj));
  }));
});
const args = process.argv.slice(2);
server.listen(args.includes("--port") ? Number(args[args.indexOf("--port") + 1]) : 0, "127.0.0.1",
  () => console.log(`listening on http://127.0.0.1:${server.address().port}`));
