"""Stand-in for the ATLAS pilot backend (app/radio_premium_companion.py), for runs and tests off Windows.

Started as `python.exe -I -B app/radio_premium_companion.py --mode solo --radio-root <state> --assets <dir>
--parent <pid>`: serves http://127.0.0.1:<free port>/?key=<token> on loopback, writes
<state>/companion-connection.json (pid, parent, url) and ends when the --parent process ends.
Requests carry the key as ?key= (the browser) or as the cookie atlas_radio_companion_<port> (the Companion).
"""
import argparse, http.server, json, os, secrets, threading, time, urllib.parse

args = argparse.ArgumentParser()
args.add_argument("--mode", default="solo")
args.add_argument("--radio-root", required=True)
args.add_argument("--assets", default="")
args.add_argument("--parent", type=int, default=0)
args = args.parse_args()
KEY = secrets.token_urlsafe(32)
PILOT_PAGE = b"""<!doctype html><meta charset="utf-8"><title>ATLAS Pilot Logbook</title>
<h1>ATLAS Pilot Logbook</h1><p>Your flights and notes, served by the local pilot backend.</p>"""


class Handler(http.server.BaseHTTPRequestHandler):
    def log_message(self, *a): pass

    def authorised(self, query):
        cookie = self.headers.get("Cookie", "")
        name = "atlas_radio_companion_%d=" % self.server.server_port
        return query.get("key", [""])[0] == KEY or any(p.strip() == name + KEY for p in cookie.split(";"))

    def send(self, code, body, kind="application/json"):
        if not isinstance(body, bytes): body = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = urllib.parse.parse_qs(url.query)
        if not self.authorised(query): return self.send(401, {"error": "Missing or wrong key."})
        if url.path == "/": return self.send(200, PILOT_PAGE, "text/html; charset=utf-8")
        self.send(404, {"error": "Not found."})


def watch_parent():
    while True:
        time.sleep(0.5)
        try: os.kill(args.parent, 0)
        except ProcessLookupError: os._exit(0)
        except PermissionError: pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
os.makedirs(args.radio_root, exist_ok=True)
connection = os.path.join(args.radio_root, "companion-connection.json")
with open(connection + ".tmp", "w") as f:
    json.dump({"pid": os.getpid(), "parent": args.parent, "url": "http://127.0.0.1:%d/?key=%s" % (server.server_port, KEY)}, f)
os.replace(connection + ".tmp", connection)
if args.parent: threading.Thread(target=watch_parent, daemon=True).start()
server.serve_forever()
