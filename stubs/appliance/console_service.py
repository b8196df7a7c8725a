#!/usr/bin/env python3
# Stand-in for the MiveRel appliance web console service (http://localhost:8100): the environment
# (GET api/v1), the event log (POST api/v1/events/add) and the console account API
# (api/v2/account/login|whoami|renewToken|revokeSso) with the one console user of appliance.conf.
import argparse
import base64
import binascii
import configparser
import hashlib
import hmac
import json
import os
import sys
import threading
import time
import uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

from cryptography import x509
from cryptography.exceptions import InvalidSignature
from cryptography.hazmat.primitives import hashes
from cryptography.hazmat.primitives.asymmetric import padding

MACHINE_UUID_PATH = "/etc/miverel/machine.uuid"
WEB_CERT_PATH = "/etc/ssl/certs/miverel/san_and_nas_web_server.crt"  # PluginCertificateStore.CONSOLE_WEB_CERT_PATH
ACCESS_MINUTES = 30
REFRESH_MINUTES = 24 * 60
CLOCK_SKEW = 60
ISSUER = "miverel-console"

EVENT_ENUMS = {  # EventsModel.cs: [EnumMember] values, in declaration order (integers are accepted too)
    "severity": ["info"],
    "source": ["vCenterPlugin"],
    "entity": ["vCenterPlugin", "vCenterUser"],
}


def b64url(data: bytes) -> str:
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def b64url_decode(text: str) -> bytes:
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


def split_jwt(token):
    """-> (header, payload, signing_input, signature) or None"""
    parts = token.split(".")
    if len(parts) != 3:
        return None
    try:
        header = json.loads(b64url_decode(parts[0]))
        payload = json.loads(b64url_decode(parts[1]))
        signature = b64url_decode(parts[2])
    except (ValueError, binascii.Error):
        return None
    if not isinstance(header, dict) or not isinstance(payload, dict):
        return None
    return header, payload, f"{parts[0]}.{parts[1]}".encode(), signature


def time_valid(payload):
    now = time.time()
    try:
        exp = float(payload["exp"])
        nbf = float(payload.get("nbf", 0))
    except (KeyError, TypeError, ValueError):
        return False
    return nbf - CLOCK_SKEW <= now < exp + CLOCK_SKEW


class Console:
    def __init__(self, config_path):
        cfg = configparser.ConfigParser()
        if not cfg.read(config_path):
            raise SystemExit(f"cannot read config '{config_path}'")
        self.appliance = cfg["appliance"]
        self.user = cfg["console"]["user"]
        self.password = cfg["console"]["password"]
        self.full_name = cfg["console"].get("full_name", "")
        self.role = cfg["console"].get("role", "globalAdmin")
        self.secret = os.urandom(32)  # signs the console tokens of this run
        self.sessions = {}  # sid -> {"user", "method", "refresh_jti", "revoked"}
        self.events = []
        self.lock = threading.Lock()

    # --- environment -------------------------------------------------------
    def environment(self):
        node_id = None
        try:
            with open(MACHINE_UUID_PATH) as f:
                node_id = f.read().strip() or None
        except OSError:
            pass
        return {
            "version": self.appliance.get("version"),
            "state": self.appliance.get("state", "ok"),
            "nodeId": node_id,
            "description": self.appliance.get("description", ""),
            "vCenterPluginSetupEndpoint": self.appliance.get("plugin_setup_endpoint"),
        }

    # --- events ------------------------------------------------------------
    def add_event(self, body):
        if not isinstance(body, dict):
            return "body must be a JSON object"
        event = {}
        for field, names in EVENT_ENUMS.items():
            value = body.get(field)
            if isinstance(value, int) and not isinstance(value, bool) and 0 <= value < len(names):
                value = names[value]
            if value not in names:
                return f"'{field}' must be one of {names}"
            event[field] = value
        for field in ("entityName", "description"):
            if not isinstance(body.get(field), str):
                return f"'{field}' is required"
            event[field] = body[field]
        event["time"] = datetime.now(timezone.utc).isoformat()
        with self.lock:
            self.events.append(event)
        print(f"event: {json.dumps(event)}", flush=True)
        return None

    # --- tokens --------------------------------------------------------------
    def _sign(self, claims):
        header = b64url(json.dumps({"alg": "HS256", "typ": "JWT"}, separators=(",", ":")).encode())
        payload = b64url(json.dumps(claims, separators=(",", ":")).encode())
        sig = hmac.new(self.secret, f"{header}.{payload}".encode(), hashlib.sha256).digest()
        return f"{header}.{payload}.{b64url(sig)}"

    def _issue(self, sid, session):
        now = int(time.time())
        base = {"sub": session["user"], "sid": sid, "iss": ISSUER, "amr": session["method"],
                "role": self.role, "iat": now, "nbf": now}
        refresh_jti = str(uuid.uuid4())
        session["refresh_jti"] = refresh_jti
        access = dict(base, jti=str(uuid.uuid4()), typ="access", exp=now + ACCESS_MINUTES * 60)
        refresh = dict(base, jti=refresh_jti, typ="refresh", exp=now + REFRESH_MINUTES * 60)
        return {"access": self._sign(access), "renew": self._sign(refresh), "accessNew": True, "renewNew": True}

    def _new_session(self, method):
        sid = str(uuid.uuid4())
        with self.lock:
            session = {"user": self.user, "method": method, "revoked": False}
            self.sessions[sid] = session
            return self._issue(sid, session)

    def _own_token(self, token, typ):
        """claims and session of a token this console signed, if valid; else None"""
        parts = split_jwt(token or "")
        if parts is None:
            return None
        header, payload, signing_input, signature = parts
        expected = hmac.new(self.secret, signing_input, hashlib.sha256).digest()
        if header.get("alg") != "HS256" or not hmac.compare_digest(expected, signature):
            return None
        if payload.get("typ") != typ or payload.get("iss") != ISSUER or not time_valid(payload):
            return None
        session = self.sessions.get(payload.get("sid"))
        if session is None or session["revoked"] or session["user"] != payload.get("sub"):
            return None
        return payload, session

    def login(self, body):
        if not isinstance(body, dict) or not isinstance(body.get("userName"), str):
            return None
        user = body["userName"]
        if user != self.user:
            return None
        token = body.get("token")
        if token:
            return self._new_session("token") if self._certificate_token_valid(token, user) else None
        password = body.get("password")
        if isinstance(password, str) and self._password_matches(password):
            return self._new_session("password")
        return None

    def _password_matches(self, sent):
        # LoginParams.password carries Base64PasswordConverter: base64 of the password; plain text is taken too
        candidates = [sent]
        try:
            candidates.append(base64.b64decode(sent, validate=True).decode("utf-8"))
        except (binascii.Error, UnicodeDecodeError):
            pass
        return any(hmac.compare_digest(c.encode(), self.password.encode()) for c in candidates)

    @staticmethod
    def _certificate_token_valid(token, user):
        """a JWT signed RS512 with the web console certificate's key (CertificateBasedTokenGenerator)"""
        parts = split_jwt(token)
        if parts is None:
            return False
        header, payload, signing_input, signature = parts
        if header.get("alg") != "RS512" or not time_valid(payload):
            return False
        if payload.get("sub") != user:
            return False
        try:
            with open(WEB_CERT_PATH, "rb") as f:
                public_key = x509.load_pem_x509_certificate(f.read()).public_key()
            public_key.verify(signature, signing_input, padding.PKCS1v15(), hashes.SHA512())
        except (OSError, ValueError, InvalidSignature, TypeError):
            return False
        return True

    def whoami(self, authorization):
        token = (authorization or "").strip()
        if token.lower().startswith("bearer "):
            token = token[7:].strip()
        with self.lock:
            found = self._own_token(token, "access")
        if found is None:
            return None
        payload, session = found
        return {
            "id": str(uuid.uuid5(uuid.NAMESPACE_URL, "miverel-console-user:" + session["user"])),
            "name": session["user"],
            "email": "",
            "fullName": self.full_name,
            "description": "",
            "domain_name": "",
            "authenticationType": session["method"],
            "isAuthenticated": True,
            "serverTime": datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ"),
            "rolesLinkedToUser": [{"roleNames": payload.get("role", self.role), "permissions": []}],
        }

    def renew(self, body):
        if not isinstance(body, dict):
            return None
        with self.lock:
            found = self._own_token(body.get("refreshToken"), "refresh")
            if found is None:
                return None
            payload, session = found
            if payload.get("jti") != session.get("refresh_jti"):  # each refresh token is used once
                return None
            return self._issue(payload["sid"], session)

    def revoke_sso(self):
        with self.lock:
            revoked = [s for s in self.sessions.values() if s["method"] == "token" and not s["revoked"]]
            for s in revoked:
                s["revoked"] = True
        print(f"revokeSso: {len(revoked)} session(s) revoked", flush=True)


class Handler(BaseHTTPRequestHandler):
    console: Console = None
    protocol_version = "HTTP/1.1"

    def _send(self, status, obj):
        data = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def _path(self):
        return "/" + self.path.split("?", 1)[0].strip("/")

    def _body(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        try:
            return json.loads(raw) if raw else None
        except ValueError:
            return None

    def do_GET(self):
        path = self._path()
        if path == "/api/v1":
            return self._send(200, self.console.environment())
        if path == "/api/v2/account/whoami":
            user = self.console.whoami(self.headers.get("authorization"))
            if user is None:
                return self._send(401, {"message": "Invalid or expired token"})
            return self._send(200, user)
        self._send(404, {"message": f"No resource '{path}'"})

    def do_POST(self):
        path = self._path()
        body = self._body()
        if path == "/api/v1/events/add":
            error = self.console.add_event(body)
            if error:
                return self._send(400, {"operation_status": "failed", "message": error})
            return self._send(200, {"operation_status": "success"})
        if path == "/api/v2/account/login":
            tokens = self.console.login(body)
            return self._send(200, tokens) if tokens else self._send(401, {"message": "Login failed"})
        if path == "/api/v2/account/renewToken":
            tokens = self.console.renew(body)
            return self._send(200, tokens) if tokens else self._send(401, {"message": "Invalid or expired refresh token"})
        if path == "/api/v2/account/revokeSso":
            self.console.revoke_sso()
            return self._send(200, {"operation_status": "success"})
        self._send(404, {"message": f"No resource '{path}'"})

    def log_message(self, fmt, *args):
        sys.stdout.write("%s %s\n" % (self.log_date_time_string(), fmt % args))
        sys.stdout.flush()


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--config", default="/etc/miverel/appliance.conf")
    ap.add_argument("--bind", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=8100)
    args = ap.parse_args()
    Handler.console = Console(args.config)
    server = ThreadingHTTPServer((args.bind, args.port), Handler)
    print(f"console stand-in listening on http://{args.bind}:{args.port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
