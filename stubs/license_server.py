#!/usr/bin/env python3
"""Stand-in for the maker's licence server (register, check, request-extension, support).

It ALWAYS refuses: it signs nothing and grants no licence, trial or extension, so the program's
licence check stays in force. Every request gets a 403 with a JSON "message", the shape the
program reads as the server's refusal.

Start: python3 stubs/license_server.py [port]   (default 5081, listens on 127.0.0.1)
Point the program at it (off Windows): IXTENO_LICENSE_URL=http://127.0.0.1:5081/license
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSAL = "Cadastro recusado pelo servidor de licenças."


class Refuse(BaseHTTPRequestHandler):
    def _refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        body = json.dumps({"message": REFUSAL}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = do_PUT = do_DELETE = _refuse

    def log_message(self, fmt, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5081
    ThreadingHTTPServer(("127.0.0.1", port), Refuse).serve_forever()
