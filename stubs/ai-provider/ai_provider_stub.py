#!/usr/bin/env python3
"""Stand-in for an outside AI provider (an OpenAI-compatible chat-completions server).

This is NOT a language model. It lets Belrorex's AI jobs run on this machine without a real
provider: it listens on 127.0.0.1 and answers deterministically from the prompt it is sent.

    python3 stubs/ai-provider/ai_provider_stub.py 8089 [--api-key KEY] [--delay SECONDS]

Point Belrorex at it with the settings
    AI__Providers__stub__Endpoint=http://127.0.0.1:8089   (AI:Providers:stub:Endpoint)
    AI__Providers__stub__ApiKey=KEY                       (only if --api-key is given)

Endpoints (standard library only):
    GET  /v1/models             -> the one model "belrorex-stub"
    POST /v1/chat/completions   -> a completion; "stream": true gives server-sent events
                                   ("data: {...}" chunks, a usage chunk, then "data: [DONE]")

Answers:
  * With "tools" in the request and the last user message naming one of them, the answer is a
    tool call of that tool (arguments: any JSON object in the message, else {}); once the last
    message is a tool result, the answer is the summary below (the tool has answered).
  * Otherwise the answer is a summary built from the last user message: its first line, its
    length in words and lines, and the HL7 segments / message type it mentions.
Token counts are words of the prompt and of the answer. With --api-key, requests without
"Authorization: Bearer KEY" get 401. With --delay, each chat completion waits that many seconds
before it answers (a slow provider, so a run can be stopped while it waits).
"""
import argparse
import json
import re
import sys
import time
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MODEL = "belrorex-stub"


def words(text):
    return len(re.findall(r"\S+", text or ""))


def message_text(message):
    content = message.get("content")
    if isinstance(content, list):  # content parts
        return "".join(part.get("text", "") for part in content if isinstance(part, dict))
    return content or ""


def last_user_text(messages):
    for message in reversed(messages):
        if message.get("role") == "user":
            return message_text(message)
    return ""


def summarize(text):
    lines = [line for line in re.split(r"[\r\n]+", text) if line.strip()]
    first = lines[0].strip() if lines else ""
    if len(first) > 160:
        first = first[:157] + "..."
    segments = sorted(set(re.findall(r"(?:^|[\r\n])([A-Z][A-Z0-9]{2})\|", text)))
    msg_type = re.search(r"\b([A-Z]{3}\^[A-Z0-9]{3})\b", text)
    parts = [f'Summary of the request: "{first}"', f"({words(text)} words, {len(lines)} lines)."]
    if segments:
        parts.append("HL7 segments mentioned: " + ", ".join(segments) + ".")
    if msg_type:
        parts.append(f"Message type: {msg_type.group(1)}.")
    return " ".join(parts)


def tool_call(tools, text):
    for tool in tools or []:
        name = (tool.get("function") or {}).get("name") or tool.get("name")
        if name and name in text:
            args = {}
            match = re.search(r"\{.*\}", text, re.S)
            if match:
                try:
                    parsed = json.loads(match.group(0))
                    if isinstance(parsed, dict):
                        args = parsed
                except ValueError:
                    pass
            return {"id": f"call_{zlib.crc32((name + text).encode()) % 10**8}", "type": "function",
                    "function": {"name": name, "arguments": json.dumps(args)}}
    return None


class Handler(BaseHTTPRequestHandler):
    api_key = None
    delay = 0.0
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("ai-provider-stub: " + (fmt % args) + "\n")

    def send_json(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorized(self):
        if not self.api_key:
            return True
        if self.headers.get("Authorization") == f"Bearer {self.api_key}":
            return True
        self.send_json(401, {"error": {"message": "invalid API key", "type": "invalid_request_error"}})
        return False

    def do_GET(self):
        if not self.authorized():
            return
        if self.path.rstrip("/") == "/v1/models":
            self.send_json(200, {"object": "list", "data": [{"id": MODEL, "object": "model", "owned_by": "stub"}]})
        else:
            self.send_json(404, {"error": {"message": f"no route {self.path}"}})

    def do_POST(self):
        if not self.authorized():
            return
        if self.path.rstrip("/") != "/v1/chat/completions":
            self.send_json(404, {"error": {"message": f"no route {self.path}"}})
            return
        try:
            length = int(self.headers.get("Content-Length") or 0)
            request = json.loads(self.rfile.read(length) or b"{}")
            messages = request["messages"]
        except (ValueError, KeyError, TypeError):
            self.send_json(400, {"error": {"message": "body must be JSON with a messages array"}})
            return

        time.sleep(self.delay)
        text = last_user_text(messages)
        prompt_tokens = sum(words(message_text(m)) for m in messages)
        call = None if messages and messages[-1].get("role") == "tool" else tool_call(request.get("tools"), text)
        answer = None if call else summarize(text)
        max_tokens = request.get("max_tokens")
        if answer and isinstance(max_tokens, int) and max_tokens > 0:
            answer = " ".join(answer.split(" ")[:max_tokens])
        completion_tokens = words(answer) if answer else 1
        usage = {"prompt_tokens": prompt_tokens, "completion_tokens": completion_tokens,
                 "total_tokens": prompt_tokens + completion_tokens}
        model = request.get("model") or MODEL
        created = int(time.time())

        if not request.get("stream"):
            message = {"role": "assistant", "content": answer}
            if call:
                message["tool_calls"] = [call]
            self.send_json(200, {"id": f"chatcmpl-{created}", "object": "chat.completion", "created": created,
                                 "model": model, "usage": usage,
                                 "choices": [{"index": 0, "message": message,
                                              "finish_reason": "tool_calls" if call else "stop"}]})
            return

        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream")
        self.send_header("Cache-Control", "no-cache")
        self.send_header("Connection", "close")
        self.end_headers()

        def event(payload):
            self.wfile.write(b"data: " + json.dumps(payload).encode() + b"\n\n")
            self.wfile.flush()

        base = {"id": f"chatcmpl-{created}", "object": "chat.completion.chunk", "created": created, "model": model}
        if call:
            event({**base, "choices": [{"index": 0, "delta": {"role": "assistant", "tool_calls": [{"index": 0, **call}]}, "finish_reason": None}]})
        else:
            for i, piece in enumerate(re.findall(r"\S+\s*", answer)):
                delta = {"content": piece}
                if i == 0:
                    delta["role"] = "assistant"
                event({**base, "choices": [{"index": 0, "delta": delta, "finish_reason": None}]})
        event({**base, "choices": [{"index": 0, "delta": {}, "finish_reason": "tool_calls" if call else "stop"}]})
        if (request.get("stream_options") or {}).get("include_usage"):
            event({**base, "choices": [], "usage": usage})
        self.wfile.write(b"data: [DONE]\n\n")
        self.wfile.flush()
        self.close_connection = True


def main():
    parser = argparse.ArgumentParser(description="OpenAI-compatible AI provider stand-in (not a model).")
    parser.add_argument("port", type=int)
    parser.add_argument("--api-key", default=None)
    parser.add_argument("--delay", type=float, default=0.0, help="seconds each chat completion waits before answering")
    args = parser.parse_args()
    Handler.api_key = args.api_key
    Handler.delay = args.delay
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    sys.stderr.write(f"ai-provider-stub listening on http://127.0.0.1:{args.port}\n")
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
