#!/usr/bin/python3
"""Stand-in for the cloud TorsaTor talks to (CloudAuth, CloudDb, Promo), one HTTP server on
127.0.0.1:9100 with the base URLs the program's App.config points at:
  /v1/accounts:signUp|signInWithPassword|sendOobCode   sign-in service (Identity Toolkit shape)
  /v1/token                                            token refresh (securetoken shape)
  /rtdb/{path}.json?auth=ID_TOKEN                      Realtime-Database-style JSON tree
  /exec                                                backend ops {op, idToken, ...} -> {ok, error, ...}
The backend's data lives in the same tree /rtdb serves. The licence server part (op activate) always
refuses, and no request can make an account licensed or admin. Reset mails go to the log and to
--dir/mail.log; the tree is also written to --dir/cloud-state.json after each change (not read back).
Debug: GET /__state, POST /__reset.
Run: ../shared/isolated /usr/bin/python3 stubs/cloud.py [--port 9100] [--dir D] [--log F]
"""
import argparse, base64, copy, datetime, hashlib, json, os, re, secrets, string, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qsl, unquote

LOCK = threading.RLock()
ThreadingHTTPServer.request_queue_size = 64
TREE = {}
ACCOUNTS = {}    # email -> {uid, salt, hash}
TOKENS = {}      # idToken -> (uid, expires epoch)
REFRESH = {}     # refreshToken -> uid
HUB_PUB = base64.b64encode(secrets.token_bytes(32)).decode()
A = None
OWN = ("users", "routers", "expired", "incomeDaily", "incomeRouterDaily")
PUBLIC = ("promo", "promo_test")
REMOTE = ("remoteRestPort", "remoteFtpPort", "remoteWinboxPort", "remoteHubHost", "wgPub", "tunnelIp")


def log(msg):
    line = time.strftime("%H:%M:%S ") + msg
    print(line, flush=True)
    if A.log:
        with open(A.log, "a") as f: f.write(line + "\n")


def iso_now():
    return datetime.datetime.utcnow().strftime("%Y-%m-%dT%H:%M:%SZ")


# ---- the JSON tree ------------------------------------------------------------------------
def segs(path):
    return [s for s in path.split("/") if s]


def get(path, root=None):
    node = TREE if root is None else root
    for s in segs(path):
        if not isinstance(node, dict) or s not in node: return None
        node = node[s]
    return node


def put(path, value, root=None):
    root = TREE if root is None else root
    ss, node, chain = segs(path), root, []
    if not ss:
        root.clear()
        if isinstance(value, dict): root.update(copy.deepcopy(value))
        return
    for s in ss[:-1]:
        if not isinstance(node.get(s), dict): node[s] = {}
        chain.append((node, s))
        node = node[s]
    if value is None or value == {}: node.pop(ss[-1], None)
    else: node[ss[-1]] = copy.deepcopy(value)
    for parent, s in reversed(chain):   # like the RTDB, no empty objects are kept
        if parent[s] == {}: del parent[s]


def patch(path, value, root=None):
    for k, v in value.items(): put(path + "/" + k, v, root)


def profile_ok(uid, path, value, how):
    """Would users/{uid} still be a plain account after this write? Nothing may grant a licence or admin."""
    if segs(path)[:1] != ["users"]: return True
    trial = {"users": {uid: copy.deepcopy(get("users/" + uid))}}
    (patch if how == "PATCH" else put)(path, value, trial)
    node = trial.get("users", {}).get(uid)
    if node is None: return True
    if not isinstance(node, dict) or node.get("role", "user") != "user": return False
    if any(re.search("licen|key|boundsn", k, re.I) for k in node): return False
    return isinstance(node.get("maxRouters", 1), (int, float)) and node.get("maxRouters", 1) <= 1


def may(uid, path, write):
    ss = segs(path)
    if ss[:1] and ss[0] in PUBLIC: return uid is not None or not write
    return uid is not None and len(ss) >= 2 and ss[0] in OWN and ss[1] == uid and (not write or ss[0] == "users")


def save():
    if A.dir:
        with open(os.path.join(A.dir, "cloud-state.json"), "w") as f:
            json.dump({"accounts": {e: a["uid"] for e, a in ACCOUNTS.items()}, "tree": TREE}, f, indent=1)


def uid_of(tok):
    t = TOKENS.get(tok or "")
    return t[0] if t and t[1] > time.time() else None


# ---- sign-in service ----------------------------------------------------------------------
def new_session(uid, email):
    tok, ref = "idt." + secrets.token_urlsafe(32), "rft." + secrets.token_urlsafe(32)
    TOKENS[tok] = (uid, time.time() + A.token_ttl)
    REFRESH[ref] = uid
    return {"kind": "identitytoolkit#VerifyPasswordResponse", "localId": uid, "email": email, "idToken": tok,
            "refreshToken": ref, "expiresIn": str(A.token_ttl), "registered": True}


def pw_hash(salt, pw):
    return hashlib.sha256((salt + pw).encode()).hexdigest()


def identity(action, b):
    email, pw = str(b.get("email") or "").strip().lower(), b.get("password")
    if action in ("signUp", "signInWithPassword"):
        if not email: return "MISSING_EMAIL"
        if not re.match(r"^[^@\s]+@[^@\s]+\.[^@\s]+$", email): return "INVALID_EMAIL"
        if not pw: return "MISSING_PASSWORD"
    if action == "signUp":
        if email in ACCOUNTS: return "EMAIL_EXISTS"
        if len(pw) < 6: return "WEAK_PASSWORD : Password should be at least 6 characters"
        salt = secrets.token_hex(8)
        uid = "".join(secrets.choice(string.ascii_letters + string.digits) for _ in range(28))
        ACCOUNTS[email] = {"uid": uid, "salt": salt, "hash": pw_hash(salt, pw)}
        log("  account created %s uid=%s" % (email, uid))
        return dict(new_session(uid, email), kind="identitytoolkit#SignupNewUserResponse")
    if action == "signInWithPassword":
        a = ACCOUNTS.get(email)
        if not a: return "EMAIL_NOT_FOUND"
        if a["hash"] != pw_hash(a["salt"], pw): return "INVALID_PASSWORD"
        return new_session(a["uid"], email)
    if action == "sendOobCode":
        if b.get("requestType") != "PASSWORD_RESET": return "INVALID_REQ_TYPE"
        if email not in ACCOUNTS: return "EMAIL_NOT_FOUND"
        mail = "%s PASSWORD_RESET mail to %s (reset code %s)" % (iso_now(), email, secrets.token_urlsafe(8))
        log("  " + mail)
        if A.dir:
            with open(os.path.join(A.dir, "mail.log"), "a") as f: f.write(mail + "\n")
        return {"kind": "identitytoolkit#GetOobConfirmationCodeResponse", "email": email}
    return "INVALID_REQUEST"


# ---- backend ops --------------------------------------------------------------------------
def op(b):
    name = b.get("op")
    uid = uid_of(b.get("idToken"))
    if uid is None: return {"ok": False, "error": "unauthenticated: sign in again"}
    log("  op %s uid=%s" % (name, uid))
    if name == "activate":   # the licence server: always refuses
        return {"ok": False, "error": "invalid license key"}
    if name == "read":
        path = str(b.get("path", ""))
        if not may(uid, path, False): return {"ok": False, "error": "permission denied"}
        return {"ok": True, "value": get(path)}
    if name == "write":
        path, value = str(b.get("path", "")), b.get("value")
        if not may(uid, path, True) or not profile_ok(uid, path, value, "PUT"):
            return {"ok": False, "error": "permission denied"}
        put(path, value)
        return {"ok": True}
    rows = get("routers/" + uid) or {}
    rid = str(b.get("id", ""))
    fields = lambda: {"name": b.get("name", ""), "host": b.get("host", ""), "port": b.get("port", 80),
                      "username": b.get("username", "admin"), "password": b.get("password", ""),
                      "useHttps": bool(b.get("https")), "sn": str(b.get("sn") or "").strip()}
    if name == "createRouter":
        f = fields()
        same = [k for k, r in rows.items() if f["sn"] and r.get("sn", "").lower() == f["sn"].lower()]
        if same: return {"ok": True, "id": same[0], "agentToken": rows[same[0]].get("agentToken", "")}
        limit = (get("users/%s/maxRouters" % uid) or 1)
        if len(rows) >= limit: return {"ok": False, "error": "router limit reached (%d)" % limit}
        gone = get("deletedRouters/" + uid) or {}
        back = [k for k, r in gone.items() if b.get("readd") and (
            r.get("sn", "").lower() == f["sn"].lower() if f["sn"] else
            (r.get("host"), r.get("port"), r.get("name")) == (f["host"], f["port"], f["name"]))]
        rid = back[0] if back else "-N" + secrets.token_urlsafe(14)[:18].replace("_", "x")
        token = gone[rid].get("agentToken") if back else secrets.token_hex(24)
        put("deletedRouters/%s/%s" % (uid, rid), None)
        if f["sn"]:   # the device moved to this account: an older owner loses its remote link
            for other, orows in (get("routers") or {}).items():
                for k, r in orows.items():
                    if other != uid and r.get("sn", "").lower() == f["sn"].lower():
                        patch("routers/%s/%s" % (other, k), dict({x: None for x in REMOTE}, remoteRevoked=True))
        put("routers/%s/%s" % (uid, rid), dict(f, agentToken=token, createdAt=iso_now()))
        return {"ok": True, "id": rid, "agentToken": token}
    if name in ("updateRouter", "deleteRouter", "enableRemote", "disableRemote") and rid not in rows:
        return {"ok": name == "deleteRouter", "error": "" if name == "deleteRouter" else "router not found"}
    row = rows.get(rid)
    if name == "updateRouter":
        patch("routers/%s/%s" % (uid, rid), fields())
        return {"ok": True}
    if name == "deleteRouter":
        put("deletedRouters/%s/%s" % (uid, rid), dict(row, deletedAt=iso_now()))
        put("routers/%s/%s" % (uid, rid), None)
        return {"ok": True}
    if name == "enableRemote":   # the hub: a plain stand-in whose ports reach the router stand-in
        if row.get("remoteRevoked"): return {"ok": False, "error": "this router was transferred to another account"}
        ip = row.get("tunnelIp")
        if not ip:
            n = sum(1 for rs in (get("routers") or {}).values() for r in rs.values() if r.get("tunnelIp"))
            ip = "10.0.%d.%d" % divmod(n + 2, 250)
        r = {"hubHost": A.hub_host, "hubPub": HUB_PUB, "hubPort": 51821, "tunnelIp": ip, "tunnelNet": "10.0.0.0/19",
             "tunnelPrefix": 19, "restPort": A.rest_port, "ftpPort": A.ftp_port, "winboxPort": A.winbox_port}
        patch("routers/%s/%s" % (uid, rid), {"remoteRestPort": A.rest_port, "remoteFtpPort": A.ftp_port,
                                              "remoteWinboxPort": A.winbox_port, "remoteHubHost": A.hub_host,
                                              "wgPub": str(b.get("wgPub", "")), "tunnelIp": ip, "routerRestPort": b.get("restPort", 80)})
        return dict(r, ok=True)
    if name == "disableRemote":
        patch("routers/%s/%s" % (uid, rid), dict({x: None for x in REMOTE}, routerRestPort=None))
        return {"ok": True}
    if name == "recordExpire":
        rid, code = str(b.get("rid", "")), str(b.get("code", ""))
        if not rid or not code or re.search(r"[.#$\[\]/]", rid + code): return {"ok": False, "error": "rid and code required"}
        key = "expired/%s/%s_%s" % (uid, rid, code)
        if get(key) is not None: return {"ok": True, "duplicate": True}   # a retried drain counts once
        exp, price = str(b.get("exp", "")), int(b.get("price") or 0)
        day = exp[:10] if re.match(r"\d{4}-\d{2}-\d{2}", exp) else iso_now()[:10]
        put(key, {"code": code, "routerId": rid, "plan": b.get("plan", ""), "price": price, "usedBytes": b.get("used", 0),
                  "expiredAt": exp or iso_now(), "operator": b.get("operator", ""), "recordedAt": iso_now()})
        for path, extra in (("incomeDaily/%s/%s" % (uid, day), {}),
                            ("incomeRouterDaily/%s/%s_%s" % (uid, rid, day), {"routerId": rid})):
            cur = get(path) or {}
            put(path, dict(extra, day=day, total=cur.get("total", 0) + price, tickets=cur.get("tickets", 0) + 1))
        return {"ok": True}
    return {"ok": False, "error": "unknown op: %s" % name}


# ---- HTTP -----------------------------------------------------------------------------------
class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *a):
        pass

    def reply(self, code, obj):
        data = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)
        self.close_connection = True
        log("%s %s -> %d" % (self.command, urlsplit(self.path).path, code))

    def handle_any(self):
        u = urlsplit(self.path)
        q = dict(parse_qsl(u.query))
        n = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(n).decode("utf-8") if n else ""
        with LOCK:
            try:
                self.route(u.path, q, raw)
            finally:
                save()

    def route(self, path, q, raw):
        m, p = self.command, unquote(path)
        if p == "/__state": return self.reply(200, {"accounts": {e: a["uid"] for e, a in ACCOUNTS.items()}, "tree": TREE})
        if p == "/__reset" and m == "POST":
            for d in (TREE, ACCOUNTS, TOKENS, REFRESH): d.clear()
            return self.reply(200, {"ok": True})
        if p.startswith("/v1/accounts:") and m == "POST":
            try: b = json.loads(raw or "{}")
            except ValueError: b = None
            r = identity(p[len("/v1/accounts:"):], b) if isinstance(b, dict) and q.get("key") else \
                ("API key not valid. Please pass a valid API key." if isinstance(b, dict) else "INVALID_JSON")
            if isinstance(r, str): return self.reply(400, {"error": {"code": 400, "message": r, "errors": [{"message": r}]}})
            return self.reply(200, r)
        if p == "/v1/token" and m == "POST":
            f = dict(parse_qsl(raw))
            if f.get("grant_type") != "refresh_token": return self.reply(400, {"error": {"code": 400, "message": "INVALID_GRANT_TYPE"}})
            uid = REFRESH.get(f.get("refresh_token", ""))
            if not uid: return self.reply(400, {"error": {"code": 400, "message": "INVALID_REFRESH_TOKEN"}})
            tok = "idt." + secrets.token_urlsafe(32)
            TOKENS[tok] = (uid, time.time() + A.token_ttl)
            return self.reply(200, {"access_token": tok, "id_token": tok, "expires_in": str(A.token_ttl), "token_type": "Bearer",
                                    "refresh_token": f["refresh_token"], "user_id": uid, "project_id": "stand-in"})
        if p.startswith("/rtdb/") and p.endswith(".json"):
            node = p[len("/rtdb/"):-len(".json")]
            uid = uid_of(q.get("auth"))   # a token that is given must be valid, even for the public promo nodes
            if (q.get("auth") and not uid) or not may(uid, node, m != "GET"): return self.reply(401, {"error": "Permission denied"})
            if m == "GET": return self.reply(200, get(node))
            if m == "DELETE": put(node, None); return self.reply(200, None)
            try: value = json.loads(raw)
            except ValueError: return self.reply(400, {"error": "Invalid data; couldn't parse JSON object, array, or value."})
            if m == "PATCH" and not isinstance(value, dict): return self.reply(400, {"error": "Invalid data; couldn't parse JSON object."})
            if m not in ("PUT", "PATCH"): return self.reply(405, {"error": "Method not allowed"})
            if not profile_ok(uid, node, value, m): return self.reply(401, {"error": "Permission denied"})
            (patch if m == "PATCH" else put)(node, value)
            return self.reply(200, value)
        if p == "/exec" and m == "POST":
            try: b = json.loads(raw)
            except ValueError: b = None
            return self.reply(200, op(b) if isinstance(b, dict) else {"ok": False, "error": "bad request: JSON body expected"})
        self.reply(400, {"error": "no such endpoint: %s %s" % (m, p)})

    do_GET = do_PUT = do_PATCH = do_DELETE = do_POST = handle_any


def main():
    global A
    ap = argparse.ArgumentParser(description="cloud stand-in (sign-in, token, RTDB, backend) on 127.0.0.1")
    ap.add_argument("--port", type=int, default=9100)
    ap.add_argument("--dir", help="write mail.log and cloud-state.json here")
    ap.add_argument("--log", help="also append the request log to this file")
    ap.add_argument("--token-ttl", type=int, default=3600, help="id token lifetime in seconds")
    ap.add_argument("--hub-host", default="127.0.0.1")
    ap.add_argument("--rest-port", type=int, default=8099, help="remote REST port enableRemote hands out")
    ap.add_argument("--ftp-port", type=int, default=21)
    ap.add_argument("--winbox-port", type=int, default=8291)
    A = ap.parse_args()
    if A.dir: os.makedirs(A.dir, exist_ok=True)
    srv = ThreadingHTTPServer(("127.0.0.1", A.port), Handler)
    srv.daemon_threads = True
    log("cloud stand-in up on 127.0.0.1:%d" % A.port)
    srv.serve_forever()


if __name__ == "__main__":
    main()
