#!/usr/bin/env python3
# Stand-in for the Roblox web API, not the real service: an HTTP server on 127.0.0.1 that answers
# the four lookups RobloxApi makes (user, games, game icons, avatar headshot) from roblox_api.json.
# Usage: python3 stubs/roblox_api.py [port]   (0 or none picks a free port; the first line printed
# is the address to put in GARNONOR_ROBLOX_API).
import json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "roblox_api.json")) as f:
    DATA = json.load(f)


def ids(query, key):
    return [i for part in query.get(key, []) for i in part.split(",") if i]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        users, games = DATA["users"], DATA["games"]
        if url.path == "/v1/games":
            body = {"data": [{"id": int(i), "name": games[i]["name"]} for i in ids(query, "universeIds") if i in games]}
        elif url.path == "/v1/games/icons":
            body = {"data": [{"targetId": int(i), "state": "Completed", "imageUrl": games[i]["icon"]}
                             for i in ids(query, "universeIds") if i in games]}
        elif url.path == "/v1/users/avatar-headshot":
            body = {"data": [{"targetId": int(i), "state": "Completed", "imageUrl": users[i]["headshot"]}
                             for i in ids(query, "userIds") if i in users]}
        elif url.path.startswith("/v1/users/") and url.path[10:] in users:
            user = users[url.path[10:]]
            body = {"id": int(url.path[10:]), "name": user["name"], "displayName": user["displayName"]}
        else:
            return self.answer(404, {"errors": [{"code": 3, "message": "The user id is invalid."}]})
        self.answer(200, body)

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
print(f"http://127.0.0.1:{server.server_port}", flush=True)
server.serve_forever()
