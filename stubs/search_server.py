"""Stand-in for a web search service (SearXNG's JSON API), so WebSearch can be run and tested without one.

GET /search?q=WORDS&format=json searches the text files under --root (recursively, skipping
binary files and .git) for the query's words, case-insensitively, and answers in SearXNG's
shape: {"query": q, "results": [{"title", "url": "file://...", "content": snippet}, ...]},
best first (score = number of word hits), at most 10. Nothing is canned.

Usage: python3 stubs/search_server.py --port 8888 --root DIR
"""
import argparse
import json
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

ROOT = "."
MAX_BYTES = 2_000_000


def read_text(path):
    try:
        with open(path, "rb") as f:
            data = f.read(MAX_BYTES)
    except OSError:
        return None
    if b"\0" in data[:8192]:
        return None
    try:
        return data.decode("utf-8")
    except UnicodeDecodeError:
        return None


def search(query, limit=10):
    words = re.findall(r"\w+", query.lower())
    if not words:
        return []
    hits = []
    for dirpath, dirnames, filenames in os.walk(ROOT):
        dirnames[:] = [d for d in dirnames if d != ".git"]
        for name in filenames:
            path = os.path.abspath(os.path.join(dirpath, name))
            text = read_text(path)
            if not text:
                continue
            lower = text.lower()
            score = sum(lower.count(w) for w in words)
            if score == 0:
                continue
            first = min(i for i in (lower.find(w) for w in words) if i >= 0)
            snippet = " ".join(text[max(0, first - 80):first + 120].split())
            title = next((l.strip() for l in text.splitlines() if l.strip()), name)[:80]
            hits.append((score, {"title": f"{name}: {title}", "url": "file://" + path, "content": snippet}))
    hits.sort(key=lambda h: -h[0])
    return [h[1] for h in hits[:limit]]


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write("[search-stub] %s\n" % (fmt % args))

    def do_GET(self):
        url = urlparse(self.path)
        if url.path.rstrip("/") != "/search":
            status, obj = 404, {"error": f"not found: {url.path}"}
        else:
            q = parse_qs(url.query).get("q", [""])[0]
            status, obj = 200, {"query": q, "number_of_results": 0, "results": search(q)}
            obj["number_of_results"] = len(obj["results"])
        body = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    global ROOT
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--port", type=int, default=8888)
    ap.add_argument("--root", default=".")
    args = ap.parse_args()
    ROOT = os.path.abspath(args.root)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    sys.stderr.write(f"[search-stub] listening on http://127.0.0.1:{args.port}/search (root {ROOT})\n")
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
