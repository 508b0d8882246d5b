#!/usr/bin/env python3
"""Stand-in for a ClickHouse server (Debian's clickhouse-server is too old for ClickHouse.Driver):
a loopback HTTP server on 127.0.0.1 that speaks the part of ClickHouse's HTTP interface the
analytics push uses. It keeps databases, CREATE TABLE column lists and inserted rows in memory
(RowBinary inserts, zstd/gzip bodies) and answers SELECTs from them: column lists, count(), max(col),
WHERE col = 'x' / 1=0, system.columns, EXISTS TABLE. Output is RowBinaryWithNamesAndTypes when the
client asks for it (default_format), else TabSeparated, so `curl` can read it too.

    python3 clickhouse_standin.py [port]      (default 8123, 0 = any free port; needs the zstd CLI)
    prints "listening http://127.0.0.1:<port>" once it accepts connections.
    curl 'http://127.0.0.1:8123/?database=agent_analytics' -d 'SELECT count() FROM chat_analytics'
"""
import datetime, gzip, re, struct, subprocess, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DBS = {"default": {}, "system": {}}          # db -> table -> {"cols": [(name, type)], "rows": [dict]}


class CHError(Exception):
    def __init__(self, code, msg):
        super().__init__(f"Code: {code}. DB::Exception: {msg}")
        self.code = code


def varint(n):
    out = bytearray()
    while True:
        b, n = n & 0x7F, n >> 7
        out.append(b | (0x80 if n else 0))
        if not n:
            return bytes(out)


def read_varint(buf, pos):
    n = shift = 0
    while True:
        b = buf[pos]; pos += 1
        n |= (b & 0x7F) << shift; shift += 7
        if not b & 0x80:
            return n, pos


FIXED = {"UInt8": "<B", "UInt16": "<H", "UInt32": "<I", "UInt64": "<Q", "Int32": "<i", "Int64": "<q",
         "Float64": "<d", "DateTime": "<I", "Date": "<H"}


def base_type(t):
    m = re.fullmatch(r"LowCardinality\((.*)\)", t)
    return m.group(1) if m else t


def encode(t, v):
    t = base_type(t)
    if t == "String":
        b = str(v).encode()
        return varint(len(b)) + b
    return struct.pack(FIXED[t], v)


def decode(t, buf, pos):
    t = base_type(t)
    if t == "String":
        n, pos = read_varint(buf, pos)
        return buf[pos:pos + n].decode(), pos + n
    size = struct.calcsize(FIXED[t])
    return struct.unpack_from(FIXED[t], buf, pos)[0], pos + size


def text(t, v):
    if base_type(t) == "DateTime":
        return datetime.datetime.fromtimestamp(v, datetime.timezone.utc).strftime("%Y-%m-%d %H:%M:%S")
    return str(v)


def table(db, name):
    if name not in DBS[db]:
        raise CHError(60, f"Table {db}.{name} does not exist. (UNKNOWN_TABLE)")
    return DBS[db][name]


def where_filter(sql):
    m = re.search(r"\bWHERE\s+(.*)$", sql, re.I | re.S)
    if not m:
        return lambda r: True
    conds = re.split(r"\s+AND\s+", m.group(1).strip(), flags=re.I)
    def ok(r):
        for c in conds:
            if re.fullmatch(r"1\s*=\s*0", c):
                return False
            eq = re.fullmatch(r"`?(\w+)`?\s*=\s*'((?:[^'\\]|\\.)*)'", c)
            if eq and str(r.get(eq.group(1))) != re.sub(r"\\(.)", r"\1", eq.group(2)):
                return False
        return True
    return ok


def run(sql, db, body_rest):
    """Returns (columns [(name, type)], rows [[values]]) for a SELECT, None otherwise."""
    sql = sql.strip().rstrip(";").strip()
    if m := re.match(r"CREATE DATABASE (?:IF NOT EXISTS )?`?(\w+)`?", sql, re.I):
        DBS.setdefault(m.group(1), {})
        return None
    if db not in DBS:
        raise CHError(81, f"Database {db} doesn't exist. (UNKNOWN_DATABASE)")
    if m := re.match(r"CREATE TABLE (?:IF NOT EXISTS )?`?(\w+)`?\s*\((.*)\)\s*ENGINE", sql, re.I | re.S):
        cols = re.findall(r"^\s*`?(\w+)`?\s+(\w+(?:\([^)]*\))?)", m.group(2), re.M)
        DBS[db].setdefault(m.group(1), {"cols": cols, "rows": []})
        return None
    if m := re.match(r"EXISTS TABLE `?(\w+)`?", sql, re.I):
        return [("result", "UInt8")], [[1 if m.group(1) in DBS[db] else 0]]
    if m := re.match(r"ALTER TABLE `?(\w+)`?", sql, re.I):
        table(db, m.group(1))
        return None
    if m := re.match(r"INSERT INTO `?(\w+)`?\s*\(([^)]*)\)\s*FORMAT RowBinary", sql, re.I):
        t = table(db, m.group(1))
        types = dict(t["cols"])
        names = [c.strip(" `") for c in m.group(2).split(",")]
        pos = 0
        while pos < len(body_rest):
            row = {}
            for n in names:
                row[n], pos = decode(types[n], body_rest, pos)
            t["rows"].append(row)
        return None
    if m := re.match(r"SELECT (.*?) FROM system\.columns\s+(WHERE .*)$", sql, re.I | re.S):
        rows = [{"database": d, "table": tn, "name": c}
                for d, tabs in DBS.items() for tn, t in tabs.items() for c, _ in t["cols"]]
        ok = where_filter(m.group(2).replace("currentDatabase()", f"'{db}'"))
        return [("count()", "UInt64")], [[sum(1 for r in rows if ok(r))]]
    if m := re.match(r"SELECT (.*?) FROM `?(\w+)`?(.*)$", sql, re.I | re.S):
        t = table(db, m.group(2))
        types = dict(t["cols"])
        rows = [r for r in t["rows"] if where_filter(m.group(3))(r)]
        exprs = [e.strip() for e in m.group(1).split(",")]
        if exprs == ["count()"]:
            return [("count()", "UInt64")], [[len(rows)]]
        if agg := re.fullmatch(r"max\((\w+)\)", exprs[0]):
            col = agg.group(1)
            return [(exprs[0], types[col])], [[max((r[col] for r in rows), default=0)]]
        names = [n for n, _ in t["cols"]] if exprs == ["*"] else [e.strip("`") for e in exprs]
        return [(n, types[n]) for n in names], [[r[n] for n in names] for r in rows]
    raise CHError(62, f"Syntax error: the stand-in does not know this statement: {sql[:80]} (SYNTAX_ERROR)")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        self.do_POST()

    def do_POST(self):
        url = urllib.parse.urlparse(self.path)
        params = dict(urllib.parse.parse_qsl(url.query))
        body = self.read_body()
        enc = self.headers.get("Content-Encoding", "")
        if enc == "gzip":
            body = gzip.decompress(body)
        elif enc == "zstd":
            body = subprocess.run(["zstd", "-dcq"], input=body, capture_output=True, check=True).stdout
        # The statement is the query parameter, or the body up to the first newline of an INSERT.
        sql, rest = params.get("query"), b""
        if sql is None:
            head, _, tail = body.partition(b"\n") if body.upper().startswith(b"INSERT") else (body, b"", b"")
            sql, rest = head.decode(), tail
        else:
            rest = body
        try:
            result = run(sql, params.get("database", "default"), rest)
            out = b""
            if result:
                cols, rows = result
                if params.get("default_format") == "RowBinaryWithNamesAndTypes" and "FORMAT" not in sql.upper():
                    out = varint(len(cols)) + b"".join(encode("String", n) for n, _ in cols) \
                        + b"".join(encode("String", t) for _, t in cols) \
                        + b"".join(encode(t, v) for row in rows for (_, t), v in zip(cols, row))
                else:
                    out = "".join("\t".join(text(t, v) for (_, t), v in zip(cols, row)) + "\n" for row in rows).encode()
            self.reply(200, out, {"X-ClickHouse-Format": params.get("default_format", "TabSeparated")})
        except CHError as e:
            self.reply(500, (str(e) + "\n").encode(), {"X-ClickHouse-Exception-Code": str(e.code)})

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", 0) or 0))
        body = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            body += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return body

    def reply(self, status, out, headers):
        self.send_response(status)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(out)))
        for k, v in headers.items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(out)

    def log_message(self, fmt, *args):
        sys.stderr.write("clickhouse-standin: " + fmt % args + "\n")


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8123), Handler)
    print(f"listening http://127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()
