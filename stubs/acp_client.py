#!/usr/bin/env python3
"""Stand-in for an IDE acting as an Agent Client Protocol (ACP) client.

It plays the IDE's part to drive `cyvaza --acp` here: it starts the agent as a
child process and speaks newline-delimited JSON-RPC 2.0 over the child's
stdin/stdout. It sends initialize, (authenticate), session/new (or session/load,
session/resume), then the steps below in command-line order, and answers the
agent's requests: fs/read_text_file, fs/write_text_file, terminal/*,
session/request_permission, elicitation/create.
Every frame is printed to stdout as one JSON per line: `>> ` sent, `<< ` received.
After the last step it waits until the agent has sent nothing for a second (late
updates, such as the title), then closes the agent's stdin.
The child's stderr passes through. Python 3 standard library only.

Usage:
  python3 stubs/acp_client.py [options] -- cyvaza --acp

Options:
  --cwd DIR                session working directory (default: current folder)
  --load ID / --resume ID  open session ID with session/load / session/resume
  --protocol-version N     protocolVersion sent in initialize (default 1)
  --no-fs                  do not offer fs.readTextFile / fs.writeTextFile
  --no-terminal            do not offer terminal
  --auth METHOD_ID         call authenticate when initialize lists authMethods
  --permission KIND        answer to session/request_permission: an option kind
                           or optionId (default allow_once; also allow_always,
                           reject_once, reject_always), or `cancel`
  --answer TEXT            answer to elicitation/create (without it: decline)
  --no-elicitation         answer elicitation/create with -32601 (method not found)
  --hold METHOD            leave the agent's METHOD requests unanswered; one it then
                           cancels with $/cancel_request gets error -32800
  --cancel SECS            send session/cancel SECS into each prompt
  --cancel-request SECS    SECS into each prompt, send $/cancel_request for each held
                           request, then answer it with error -32800

Steps (repeatable, run in order; each waits for its reply):
  --prompt TEXT            session/prompt, with the blocks given before it
  --image FILE / --resource FILE / --resource-link FILE
                           add an image / resource / resource_link block to the next prompt
  --mode ID                session/set_mode
  --model ID               session/set_model
  --config ID=VALUE        session/set_config_option
  --fork                   session/fork; later steps go to the fork
  --list                   session/list for the cwd, every page by its cursor
  --close / --delete       session/close / session/delete

Exit code: 0, or 1 when a request got an error reply (or the agent went away).
"""
import argparse, base64, json, mimetypes, os, queue, signal, subprocess, sys, threading, time

out_lock = threading.Lock()
POSIX = os.name == "posix"


class RpcError(Exception):
    """Raised by a handler to answer with a JSON-RPC error: RpcError(code, message)."""


class Connection:
    """JSON-RPC over the child's pipes: our requests, its requests, notifications."""

    def __init__(self, proc, handlers):
        self.proc, self.handlers = proc, handlers
        self.next_id, self.pending, self.failed, self.closed = 0, {}, False, False
        self.hold_methods, self.held, self.last_read = set(), {}, time.monotonic()
        self.lock = threading.Lock()
        threading.Thread(target=self._read_loop, daemon=True).start()

    def send(self, msg):
        line = json.dumps(msg, ensure_ascii=False, separators=(",", ":"))
        with out_lock:
            print(">> " + line, flush=True)
            try:
                self.proc.stdin.write((line + "\n").encode())
                self.proc.stdin.flush()
            except (BrokenPipeError, ValueError, OSError):
                pass

    def call(self, method, params):
        """Send a request and block until its reply; returns result or None on error."""
        with self.lock:
            if self.closed:
                self.failed = True
                return None
            self.next_id += 1
            rid, box = self.next_id, queue.Queue(1)
            self.pending[rid] = box
        self.send({"jsonrpc": "2.0", "id": rid, "method": method, "params": params})
        reply = box.get()
        if "error" in reply:
            self.failed = True
            return None
        return reply.get("result")

    def _read_loop(self):
        for raw in self.proc.stdout:
            self.last_read = time.monotonic()
            line = raw.decode("utf-8", "replace").strip()
            if not line:
                continue
            with out_lock:
                print("<< " + line, flush=True)
            try:
                msg = json.loads(line)
            except ValueError:
                continue
            if "method" in msg and "id" in msg:  # request from the agent
                if msg["method"] in self.hold_methods:
                    self.held[msg["id"]] = msg
                else:
                    threading.Thread(target=self._answer, args=(msg,), daemon=True).start()
            elif msg.get("method") == "$/cancel_request":  # the agent gave up one of its requests
                rid = (msg.get("params") or {}).get("requestId")
                if self.held.pop(rid, None):
                    self.send({"jsonrpc": "2.0", "id": rid,
                               "error": {"code": -32800, "message": "Request cancelled"}})
            elif "method" not in msg:  # reply to one of our requests
                with self.lock:
                    box = self.pending.pop(msg.get("id"), None)
                if box:
                    box.put(msg)
            # notifications (session/update, $/cancel_request, ...) are only printed
        with self.lock:  # agent closed its stdout: fail whoever still waits
            self.closed = True
            for box in self.pending.values():
                box.put({"error": {"code": -32000, "message": "agent exited"}})
            self.pending.clear()

    def _answer(self, msg):
        reply = {"jsonrpc": "2.0", "id": msg["id"]}
        handler = self.handlers.get(msg["method"])
        try:
            if handler is None:
                raise RpcError(-32601, "Method not found: " + msg["method"])
            reply["result"] = handler(msg.get("params") or {})
        except RpcError as e:
            reply["error"] = {"code": e.args[0], "message": e.args[1]}
        except Exception as e:  # disk / process errors become internal errors
            reply["error"] = {"code": -32603, "message": "%s: %s" % (type(e).__name__, e)}
        self.send(reply)


class Terminal:
    """A command run for terminal/create, output captured in the background."""

    def __init__(self, p):
        env = dict(os.environ, **{e["name"]: e["value"] for e in p.get("env") or []})
        self.limit, self.buf = p.get("outputByteLimit"), bytearray()
        self.truncated, self.lock = False, threading.Lock()
        self.proc = subprocess.Popen([p["command"]] + list(p.get("args") or []),
                                     cwd=p.get("cwd") or None, env=env,
                                     stdin=subprocess.DEVNULL, stdout=subprocess.PIPE,
                                     stderr=subprocess.STDOUT, start_new_session=POSIX)
        self.reader = threading.Thread(target=self._pump, daemon=True)
        self.reader.start()

    def _pump(self):
        for chunk in iter(lambda: self.proc.stdout.read1(65536), b""):
            with self.lock:
                self.buf += chunk
                if self.limit is not None and len(self.buf) > self.limit:
                    cut = len(self.buf) - self.limit  # drop from the start, on a char boundary
                    while cut < len(self.buf) and (self.buf[cut] & 0xC0) == 0x80:
                        cut += 1
                    del self.buf[:cut]
                    self.truncated = True

    def kill(self):  # the whole process group, so `bash -lc` grandchildren go too
        if self.proc.poll() is None:
            try:
                os.killpg(self.proc.pid, signal.SIGKILL) if POSIX else self.proc.kill()
            except OSError:
                pass
            self.proc.wait()

    def exit_status(self):
        rc = self.proc.returncode
        if rc is None:
            return None  # still running
        if rc >= 0:
            return {"exitCode": rc, "signal": None}
        sig = signal.Signals(-rc).name if -rc in signal.valid_signals() else str(-rc)
        return {"exitCode": None, "signal": sig}

    def output(self):
        if self.proc.poll() is not None:
            self.reader.join(2)
        with self.lock:
            res = {"output": self.buf.decode("utf-8", "replace"), "truncated": self.truncated}
        status = self.exit_status()
        if status is not None:
            res["exitStatus"] = status
        return res


def make_handlers(opts):
    terminals, counter = {}, [0]

    def term(p):
        t = terminals.get(p.get("terminalId"))
        if t is None:
            raise RpcError(-32602, "Unknown terminalId: %s" % p.get("terminalId"))
        return t

    def read_text_file(p):
        with open(p["path"], encoding="utf-8", errors="replace", newline="") as f:
            lines = f.read().splitlines(keepends=True)
        start = max((p.get("line") or 1) - 1, 0)
        end = start + p["limit"] if p.get("limit") else None
        return {"content": "".join(lines[start:end])}

    def write_text_file(p):
        os.makedirs(os.path.dirname(os.path.abspath(p["path"])), exist_ok=True)
        with open(p["path"], "w", encoding="utf-8", newline="") as f:
            f.write(p["content"])
        return {}

    def terminal_create(p):
        counter[0] += 1
        tid = "term-%d" % counter[0]
        terminals[tid] = Terminal(p)
        return {"terminalId": tid}

    def terminal_wait(p):
        t = term(p)
        t.proc.wait()
        t.reader.join(2)
        return t.exit_status()  # ACP spec: exitCode / signal at the top level

    def terminal_kill(p):
        term(p).kill()  # the terminal stays: output / wait_for_exit still work until release
        return {}

    def terminal_release(p):
        terminal_kill(p)
        terminals.pop(p["terminalId"], None)
        return {}

    def request_permission(p):
        if opts.permission == "cancel":
            return {"outcome": {"outcome": "cancelled"}}
        pick = next((o for o in p.get("options") or []
                     if opts.permission in (o.get("kind"), o.get("optionId"))), None)
        if pick is None:
            print("acp_client: no permission option %r; answering cancelled" % opts.permission,
                  file=sys.stderr)
            return {"outcome": {"outcome": "cancelled"}}
        return {"outcome": {"outcome": "selected", "optionId": pick["optionId"]}}

    def elicitation_create(p):
        if opts.answer is None:
            return {"action": "decline"}
        props = ((p.get("requestedSchema") or {}).get("properties") or {"answer": {}})
        return {"action": "accept", "content": {k: opts.answer for k in props}}

    if opts.no_elicitation:
        elicitation_create = None

    handlers = {  # agent -> client requests; anything else gets -32601
        "fs/read_text_file": read_text_file,
        "fs/write_text_file": write_text_file,
        "terminal/create": terminal_create,
        "terminal/output": lambda p: term(p).output(),
        "terminal/wait_for_exit": terminal_wait,
        "terminal/kill": terminal_kill,
        "terminal/release": terminal_release,
        "session/request_permission": request_permission,
        "elicitation/create": elicitation_create,
    }
    return {k: v for k, v in handlers.items() if v}, terminals


class Step(argparse.Action):
    """Records an option as a step, so steps run in command-line order."""

    def __call__(self, ap, ns, value, opt):
        ns.steps.append((opt.lstrip("-"), value))


def block(kind, path):
    """A prompt content block for FILE: image, resource (embedded text) or resource_link."""
    uri, mime = "file://" + os.path.abspath(path), mimetypes.guess_type(path)[0]
    if kind == "image":
        with open(path, "rb") as f:
            return {"type": "image", "mimeType": mime or "image/png",
                    "data": base64.b64encode(f.read()).decode()}
    if kind == "resource":
        with open(path, encoding="utf-8", errors="replace") as f:
            return {"type": "resource", "resource": {"uri": uri, "mimeType": mime or "text/plain",
                                                      "text": f.read()}}
    return {"type": "resource_link", "uri": uri, "name": os.path.basename(path)}


def prompt(conn, opts, sid, blocks):
    """session/prompt; --cancel / --cancel-request fire from timers while it runs."""
    def cancel_held():  # give up the agent's held requests, then answer them as JSON-RPC wants
        for rid in list(conn.held):
            if conn.held.pop(rid, None):
                conn.send({"jsonrpc": "2.0", "method": "$/cancel_request", "params": {"requestId": rid}})
                conn.send({"jsonrpc": "2.0", "id": rid, "error": {"code": -32800, "message": "Request cancelled"}})

    timers = [threading.Timer(opts.cancel, conn.send, [{"jsonrpc": "2.0", "method": "session/cancel",
                                                          "params": {"sessionId": sid}}])] if opts.cancel else []
    if opts.cancel_request:
        timers.append(threading.Timer(opts.cancel_request, cancel_held))
    for t in timers:
        t.start()
    conn.call("session/prompt", {"sessionId": sid, "prompt": blocks})
    for t in timers:
        t.cancel()


def run_steps(conn, opts, sid):
    blocks, cwd = [], os.path.abspath(opts.cwd)
    for name, value in opts.steps:
        if name in ("image", "resource", "resource-link"):
            blocks.append(block(name, value))
        elif name == "prompt":
            prompt(conn, opts, sid, [{"type": "text", "text": value}] + blocks)
            blocks = []
        elif name == "mode":
            conn.call("session/set_mode", {"sessionId": sid, "modeId": value})
        elif name == "model":
            conn.call("session/set_model", {"sessionId": sid, "modelId": value})
        elif name == "config":
            key, _, val = value.partition("=")
            conn.call("session/set_config_option", {"sessionId": sid, "configId": key, "value": val})
        elif name == "fork":
            sid = (conn.call("session/fork", {"sessionId": sid, "cwd": cwd}) or {}).get("sessionId", sid)
        elif name == "list":
            cursor = None
            while True:
                page = conn.call("session/list", dict({"cwd": cwd}, **({"cursor": cursor} if cursor else {})))
                cursor = (page or {}).get("nextCursor")
                if not cursor:
                    break
        elif name in ("close", "delete"):
            conn.call("session/" + name, {"sessionId": sid})


def parse_args(argv):
    split = argv.index("--") if "--" in argv else len(argv)
    ap = argparse.ArgumentParser(usage="%(prog)s [options] -- cyvaza --acp", description=__doc__,
                                 formatter_class=argparse.RawDescriptionHelpFormatter)
    ap.set_defaults(steps=[])
    for name in ("--prompt", "--image", "--resource", "--resource-link", "--mode", "--model", "--config"):
        ap.add_argument(name, action=Step)
    for name in ("--fork", "--list", "--close", "--delete"):
        ap.add_argument(name, action=Step, nargs=0)
    ap.add_argument("--cwd", default=os.getcwd())
    ap.add_argument("--load")
    ap.add_argument("--resume")
    ap.add_argument("--protocol-version", type=int, default=1)
    ap.add_argument("--no-fs", action="store_true")
    ap.add_argument("--no-terminal", action="store_true")
    ap.add_argument("--auth", metavar="METHOD_ID")
    ap.add_argument("--permission", default="allow_once")
    ap.add_argument("--answer")
    ap.add_argument("--no-elicitation", action="store_true")
    ap.add_argument("--hold", action="append", default=[])
    ap.add_argument("--cancel", type=float)
    ap.add_argument("--cancel-request", type=float)
    opts = ap.parse_args(argv[:split])
    opts.command = argv[split + 1:]
    if not opts.command:
        ap.error("missing agent command after --")
    return opts


def main(argv):
    opts = parse_args(argv)
    sys.stdout.reconfigure(errors="backslashreplace")  # never die printing odd text
    handlers, terminals = make_handlers(opts)
    try:
        proc = subprocess.Popen(opts.command, stdin=subprocess.PIPE, stdout=subprocess.PIPE)
    except OSError as e:
        sys.exit("acp_client: cannot start %s: %s" % (opts.command[0], e))
    conn = Connection(proc, handlers)
    conn.hold_methods.update(opts.hold)
    try:  # client -> agent requests, in order
        caps = {"terminal": not opts.no_terminal}
        if not opts.no_fs:
            caps["fs"] = {"readTextFile": True, "writeTextFile": True}
        init = conn.call("initialize", {
            "protocolVersion": opts.protocol_version,
            "clientCapabilities": caps,
            "clientInfo": {"name": "acp_client.py", "title": "ACP stand-in client", "version": "0.1.0"},
        })
        if init is not None and opts.auth and init.get("authMethods"):
            conn.call("authenticate", {"methodId": opts.auth})
        where = {"cwd": os.path.abspath(opts.cwd), "mcpServers": []}
        if init is None:
            pass
        elif opts.load or opts.resume:  # their replies carry no sessionId: it is the one asked for
            method, sid = ("session/load", opts.load) if opts.load else ("session/resume", opts.resume)
            if conn.call(method, dict(where, sessionId=sid)) is not None:
                run_steps(conn, opts, sid)
        else:
            session = conn.call("session/new", where)
            if session:
                run_steps(conn, opts, session["sessionId"])
    except KeyboardInterrupt:
        conn.failed = True
    finally:
        while not conn.closed and time.monotonic() - conn.last_read < 1:
            time.sleep(0.05)
        for t in list(terminals.values()):
            t.kill()
        try:
            proc.stdin.close()
            proc.wait(timeout=2)  # give the agent a moment to exit on stdin EOF
        except (OSError, subprocess.TimeoutExpired):
            proc.terminate()
            try:
                proc.wait(timeout=3)
            except subprocess.TimeoutExpired:
                proc.kill()
    return 1 if conn.failed else 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
