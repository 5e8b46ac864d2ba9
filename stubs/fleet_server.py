#!/usr/bin/env python3
"""Stand-in for the fleet server (the REST service the base station and the flight-data
libraries talk to), which cannot be had here. A small HTTP server on 127.0.0.1 that keeps
accounts, units, vehicles and templates as JSON files in a data folder, checks HTTP basic
logins against them, answers from what it holds and stores uploaded logs (raw_logs/) and
quality issues (quality_issues.json) in that folder. An account with "all_units" (the
processing account) sees every account's units and vehicles.

    python3 stubs/fleet_server.py PORT [DATA_FOLDER]      (default folder: stubs/fleet-data)
"""
import base64, gzip, json, os, re, sys, threading, time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

DATA = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "fleet-data")
LOCK = threading.Lock()


def load(name, default=None):
    path = os.path.join(DATA, name)
    if not os.path.exists(path):
        return default
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def save(name, value):
    with open(os.path.join(DATA, name), "w", encoding="utf-8") as f:
        json.dump(value, f, indent=1)


def ms(text):
    return int(datetime.strptime(text, "%Y%m%d%H%M%S").replace(tzinfo=timezone.utc).timestamp() * 1000)


def span(data, default):
    """UTC ms of the first and last GPS (type 3) or RTC (type 4) record of a raw log: 32-byte records
    whose seconds ObdeNoParser reads big-endian at byte 18 (GPS) or 8 (RTC's new time)."""
    if data[:2] == b"\x1f\x8b":
        data = gzip.decompress(data)
    times = [(int.from_bytes(data[i + at:i + at + 4], "big") & 0x7FFFFFFF) * 1000
             for i in range(0, len(data) - 31, 32) for kind, at in ((3, 18), (4, 8)) if data[i + 1] == kind]
    return (min(times), max(times)) if times else (default, default)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, code, body=None, headers=None):
        data = b"" if body is None else (body if isinstance(body, bytes) else json.dumps(body).encode())
        self.send_response(code)
        for key, value in (headers or {}).items():
            self.send_header(key, value)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def account(self):
        auth = self.headers.get("Authorization", "")
        if auth.startswith("Basic "):
            user, _, password = base64.b64decode(auth[6:]).decode("utf-8").partition(":")
            account = load("accounts.json", {}).get(user)
            if account and account["password"] == password:
                return user, account
        return None, None

    def sees(self, user, record):
        return record["account"] == user or load("accounts.json", {})[user].get("all_units", False)

    def unit(self, user, esn):
        return next((u for u in load("units.json", []) if u["esn"] == esn and self.sees(user, u)), None)

    def vehicle(self, user, vehicle_id):
        return next((v for v in load("vehicles.json", []) if v["id"] == vehicle_id and self.sees(user, v)), None)

    def unit_json(self, user, unit):
        entity = {k: v for k, v in unit.items() if k not in ("account", "vehicle_id")}
        entity["current_vehicle"] = self.vehicle(user, unit.get("vehicle_id"))
        return entity

    def template(self, vehicle):
        with open(os.path.join(DATA, "templates", vehicle["template"] + ".json"), encoding="utf-8") as f:
            return f.read()

    def processing_info(self, user, units, vehicle, start, end):
        esns = [u["esn"] for u in units]
        logs = [l for l in load("raw_logs.json", []) if l["esn_text"] in esns
                and l["start_utc"] <= end and l["end_utc"] >= start]
        return {"template_string": self.template(vehicle) if vehicle else None,
                "vehicle": {"name": vehicle["name"]} if vehicle else None,
                "device": {"esn": units[0]["esn"]} if len(units) == 1 else None,
                "raw_log_files": [{k: v for k, v in l.items() if k != "esn_text"} for l in logs],
                "third_party_fdm_files": []}

    def handle_call(self, method):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        user, account = self.account()
        if user is None:
            return self.reply(401, {"error": "login required"}, {"WWW-Authenticate": 'Basic realm="fleet"'})
        parts = [unquote(p) for p in self.path.strip("/").split("/")]
        if method == "GET" and parts == ["login_check"]:
            return self.reply(200, {k: v for k, v in account.items() if k != "password"})
        if method == "GET" and parts == ["bss_info"]:
            return self.reply(200, load("bss.json", {}))
        if method == "GET" and parts == ["obdeno"]:
            return self.reply(200, [self.unit_json(user, u) for u in load("units.json", []) if self.sees(user, u)])
        if len(parts) == 4 and parts[0] == "vehicle" and parts[2] == "processing_info":
            vehicle = self.vehicle(user, int(parts[1]))
            if vehicle is None:
                return self.reply(404, {"error": "no such vehicle"})
            units = [u for u in load("units.json", []) if self.sees(user, u) and u.get("vehicle_id") == vehicle["id"]]
            start, end = map(ms, parts[3].split("-"))
            return self.reply(200, self.processing_info(user, units, vehicle, start, end))
        unit = self.unit(user, parts[1]) if len(parts) > 1 and parts[0] == "obdeno" else None
        if unit is None:
            return self.reply(404, {"error": "no such unit"})
        vehicle = self.vehicle(user, unit.get("vehicle_id"))
        if method == "GET" and parts[2:3] == ["template"] and vehicle:
            return self.reply(200, self.template(vehicle).encode(), {"ObdeNo-Vehicle-Name": vehicle["name"]})
        if method == "GET" and len(parts) == 4 and parts[2] == "processing_info":
            start, end = map(ms, parts[3].split("-"))
            return self.reply(200, self.processing_info(user, [unit], vehicle, start, end))
        if method == "POST" and len(parts) == 4 and parts[2] == "raw_log_file":
            folder = os.path.join(DATA, "raw_logs", unit["esn"])
            os.makedirs(folder, exist_ok=True)
            name = os.path.basename(parts[3])
            with open(os.path.join(folder, name), "wb") as f:
                f.write(body)
            now = int(time.time() * 1000)
            start, end = span(body, now)
            with LOCK:
                logs = [l for l in load("raw_logs.json", []) if l["relative_path"] != unit["esn"] + "/" + name]
                record = {"id": max([l["id"] for l in logs], default=0) + 1, "filename": name,
                          "relative_path": unit["esn"] + "/" + name, "uploaded_utc": now,
                          "uploaded_source": self.headers.get("ObdeNo-Base-Station") or "",
                          "uploaded_user_id": list(load("accounts.json")).index(user) + 1,
                          "esn": int(unit["esn"]) if unit["esn"].isdigit() else 0, "esn_text": unit["esn"],
                          "device_id": unit["id"], "start_utc": start, "end_utc": end, "firmware_id": 0,
                          "config_id": 0, "config_revision": 0}
                save("raw_logs.json", logs + [record])
            return self.reply(200, record)
        if method == "POST" and parts[2:] == ["quality_issue"]:
            issue = json.loads(body)
            with LOCK:
                issues = load("quality_issues.json", [])
                issue["id"] = len(issues) + 1
                save("quality_issues.json", issues + [issue])
            return self.reply(200, issue)
        return self.reply(404, {"error": "unknown call"})

    def do_GET(self):
        self.handle_call("GET")

    def do_POST(self):
        self.handle_call("POST")


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
