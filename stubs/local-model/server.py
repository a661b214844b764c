# Stand-in for the bundled translation model, not a translator: a small HTTP server on
# 127.0.0.1:8766 that answers LocalModel with the text marked by its target, e.g. "[en] 你好".
import json
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path == "/health":
            self.reply(200, {"ok": True})
        else:
            self.reply(404, {"ok": False, "error": "not found"})

    def do_POST(self):
        if self.path != "/translate":
            return self.reply(404, {"ok": False, "error": "not found"})
        try:
            length = int(self.headers.get("Content-Length") or 0)
            body = json.loads(self.rfile.read(length).decode("utf-8"))
            text, target = str(body.get("text") or ""), str(body.get("target") or "")
        except (ValueError, AttributeError):
            return self.reply(400, {"ok": False, "error": "bad body"})
        if not text.strip() or not target:
            return self.reply(200, {"ok": False, "error": "empty text"})
        self.reply(200, {"ok": True, "translation": "[%s] %s" % (target, text)})

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", 8766), Handler).serve_forever()
