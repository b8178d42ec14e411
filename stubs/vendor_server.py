#!/usr/bin/env python3
"""Stand-in for CoreShield's vendor server and the Pwned Passwords range API (python3 standard library only).

    python3 stubs/vendor_server.py PORT DATA

Listens on 127.0.0.1:PORT (0 = any free port) and prints its address ("http://127.0.0.1:PORT/") on
the first line of stdout; point the program at it with CORESHIELD_SITE_URL and CORESHIELD_PWNED_URL.
Everything it answers is built, on each request, from the files in the folder DATA:

  defs.txt, defs-pro.txt, community.txt   the definitions: first line the version (yyyyMMddHH),
                                          then one "<sha256 hex> <name>" a line
  pwned.txt                               leaked passwords, one a line; a password's count is the
                                          number of lines that hold it
  any other file                          served as is on GET /<its path> (release, apps rules, web lists)

What it receives is appended, one JSON object a line, to heartbeats.jsonl and reports.jsonl in DATA.

  GET  /coreshield-defs.bin                          the base set ("CSD1", gzip) from defs.txt
  GET  /api/coreshield.php?action=defs_pro&have=N    the Pro set; 304 when N is its version already
  GET  /api/coreshield.php?action=community&have=N   the community set as JSON; 204 when unchanged
  POST /api/coreshield.php?action=report|beat        a community report / a status heartbeat
  /api/auth.php, /api/installer.php                  the licence: login, code and token are refused,
                                                     pro_check says not licensed
  GET  /range/<5 hex>                                "SUFFIX:COUNT" lines (SHA-1, upper-case hex)
The YARA pack (action=yara_pro) is not served.
"""
import gzip, hashlib, json, os, secrets, struct, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

DATA = ""


def read_set(name):
    """(version, [(32-byte hash, name)]) from a list file, or None when there is no such file."""
    path = os.path.join(DATA, name)
    if not os.path.isfile(path):
        return None
    with open(path, encoding="utf-8") as f:
        lines = [l.strip() for l in f if l.strip()]
    rows = [l.split(None, 1) for l in lines[1:]]
    return int(lines[0]), [(bytes.fromhex(r[0]), r[1] if len(r) > 1 else "") for r in rows]


def dotnet_string(s):
    """A .NET BinaryWriter string: the UTF-8 length as a 7-bit encoded integer, then the bytes."""
    b = s.encode("utf-8")
    n, out = len(b), bytearray()
    while n >= 0x80:
        out.append((n & 0x7F) | 0x80)
        n >>= 7
    out.append(n)
    return bytes(out) + b


def defs_file(version, rows):
    """The definitions file that Defs.Parse reads: gzip of "CSD1", version, labels, sorted entries."""
    rows = sorted(rows)
    labels = list(dict.fromkeys(n for _, n in rows))
    index = {n: i for i, n in enumerate(labels)}
    body = b"CSD1" + struct.pack("<ii", version, len(labels))
    body += b"".join(dotnet_string(n) for n in labels) + struct.pack("<i", len(rows))
    body += b"".join(h + struct.pack("<H", index[n]) for h, n in rows)
    return gzip.compress(body)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, body=b"", kind="application/json"):
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode("utf-8")
        self.send_response(status)
        if status not in (204, 304):
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if status not in (204, 304):
            self.wfile.write(body)

    def keep(self, name):
        """Appends the request's JSON body to DATA/name as one line."""
        with open(os.path.join(DATA, name), "a", encoding="utf-8") as f:
            f.write(json.dumps(json.loads(self.body.decode("utf-8")), ensure_ascii=False) + "\n")
        self.answer(200, {"ok": True})

    def route(self):
        self.body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        url = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        action, have, token = q.get("action", ""), int(q.get("have", "0") or 0), self.headers.get("X-CC-Token")
        if url.path == "/api/coreshield.php":
            if action == "beat":
                return self.keep("heartbeats.jsonl")
            if not token:
                return self.answer(401 if action == "defs_pro" else 403, {"message": "Intet Pro-login."})
            if action == "report":
                return self.keep("reports.jsonl")
            if action in ("defs_pro", "community"):
                found = read_set("defs-pro.txt" if action == "defs_pro" else "community.txt")
                if found is None:
                    return self.answer(404, {"message": "Intet sæt."})
                version, rows = found
                if version <= have:
                    return self.answer(304 if action == "defs_pro" else 204)
                if action == "defs_pro":
                    return self.answer(200, defs_file(version, rows), "application/octet-stream")
                return self.answer(200, {"version": version, "hashes": [[h.hex(), n] for h, n in rows]})
            return self.answer(404, {"message": "Ukendt handling."})
        if url.path == "/api/auth.php":
            if action == "me":
                return self.answer(200, {"csrf": secrets.token_hex(16), "user": None})
            if action in ("login", "mfa_login"):
                return self.answer(401, {"message": "Forkert e-mail, adgangskode eller kode."})
            return self.answer(200, {})
        if url.path == "/api/installer.php":
            if action == "pro_check":
                return self.answer(200, {"licensed": False, "user": None})
            if action == "pro_token":
                return self.answer(401, {"message": "Ikke logget ind."})
            return self.answer(200, {})
        if url.path == "/coreshield-defs.bin":
            found = read_set("defs.txt")
            if found is None:
                return self.answer(404, {"message": "Intet sæt."})
            return self.answer(200, defs_file(*found), "application/octet-stream")
        if url.path.startswith("/range/"):
            prefix = url.path[7:].upper()
            if len(prefix) != 5 or any(c not in "0123456789ABCDEF" for c in prefix):
                return self.answer(400, b"The hash prefix was not in a valid format", "text/plain")
            counts = {}
            path = os.path.join(DATA, "pwned.txt")
            if os.path.isfile(path):
                with open(path, encoding="utf-8") as f:
                    for line in f.read().splitlines():
                        h = hashlib.sha1(line.encode("utf-8")).hexdigest().upper()
                        counts[h] = counts.get(h, 0) + 1
            text = "".join("%s:%d\r\n" % (h[5:], n) for h, n in sorted(counts.items()) if h.startswith(prefix))
            return self.answer(200, text.encode("ascii"), "text/plain")
        file = os.path.realpath(os.path.join(DATA, url.path.lstrip("/")))
        if self.command == "GET" and file.startswith(os.path.realpath(DATA) + os.sep) and os.path.isfile(file):
            with open(file, "rb") as f:
                return self.answer(200, f.read(), "application/octet-stream")
        return self.answer(404, {"message": "Ikke fundet."})

    do_GET = do_POST = route

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    if len(sys.argv) != 3:
        sys.exit("usage: python3 stubs/vendor_server.py PORT DATA")
    DATA = os.path.abspath(sys.argv[2])
    os.makedirs(DATA, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.daemon_threads = True
    print("http://127.0.0.1:%d/" % server.server_address[1], flush=True)
    server.serve_forever()
