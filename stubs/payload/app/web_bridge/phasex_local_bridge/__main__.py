"""Stand-in for the PHASE X Web Bridge (package phasex_local_bridge of the desktop payload).

Run as `python -m phasex_local_bridge` with the PHASEX_* variables that the launcher sets.
Serves GET /api/status on 127.0.0.1 at PHASEX_BRIDGE_PORT, a JSON body built from what the
launcher handed it (never the pair or trading token); any other path is 404."""
import json
import os
from http.server import BaseHTTPRequestHandler, HTTPServer


def status():
    origins = os.environ.get("PHASEX_ALLOWED_ORIGINS", "")
    return {
        "service": "phasex-local-bridge",
        "entitlement": os.environ.get("PHASEX_WEB_ENTITLEMENT") == "1",
        "allowedOrigins": [origin.strip() for origin in origins.split(",") if origin.strip()],
        "dataDir": os.environ.get("PHASEX_WEB_DATA_DIR", ""),
    }


class Bridge(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?", 1)[0] != "/api/status":
            self.send_error(404)
            return
        body = json.dumps(status()).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *arguments):
        pass


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(os.environ["PHASEX_BRIDGE_PORT"])), Bridge).serve_forever()
