"""Stand-in for the key server that VersionChecker asks for its key (RestHelper.Key).
Answers every GET on 127.0.0.1:PORT with {"key": KEY}; each request is logged to stderr.
Usage: python3 key_server.py PORT KEY"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class KeyHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        body = json.dumps({"key": sys.argv[2]}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), KeyHandler).serve_forever()
