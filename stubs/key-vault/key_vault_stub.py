#!/usr/bin/env python3
"""Stand-in for an Azure Key Vault (secrets only) and for the managed-identity token endpoint it is read with.

This is NOT Azure. It listens on 127.0.0.1 and answers from the secrets it is given at start:

    python3 stubs/key-vault/key_vault_stub.py 8096 --secret NAME=VALUE[@VERSION] ... \
        [--cert cert.pem --key key.pem]

Endpoints (standard library only):
    GET /secrets/{name}[/{version}]?api-version=...   without a bearer token -> 401 with the Key Vault challenge
                                                      (WWW-Authenticate: Bearer authorization=..., resource=<this vault>);
                                                      with a token this stand-in issued -> {"value", "id", "attributes"};
                                                      an unknown name or version -> 404 SecretNotFound.
                                                      Without a version the newest given version is answered.
    GET /msi/token?resource=...&api-version=2019-08-01  header X-IDENTITY-HEADER: <the --identity-header value>
                                                      -> {"access_token", "expires_on", "resource", "token_type"}:
                                                      the App Service form of a managed identity.

How Belrorex reaches it (AzureKeyVaultSecretReader builds a plain SecretClient, no options):
  * The descriptor's identity mode "managed-identity" (no client id) takes its token from this stand-in when the
    Bridge runs with  IDENTITY_ENDPOINT=http://127.0.0.1:8096/msi/token  IDENTITY_HEADER=stub  (the variables an
    App Service host sets). The "workload-identity" and "certificate" modes ask Microsoft Entra ID itself
    (login.microsoftonline.com) for a token; that flow cannot be satisfied locally, and nothing here fakes it.
  * Azure.Core sends bearer tokens only over https, so the vault URI must be https: start this stand-in with
    --cert/--key (e.g. openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=127.0.0.1
    -addext subjectAltName=IP:127.0.0.1 -keyout key.pem -out cert.pem) and let the Bridge trust that certificate
    through OpenSSL's  SSL_CERT_FILE  (a bundle of the system CAs plus cert.pem). Over plain http the read fails
    with VAULT_PROVIDER_UNAVAILABLE, as it should.
  * The client then checks that the vault host lies under the challenge's resource domain (myvault.vault.azure.net
    under vault.azure.net), which an IP address never does. The vault URI must therefore be a host name with a
    parent domain, e.g. https://vault.localhost:8096 with "127.0.0.1 vault.localhost" in the hosts file and the
    certificate made for DNS:vault.localhost. Without such a name the read fails (VAULT_PROVIDER_UNAVAILABLE):
    on a machine where that name cannot be added, the vault read cannot be completed locally. Checked here: with
    the two points above met, the managed-identity token flow and the secret read work against this stand-in. The token endpoint is served on the same port, so it is https
    too once --cert is given (IDENTITY_ENDPOINT=https://127.0.0.1:8096/msi/token).
"""
import argparse
import json
import re
import secrets
import ssl
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

SECRETS = {}  # name -> list of (version, value), oldest first
TOKENS = set()
OPTIONS = {}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("key-vault-stub: " + (fmt % args) + "\n")

    def send_json(self, status, body, headers=None):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlparse(self.path)
        query = parse_qs(url.query)
        if url.path.rstrip("/") == "/msi/token":
            if self.headers.get("X-IDENTITY-HEADER") != OPTIONS["identity_header"]:
                return self.send_json(401, {"error": "invalid_request", "error_description": "X-IDENTITY-HEADER is wrong"})
            resource = (query.get("resource") or query.get("scope") or [""])[0]
            token = secrets.token_urlsafe(32)
            TOKENS.add(token)
            return self.send_json(200, {"access_token": token, "expires_on": str(int(time.time()) + 3600),
                                        "resource": resource, "token_type": "Bearer"})

        match = re.fullmatch(r"/secrets/([^/]+)(?:/([^/]*))?", url.path.rstrip("/"))
        if not match:
            return self.send_json(404, {"error": {"code": "NotFound", "message": f"no route {url.path}"}})
        header = self.headers.get("Authorization") or ""
        if not header.startswith("Bearer ") or header[7:] not in TOKENS:
            # Like a real vault (myvault.vault.azure.net -> vault.azure.net) the resource is the host's parent domain.
            host = (self.headers.get("Host") or "vault.localhost").split(":")[0]
            challenge = (f'Bearer authorization="https://login.microsoftonline.com/00000000-0000-0000-0000-000000000000", '
                         f'resource="https://{host if re.fullmatch(r"[0-9.]+", host) else host.split(".", 1)[-1]}"')
            return self.send_json(401, {"error": {"code": "Unauthorized", "message": "AKV10000: Request is missing a Bearer token."}},
                                  {"WWW-Authenticate": challenge})
        name, version = match.group(1), match.group(2) or ""
        versions = SECRETS.get(name, [])
        found = [item for item in versions if item[0] == version] if version else versions[-1:]
        if not found:
            return self.send_json(404, {"error": {"code": "SecretNotFound", "message": f"A secret with (name/id) {name}/{version} was not found."}})
        version, value = found[0]
        base = f"{OPTIONS['scheme']}://{self.headers.get('Host')}"
        self.send_json(200, {"value": value, "id": f"{base}/secrets/{name}/{version}",
                             "attributes": {"enabled": True, "created": int(time.time()), "updated": int(time.time())}})


def main():
    parser = argparse.ArgumentParser(description="Azure Key Vault stand-in (not Azure).")
    parser.add_argument("port", type=int)
    parser.add_argument("--secret", action="append", default=[], help="NAME=VALUE[@VERSION]")
    parser.add_argument("--identity-header", default="stub", help="the IDENTITY_HEADER value the token endpoint expects")
    parser.add_argument("--cert")
    parser.add_argument("--key")
    args = parser.parse_args()
    for item in args.secret:
        name, _, rest = item.partition("=")
        value, _, version = rest.rpartition("@") if "@" in rest else (rest, "", "")
        SECRETS.setdefault(name, []).append((version or secrets.token_hex(16), value))
    OPTIONS.update(port=args.port, identity_header=args.identity_header, scheme="https" if args.cert else "http")
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    if args.cert:
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(args.cert, args.key)
        server.socket = context.wrap_socket(server.socket, server_side=True)
    sys.stderr.write(f"key-vault-stub listening on {OPTIONS['scheme']}://127.0.0.1:{args.port}\n")
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
