"""Stand-in for the scheduler host (app\\hosted.py), which is another program: only what the
launcher calls, on Python's standard library. Its program folder is the parent of its own."""
import fcntl
import json
import logging
import os
import secrets
import sys
import threading
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
DATA = os.path.join(ROOT, "data")
RUNNING = os.path.join(DATA, "running.json")
tickets = set()


class Handler(BaseHTTPRequestHandler):
    def log_message(self, format, *args):
        logging.info(format, *args)

    def reply(self, code, body, kind="application/json"):
        body = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        if self.headers.get("X-Meridian-Key") != self.server.key:
            self.reply(403, '{"error": "wrong key"}')
        elif self.path == "/api/session/ticket":
            ticket = secrets.token_urlsafe(16)
            tickets.add(ticket)
            self.reply(200, json.dumps({"ticket": ticket}))
        elif self.path == "/api/host/quit":
            self.reply(200, '{"quitting": true}')
            threading.Thread(target=self.server.shutdown).start()
        else:
            self.reply(404, '{"error": "not found"}')

    def do_GET(self):
        url = urlparse(self.path)
        query = parse_qs(url.query)
        ticket = query.get("t", [""])[0]
        if url.path != "/open" or ticket not in tickets:
            return self.reply(403, "Forbidden", "text/plain")
        tickets.discard(ticket)
        view = "Help" if query.get("view") == ["help"] else "Home"
        self.reply(200, "<!DOCTYPE html><title>Meridian Scheduler</title><h1>%s</h1>" % view, "text/html")


def main():
    lock = open(os.path.join(DATA, "host.lock"), "w")
    try:
        fcntl.flock(lock, fcntl.LOCK_EX | fcntl.LOCK_NB)
    except OSError:
        logging.info("a host from this folder already runs")
        return 10
    key_file = os.path.join(DATA, "access.key")
    if not os.path.exists(key_file):
        with open(key_file, "w") as f:
            f.write(secrets.token_urlsafe(32))
    server = HTTPServer(("127.0.0.1", 0), Handler)
    with open(key_file) as f:
        server.key = f.read().strip()
    with open(RUNNING + ".tmp", "w") as f:
        json.dump({"port": server.server_address[1]}, f)
    os.replace(RUNNING + ".tmp", RUNNING)
    logging.info("started on port %d", server.server_address[1])
    server.serve_forever()
    os.remove(RUNNING)
    logging.info("stopped")
    return 0


if __name__ == "__main__":
    os.makedirs(os.path.join(DATA, "logs"), exist_ok=True)
    logging.basicConfig(filename=os.path.join(DATA, "logs", "app.log"), level=logging.INFO,
                        format="%(asctime)s %(message)s")
    try:
        code = main()
    except Exception:
        logging.exception("unexpected error")
        code = 1
    sys.exit(code)
