#!/usr/bin/env python3
"""Stand-in for the 青禾 platform's API, for running the program on a machine without it.

Serves GET /v1/models on 127.0.0.1 at the port given as the first argument. A request whose
Bearer key is not one of the keys in platform.json (beside this file) gets 401; otherwise the
model ids of platform.json come back as {"data": [{"id": ...}, ...]}. Other paths get 404.
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "platform.json"), encoding="utf-8") as f:
    DATA = json.load(f)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/v1/models":
            return self.answer(404, {"error": {"message": "not found"}})
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("Bearer ") or auth[len("Bearer "):] not in DATA["keys"]:
            return self.answer(401, {"error": {"message": "invalid api key"}})
        self.answer(200, {"object": "list", "data": [{"id": model, "object": "model"} for model in DATA["models"]]})

    def answer(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
