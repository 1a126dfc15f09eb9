"""Local server of ArsaBul Atlas's browser mode: serves UI/ on 127.0.0.1 and answers the page's
messages on POST /api as the window does. Usage: server.py PORT [--parent]"""
import functools
import json
import os
import sys
import threading
import urllib.parse
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

# -I leaves this folder off sys.path.
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import network

HOSTS = {"cbsapi.tkgm.gov.tr", "services.arcgisonline.com", "eplan.csb.gov.tr", "webgis.kadikoy.bel.tr",
         "ekent.altinordu.bel.tr", "keos.besiktas.bel.tr", "webgis.izmit.bel.tr", "www.turkiye.gov.tr"}


# On Windows the reuse option would let a second server take a port that another one holds.
ThreadingHTTPServer.allow_reuse_address = os.name != "nt"


def fetched(request):
    reply = network.fetch(request)
    if reply["status"] != 200:
        return {"ok": False, "message": reply.get("error", ""), "status": reply["status"]}
    return {"ok": True, "value": {"status": 200, "data": reply["body"]}}


def legacy():
    if os.name == "nt":
        folder = os.environ.get("LOCALAPPDATA", "")
    else:
        folder = os.environ.get("XDG_DATA_HOME") or os.path.join(os.path.expanduser("~"), ".local", "share")
    path = os.path.join(folder, "ArsaBul", "workspace.json")
    if os.path.isfile(path) and os.path.getsize(path) <= 4000000:
        with open(path, encoding="utf-8-sig") as f:
            return json.load(f)
    return None


def handle(message):
    action, args = message.get("action"), message.get("args") or {}
    if action == "http":
        url = urllib.parse.urlsplit(args["url"])
        if url.scheme != "https" or (url.hostname not in HOSTS and not url.hostname.endswith(".bel.tr")):
            raise Exception("Desteklenmeyen veri kaynağı.")
        return fetched({"url": args["url"], "method": args.get("method") or "GET", "body": args.get("body")})
    if action == "municipal":
        return fetched({"mode": "municipal", "baseUrl": args["baseUrl"], "parcel": args["parcel"]})
    if action == "legacy":
        return {"ok": True, "value": legacy()}
    raise Exception("Bilinmeyen işlem.")


class Handler(SimpleHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/api":
            self.send_error(404)
            return
        try:
            reply = handle(json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0)))))
        except Exception as e:
            reply = {"ok": False, "message": str(e), "status": 0}
        body = json.dumps(reply).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


def main():
    port = int(sys.argv[1])
    ui = os.path.join(os.path.dirname(os.path.dirname(os.path.abspath(__file__))), "UI")
    try:
        server = ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=ui))
    except OSError:
        sys.exit(1)
    print("http://127.0.0.1:%d/index.html" % port, flush=True)
    # No one reads these pipes after the URL, so nothing more may be written to them.
    sys.stdout = sys.stderr = open(os.devnull, "w")
    if "--parent" in sys.argv:
        def watch():
            sys.stdin.buffer.read()
            os._exit(0)
        threading.Thread(target=watch, daemon=True).start()
    server.serve_forever()


if __name__ == "__main__":
    main()
