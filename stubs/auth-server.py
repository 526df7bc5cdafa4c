#!/usr/bin/env python3
"""Stand-in for the authorization server, for runs and tests on a machine without the real one.

Serves HTTPS on 127.0.0.1, requires a client certificate from the given CA (mutual TLS) and
answers the two calls that the program makes: the PKCE authorize post, which starts a session,
and the decision post to its replyTo, which checks the one account and answers 303 with a code.
"""
import argparse
import json
import re
import secrets
import ssl
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs

AUTHORIZE_PATH = "/WS_AUTH/services/authorize"
DECISION_PATH = "/WS_AUTH/services/decision"
COOKIE = "AUTH_SESSION"
CHALLENGE = re.compile(r"[A-Za-z0-9_-]{43}")

args = None
sessions = {}  # session id -> {"token", "redirect_uri", "challenge"}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length", 0))
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode()).items()}
        if self.path == AUTHORIZE_PATH:
            self.authorize(form)
        elif self.path == DECISION_PATH:
            self.decide(form)
        else:
            self.answer(404, "not found")

    def authorize(self, form):
        if (not all(form.get(k) for k in ("client_id", "scope", "redirect_uri"))
                or form.get("response_type") != "code"
                or form.get("code_challenge_method") != "S256"
                or not CHALLENGE.fullmatch(form.get("code_challenge", ""))):
            return self.answer(400, "invalid authorization request")
        session_id = secrets.token_urlsafe(24)
        token = secrets.token_urlsafe(24)
        sessions[session_id] = {"token": token, "redirect_uri": form["redirect_uri"],
                                "challenge": form["code_challenge"]}
        reply_to = f"https://{self.headers['Host']}{DECISION_PATH}"
        body = json.dumps({"replyTo": reply_to, "authenticityToken": token})
        self.answer(200, body, "application/json",
                    {"Set-Cookie": f"{COOKIE}={session_id}; Path=/; Secure; HttpOnly"})

    def decide(self, form):
        # The same cookie may stand twice: once set by hand, once from the client's cookie store.
        pairs = (p.strip().partition("=") for p in self.headers.get("Cookie", "").split(";"))
        session_id = next((v for n, _, v in pairs if n == COOKIE and v in sessions), None)
        session = sessions.get(session_id)
        if session is None or form.get("session_authenticity_token") != session["token"]:
            return self.answer(403, "unknown session or authenticity token")
        if form.get("oauthDecision") != "allow":
            return self.answer(400, "decision is not allow")
        if form.get("username") != args.username or form.get("password") != args.password:
            return self.answer(401, "wrong username or password")
        del sessions[session_id]
        code = secrets.token_urlsafe(24)
        print(f"issued code {code} for code_challenge {session['challenge']}", flush=True)
        self.answer(303, "", "text/plain", {"Location": f"{session['redirect_uri']}?code={code}"})

    def answer(self, status, body, content_type="text/plain", headers=None):
        data = body.encode()
        self.send_response(status)
        for name, value in {"Content-Type": content_type, **(headers or {})}.items():
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8462)
    for name in ("cert", "key", "ca", "username", "password"):
        parser.add_argument("--" + name, required=True)
    args = parser.parse_args()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    context.load_verify_locations(args.ca)
    context.verify_mode = ssl.CERT_REQUIRED
    server = HTTPServer(("127.0.0.1", args.port), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"listening on https://127.0.0.1:{args.port}", flush=True)
    server.serve_forever()
