#!/usr/bin/env python3
"""Stand-in for the lap site's API, which is the maker's server and can't be had here.

Usage: lapsite.py PORT [STATE.json]. Serves POST /api/v1/register and POST /api/v1/laps on 127.0.0.1:PORT.
Keys and laps live in memory, and in STATE.json when one is named, so a restart keeps the drivers linked.
"""
import json, os, secrets, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

port = int(sys.argv[1])
path = sys.argv[2] if len(sys.argv) > 2 else None
state = json.load(open(path)) if path and os.path.exists(path) else {"drivers": {}, "laps": {}}


def lap_time(ms):
    return "%d:%06.3f" % (ms // 60000, ms % 60000 / 1000)


class Site(BaseHTTPRequestHandler):
    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        if self.path == "/api/v1/register":
            key = secrets.token_hex(16)
            state["drivers"][key] = {"steam_id": body["steam_id"], "persona": body.get("persona")}
            return self.answer(200, {"key": key})
        if self.path != "/api/v1/laps":
            return self.answer(404, {"ok": False, "error": "no such call"})
        driver = state["drivers"].get(self.headers.get("Authorization", "").replace("Bearer ", "", 1))
        if driver is None:
            return self.answer(401, {"ok": False, "error": "unknown key"})
        kept = state["laps"].setdefault(driver["steam_id"], [])
        pills = []
        for lap in body["laps"]:
            same = [k["lap_ms"] for k in kept if (k["track"], k["layout"], k["car"]) == (lap["track"], lap["layout"], lap["car"])]
            best = min(same) if same else None
            pill = "PB" if best is None or lap["lap_ms"] <= best else "+%.3f" % ((lap["lap_ms"] - best) / 1000)
            kept.append(lap)
            pills.append({"pill": pill})
            print(driver["persona"], "|", lap["track"], "|", lap["car"], "|", lap_time(lap["lap_ms"]), "|", pill, flush=True)
        if path:
            with open(path, "w") as f:
                json.dump(state, f)
        self.answer(200, {"ok": True, "laps": pills})

    def answer(self, status, obj):
        data = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


HTTPServer(("127.0.0.1", port), Site).serve_forever()
