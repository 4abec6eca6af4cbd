#!/usr/bin/env python3
"""Stand-in for the business panel's server (https://panel.example/) and the update server
(https://updates.example/downloads/...), which cannot be reached from here. It serves a plain page, and
with --setup the manifest (computed at start) and the package, on 127.0.0.1:443 with a certificate for
both host names that it makes itself. README.md says how a run uses it."""
import argparse, hashlib, http.server, json, os, ssl, subprocess

parser = argparse.ArgumentParser()
parser.add_argument("--setup")
parser.add_argument("--version", default="1.0.0")
parser.add_argument("--signed", action="store_true")
options = parser.parse_args()

certs = "/tmp/ixrivia-panel-server"
os.makedirs(certs, exist_ok=True)
cert, key = os.path.join(certs, "cert.pem"), os.path.join(certs, "key.pem")
if not os.path.exists(cert):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365", "-keyout", key, "-out", cert,
                    "-subj", "/CN=panel.example", "-addext", "subjectAltName=DNS:panel.example,DNS:updates.example"],
                   check=True, capture_output=True)

manifest = None
if options.setup:
    data = open(options.setup, "rb").read()
    manifest = json.dumps({"version": options.version, "url": "/downloads/IxriVia-Setup.exe", "platform": "windows-x64",
                           "sha256": hashlib.sha256(data).hexdigest(), "bytes": len(data), "signed": options.signed}).encode()
page = b"<!doctype html><title>Business panel (local stand-in)</title><h1>Business panel</h1>"


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/":
            self.answer(200, "text/html; charset=utf-8", page)
        elif path == "/downloads/windows.json" and manifest:
            self.answer(200, "application/json", manifest)
        elif path == "/downloads/IxriVia-Setup.exe" and options.setup:
            self.answer(200, "application/octet-stream", open(options.setup, "rb").read())
        else:
            self.answer(404, "text/plain", b"not found")

    def answer(self, status, kind, body):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("serving https://panel.example/ and https://updates.example/ on 127.0.0.1:443", flush=True)
server.serve_forever()
