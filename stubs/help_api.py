#!/usr/bin/env python3
# Stand-in for the remote-support web API that the client talks to; it only lets the client's code run.
# Usage: help_api.py PORT CODE. Each line typed on standard input queues that action key; "end" closes the session.
import json, queue, secrets, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

code, tokens, actions, state = sys.argv[2].upper(), set(), queue.Queue(), {"status": "active"}

class Api(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        print(self.path, json.dumps(body), flush=True)
        if self.path.endswith("/enroll-code"):
            if body.get("support_code") != code:
                return self.answer(404, {"error": "Onbekende of verlopen hulpcode."})
            token = secrets.token_hex(16)
            tokens.add(token)
            return self.answer(200, {"device_token": token})
        token = (self.headers.get("Authorization") or "").removeprefix("Bearer ")
        if token not in tokens:
            return self.answer(401, {"error": "Ongeldige sessiesleutel."})
        if self.path.endswith("/poll"):
            reply = {"session_status": state["status"], "poll_after_seconds": 2}
            if not actions.empty():
                reply["action"] = {"id": secrets.token_hex(4), "action_key": actions.get()}
            return self.answer(200, reply)
        if self.path.endswith("/disconnect"):
            tokens.discard(token)
        self.answer(200, {})

    def log_message(self, *args):
        pass

def read_keys():
    for line in sys.stdin:
        key = line.strip()
        if key == "end":
            state["status"] = "closed"
        elif key:
            actions.put(key)

threading.Thread(target=read_keys, daemon=True).start()
ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Api).serve_forever()
