#!/usr/bin/env python3
"""STAND-IN for Desk Keeper's licence server, which can't be had here.

It answers every request (activate, refresh, anything else) with 403 and a JSON
refusal, the way the real server answers a key it does not know. It signs
nothing and holds no key, so no licence can ever pass through it.

    python3 stubs/license_server.py [port]      # default 8765, on 127.0.0.1 only
    DESKKEEPER_LICENSE_SERVER=http://127.0.0.1:8765   # points Desk Keeper at it
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

REFUSAL = json.dumps({"error": "This licence server stand-in refuses every key."}).encode()


class Refuse(BaseHTTPRequestHandler):
    def _refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.rfile.read(length)
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(REFUSAL)))
        self.end_headers()
        self.wfile.write(REFUSAL)

    do_GET = do_POST = do_PUT = _refuse


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    print(f"licence server stand-in on http://127.0.0.1:{port}: refuses every request", flush=True)
    HTTPServer(("127.0.0.1", port), Refuse).serve_forever()
