#!/usr/bin/env python3
"""Stand-in for an outside FHIR R4 server (for Belrorex's conformance probe and walk).

This is NOT a FHIR server: it checks nothing and implements no search parameters. It listens on
127.0.0.1, keeps in memory the resources sent to it and serves them back, so the conformance jobs
can run on this machine without a real endpoint.

    python3 stubs/fhir-server/fhir_server_stub.py 8090 [--token TOKEN]

Base URL: http://127.0.0.1:8090  (give it as the conform request's "endpoint").

Endpoints (JSON only, standard library only):
    POST /{type}          -> 201, keeps the resource under a new id (or its own "id")
    PUT  /{type}/{id}     -> 200/201, keeps the resource under that id
    GET  /{type}/{id}     -> the resource, or 404 with an OperationOutcome
    GET  /{type}          -> a searchset Bundle of every kept resource of the type
                             (_count limits the entries; other parameters are ignored)
    DELETE /{type}/{id}   -> 204
    GET  /metadata        -> a CapabilityStatement made from what it holds: one rest.resource per
                             type kept, with read/search-type/create/update interactions and the
                             union of the kept resources' meta.profile as supportedProfile
With --token, requests without "Authorization: Bearer TOKEN" get 401.
"""
import argparse
import json
import sys
import threading
import uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

STORE = {}  # type -> {id -> resource}
LOCK = threading.Lock()
FHIR_JSON = "application/fhir+json"


def now():
    return datetime.now(timezone.utc).isoformat(timespec="seconds").replace("+00:00", "Z")


def outcome(code, text):
    return {"resourceType": "OperationOutcome",
            "issue": [{"severity": "error", "code": code, "diagnostics": text}]}


def capability(base):
    with LOCK:
        types = sorted(STORE)
        resources = []
        for t in types:
            profiles = sorted({p for r in STORE[t].values() for p in r.get("meta", {}).get("profile", [])})
            entry = {"type": t, "interaction": [{"code": c} for c in ("read", "search-type", "create", "update")]}
            if profiles:
                entry["supportedProfile"] = profiles
            resources.append(entry)
    return {"resourceType": "CapabilityStatement", "status": "active", "date": now(), "kind": "instance",
            "software": {"name": "belrorex-fhir-stub"}, "implementation": {"description": "FHIR stand-in", "url": base},
            "fhirVersion": "4.0.1", "format": ["json"],
            "rest": [{"mode": "server", "resource": resources}]}


class Handler(BaseHTTPRequestHandler):
    token = None
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("fhir-stub: " + (fmt % args) + "\n")

    def send(self, status, body=None, location=None):
        data = b"" if body is None else json.dumps(body).encode()
        self.send_response(status)
        if body is not None:
            self.send_header("Content-Type", FHIR_JSON + "; charset=utf-8")
        if location:
            self.send_header("Location", location)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def base(self):
        return f"http://{self.headers.get('Host', '127.0.0.1')}"

    def parts(self):
        url = urlsplit(self.path)
        return [p for p in url.path.split("/") if p], parse_qs(url.query)

    def authorized(self):
        if self.token and self.headers.get("Authorization") != f"Bearer {self.token}":
            self.send(401, outcome("security", "A bearer token is required."))
            return False
        return True

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            resource = json.loads(self.rfile.read(length) or b"null")
        except ValueError:
            resource = None
        return resource if isinstance(resource, dict) else None

    def keep(self, rtype, rid, resource):
        resource["resourceType"] = rtype
        resource["id"] = rid
        meta = resource.setdefault("meta", {})
        meta["lastUpdated"] = now()
        meta["versionId"] = str(int(meta.get("versionId", "0")) + 1)
        with LOCK:
            existed = rid in STORE.get(rtype, {})
            STORE.setdefault(rtype, {})[rid] = resource
        return existed

    def do_GET(self):
        if not self.authorized():
            return
        parts, query = self.parts()
        if parts == ["metadata"]:
            return self.send(200, capability(self.base()))
        if len(parts) == 2:
            with LOCK:
                resource = STORE.get(parts[0], {}).get(parts[1])
            if resource is None:
                return self.send(404, outcome("not-found", f"{parts[0]}/{parts[1]} is not known."))
            return self.send(200, resource)
        if len(parts) == 1:
            with LOCK:
                found = list(STORE.get(parts[0], {}).values())
            total = len(found)
            try:
                count = int(query.get("_count", [total])[0])
                found = found[:max(count, 0)]
            except ValueError:
                pass
            base = self.base()
            return self.send(200, {"resourceType": "Bundle", "type": "searchset", "total": total,
                                   "link": [{"relation": "self", "url": base + self.path}],
                                   "entry": [{"fullUrl": f"{base}/{r['resourceType']}/{r['id']}", "resource": r,
                                              "search": {"mode": "match"}} for r in found]})
        self.send(404, outcome("not-found", "Unknown path."))

    def do_POST(self):
        if not self.authorized():
            return
        parts, _ = self.parts()
        resource = self.body()
        if len(parts) != 1 or resource is None or resource.get("resourceType", parts[0]) != parts[0]:
            return self.send(400, outcome("invalid", "POST /{type} with a resource of that type."))
        rid = resource.get("id") or uuid.uuid4().hex
        self.keep(parts[0], rid, resource)
        self.send(201, resource, location=f"{self.base()}/{parts[0]}/{rid}/_history/{resource['meta']['versionId']}")

    def do_PUT(self):
        if not self.authorized():
            return
        parts, _ = self.parts()
        resource = self.body()
        if len(parts) != 2 or resource is None or resource.get("resourceType", parts[0]) != parts[0]:
            return self.send(400, outcome("invalid", "PUT /{type}/{id} with a resource of that type."))
        existed = self.keep(parts[0], parts[1], resource)
        self.send(200 if existed else 201, resource)

    def do_DELETE(self):
        if not self.authorized():
            return
        parts, _ = self.parts()
        if len(parts) == 2:
            with LOCK:
                STORE.get(parts[0], {}).pop(parts[1], None)
            return self.send(204)
        self.send(400, outcome("invalid", "DELETE /{type}/{id}."))


def main():
    parser = argparse.ArgumentParser(description="FHIR R4 stand-in server")
    parser.add_argument("port", type=int)
    parser.add_argument("--token", help="require Authorization: Bearer TOKEN")
    args = parser.parse_args()
    Handler.token = args.token
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"fhir-stub listening on http://127.0.0.1:{server.server_address[1]}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
