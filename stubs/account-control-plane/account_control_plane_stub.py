#!/usr/bin/env python3
"""Stand-in for the Belrorex account control plane (managed Lumen enrollment and policy sync).

This is NOT the account service. It listens on 127.0.0.1, keeps devices in memory and answers the
calls LumenPolicySyncService makes, from what it is sent:

    python3 stubs/account-control-plane/account_control_plane_stub.py 8095 \
        [--org ID:NAME:SLUG:ROLE ...] [--policy policy.json] [--approval]

Point Belrorex at it with  LumenAdmin__Enabled=true  LumenAdmin__AccountBaseUrl=http://127.0.0.1:8095

Endpoints (standard library only; errors are {"error": {"code", "message"}}):
    GET    /api/organizations                  Bearer <any account token> -> {"organizations": [...the --org values...]}
    POST   /api/lumen/enrollments              Bearer <account token>; {"tenantId", "displayName", "devicePublicJwk"}
                                               -> {"deviceId", "status", "deviceGrant", "trust", "envelope"}
                                               status is "active", or "pending-approval" with --approval (no envelope then).
                                               With --org given, a tenantId not among them -> 403 TENANT_ACCESS_DENIED.
    POST   /api/lumen/devices/{id}/sync        Bearer <device grant>; {"highestAcceptedRevision", "proof"}
                                               -> {"status", "deviceGrant" (rotated), "envelope"};
                                               403 DEVICE_REVOKED / DEVICE_SUSPENDED / DEVICE_PENDING_APPROVAL by status.
    DELETE /api/lumen/devices/{id}             Bearer <device grant> -> the device is revoked.
    POST   /stub/devices/{id}/status           {"status": "active" | "suspended" | "revoked"} (for trying the states by hand)

Envelopes are {"keyId", "payload": base64url(JSON), "signature": base64url(RS256 over the payload bytes)}, signed
with an RSA-2048 key made at start (pure-Python arithmetic; the public key is sent as "trust" at enrollment).
The payload carries tenantId, deviceId, revision, issuedAt, refreshAfter, offlineGraceUntil, "policy" and
"credentialReferences", taken from --policy (re-read on every call):
    {"revision": 1, "refreshAfterSeconds": 900, "offlineGraceSeconds": 86400,
     "policy": {"maxLocus": "private"}, "credentialReferences": [{"referenceId", "version", "updatedAt",
     "kind": "azure-key-vault", "providerId", "custodyMode": "customer-vault"}]}
The device proof sent with a sync (ES256 with the device key) is NOT checked: the standard library has no ECDSA.
"""
import argparse
import base64
import datetime
import hashlib
import json
import re
import secrets
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DEVICES = {}
ORGS = []
OPTIONS = {}
KEY = {}
SMALL_PRIMES = [p for p in range(3, 2000) if all(p % d for d in range(2, int(p ** 0.5) + 1))]


def b64u(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def probable_prime(n):
    if any(n % p == 0 for p in SMALL_PRIMES):
        return n in SMALL_PRIMES
    d, r = n - 1, 0
    while d % 2 == 0:
        d, r = d // 2, r + 1
    for _ in range(40):
        x = pow(secrets.randbelow(n - 3) + 2, d, n)
        if x in (1, n - 1):
            continue
        for _ in range(r - 1):
            x = pow(x, 2, n)
            if x == n - 1:
                break
        else:
            return False
    return True


def random_prime(bits):
    while True:
        candidate = secrets.randbits(bits) | (1 << (bits - 1)) | (1 << (bits - 2)) | 1
        if probable_prime(candidate):
            return candidate


def make_key():
    e = 65537
    while True:
        p, q = random_prime(1024), random_prime(1024)
        phi = (p - 1) * (q - 1)
        if p != q and phi % e:
            n = p * q
            KEY.update(n=n, e=e, d=pow(e, -1, phi), kid="stub-" + hashlib.sha256(str(n).encode()).hexdigest()[:12])
            return


def sign(message):
    """RSASSA-PKCS1-v1_5 with SHA-256."""
    size = (KEY["n"].bit_length() + 7) // 8
    digest_info = bytes.fromhex("3031300d060960864801650304020105000420") + hashlib.sha256(message).digest()
    encoded = b"\x00\x01" + b"\xff" * (size - len(digest_info) - 3) + b"\x00" + digest_info
    return pow(int.from_bytes(encoded, "big"), KEY["d"], KEY["n"]).to_bytes(size, "big")


def trust():
    n, e = KEY["n"], KEY["e"]
    return {"issuer": OPTIONS["issuer"], "keyId": KEY["kid"], "algorithm": "RS256",
            "publicJwk": {"kty": "RSA", "n": b64u(n.to_bytes((n.bit_length() + 7) // 8, "big")),
                          "e": b64u(e.to_bytes(3, "big"))}}


def load_policy():
    if not OPTIONS.get("policy"):
        return {}
    with open(OPTIONS["policy"], encoding="utf-8") as handle:
        return json.load(handle)


def iso(moment):
    return moment.strftime("%Y-%m-%dT%H:%M:%SZ")


def envelope(device_id):
    device = DEVICES[device_id]
    source = load_policy()
    now = datetime.datetime.now(datetime.timezone.utc)
    payload = {
        "tenantId": device["tenantId"], "deviceId": device_id, "revision": int(source.get("revision", 1)),
        "issuedAt": iso(now),
        "refreshAfter": iso(now + datetime.timedelta(seconds=int(source.get("refreshAfterSeconds", 900)))),
        "offlineGraceUntil": iso(now + datetime.timedelta(seconds=int(source.get("offlineGraceSeconds", 86400)))),
        "policy": source.get("policy", {}),
        "credentialReferences": source.get("credentialReferences", []),
    }
    data = json.dumps(payload).encode()
    return {"keyId": KEY["kid"], "payload": b64u(data), "signature": b64u(sign(data))}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("account-control-plane-stub: " + (fmt % args) + "\n")

    def send_json(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def fail(self, status, code, message):
        self.send_json(status, {"error": {"code": code, "message": message}})

    def bearer(self):
        header = self.headers.get("Authorization") or ""
        return header[7:].strip() if header.lower().startswith("bearer ") else ""

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            return json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            return {}

    def device(self, device_id):
        device = DEVICES.get(device_id)
        if device is None or not secrets.compare_digest(device["grant"], self.bearer()):
            self.fail(401, "DEVICE_GRANT_INVALID", "The device grant is not valid for this device.")
            return None
        return device

    def do_GET(self):
        if self.path.split("?")[0].rstrip("/") != "/api/organizations":
            return self.fail(404, "NOT_FOUND", f"no route {self.path}")
        if not self.bearer():
            return self.fail(401, "ACCOUNT_SIGN_IN_REQUIRED", "A bearer token is required.")
        self.send_json(200, {"organizations": ORGS})

    def do_POST(self):
        path = self.path.split("?")[0].rstrip("/")
        request = self.body()
        if path == "/api/lumen/enrollments":
            if not self.bearer():
                return self.fail(401, "ACCOUNT_SIGN_IN_REQUIRED", "A bearer token is required.")
            tenant, name, jwk = request.get("tenantId"), request.get("displayName"), request.get("devicePublicJwk")
            if not tenant or not name or not isinstance(jwk, dict) or jwk.get("kty") != "EC":
                return self.fail(400, "INVALID_REQUEST", "tenantId, displayName and an EC devicePublicJwk are required.")
            if ORGS and tenant not in [org["id"] for org in ORGS]:
                return self.fail(403, "TENANT_ACCESS_DENIED", f"The account is not a member of '{tenant}'.")
            device_id = "dev-" + uuid.uuid4().hex[:12]
            status = "pending-approval" if OPTIONS["approval"] else "active"
            DEVICES[device_id] = {"tenantId": tenant, "name": name, "status": status,
                                  "grant": secrets.token_urlsafe(24), "jwk": jwk}
            answer = {"deviceId": device_id, "status": status, "deviceGrant": DEVICES[device_id]["grant"], "trust": trust()}
            if status == "active":
                answer["envelope"] = envelope(device_id)
            return self.send_json(200, answer)
        match = re.fullmatch(r"/api/lumen/devices/([^/]+)/sync", path)
        if match:
            device = self.device(match.group(1))
            if device is None:
                return None
            refusals = {"revoked": "DEVICE_REVOKED", "suspended": "DEVICE_SUSPENDED", "pending-approval": "DEVICE_PENDING_APPROVAL"}
            if device["status"] in refusals:
                return self.fail(403, refusals[device["status"]], f"The device is {device['status']}.")
            device["grant"] = secrets.token_urlsafe(24)
            return self.send_json(200, {"status": device["status"], "deviceGrant": device["grant"],
                                        "envelope": envelope(match.group(1))})
        match = re.fullmatch(r"/stub/devices/([^/]+)/status", path)
        if match and match.group(1) in DEVICES and request.get("status") in ("active", "suspended", "revoked"):
            DEVICES[match.group(1)]["status"] = request["status"]
            return self.send_json(200, {"deviceId": match.group(1), "status": request["status"]})
        self.fail(404, "NOT_FOUND", f"no route {self.path}")

    def do_DELETE(self):
        match = re.fullmatch(r"/api/lumen/devices/([^/]+)", self.path.split("?")[0].rstrip("/"))
        if not match:
            return self.fail(404, "NOT_FOUND", f"no route {self.path}")
        device = self.device(match.group(1))
        if device is not None:
            device["status"] = "revoked"
            self.send_json(200, {"removed": True})


def main():
    parser = argparse.ArgumentParser(description="Account control plane stand-in (not the account service).")
    parser.add_argument("port", type=int)
    parser.add_argument("--org", action="append", default=[], help="ID:NAME:SLUG:ROLE of an organization to list")
    parser.add_argument("--policy", help="JSON file of the policy, revision and credential references to send")
    parser.add_argument("--approval", action="store_true", help="new devices wait for approval")
    args = parser.parse_args()
    for org in args.org:
        parts = (org.split(":") + ["", "", "", ""])[:4]
        ORGS.append({"id": parts[0], "name": parts[1] or parts[0], "slug": parts[2] or parts[0], "role": parts[3] or "member"})
    OPTIONS.update(policy=args.policy, approval=args.approval, issuer=f"http://127.0.0.1:{args.port}")
    make_key()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    sys.stderr.write(f"account-control-plane-stub listening on http://127.0.0.1:{args.port}\n")
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
