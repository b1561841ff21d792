#!/usr/bin/env python3
"""Stand-in for the Ollama HTTP API (a local model runtime). It is NOT a model runtime.

It listens on 127.0.0.1 and keeps an in-memory list of "pulled" models:

    python3 stubs/ollama/ollama_stub.py 11434 [--model llama3.2:3b ...]

Point Belrorex at it with the setting  Ollama__BaseUrl=http://127.0.0.1:11434  (Ollama:BaseUrl).

Endpoints (standard library only):
    GET  /api/version   -> {"version": "0.0.0-stub"}
    GET  /api/tags      -> {"models": [{"name", "model", "size", "digest"}...]} of the pulled models
    POST /api/pull      {"name": tag, "stream": true} -> JSON lines: "pulling manifest", download
                        progress of one layer ("total"/"completed"), "verifying sha256 digest",
                        "writing manifest", "success"; the tag is then listed by /api/tags.
                        A name without a tag part (no ':') answers {"error": "pull model manifest: file does not exist"}.
    POST /api/generate  {"model", "prompt"} -> {"model", "response", "done": true}; an empty prompt only
                        "loads" the model; a model that was not pulled gives 404 {"error": "model '...' not found"}.
"""
import argparse
import hashlib
import json
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PULLED = {}


def size_of(tag):
    return 1_000_000 + int(hashlib.sha256(tag.encode()).hexdigest()[:6], 16)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("ollama-stub: " + (fmt % args) + "\n")

    def send_json(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            return json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            return {}

    def do_GET(self):
        path = self.path.rstrip("/")
        if path == "/api/version":
            self.send_json(200, {"version": "0.0.0-stub"})
        elif path == "/api/tags":
            self.send_json(200, {"models": [
                {"name": tag, "model": tag, "size": size, "digest": hashlib.sha256(tag.encode()).hexdigest()}
                for tag, size in sorted(PULLED.items())]})
        else:
            self.send_json(404, {"error": f"no route {self.path}"})

    def do_POST(self):
        path = self.path.rstrip("/")
        request = self.body()
        if path == "/api/pull":
            self.pull(request.get("name") or request.get("model") or "")
        elif path == "/api/generate":
            model = request.get("model") or ""
            if model not in PULLED:
                self.send_json(404, {"error": f"model '{model}' not found"})
                return
            prompt = request.get("prompt") or ""
            answer = f"{len(prompt.split())} words received." if prompt else ""
            self.send_json(200, {"model": model, "created_at": time.strftime("%Y-%m-%dT%H:%M:%SZ"),
                                 "response": answer, "done": True})
        else:
            self.send_json(404, {"error": f"no route {self.path}"})

    def pull(self, tag):
        if ":" not in tag:
            self.send_json(404, {"error": "pull model manifest: file does not exist"})
            return
        self.send_response(200)
        self.send_header("Content-Type", "application/x-ndjson")
        self.send_header("Connection", "close")
        self.end_headers()

        def line(obj):
            self.wfile.write((json.dumps(obj) + "\n").encode())
            self.wfile.flush()

        total = size_of(tag)
        digest = "sha256:" + hashlib.sha256(tag.encode()).hexdigest()
        line({"status": "pulling manifest"})
        for part in range(1, 5):
            line({"status": f"pulling {digest[7:19]}", "digest": digest, "total": total, "completed": total * part // 4})
        line({"status": "verifying sha256 digest"})
        line({"status": "writing manifest"})
        PULLED[tag] = total
        line({"status": "success"})
        self.close_connection = True


def main():
    parser = argparse.ArgumentParser(description="Ollama HTTP API stand-in (not a model runtime).")
    parser.add_argument("port", type=int)
    parser.add_argument("--model", action="append", default=[], help="a tag listed as already pulled")
    args = parser.parse_args()
    for tag in args.model:
        PULLED[tag] = size_of(tag)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    sys.stderr.write(f"ollama-stub listening on http://127.0.0.1:{args.port}\n")
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
