#!/usr/bin/env python3
# Stand-in for the station's server at http://api: serves the five routes trk calls from station.json,
# keeps its state in memory and prints each request with its answer.
# trk reaches it through the proxy variable: http_proxy=http://127.0.0.1:<port>.
# Usage: python3 stubs/api.py <port> stubs/station.json
import json, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qsl

WAITING, TAKEN, CLOSED = 1, 2, 3
station = json.load(open(sys.argv[2], encoding="utf-8"))
addresses = {str(a["id"]) for t in station["trk"] for a in t["addresses"]}
orders = station["transactions"]
for o in orders:
    o["status"] = WAITING
nozzles = {}
lock = threading.Lock()


def record(q):
    # Records the volume on the taken order that the request names, and returns that order.
    for o in orders:
        if str(o["id"]) == q.get("id") and str(o["id_trk_address"]) == q.get("id_trk_address") and o["status"] == TAKEN:
            o["volume"] = float(q["volume"].replace(",", "."))
            return o


def answer(route, q):
    if route == "/trk":
        return {"status": 200, "data": station["trk"]}
    if route == "/trk-address/update-status" and q.get("id") in addresses and q.get("nozle") in ("up", "down"):
        nozzles[q["id"]] = q["nozle"]
        return {"status": 200}
    if route == "/transaction/get-status":
        for o in orders:
            if str(o["id_trk_address"]) == q.get("id_trk_address") and o["status"] == WAITING:
                o["status"] = TAKEN
                return {"status": 200, "data": o}
    if route == "/transaction/set-fuel-volume" and record(q):
        return {"status": 200}
    if route == "/transaction/end-transaction":
        o = record(q)
        if o:
            o["status"] = CLOSED
            return {"status": 200, "data": o}
    return {"status": 404}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        with lock:
            try:
                body = json.dumps(answer(url.path, dict(parse_qsl(url.query))))
            except ValueError:
                body = json.dumps({"status": 400})
            print(self.path, "->", body, flush=True)
        data = body.encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
print("api: http://127.0.0.1:%s" % sys.argv[1], flush=True)
server.serve_forever()
