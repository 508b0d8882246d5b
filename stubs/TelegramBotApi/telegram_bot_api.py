#!/usr/bin/env python3
"""Stand-in for the Telegram Bot API server (api.telegram.org can't be reached here): a loopback
HTTP server that keeps bots, chats, messages and files in memory. The server is pointed at it with
AGENT_TELEGRAM_API_URL=http://127.0.0.1:PORT. Every token is a bot of its own (id = the digits
before ':', username = "standin<id>_bot").

Bot API (POST /bot<token>/<method>, JSON, form or multipart body):
  getMe, getUpdates (long polling: offset confirms, negative offset = the last updates, timeout
  waits for new ones), sendMessage, editMessageText, editMessageReplyMarkup, answerCallbackQuery,
  sendChatAction, setMyCommands, deleteMessage, getFile, sendPhoto, sendDocument.
  parse_mode HTML is checked (known tags, balanced, valid entities) and Markdown (paired * _ `);
  bad markup is 400 "can't parse entities", text over 4096 characters is 400 "message is too
  long", an edit that changes nothing is 400 "message is not modified".
  GET /file/bot<token>/<file_path> returns a file's bytes.

Control (for a test or a person; JSON in, JSON out):
  POST /control/<token>/message   {user_id, text?, chat_id? (= user_id), chat_type? (private),
        chat_title?, username?, first_name?, entities?, caption?, message_thread_id?,
        document?: {file_name, mime_type?, content (text) | base64}}  -> {update_id, message_id}
  POST /control/<token>/callback  {user_id, chat_id, message_id, data} -> {update_id, callback_query_id}
  POST /control/<token>/update    a raw update (update_id is assigned)
  POST /control/<token>/fail      {method, error_code, description, count?} -> the next count
        calls of method fail with that error (e.g. 429, 403)
  GET  /control/<token>/sent?since=N  -> {next, polls, calls:[{seq, method, params, result}]} every
        call the bot made but getUpdates, in order; polls counts the getUpdates calls (updates
        posted before the bot's first poll are dropped, as Telegram.Bot drops pending updates)
  GET  /control/<token>/chat/<chat_id> -> {messages:[...]} the chat as it stands (edits applied)

Usage: python3 telegram_bot_api.py [--port N] [--host 127.0.0.1]
Port 0 picks a free port; the first stdout line is "listening http://HOST:PORT".
"""
import argparse, base64, json, re, threading, time
from email import policy
from email.parser import BytesParser
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

LOCK = threading.Condition()
BOTS = {}
ALLOWED_TAGS = {"b", "strong", "i", "em", "u", "ins", "s", "strike", "del", "a", "code", "pre",
                "span", "tg-spoiler", "tg-emoji", "blockquote"}


class Bot:
    def __init__(self, token):
        digits = token.split(":")[0]
        self.id = int(digits) if digits.isdigit() else abs(hash(token)) % 10**9
        self.username = "standin%d_bot" % self.id
        self.updates = []          # pending updates
        self.next_update = 1
        self.next_message = {}     # chat_id -> next message id
        self.chats = {}            # chat_id -> {"chat": {...}, "messages": {id: message}}
        self.calls = []            # everything the bot sent
        self.files = {}            # file_id -> (file_path, bytes)
        self.failures = {}         # method -> [error_code, description, count]
        self.callbacks = 0
        self.polls = 0             # getUpdates calls, so a caller can wait until the bot polls

    def chat(self, chat_id, chat_type="private", title=None):
        c = self.chats.setdefault(chat_id, {"chat": {"id": chat_id, "type": chat_type}, "messages": {}})
        if title:
            c["chat"]["title"] = title
        return c

    def new_message(self, chat_id, **fields):
        mid = self.next_message.get(chat_id, 1)
        self.next_message[chat_id] = mid + 1
        msg = {"message_id": mid, "date": int(time.time()), "chat": self.chat(chat_id)["chat"]}
        msg.update({k: v for k, v in fields.items() if v is not None})
        self.chats[chat_id]["messages"][mid] = msg
        return msg

    def push(self, kind, payload):
        update = {"update_id": self.next_update, kind: payload}
        self.next_update += 1
        self.updates.append(update)
        LOCK.notify_all()
        return update["update_id"]

    def me(self):
        return {"id": self.id, "is_bot": True, "first_name": "Stand-in bot", "username": self.username}


class ApiError(Exception):
    def __init__(self, code, description):
        super().__init__(description)
        self.code, self.description = code, description


def bot_for(token):
    if token not in BOTS:
        BOTS[token] = Bot(token)
    return BOTS[token]


def check_html(text):
    stack = []
    for m in re.finditer(r"<(/?)([a-zA-Z-]+)[^>]*>|&(#?\w+);?|[<>]", text):
        if m.group(0) in "<>":
            raise ApiError(400, "Bad Request: can't parse entities: unexpected %r" % m.group(0))
        if m.group(3) is not None:
            ent = m.group(3)
            if not m.group(0).endswith(";") or not (ent in ("amp", "lt", "gt", "quot") or re.fullmatch(r"#\d+|#x[0-9a-fA-F]+", ent)):
                raise ApiError(400, "Bad Request: can't parse entities: unsupported entity %r" % m.group(0))
            continue
        closing, tag = m.group(1) == "/", m.group(2).lower()
        if tag not in ALLOWED_TAGS:
            raise ApiError(400, "Bad Request: can't parse entities: unsupported start tag \"%s\"" % tag)
        if not closing:
            stack.append(tag)
        elif not stack or stack.pop() != tag:
            raise ApiError(400, "Bad Request: can't parse entities: unmatched end tag \"%s\"" % tag)
    if stack:
        raise ApiError(400, "Bad Request: can't parse entities: unclosed start tag \"%s\"" % stack[-1])


def check_text(text, parse_mode):
    if len(text) > 4096:
        raise ApiError(400, "Bad Request: message is too long")
    if not text.strip():
        raise ApiError(400, "Bad Request: message text is empty")
    mode = (parse_mode or "").lower()
    if mode == "html":
        check_html(text)
    elif mode in ("markdown", "markdownv2"):
        outside_code = re.sub(r"`[^`]*`", "", text)
        if text.count("`") % 2 or outside_code.count("*") % 2 or outside_code.count("_") % 2:
            raise ApiError(400, "Bad Request: can't parse entities: can't find end of the entity")


def as_int(v):
    return int(v) if isinstance(v, str) and re.fullmatch(r"-?\d+", v) else v


def markup(params):
    m = params.get("reply_markup")
    return json.loads(m) if isinstance(m, str) else m


def call(bot, method, p):
    """Runs one Bot API method on the bot's state; returns the result or raises ApiError."""
    fail = bot.failures.get(method)
    if fail and fail[2] > 0:
        fail[2] -= 1
        raise ApiError(fail[0], fail[1])
    chat_id = as_int(p.get("chat_id"))
    if method == "getMe":
        return bot.me()
    if method == "getUpdates":
        bot.polls += 1
        offset, limit = int(p.get("offset") or 0), int(p.get("limit") or 100)
        timeout = min(float(p.get("timeout") or 0), 5.0)
        if offset > 0:
            bot.updates = [u for u in bot.updates if u["update_id"] >= offset]
        deadline = time.time() + timeout
        while not bot.updates and time.time() < deadline:
            LOCK.wait(deadline - time.time())
        return bot.updates[offset:] if offset < 0 else bot.updates[:limit]
    if method in ("setMyCommands", "sendChatAction", "deleteMessage", "deleteMyCommands"):
        return True
    if method == "answerCallbackQuery":
        return True
    if method == "sendMessage":
        check_text(p.get("text") or "", p.get("parse_mode"))
        reply = p.get("reply_parameters")
        reply = json.loads(reply) if isinstance(reply, str) else reply
        return bot.new_message(chat_id, text=p.get("text"), parse_mode=p.get("parse_mode"),
                               reply_markup=markup(p), message_thread_id=p.get("message_thread_id"),
                               reply_to_message_id=(reply or {}).get("message_id"), **{"from": bot.me()})
    if method in ("editMessageText", "editMessageReplyMarkup"):
        msg = bot.chats.get(chat_id, {}).get("messages", {}).get(as_int(p.get("message_id")))
        if msg is None:
            raise ApiError(400, "Bad Request: message to edit not found")
        new = dict(msg)
        if method == "editMessageText":
            check_text(p.get("text") or "", p.get("parse_mode"))
            new["text"] = p.get("text")
            new.pop("reply_markup", None)
        if markup(p) and markup(p).get("inline_keyboard"):
            new["reply_markup"] = markup(p)
        elif method == "editMessageReplyMarkup":
            new.pop("reply_markup", None)
        if new == msg:
            raise ApiError(400, "Bad Request: message is not modified: specified new message content and reply markup are exactly the same as a current content and reply markup of the message")
        new["edit_date"] = int(time.time())
        msg.clear()
        msg.update(new)
        return msg
    if method == "getFile":
        f = bot.files.get(p.get("file_id"))
        if f is None:
            raise ApiError(400, "Bad Request: invalid file_id")
        return {"file_id": p.get("file_id"), "file_unique_id": p.get("file_id"), "file_size": len(f[1]), "file_path": f[0]}
    if method in ("sendPhoto", "sendDocument"):
        field = "photo" if method == "sendPhoto" else "document"
        v = p.get(field)
        info = {"file_name": v[0], "file_size": len(v[1])} if isinstance(v, tuple) else {"url": v}
        return bot.new_message(chat_id, caption=p.get("caption"), **{field: info, "from": bot.me()})
    raise ApiError(404, "Not Found: method %s not found" % method)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def reply(self, status, obj, raw=None, ctype="application/json"):
        body = raw if raw is not None else json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        try:
            self.wfile.write(body)
        except (BrokenPipeError, ConnectionResetError):
            pass  # the client gave up waiting, e.g. a long poll cancelled when a bot stops

    def params(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while (size := int(self.rfile.readline().split(b";")[0], 16)) > 0:
                data += self.rfile.read(size)
                self.rfile.readline()
            self.rfile.readline()
        else:
            length = int(self.headers.get("Content-Length") or 0)
            data = self.rfile.read(length) if length else b""
        ctype = self.headers.get("Content-Type") or ""
        if ctype.startswith("application/json"):
            return json.loads(data or b"{}")
        if ctype.startswith("multipart/form-data"):
            form = BytesParser(policy=policy.HTTP).parsebytes(b"Content-Type: " + ctype.encode() + b"\r\n\r\n" + data)
            out = {}
            for part in form.iter_parts():
                name, payload = part.get_param("name", header="content-disposition"), part.get_payload(decode=True)
                out[name] = (part.get_filename(), payload) if part.get_filename() else payload.decode()
            return out
        return {k: v[0] for k, v in parse_qs(data.decode()).items()}

    def do_GET(self):
        url = urlparse(self.path)
        parts = url.path.strip("/").split("/")
        with LOCK:
            if len(parts) >= 3 and parts[0] == "file" and parts[1].startswith("bot"):
                bot, path = bot_for(parts[1][3:]), "/".join(parts[2:])
                for fp, content in bot.files.values():
                    if fp == path:
                        return self.reply(200, None, raw=content, ctype="application/octet-stream")
                return self.reply(404, {"ok": False, "error_code": 404, "description": "Not Found"})
            if len(parts) >= 3 and parts[0] == "control":
                bot = bot_for(parts[1])
                if parts[2] == "sent":
                    since = int(parse_qs(url.query).get("since", ["0"])[0])
                    return self.reply(200, {"next": len(bot.calls), "polls": bot.polls, "calls": bot.calls[since:]})
                if parts[2] == "chat" and len(parts) == 4:
                    c = bot.chats.get(as_int(parts[3]), {"messages": {}})
                    return self.reply(200, {"messages": list(c["messages"].values())})
        self.reply(404, {"error": "not found"})

    def do_POST(self):
        parts = urlparse(self.path).path.strip("/").split("/")
        p = self.params()
        with LOCK:
            if len(parts) == 2 and parts[0].startswith("bot"):
                bot, method = bot_for(parts[0][3:]), parts[1]
                try:
                    result = call(bot, method, p)
                except ApiError as e:
                    if method != "getUpdates":
                        bot.calls.append({"seq": len(bot.calls), "method": method, "params": printable(p), "error": e.description})
                    return self.reply(e.code, {"ok": False, "error_code": e.code, "description": e.description})
                if method != "getUpdates":
                    bot.calls.append({"seq": len(bot.calls), "method": method, "params": printable(p), "result": result})
                return self.reply(200, {"ok": True, "result": result})
            if len(parts) == 3 and parts[0] == "control":
                return self.reply(200, control(bot_for(parts[1]), parts[2], p))
        self.reply(404, {"error": "not found"})


def printable(p):
    return {k: ({"file_name": v[0], "file_size": len(v[1])} if isinstance(v, tuple) else v) for k, v in p.items()}


def control(bot, action, p):
    if action == "fail":
        bot.failures[p["method"]] = [int(p.get("error_code", 400)), p.get("description", "Bad Request"), int(p.get("count", 1))]
        return {"ok": True}
    if action == "update":
        p.pop("update_id", None)
        kind = next(iter(p))
        return {"update_id": bot.push(kind, p[kind])}
    user_id = int(p["user_id"])
    user = {"id": user_id, "is_bot": False, "first_name": p.get("first_name", "User%d" % user_id)}
    if p.get("username"):
        user["username"] = p["username"]
    chat_id = int(p.get("chat_id", user_id))
    if action == "callback":
        msg = bot.chats.get(chat_id, {}).get("messages", {}).get(int(p["message_id"]))
        if msg is None:
            msg = {"message_id": int(p["message_id"]), "date": int(time.time()), "chat": bot.chat(chat_id)["chat"]}
        bot.callbacks += 1
        cq = {"id": "cq%d" % bot.callbacks, "from": user, "chat_instance": str(chat_id), "message": msg, "data": p["data"]}
        return {"update_id": bot.push("callback_query", cq), "callback_query_id": cq["id"]}
    bot.chat(chat_id, p.get("chat_type", "private"), p.get("chat_title"))
    fields = {"from": user, "text": p.get("text"), "caption": p.get("caption"), "entities": p.get("entities"),
              "message_thread_id": p.get("message_thread_id")}
    doc = p.get("document")
    if doc:
        content = base64.b64decode(doc["base64"]) if "base64" in doc else doc.get("content", "").encode()
        file_id = "file%d" % (len(bot.files) + 1)
        bot.files[file_id] = ("documents/%s_%s" % (file_id, doc["file_name"]), content)
        fields["document"] = {"file_id": file_id, "file_unique_id": file_id, "file_name": doc["file_name"],
                              "mime_type": doc.get("mime_type", "application/octet-stream"), "file_size": len(content)}
    msg = bot.new_message(chat_id, **fields)
    return {"update_id": bot.push("message", msg), "message_id": msg["message_id"]}


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=18082)
    parser.add_argument("--host", default="127.0.0.1")
    args = parser.parse_args()
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    print("listening http://%s:%d" % (args.host, server.server_address[1]), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
