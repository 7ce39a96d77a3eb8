#!/usr/bin/env python3
"""Stand-in web server for the outside services that the connectors call.

Not any vendor's server: a small replacement that serves, from the JSON data
files named on the command line, the web APIs in the shape each client reads.
Each service is a module in services/ with handle(req) -> reply or None.
    python3 server.py [--http PORT] [--https PORT] data/*.json
POST /_stub/data with a JSON object replaces those top-level keys of the data
(tests use it to change the data between two runs).
"""
import argparse, base64, importlib.util, json, os, ssl, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = {}
SERVICES = []


class Request:
    def __init__(self, handler, body):
        parts = urlsplit(handler.path)
        self.method = handler.command
        self.path = parts.path
        self.query = {k: v[0] for k, v in parse_qs(parts.query, keep_blank_values=True).items()}
        self.headers = handler.headers
        self.host = (handler.headers.get("Host") or "").split(":")[0].lower()
        self.body = body
        self.data = DATA
        self.base = ("https" if isinstance(handler.connection, ssl.SSLSocket) else "http") + "://" + (handler.headers.get("Host") or "localhost")

    def header(self, name, default=""):
        return self.headers.get(name, default)

    def text(self):
        return self.body.decode("utf-8", "replace")

    def json(self):
        return json.loads(self.text() or "null")

    def form(self):
        return {k: v[0] for k, v in parse_qs(self.text(), keep_blank_values=True).items()}

    def basic(self):
        """(user, password) of a Basic Authorization header, or None."""
        auth = self.header("Authorization")
        if not auth.lower().startswith("basic "):
            return None
        user, _, password = base64.b64decode(auth[6:]).decode("utf-8").partition(":")
        return user, password


def reply(body, status=200, ctype="application/json", headers=None):
    if not isinstance(body, (str, bytes)):
        body = json.dumps(body)
    return status, dict(headers or {}, **{"Content-Type": ctype}), body


def page(rows, offset, count):
    offset, count = int(offset or 0), int(count or len(rows) or 1)
    return rows[offset:offset + count]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def handle_any(self):
        length = int(self.headers.get("Content-Length") or 0)
        req = Request(self, self.rfile.read(length) if length else b"")
        result = None
        if req.path == "/_stub/data" and req.method == "POST":
            DATA.update(req.json())
            result = reply({"ok": True})
        for service in SERVICES:
            if result is None:
                result = service.handle(req)
        if result is None:
            result = reply({"error": "no such route"}, 404)
        status, headers, body = result
        body = body.encode("utf-8") if isinstance(body, str) else body
        self.send_response(status)
        for k, v in headers.items():
            self.send_header(k, v)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = do_PUT = do_DELETE = do_OPTIONS = handle_any

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.command, self.path))


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--http", type=int, default=8080)
    ap.add_argument("--https", type=int, default=443)
    ap.add_argument("--cert", default=os.path.join(HERE, "cert", "server.pem"))
    ap.add_argument("data", nargs="*")
    args = ap.parse_args()
    for name in args.data:
        with open(name, encoding="utf-8") as f:
            DATA.update(json.load(f))
    sys.path.insert(0, HERE)
    for name in sorted(os.listdir(os.path.join(HERE, "services"))):
        if name.endswith(".py"):
            spec = importlib.util.spec_from_file_location(name[:-3], os.path.join(HERE, "services", name))
            module = importlib.util.module_from_spec(spec)
            spec.loader.exec_module(module)
            SERVICES.append(module)
    servers = [ThreadingHTTPServer(("127.0.0.1", args.http), Handler)]
    if args.https:
        tls = ThreadingHTTPServer(("127.0.0.1", args.https), Handler)
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(args.cert)
        tls.socket = context.wrap_socket(tls.socket, server_side=True)
        servers.append(tls)
    for s in servers[1:]:
        threading.Thread(target=s.serve_forever, daemon=True).start()
    print("serving http %d https %d" % (args.http, args.https), flush=True)
    servers[0].serve_forever()


if __name__ == "__main__":
    main()
