#!/usr/bin/env python3
"""Stand-in for the ClipMyKid licence server (the real one can't be had here).

It listens on 127.0.0.1 only and refuses every activation and validation with a reason, so the
program stays the free version. Point the program at it with
    CLIPMYKID_LICENSE_SERVER=http://127.0.0.1:PORT
Usage: python3 stubs/license_server.py [PORT]   (default 8765; 0 picks a free port)
It prints the address it listens on as its first line.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSAL = "This license server is a stand-in: it accepts no license keys."


class Handler(BaseHTTPRequestHandler):
    def _reply(self, code, body, kind="application/json"):
        data = body.encode() if isinstance(body, str) else json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            request = json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            return self._reply(400, {"success": False, "message": "The request was not JSON."})
        action = self.path.strip("/")
        if action in ("activate", "validate"):
            key = str(request.get("key") or "").strip()
            reason = "No license key was given." if not key else REFUSAL
            return self._reply(200, {"success": False, "message": reason})
        if action == "deactivate":
            return self._reply(200, {"success": True, "message": "Nothing was active for this computer."})
        self._reply(404, {"success": False, "message": "Unknown request."})

    def do_GET(self):
        if self.path.rstrip("/") == "/buy":
            return self._reply(200, "<p>Purchases are not available from this stand-in license server.</p>",
                               "text/html; charset=utf-8")
        self._reply(404, {"success": False, "message": "Unknown request."})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"http://127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()
