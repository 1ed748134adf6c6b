# Stand-in for the IxriRa panel's API: python3 stubs/api_server.py PORT TOKEN OUT.jsonl
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

port, token, out = int(sys.argv[1]), sys.argv[2], sys.argv[3]


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            body = json.loads(raw.decode("utf-8"))
        except ValueError:
            body = None
        if not isinstance(body, dict):
            return self.answer(400, "invalid")
        if body.get("org_token") != token:
            return self.answer(401, "unauthorized")
        with open(out, "a", encoding="utf-8") as f:
            f.write(json.dumps(body) + "\n")
        self.answer(200, "ok")

    def answer(self, code, status):
        self.send_response(code)
        self.end_headers()
        self.wfile.write(json.dumps({"status": status}).encode())


HTTPServer(("127.0.0.1", port), Handler).serve_forever()
