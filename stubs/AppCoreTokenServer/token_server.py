#!/usr/bin/env python3
# Stand-in for the AppCore sign-in service (an OAuth2 token server) that
# RENRITIA.Library.Auth.AppCore posts a password grant to. POST /token with the form fields
# grant_type=password, username, password answers an access_token for an account listed in
# users.txt (one "user password" line an account; another file as the second argument), and
# HTTP 400 with error and error_description otherwise.
# Usage: python3 token_server.py [port (9010)] [users file]
import json
import os
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 9010
USERS = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "users.txt")


def accounts():
    with open(USERS) as f:
        return dict(line.strip().split(None, 1) for line in f if line.strip() and not line.startswith("#"))


class TokenHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path.split("?")[0].rstrip("/") != "/token":
            return self.answer(404, {"error": "not_found", "error_description": "No such path: " + self.path})
        length = int(self.headers.get("Content-Length") or 0)
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode("utf-8"), keep_blank_values=True).items()}
        if form.get("grant_type") != "password":
            return self.answer(400, {"error": "unsupported_grant_type", "error_description": "Only the password grant is served."})
        if accounts().get(form.get("username")) != form.get("password", ""):
            return self.answer(400, {"error": "invalid_grant", "error_description": "The user name or password is incorrect."})
        self.answer(200, {"access_token": secrets.token_urlsafe(32), "token_type": "bearer", "expires_in": 3600,
                          "userName": form["username"]})

    def answer(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json;charset=UTF-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), TokenHandler).serve_forever()
