# Stand-in for the IxriRa panel's API: python3 stubs/api_server.py PORT TOKEN OUT.jsonl
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

port, token, out = int(sys.argv[1]), sys.argv[2], sys.argv[3]


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)))
        except ValueError:
            body = None
        if not isinstance(body, dict):
            code, status = 400, "invalid"
        elif body.get("org_token") != token:
            code, status = 401, "unauthorized"
        else:
            code, status = 200, "ok"
            with open(out, "a", encoding="utf-8") as f:
                f.write(json.dumps(body) + "\n")
        self.send_response(code)
        self.end_headers()
        self.wfile.write(json.dumps({"status": status}).encode())


HTTPServer(("127.0.0.1", port), Handler).serve_forever()
