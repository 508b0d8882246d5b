#!/usr/bin/env python3
"""Stand-in for the model APIs (the real ones can't be reached here): a loopback HTTP server that
answers Anthropic Messages (POST /v1/messages) and OpenAI chat completions (POST /v1/chat/completions)
with streamed SSE, the way MiniAgent's clients parse it. Replies are computed from the request:

  * the last user text has lines "run: <command>"  -> one bash tool call per line
  * ... or lines "call: <tool> <json arguments>"     -> that tool call (e.g. call: read {"path":"a.txt"})
  * tool results after the last user text            -> a text answer quoting them
  * otherwise                                        -> a text answer naming the prompt and the history size
  * "fail: <status> <times>" in the prompt           -> that HTTP error for the first <times> requests
  * "slow: <seconds>" in the prompt                  -> the reply text streams over that many seconds
Thinking (Anthropic "thinking" enabled / OpenAI "reasoning_effort") adds a thinking block first.
Usage is counted from the text (about 4 characters a token); a reply longer than max_tokens is cut
and ends with the provider's length stop reason. Requests without an API key get 401.

Usage: python3 model_server.py [--port N] [--host 127.0.0.1] [--log requests.jsonl]
Port 0 picks a free port; the first stdout line is "listening http://HOST:PORT".
"""
import argparse, hashlib, json, re, sys, threading, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FAILURES = {}  # prompt -> failures already returned for its "fail:" directive
LOCK = threading.Lock()


def tokens(text):
    return max(1, (len(text) + 3) // 4) if text else 0


def text_of(content):
    if isinstance(content, str):
        return content
    parts = []
    for block in content or []:
        if isinstance(block, dict) and block.get("type") == "text":
            parts.append(block.get("text", ""))
        elif isinstance(block, dict) and block.get("type") == "tool_result":
            parts.append(text_of(block.get("content")))
    return "\n".join(parts)


def turns(body, anthropic):
    """Flattens the conversation into ("user", text) and ("tool", name, text) items."""
    names, items = {}, []
    for m in body.get("messages", []):
        role, content = m.get("role"), m.get("content")
        if role == "assistant":
            for b in content if isinstance(content, list) else []:
                if b.get("type") == "tool_use":
                    names[b.get("id")] = b.get("name")
            for c in m.get("tool_calls") or []:
                names[c.get("id")] = c["function"]["name"]
        elif role == "tool":
            items.append(("tool", names.get(m.get("tool_call_id"), "tool"), text_of(content)))
        elif role == "user":
            blocks = content if isinstance(content, list) else []
            results = [b for b in blocks if b.get("type") == "tool_result"]
            for b in results:
                items.append(("tool", names.get(b.get("tool_use_id"), "tool"), text_of(b.get("content"))))
            if not results:
                items.append(("user", text_of(content)))
    return items


def plan(body, anthropic):
    """Returns (thinking, text, tool_calls, fail_status, seconds) for this request."""
    items = turns(body, anthropic)
    results = []
    while items and items[-1][0] == "tool":
        results.insert(0, items.pop())
    prompt = items[-1][1] if items else ""
    seconds = float(m.group(1)) if (m := re.search(r"^slow:\s*([\d.]+)", prompt, re.M)) else 0
    if (m := re.search(r"^fail:\s*(\d{3})\s*(\d+)?", prompt, re.M)) and not results:
        with LOCK:
            done = FAILURES.get(prompt, 0)
            if done < int(m.group(2) or 1):
                FAILURES[prompt] = done + 1
                return None, None, [], int(m.group(1)), 0
    thinking = "The user asked: " + prompt.strip().splitlines()[0][:200] if prompt.strip() else "Nothing was asked."
    if results:
        text = "\n\n".join("The %s tool returned:\n%s" % (name, out) for _, name, out in results)
        return thinking, text, [], None, seconds
    calls = [("bash", {"command": c.strip()}) for c in re.findall(r"^run:\s*(.+)$", prompt, re.M)]
    for name, args in re.findall(r"^call:\s*(\S+)\s*(.*)$", prompt, re.M):
        calls.append((name, json.loads(args) if args.strip() else {}))
    # Like a real model, it calls tools only when the request offers some.
    if calls and body.get("tools"):
        return thinking, "Running %d tool call(s)." % len(calls), calls, None, seconds
    earlier = len([m for m in body.get("messages", []) if m.get("role") != "system"]) - 1
    return thinking, 'You asked: "%s" (%d words, after %d earlier messages).' % (
        prompt.strip(), len(prompt.split()), earlier), [], None, seconds


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        if self.server.log:
            with LOCK, open(self.server.log, "a") as f:
                f.write(json.dumps({"path": self.path, "headers": dict(self.headers), "body": body}) + "\n")
        anthropic = self.path.rstrip("/").endswith("/messages")
        if not anthropic and not self.path.rstrip("/").endswith("/chat/completions"):
            return self.error(404, "not_found_error", "Unknown path " + self.path)
        key = self.headers.get("x-api-key") or (self.headers.get("Authorization") or "")[len("Bearer "):]
        if not key.strip():
            return self.error(401, "authentication_error", "No API key given")
        thinking, text, calls, fail, seconds = plan(body, anthropic)
        if fail:
            return self.error(fail, "overloaded_error" if fail == 529 else "api_error", "Simulated failure %d" % fail)
        if not (body.get("thinking", {}).get("type") == "enabled" or body.get("reasoning_effort")):
            thinking = None
        limit = body.get("max_tokens") or 1 << 30
        stop = "tool_use" if calls else "end_turn"
        if tokens(text) > limit:
            text, calls, stop = text[: limit * 4], [], "max_tokens"
        usage_in = tokens(json.dumps(body.get("messages", [])) + json.dumps(body.get("system", "")))
        usage_out = tokens((thinking or "") + text + "".join(json.dumps(a) for _, a in calls))
        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream")
        self.send_header("Cache-Control", "no-cache")
        self.send_header("Connection", "close")  # the stream ends when the connection does
        self.end_headers()
        pieces = re.findall(r"\S*\s*", text)[:-1] or [text]
        delay = seconds / max(1, len(pieces))
        try:
            (self.anthropic if anthropic else self.openai)(body, thinking, pieces, delay, calls, stop, usage_in, usage_out)
        except (BrokenPipeError, ConnectionResetError):
            pass

    def sse(self, data, event=None):
        self.wfile.write(((("event: %s\n" % event) if event else "") + "data: " + json.dumps(data) + "\n\n").encode())
        self.wfile.flush()

    def error(self, status, kind, message):
        payload = json.dumps({"type": "error", "error": {"type": kind, "message": message}}).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def anthropic(self, body, thinking, pieces, delay, calls, stop, usage_in, usage_out):
        ev = lambda name, data: self.sse(dict(type=name, **data), name)
        ev("message_start", {"message": {"id": "msg_" + uuid.uuid4().hex[:24], "type": "message", "role": "assistant",
                                         "model": body.get("model"), "content": [], "stop_reason": None,
                                         "usage": {"input_tokens": usage_in, "output_tokens": 1}}})
        index = 0
        if thinking:
            ev("content_block_start", {"index": 0, "content_block": {"type": "thinking", "thinking": "", "signature": ""}})
            ev("content_block_delta", {"index": 0, "delta": {"type": "thinking_delta", "thinking": thinking}})
            ev("content_block_delta", {"index": 0, "delta": {"type": "signature_delta",
                                                                "signature": hashlib.sha256(thinking.encode()).hexdigest()}})
            ev("content_block_stop", {"index": 0})
            index = 1
        ev("content_block_start", {"index": index, "content_block": {"type": "text", "text": ""}})
        for piece in pieces:
            ev("content_block_delta", {"index": index, "delta": {"type": "text_delta", "text": piece}})
            time.sleep(delay)
        ev("content_block_stop", {"index": index})
        for name, args in calls:
            index += 1
            ev("content_block_start", {"index": index, "content_block": {"type": "tool_use", "id": "toolu_" + uuid.uuid4().hex[:20],
                                                                         "name": name, "input": {}}})
            raw = json.dumps(args)
            for i in range(0, len(raw), 16):
                ev("content_block_delta", {"index": index, "delta": {"type": "input_json_delta", "partial_json": raw[i:i + 16]}})
            ev("content_block_stop", {"index": index})
        ev("message_delta", {"delta": {"stop_reason": stop, "stop_sequence": None}, "usage": {"output_tokens": usage_out}})
        ev("message_stop", {})

    def openai(self, body, thinking, pieces, delay, calls, stop, usage_in, usage_out):
        cid = "chatcmpl-" + uuid.uuid4().hex[:24]
        chunk = lambda delta, finish=None: self.sse({"id": cid, "object": "chat.completion.chunk", "created": int(time.time()),
                                                     "model": body.get("model"),
                                                     "choices": [{"index": 0, "delta": delta, "finish_reason": finish}]})
        chunk({"role": "assistant", "content": ""})
        if thinking:
            chunk({"reasoning_content": thinking})
        for piece in pieces:
            chunk({"content": piece})
            time.sleep(delay)
        for i, (name, args) in enumerate(calls):
            chunk({"tool_calls": [{"index": i, "id": "call_" + uuid.uuid4().hex[:20], "type": "function",
                                   "function": {"name": name, "arguments": ""}}]})
            raw = json.dumps(args)
            for j in range(0, len(raw), 16):
                chunk({"tool_calls": [{"index": i, "function": {"arguments": raw[j:j + 16]}}]})
        chunk({}, {"tool_use": "tool_calls", "end_turn": "stop", "max_tokens": "length"}[stop])
        if (body.get("stream_options") or {}).get("include_usage"):
            self.sse({"id": cid, "object": "chat.completion.chunk", "model": body.get("model"), "choices": [],
                      "usage": {"prompt_tokens": usage_in, "completion_tokens": usage_out, "total_tokens": usage_in + usage_out}})
        self.wfile.write(b"data: [DONE]\n\n")
        self.wfile.flush()


def main():
    parser = argparse.ArgumentParser(description="Loopback stand-in for the Anthropic/OpenAI model APIs")
    parser.add_argument("--port", type=int, default=18081)
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--log", help="append each request as a JSON line to this file")
    args = parser.parse_args()
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    server.daemon_threads = True
    server.log = args.log
    print("listening http://%s:%d" % (args.host, server.server_address[1]), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
