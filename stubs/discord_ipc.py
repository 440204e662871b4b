#!/usr/bin/env python3
# Stand-in for the Discord desktop client's local RPC socket, not Discord: listens on
# $XDG_RUNTIME_DIR/discord-ipc-0 (frames: little-endian int32 opcode, int32 length, JSON), answers
# the handshake with a READY dispatch and each SET_ACTIVITY with the activity it got, and prints
# each activity as one JSON line. The first line printed is the socket's path.
# Usage: XDG_RUNTIME_DIR=/some/dir python3 stubs/discord_ipc.py
import json, os, socket, struct, sys, threading

HANDSHAKE, FRAME, CLOSE, PING, PONG = range(5)
path = os.path.join(os.environ.get("XDG_RUNTIME_DIR") or "/tmp", "discord-ipc-0")
lock = threading.Lock()


def read_exact(conn, size):
    data = b""
    while len(data) < size:
        chunk = conn.recv(size - len(data))
        if not chunk:
            raise EOFError
        data += chunk
    return data


def send(conn, opcode, payload):
    data = json.dumps(payload).encode()
    conn.sendall(struct.pack("<ii", opcode, len(data)) + data)


def serve(conn):
    with conn:
        try:
            while True:
                opcode, length = struct.unpack("<ii", read_exact(conn, 8))
                message = json.loads(read_exact(conn, length) or b"null")
                if opcode == HANDSHAKE:
                    send(conn, FRAME, {"cmd": "DISPATCH", "evt": "READY", "data": {
                        "v": 1,
                        "config": {"cdn_host": "cdn.invalid", "api_endpoint": "//api.invalid", "environment": "stub"},
                        "user": {"id": "1", "username": "stub", "discriminator": "0", "avatar": None}}})
                elif opcode == PING:
                    send(conn, PONG, message)
                elif opcode == CLOSE:
                    return
                elif message.get("cmd") == "SET_ACTIVITY":
                    activity = message.get("args", {}).get("activity")
                    with lock:
                        print(json.dumps(activity), flush=True)
                    send(conn, FRAME, {"cmd": "SET_ACTIVITY", "evt": None, "nonce": message.get("nonce"), "data": activity})
        except (EOFError, OSError):
            pass


if os.path.exists(path):
    os.remove(path)
listener = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
listener.bind(path)
listener.listen()
print(path, flush=True)
while True:
    connection, _ = listener.accept()
    threading.Thread(target=serve, args=(connection,), daemon=True).start()
