#!/usr/bin/env python3
"""Stand-in for Google Cloud Storage (and the Google OAuth token endpoint) on loopback.

GoogleCloudStorageService reaches it through the setting GoogleCloudStorage:BaseUrl (the JSON API root,
e.g. http://127.0.0.1:4443/storage/v1/). It keeps objects on disk under DATA_DIR/<bucket>/ and serves the
routes that Google.Cloud.Storage.V1's StorageClient calls: resumable and multipart upload, metadata and
media download, delete, GET of signed links (path style, expiry checked); plus POST /token for the service-account credential's token_uri.
Usage: gcs_stub.py [port] [data_dir]
"""
import base64, datetime, gzip, hashlib, json, os, sys, urllib.parse, uuid
from email.parser import BytesParser
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 4443
DATA = sys.argv[2] if len(sys.argv) > 2 else "/tmp/obnora-stubs/gcs/data"
SESSIONS = {}  # upload_id -> dict(bucket, name, contentType, data)

_T = []
for i in range(256):
    c = i
    for _ in range(8):
        c = (c >> 1) ^ 0x82F63B78 if c & 1 else c >> 1
    _T.append(c)

def crc32c(data):
    c = 0xFFFFFFFF
    for b in data:
        c = _T[(c ^ b) & 0xFF] ^ (c >> 8)
    return base64.b64encode((c ^ 0xFFFFFFFF).to_bytes(4, "big")).decode()

def path_of(bucket, name):
    return os.path.join(DATA, bucket, urllib.parse.quote(name, safe=""))

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *a):
        pass

    def send(self, code, body=b"", ctype="application/json", headers=None):
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode()
        self.send_response(code)
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        data = self.rfile.read(n) if n else b""
        return gzip.decompress(data) if self.headers.get("Content-Encoding") == "gzip" else data

    def route(self):
        u = urllib.parse.urlsplit(self.path)
        q = dict(urllib.parse.parse_qsl(u.query))
        parts = [urllib.parse.unquote(p) for p in u.path.split("/")[1:]]  # empty segments kept: an object name may begin with "/"
        if parts and parts[0] in ("upload", "download"):
            kind, parts = parts[0], parts[1:]
        else:
            kind = "api"
        # storage/v1/b/<bucket>/o[/<object>]
        if parts[:2] == ["storage", "v1"] and len(parts) >= 4 and parts[2] == "b" and parts[4:5] in ([], ["o"]):
            bucket = parts[3]
            name = "/".join(parts[5:]) if len(parts) > 5 else None
            return kind, bucket, name, q
        # a signed link (UrlSigner, path style): /<bucket>/<object>?X-Goog-Date=..&X-Goog-Expires=..&X-Goog-Signature=..
        if "X-Goog-Signature" in q and len(parts) >= 2:
            expires = datetime.datetime.strptime(q["X-Goog-Date"], "%Y%m%dT%H%M%SZ") + datetime.timedelta(seconds=int(q["X-Goog-Expires"]))
            return ("signed" if datetime.datetime.utcnow() <= expires else "expired"), parts[0], "/".join(parts[1:]), q
        return kind, None, None, q

    def meta(self, bucket, name):
        p = path_of(bucket, name)
        with open(p + ".json") as f:
            return json.load(f)

    def store(self, bucket, name, data, ctype):
        os.makedirs(os.path.join(DATA, bucket), exist_ok=True)
        p = path_of(bucket, name)
        with open(p, "wb") as f:
            f.write(data)
        base = "http://%s" % self.headers.get("Host", "127.0.0.1:%d" % PORT)
        m = {"kind": "storage#object", "id": "%s/%s/1" % (bucket, name), "name": name, "bucket": bucket,
             "generation": "1", "metageneration": "1", "contentType": ctype or "application/octet-stream",
             "size": str(len(data)), "md5Hash": base64.b64encode(hashlib.md5(data).digest()).decode(),
             "crc32c": crc32c(data),
             "mediaLink": "%s/download/storage/v1/b/%s/o/%s?alt=media" % (base, bucket, urllib.parse.quote(name, safe=""))}
        with open(p + ".json", "w") as f:
            json.dump(m, f)
        return m

    def do_POST(self):
        if self.path.startswith("/token"):
            self.body()
            return self.send(200, {"access_token": "stand-in-token", "expires_in": 3600, "token_type": "Bearer"})
        kind, bucket, name, q = self.route()
        data = self.body()
        if kind != "upload" or not bucket:
            return self.send(404, {"error": {"code": 404, "message": "Not Found"}})
        if q.get("uploadType") == "resumable":
            m = json.loads(data or b"{}")
            uid = uuid.uuid4().hex
            SESSIONS[uid] = {"bucket": bucket, "name": m.get("name") or q.get("name"),
                             "contentType": m.get("contentType") or self.headers.get("X-Upload-Content-Type"), "data": b""}
            loc = "http://%s/upload/storage/v1/b/%s/o?uploadType=resumable&upload_id=%s" % (self.headers.get("Host"), bucket, uid)
            return self.send(200, b"", headers={"Location": loc})
        if q.get("uploadType") == "multipart":
            msg = BytesParser().parsebytes(b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n" + data)
            meta_part, media_part = msg.get_payload()
            m = json.loads(meta_part.get_payload(decode=True))
            return self.send(200, self.store(bucket, m.get("name") or q.get("name"), media_part.get_payload(decode=True),
                                             m.get("contentType") or media_part.get_content_type()))
        return self.send(200, self.store(bucket, q.get("name"), data, self.headers.get("Content-Type")))

    def do_PUT(self):
        kind, bucket, name, q = self.route()
        data = self.body()
        s = SESSIONS.get(q.get("upload_id", ""))
        if kind != "upload" or s is None:
            return self.send(404, {"error": {"code": 404, "message": "No such upload"}})
        s["data"] += data
        total = (self.headers.get("Content-Range") or "*/*").rsplit("/", 1)[-1]
        if total != "*" and len(s["data"]) >= int(total):
            del SESSIONS[q["upload_id"]]
            return self.send(200, self.store(s["bucket"], s["name"], s["data"], s["contentType"]))
        return self.send(308, b"", headers={"Range": "bytes=0-%d" % (len(s["data"]) - 1)} if s["data"] else {})

    def do_GET(self):
        kind, bucket, name, q = self.route()
        if not bucket or not name or not os.path.exists(path_of(bucket, name)):
            return self.send(404, {"error": {"code": 404, "message": "No such object"}})
        if kind == "expired":
            return self.send(400, {"error": {"code": 400, "message": "Signed link expired"}})
        m = self.meta(bucket, name)
        if q.get("alt") == "media" or kind == "signed":
            with open(path_of(bucket, name), "rb") as f:
                data = f.read()
            return self.send(200, data, m["contentType"], {"x-goog-hash": "crc32c=%s,md5=%s" % (m["crc32c"], m["md5Hash"])})
        return self.send(200, m)

    def do_DELETE(self):
        kind, bucket, name, q = self.route()
        p = path_of(bucket, name) if bucket and name else None
        if not p or not os.path.exists(p):
            return self.send(404, {"error": {"code": 404, "message": "No such object"}})
        os.remove(p)
        os.remove(p + ".json")
        return self.send(204, b"")

if __name__ == "__main__":
    os.makedirs(DATA, exist_ok=True)
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
