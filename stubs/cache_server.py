#!/usr/bin/env python3
# Stand-in for the render farm's cache server (not that server): a small working replacement for
# CacheClient's protocol. It listens on 127.0.0.1 at the port given on its command line; every
# request and answer is a frame of a 4-byte big-endian length followed by UTF-8 JSON.
#   {"cmd": "SET", "path": P, "assets": A, "type": T}  keeps A and T under P
#   {"cmd": "GET", "path": P}                          answers what SET kept under P
import json
import socketserver
import struct
import sys
import threading

STORE = {}
LOCK = threading.Lock()


def read_exactly(stream, size):
    data = b""
    while len(data) < size:
        chunk = stream.read(size - len(data))
        if not chunk:
            return None
        data += chunk
    return data


def handle(request):
    path = request.get("path")
    if request.get("cmd") == "SET":
        with LOCK:
            STORE[path] = {"assets": request.get("assets"), "type": request.get("type")}
        return {"status": "ok", "path": path}
    if request.get("cmd") == "GET":
        with LOCK:
            kept = STORE.get(path)
        if kept is None:
            return {"status": "not_found", "path": path}
        return {"status": "ok", "path": path, "assets": kept["assets"], "type": kept["type"]}
    return {"status": "error", "message": "unknown cmd %r" % request.get("cmd")}


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        while True:
            header = read_exactly(self.rfile, 4)
            if header is None:
                return
            body = read_exactly(self.rfile, struct.unpack(">i", header)[0])
            if body is None:
                return
            try:
                reply = handle(json.loads(body.decode("utf-8")))
            except ValueError as e:
                reply = {"status": "error", "message": str(e)}
            data = json.dumps(reply).encode("utf-8")
            self.wfile.write(struct.pack(">i", len(data)) + data)
            self.wfile.flush()


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    server = Server(("127.0.0.1", int(sys.argv[1])), Handler)
    print("cache server listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()
