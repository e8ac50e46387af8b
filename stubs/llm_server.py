"""Stand-in for an OpenAI-compatible chat-completions server, so CyvaZa can be run and tested
without an LLM: every answer is derived from the request alone.
  * last message is a tool result (role "tool", or an XML-mode "[Tool Results]" user message)
    -> "Tool result: ..." quoting the result(s)
  * last user message has lines `call <Tool> <json object>` -> those tool calls
    (OpenAI tool_calls when the request lists `tools`, else CyvaZa's <tool_call> XML text)
  * otherwise -> "You said: <text>" (plus "(N image(s) received)" for image parts)

Usage: python3 stubs/llm_server.py --port 8000   (env LLM_STUB_DELAY=seconds per stream chunk)
"""
import argparse
import itertools
import json
import os
import re
import sys
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MODELS = ["stub-model", "stub-vision-model", "stub-small-model"]
CONTEXT = 32768
DELAY = float(os.environ.get("LLM_STUB_DELAY", "0") or 0)
CALL_IDS = itertools.count(1)
CALL_LINE = re.compile(r"^[ \t]*call[ \t]+([A-Za-z_][\w.-]*)[ \t]+(?=\{)", re.M)
# XML-mode results, as written by AgentLoop.AppendToolResultXml (CyvaZa.Core/src/Agent/AgentLoop.cs).
XML_RESULT = re.compile(r"<tool_result>\s*<call_id>(.*?)</call_id>\s*<tool>(.*?)</tool>\s*"
                        r"(<status>error</status>\s*)?<output>", re.S)


def text_of(content):
    """Returns (text, image_count) for a string or a list of content parts."""
    if isinstance(content, str):
        return content, 0
    texts, images = [], 0
    for part in content or []:
        if isinstance(part, dict):
            if part.get("type") in ("image_url", "input_image", "image"):
                images += 1
            elif isinstance(part.get("text"), str):
                texts.append(part["text"])
    return "\n".join(texts), images


def xml_results(text):
    """Parses an XML-mode '[Tool Results]' message into (tool, status, output) triples."""
    matches = list(XML_RESULT.finditer(text))
    out = []
    for i, m in enumerate(matches):
        end = matches[i + 1].start() if i + 1 < len(matches) else len(text)
        body = text[m.end():end]
        close = body.rfind("</output>")  # output is raw, so the last close tag ends it
        out.append((m.group(2), "error" if m.group(3) else "ok", body[:close] if close >= 0 else body))
    return out


def parse_calls(text):
    calls = []
    for m in CALL_LINE.finditer(text):
        try:
            args, _ = json.JSONDecoder().raw_decode(text, m.end())
        except ValueError:
            continue
        if isinstance(args, dict):
            calls.append((m.group(1), args))
    return calls


def xml_call(name, args):
    """CyvaZa's XML tool-call form (SystemPromptBuilder.cs format example, ToolCallXmlParser.cs)."""
    lines = ["<tool_call>", f"<tool>{name}</tool>"]
    for key, value in args.items():
        raw = value if isinstance(value, str) else json.dumps(value, ensure_ascii=False)
        lines.append(f"<{key}>{raw}</{key}>")
    return "\n".join(lines + ["</tool_call>"])


def decide(req):
    """Returns (text, tool_calls) where tool_calls is a list of (name, args) for function calling."""
    messages = req.get("messages") or []
    trailing_tools = []
    for msg in reversed(messages):
        if msg.get("role") != "tool":
            break
        trailing_tools.insert(0, text_of(msg.get("content"))[0])
    if trailing_tools:
        return "Tool result: " + "\n---\n".join(t[:2000] for t in trailing_tools), []
    last = messages[-1] if messages else {}
    if last.get("role") == "user":
        text, _ = text_of(last.get("content"))
        results = xml_results(text)
        if results:
            # Defuse quoted tool-call tags so quoting a file that contains them can't loop the agent.
            quoted = "\n---\n".join(f"[{tool} {status}] {output.strip()[:2000]}" for tool, status, output in results)
            return "Tool result: " + re.sub(r"<(/?tool_call)>", r"&lt;\1&gt;", quoted), []
    user = next((m for m in reversed(messages) if m.get("role") == "user"), {})
    text, images = text_of(user.get("content"))
    calls = parse_calls(text)
    if calls:
        if req.get("tools"):
            return "", calls
        return "\n".join(xml_call(n, a) for n, a in calls), []
    note = f" ({images} image{'s' if images != 1 else ''} received)" if images else ""
    return f"You said: {text}{note}", []


def chunks(text, size=3):
    words = re.findall(r"\S+\s*|\s+", text)
    return ["".join(words[i:i + size]) for i in range(0, len(words), size)] or [""]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("[llm-stub] %s\n" % (fmt % args))

    def send_json(self, obj, status=200):
        body = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path.split("?")[0].rstrip("/") in ("/v1/models", "/models"):
            self.send_json({"data": [
                {"id": mid, "context_length": CONTEXT, "max_output_tokens": 4096}
                for mid in MODELS]})
        else:
            self.send_json({"error": {"message": f"not found: {self.path}"}}, 404)

    def do_POST(self):
        if self.path.split("?")[0].rstrip("/") not in ("/v1/chat/completions", "/chat/completions"):
            return self.send_json({"error": {"message": f"not found: {self.path}"}}, 404)
        try:
            raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
            req = json.loads(raw or b"{}")
        except ValueError as e:
            return self.send_json({"error": {"message": f"bad JSON: {e}"}}, 400)
        text, calls = decide(req)
        tool_calls = [{"id": f"call_{next(CALL_IDS)}", "type": "function",
                       "function": {"name": n, "arguments": json.dumps(a)}} for n, a in calls]
        finish = "tool_calls" if tool_calls else "stop"
        prompt = max(1, len(raw) // 4)
        completion = max(1, (len(text) + sum(len(c["function"]["arguments"]) for c in tool_calls)) // 4)
        usage = {"prompt_tokens": prompt, "completion_tokens": completion, "total_tokens": prompt + completion}
        model = req.get("model") or MODELS[0]
        stream = bool(req.get("stream"))
        sys.stderr.write(f"[llm-stub] model={model} messages={len(req.get('messages') or [])} "
                         f"tools={len(req.get('tools') or [])} stream={stream} -> "
                         f"{finish} {[c['function']['name'] for c in tool_calls] or repr(text[:60])}\n")
        base = {"id": f"chatcmpl-{uuid.uuid4().hex[:12]}", "created": int(time.time()), "model": model}
        if not stream:
            message = {"role": "assistant", "content": text if not tool_calls else None}
            if tool_calls:
                message["tool_calls"] = tool_calls
            return self.send_json({**base, "object": "chat.completion", "usage": usage,
                                   "choices": [{"index": 0, "message": message, "finish_reason": finish}]})
        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream")
        self.send_header("Cache-Control", "no-cache")
        self.send_header("Connection", "close")
        self.end_headers()
        self.close_connection = True

        def send(delta, finish_reason=None, **extra):
            obj = {**base, "object": "chat.completion.chunk",
                   "choices": [{"index": 0, "delta": delta, "finish_reason": finish_reason}], **extra}
            self.wfile.write(b"data: " + json.dumps(obj).encode() + b"\n\n")
            self.wfile.flush()
            if DELAY:
                time.sleep(DELAY)

        try:
            send({"role": "assistant", "content": ""})
            if tool_calls:
                for i, c in enumerate(tool_calls):
                    args = c["function"]["arguments"]
                    send({"tool_calls": [{"index": i, "id": c["id"], "type": "function",
                                          "function": {"name": c["function"]["name"], "arguments": ""}}]})
                    for j in range(0, len(args), 16):
                        send({"tool_calls": [{"index": i, "function": {"arguments": args[j:j + 16]}}]})
            else:
                for piece in chunks(text):
                    send({"content": piece})
            send({}, finish)
            if (req.get("stream_options") or {}).get("include_usage"):
                obj = {**base, "object": "chat.completion.chunk", "choices": [], "usage": usage}
                self.wfile.write(b"data: " + json.dumps(obj).encode() + b"\n\n")
            self.wfile.write(b"data: [DONE]\n\n")
            self.wfile.flush()
        except (BrokenPipeError, ConnectionResetError):
            sys.stderr.write("[llm-stub] client went away mid-stream (cancelled?)\n")


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--port", type=int, default=8000)
    port = ap.parse_args().port
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    sys.stderr.write(f"[llm-stub] listening on http://127.0.0.1:{port}/v1 (delay {DELAY}s/chunk)\n")
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
