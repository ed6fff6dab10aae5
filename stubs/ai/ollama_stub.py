#!/usr/bin/env python3
"""Stand-in for a local Ollama server (an AI model can't be had here).

Answers Ollama's chat API (POST /api/chat, non-streaming) on loopback. The reply is built from the
events in the request: it cites their ids, takes its severity from their levels and proposes
check_file for file paths named in warning events and quarantine_file for those in critical ones, in the JSON schema
that SecManager's FindingSchema.Parse reads. No model, no canned answers.

    python3 stubs/ai/ollama_stub.py [--port 11434]     (--port 0 picks a free port)

It prints "listening on http://127.0.0.1:<port>" once ready; enter that as "Ollama-Adresse".
"""
import argparse, json, re, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PATH = re.compile(r'(?:[A-Za-z]:\\|/)[^\s"\'<>|*?]+\.\w{1,8}')
SEVERITY = {"Info": 0, "Warning": 1, "Critical": 2}


def finding(events):
    worst = max((SEVERITY.get(e.get("level"), 0) for e in events), default=0)
    cited = ([e for e in events if SEVERITY.get(e.get("level"), 0) > 0] or events)[:10]
    severity = ["info", "medium", "critical" if len(cited) >= 5 else "high"][worst]
    actions = [{"type": "notify", "target": f"{len(cited)} auffällige Ereignisse prüfen", "reason": "Hinweis an den Benutzer"}]
    for e in cited if worst else []:
        for path in PATH.findall(f'{e.get("message", "")} {e.get("detail", "")}'):
            kind = "quarantine_file" if e.get("level") == "Critical" else "check_file"
            if not any(a["target"] == path for a in actions):
                actions.append({"type": kind, "target": path, "reason": f'genannt in Ereignis {e["id"]}'})
    return {
        "title": f'{len(cited)} Ereignis(se) von {cited[0].get("source", "?")}' if cited else "Keine Ereignisse",
        "severity": severity,
        "confidence": round(min(0.95, 0.2 + 0.35 * worst + 0.05 * len(cited)), 2),
        "summary": ("; ".join(str(e["message"]) for e in cited if e.get("message")) or "Ereignisse ohne Meldungstext")[:500],
        "evidenceIds": [e["id"] for e in cited],
        "actions": actions,
    }


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body):
        data = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.reply(200, {"status": "Ollama stand-in is running"})

    def do_POST(self):
        if self.path != "/api/chat":
            return self.reply(404, {"error": "not found"})
        try:
            req = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            user = [m["content"] for m in req["messages"] if m["role"] == "user"][-1]
            events = [e for e in json.loads(user) if isinstance(e, dict) and "id" in e]
        except (ValueError, KeyError, IndexError, TypeError) as ex:
            return self.reply(400, {"error": f"invalid request: {ex}"})
        prompt = " ".join(m.get("content", "") for m in req["messages"])
        content = json.dumps(finding(events), ensure_ascii=False)
        self.reply(200, {"model": req.get("model", ""), "created_at": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime()),
                         "message": {"role": "assistant", "content": content}, "done": True,
                         "prompt_eval_count": len(prompt) // 4, "eval_count": len(content) // 4})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ap = argparse.ArgumentParser(description="Ollama stand-in for SecManager")
    ap.add_argument("--port", type=int, default=11434)
    server = ThreadingHTTPServer(("127.0.0.1", ap.parse_args().port), Handler)
    print(f"listening on http://127.0.0.1:{server.server_address[1]}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        sys.exit(0)
