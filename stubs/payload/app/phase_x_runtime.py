"""Stand-in for the PHASE X local service (app/phase_x_runtime.py of the desktop payload).

Takes --host, --port and --no-browser as the launcher passes them and serves a plain HTML
page on GET at that host and port until it is killed. It never opens a browser."""
import argparse
import html
from http.server import BaseHTTPRequestHandler, HTTPServer


def main():
    parser = argparse.ArgumentParser(description="PHASE X local service (stand-in)")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--no-browser", action="store_true")
    args = parser.parse_args()

    class Page(BaseHTTPRequestHandler):
        def do_GET(self):
            body = (
                "<!DOCTYPE html>\n<html>\n<head><title>PHASE X</title></head>\n<body>\n"
                "<h1>PHASE X</h1>\n"
                "<p>PHASE X local service on host %s, port %d, serving path %s</p>\n"
                "</body>\n</html>\n" % (args.host, args.port, html.escape(self.path))
            ).encode("utf-8")
            self.send_response(200)
            self.send_header("Content-Type", "text/html; charset=utf-8")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def log_message(self, format, *arguments):
            pass

    HTTPServer((args.host, args.port), Page).serve_forever()


if __name__ == "__main__":
    main()
