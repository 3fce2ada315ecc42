#!/usr/bin/env python3
"""Stand-in for an OpenAI-style chat server (Ollama / OpenAI / Groq ... at <base>/chat/completions).

Not an AI: POST /v1/chat/completions answers with the user text it was sent, marked
"[stand-in AI] ", in the OpenAI response shape. Listens on localhost only.
Usage: python3 stubs/ai/chat_stub.py [port]   (default 11434 = base URL of "Ollama lokal")
"""
import json, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path.rstrip("/").split("?")[0] != "/v1/chat/completions":
            return self.reply(404, {"error": {"message": "not found: " + self.path}})
        try:
            req = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
            user = "\n".join(m.get("content", "") for m in req.get("messages", []) if m.get("role") == "user")
        except Exception as e:
            return self.reply(400, {"error": {"message": "bad request: %s" % e}})
        self.reply(200, {
            "id": "chatcmpl-stand-in", "object": "chat.completion", "created": int(time.time()),
            "model": req.get("model", ""),
            "choices": [{"index": 0, "finish_reason": "stop",
                         "message": {"role": "assistant", "content": "[stand-in AI] " + user}}],
            "usage": {"prompt_tokens": 0, "completion_tokens": 0, "total_tokens": 0},
        })

    def reply(self, code, obj):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 11434
    print("stand-in AI on http://localhost:%d/v1/chat/completions" % port, flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
