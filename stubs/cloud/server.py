#!/usr/bin/env python3
"""Stand-in for the product's cloud platform (the HTTPS service behind the server tool's cloud tab):
cloud accounts (login, token refresh, logout, login history, verification codes, password change),
the encrypted server-list sync (check/pull/push with data versions), the platform config and the ads.
Speaks the paths CloudAuthService, CloudSyncService, RemoteService and AdsService call; Python 3 standard library only.
State is seeded from data.json beside this file and kept in memory while the server runs;
verification codes go to stubs/outbox.txt instead of mail and SMS.

Usage: server.py PORT CERT_FILE KEY_FILE   (started by start.sh; access-token TTL from STUB_TOKEN_TTL, default 900 s)
"""
import json
import os
import secrets
import ssl
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))
OUTBOX = os.path.join(os.path.dirname(HERE), "outbox.txt")
TTL = int(os.environ.get("STUB_TOKEN_TTL", "900"))
CODE_TTL = 600
PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8443
BASE_URL = "https://localhost:%d" % PORT

with open(os.path.join(HERE, "data.json"), encoding="utf-8") as f:
    DATA = json.load(f)
ACCOUNTS = {a["email"].lower(): {"email": a["email"], "password": a["password"], "log": [], "codes": {},
                                 "sync": {"version": 0, "data": "", "count": 0, "info": [], "device": ""}}
            for a in DATA["accounts"]}
SESSIONS = {}  # session id -> {"email", "access", "access_exp", "refresh"}
LOCK = threading.Lock()


class ApiError(Exception):
    def __init__(self, status, code, message):
        super().__init__(message)
        self.status, self.code, self.message = status, code, message


UNAUTHORIZED = (401, "TOKEN_EXPIRED", "Unauthorized")


def now_text():
    return time.strftime("%Y-%m-%d %H:%M:%S")


def new_pair(sid, email):
    SESSIONS[sid] = {"email": email, "access": secrets.token_urlsafe(24), "access_exp": time.time() + TTL,
                     "refresh": secrets.token_urlsafe(24)}
    s = SESSIONS[sid]
    return {"access_token": s["access"], "refresh_token": s["refresh"], "expires_in": TTL}


class Handler(BaseHTTPRequestHandler):
    server_version = "ToolkitCloudStub/1.0"
    timeout = 60

    def setup(self):
        super().setup()
        self.request.do_handshake()  # TLS handshake in the handler thread, not in accept()

    def do_GET(self):
        self.dispatch("GET")

    def do_POST(self):
        self.dispatch("POST")

    def reply(self, status, obj):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def dispatch(self, method):
        url = urlparse(self.path)
        self.query = {k: v[0] for k, v in parse_qs(url.query).items()}
        route = ROUTES.get((method, url.path.rstrip("/")))
        try:
            if route is None:
                raise ApiError(404, "NOT_FOUND", "接口不存在")
            n = int(self.headers.get("Content-Length") or 0)
            raw = self.rfile.read(n) if n else b""
            try:
                self.body = json.loads(raw.decode("utf-8")) if raw.strip() else {}
            except ValueError:
                raise ApiError(400, "BAD_REQUEST", "请求格式错误")
            if not isinstance(self.body, dict):
                raise ApiError(400, "BAD_REQUEST", "请求格式错误")
            with LOCK:
                data = route(self)
            self.reply(200, {"success": True, "data": data})
        except ApiError as e:
            self.reply(e.status, {"success": False, "error": {"code": e.code, "message": e.message}})

    # ---- helpers ----
    def session(self):
        auth = self.headers.get("Authorization") or ""
        token = auth[7:].strip() if auth.lower().startswith("bearer ") else ""
        for sid, s in SESSIONS.items():
            if token and s["access"] == token and s["access_exp"] > time.time():
                return sid, s, ACCOUNTS[s["email"]]
        raise ApiError(*UNAUTHORIZED)

    def record(self, acct, action, result, fail_reason="", device=None, os_info=None):
        acct["log"].append({"action": action, "result": result,
                            "device_name": device or self.headers.get("X-Device-Name") or "",
                            "os_info": os_info or self.headers.get("X-OS-Info") or "",
                            "fail_reason": fail_reason, "created_at": now_text(),
                            "ip_address": self.client_address[0]})

    # ---- auth ----
    def login(self):
        b = self.body
        acct = ACCOUNTS.get(str(b.get("email") or "").strip().lower())
        device, os_info = b.get("device_name"), b.get("os_info")
        if acct is None or acct["password"] != b.get("password"):
            if acct is not None:
                self.record(acct, "login", "failed", "密码错误", device, os_info)
            raise ApiError(401, "INVALID_CREDENTIALS", "邮箱或密码错误")
        self.record(acct, "login", "success", "", device, os_info)
        return dict(new_pair(secrets.token_hex(8), acct["email"].lower()), email=acct["email"])

    def refresh(self):
        token = self.body.get("refresh_token")
        for sid, s in SESSIONS.items():
            if token and s["refresh"] == token:
                return new_pair(sid, s["email"])
        raise ApiError(401, "REFRESH_INVALID", "登录已失效，请重新登录")

    def logout(self):
        sid, s, acct = self.session()
        del SESSIONS[sid]
        self.record(acct, "logout", "success")
        return {}

    def audit_log(self):
        _, _, acct = self.session()
        try:
            page, size = max(1, int(self.query.get("page", 1))), max(1, int(self.query.get("size", 20)))
        except ValueError:
            raise ApiError(400, "BAD_REQUEST", "分页参数错误")
        items = list(reversed(acct["log"]))
        return {"items": items[(page - 1) * size:page * size], "total": len(items), "page": page, "size": size}

    def send_code(self):
        _, _, acct = self.session()
        channel = self.body.get("channel") or "email"
        code = "%06d" % secrets.randbelow(1000000)
        acct["codes"][channel] = (code, time.time() + CODE_TTL)
        with open(OUTBOX, "a", encoding="utf-8") as f:
            f.write("%s\t%s\t%s\t%s\n" % (now_text(), channel, acct["email"], code))
        return {"message": "验证码已发送"}

    def change_password(self):
        sid, _, acct = self.session()
        b = self.body
        if acct["password"] != b.get("old_password"):
            raise ApiError(400, "OLD_PASSWORD_WRONG", "原密码错误")
        code, exp = acct["codes"].get(b.get("channel") or "email", ("", 0))
        if not code or code != str(b.get("code") or "").strip() or exp < time.time():
            raise ApiError(400, "CODE_INVALID", "验证码错误或已过期")
        acct["password"] = b["new_password"]
        acct["codes"].clear()
        email = acct["email"].lower()
        for other in [k for k, s in SESSIONS.items() if s["email"] == email and k != sid]:
            del SESSIONS[other]
        return {}

    # ---- server-list sync ----
    def check(self):
        sync = self.session()[2]["sync"]
        return {"data_version": sync["version"], "server_count": sync["count"], "has_data": bool(sync["data"])}

    def pull(self):
        sync = self.session()[2]["sync"]
        return {"has_data": bool(sync["data"]), "server_count": sync["count"], "data_version": sync["version"],
                "encrypted_data": sync["data"], "server_info": sync["info"]}

    def push(self):
        sync = self.session()[2]["sync"]
        b = self.body
        if b.get("data_version") != sync["version"]:
            raise ApiError(409, "VERSION_CONFLICT", "版本冲突：云端数据已被其他设备更新")
        sync.update(version=sync["version"] + 1, data=b.get("encrypted_data") or "",
                    count=int(b.get("server_count") or 0), info=b.get("server_info") or [],
                    device=b.get("device_info") or "")
        return {"data_version": sync["version"]}

    # ---- platform ----
    def platform_config(self):
        p = DATA["platform"]
        return {"endpoints": [BASE_URL], "verify_channels": p["verify_channels"], "about": p["about"],
                "contacts": p["contacts"]}

    def ads(self):
        return {"ads": DATA["ads"]["ads"], "defaults": DATA["ads"]["defaults"]}

    def ads_defaults(self):
        return {"defaults": DATA["ads"]["defaults"]}


ROUTES = {
    ("POST", "/api/v1/auth/login"): Handler.login,
    ("POST", "/api/v1/auth/refresh"): Handler.refresh,
    ("POST", "/api/v1/auth/logout"): Handler.logout,
    ("GET", "/api/v1/auth/audit-log"): Handler.audit_log,
    ("POST", "/api/v1/auth/change-password/code"): Handler.send_code,
    ("POST", "/api/v1/auth/change-password"): Handler.change_password,
    ("GET", "/api/v1/server/check"): Handler.check,
    ("GET", "/api/v1/server/pull"): Handler.pull,
    ("POST", "/api/v1/server/push"): Handler.push,
    ("GET", "/api/v1/platform/config"): Handler.platform_config,
    ("GET", "/api/v1/ads"): Handler.ads,
    ("GET", "/api/v1/ads/defaults"): Handler.ads_defaults,
}


class TlsServer(ThreadingHTTPServer):
    daemon_threads = True

    def get_request(self):
        sock, addr = self.socket.accept()
        return CONTEXT.wrap_socket(sock, server_side=True, do_handshake_on_connect=False), addr

    def handle_error(self, request, client_address):
        print("%s: %s" % (client_address[0], sys.exc_info()[1]), file=sys.stderr, flush=True)


if __name__ == "__main__":
    CONTEXT = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    CONTEXT.load_cert_chain(sys.argv[2], sys.argv[3])
    print("cloud stand-in on %s (token TTL %d s)" % (BASE_URL, TTL), flush=True)
    TlsServer(("localhost", PORT), Handler).serve_forever()
