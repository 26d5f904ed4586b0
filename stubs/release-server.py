#!/usr/bin/env python3
# Stand-in for the release server at launcher.example, which can't be had here.
# Usage (as root): stubs/release-server.py FILE [REVISION]
# Publishes FILE as release REVISION (1 by default) on https://launcher.example/ (127.0.0.1:443):
# release.json, release.sig and releases/<revision>/ZentaRio_CMD_4Leagends.exe, nothing else.
# It signs with a key of its own, not the publisher's, so the launcher refuses the release
# with "Invalid signature".
import base64, hashlib, http.server, json, os, ssl, subprocess, sys, tempfile

HOST = "launcher.example"
data = open(sys.argv[1], "rb").read()
revision = int(sys.argv[2]) if len(sys.argv) > 2 else 1
exe = "releases/%d/ZentaRio_CMD_4Leagends.exe" % revision

with open("/etc/hosts", "r+") as hosts:
    if HOST not in hosts.read().split():
        hosts.write("\n127.0.0.1 %s\n" % HOST)

folder = tempfile.mkdtemp()
key, cert = os.path.join(folder, "key.pem"), os.path.join(folder, "cert.pem")
# Mono keeps every certificate it was told to trust; a subject of its own per run keeps it from
# checking this one against an earlier run's.
subject = "/CN=%s/O=stand-in %s" % (HOST, os.path.basename(folder))
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:3072", "-nodes", "-days", "2", "-keyout", key, "-out", cert,
                "-subj", subject, "-addext", "subjectAltName=DNS:" + HOST], check=True, capture_output=True)
subprocess.run(["cert-sync", "--quiet", "--user", cert], check=True, capture_output=True)

manifest = json.dumps({"schema": 1, "app_id": "cmd4l", "build_id": "CMD4L_V1_20261207", "revision": revision,
                       "exe_file": exe, "exe_sha256": hashlib.sha256(data).hexdigest(), "exe_bytes": len(data)}).encode()
signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", key], input=manifest, check=True, capture_output=True).stdout
files = {"/release.json": manifest, "/release.sig": base64.b64encode(signature), "/" + exe: data}


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = files.get(self.path)
        self.send_response(200 if body is not None else 404)
        self.send_header("Content-Length", str(len(body or b"")))
        self.end_headers()
        self.wfile.write(body or b"")


server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("serving release %d of %s on https://%s/" % (revision, sys.argv[1], HOST), flush=True)
server.serve_forever()
