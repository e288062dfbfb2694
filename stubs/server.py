#!/usr/bin/env python3
"""Stand-in for the vendor's server, on 127.0.0.1 at the port given on the command line.

It does the work the program asks of the real one, from what it is sent:
- accounts (POST /ultima/aaa/login, /api/account/validate) from a plain file of lines
  "name password gid full name": 400 for a missing field, 403 for an unknown account, 401 for a
  wrong password, else a session cookie (with an Expires date a day on) with the account's
  ProfileSummaryData (login) or {"valid": true} (validate);
- social sign-in: GET /social/signin?service=N is the sign-in page of the provider (a plain
  stand-in), whose form posts an account's name and password and is sent on to
  /social/done?uid=...&token=...; POST /v20141007/aaa/loginViaSocialNetwork takes that token;
- version checks (/app/CheckPcClientVersion/, /app/CheckFwVersion/, /vendor/CheckAlrezaFwVersion/)
  compare what they are sent with the latest versions it holds (--app, --fw);
- firmware files from a folder (--fwdir) under /firmware/, and the update zip under /update/;
- uploads (POST /activity/uploadFile/): the dl.bin.gz of the multipart body (its part named
  files[] with a Content-Type header of its own, the body closed by its last delimiter) is
  unpacked, the current record table of the watch memory read, and each record present
  answered as "found" when it was uploaded before, else "inserted" with an id and an actionUrl
  on this server;
  uploads.log counts them;
- pages for register, forget, the website and each activity.
"""
import argparse, email.utils, gzip, hashlib, json, os, re, struct, sys, threading, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

TABLES = (32768, 36864)
RECORDS, RECORD_SIZE, PRESENT = 85, 48, 0x55


def version(text):
    """A version such as 1.00.20 as numbers; None for anything else, such as the "reUpgrade" of a
    watch left in its boot loader by a failed upgrade, which needs one."""
    try:
        return tuple(int(part) for part in text.split("."))
    except ValueError:
        return None


def records_of(memory):
    """The record entries of the current table: the one with the larger counter, 0xFFFFFFFF unused."""
    counters = [struct.unpack_from("<I", memory, t)[0] for t in TABLES]
    used = [(c, t) for c, t in zip(counters, TABLES) if c != 0xFFFFFFFF]
    if not used:
        return []
    table = max(used)[1]
    return [memory[table + 16 + i * RECORD_SIZE: table + 16 + (i + 1) * RECORD_SIZE]
            for i in range(RECORDS) if memory[table + 16 + i * RECORD_SIZE] == PRESENT]


class Server(ThreadingHTTPServer):
    def __init__(self, port, args):
        super().__init__(("127.0.0.1", port), Handler)
        self.args = args
        self.lock = threading.Lock()
        self.tokens = {}      # token -> account name, from the social sign-in
        self.sessions = {}    # cookie -> account name
        self.activities = {}  # record digest -> id

    def accounts(self):
        result = {}
        with open(self.args.accounts, encoding="utf-8") as f:
            for line in f:
                parts = line.split(None, 3)
                if len(parts) >= 3:
                    result[parts[0].lower()] = (parts[1], int(parts[2]), parts[3].strip() if len(parts) > 3 else parts[0])
        return result


class Handler(BaseHTTPRequestHandler):
    def base(self):
        return "http://127.0.0.1:%d" % self.server.server_port

    def answer(self, status, body="", kind="application/json", headers=()):
        data = body.encode("utf-8") if isinstance(body, str) else body
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    def page(self, title, body=""):
        self.answer(200, "<html><head><title>%s</title></head><body><h1>%s</h1>%s</body></html>" % (title, title, body), "text/html")

    def check(self, name, password):
        """The status and account of a name and password."""
        if not name or not password:
            return 400, None
        account = self.server.accounts().get(name.strip().lower())
        if account is None:
            return 403, None
        if account[0] != password:
            return 401, None
        return 200, account

    def session(self, name):
        """A new session of the account, as the Set-Cookie header that starts it."""
        cookie = hashlib.sha1(os.urandom(16)).hexdigest()
        with self.server.lock:
            self.server.sessions[cookie] = name
        return ("Set-Cookie", "session=%s; expires=%s; path=/" % (cookie, email.utils.formatdate(time.time() + 86400, usegmt=True)))

    def profile(self, name, account):
        body = json.dumps({"gid": account[1], "photoUrl": "", "showPhotoUrl": "", "lang": "",
                           "gotoUserActionUrl": self.base() + "/user/%d" % account[1],
                           "goose": {"username": name, "fullname": account[2]}, "requestCnt": 0})
        self.answer(200, body, headers=[self.session(name)])

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length", 0)))

    def do_GET(self):
        url = urllib.parse.urlparse(self.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        args = self.server.args
        if url.path == "/app/CheckPcClientVersion/":
            newer = query.get("version") != args.app
            self.answer(200, json.dumps({"number": args.app, "url": self.base() + "/download" if newer else "",
                                         "zipUrl": self.base() + "/update/RunWatch-%s.zip" % args.app,
                                         "changeLog": self.base() + "/changelog/%s" % args.app}))
        elif url.path in ("/app/CheckFwVersion/", "/vendor/CheckAlrezaFwVersion/"):
            series = "R120" if url.path.startswith("/vendor") else "GW770"
            sent = version(query.get("fwVer", ""))
            newer = sent is None or sent < version(args.fw)
            name = "%s-%s.bin" % (series, args.fw)
            self.answer(200, json.dumps({"upgrade": newer, "url": self.base() + "/firmware/" + name if newer else "",
                                         "newVersion": args.fw, "changeLog": self.base() + "/changelog/" + name}))
        elif url.path.startswith("/firmware/") or url.path.startswith("/update/"):
            folder = args.fwdir if url.path.startswith("/firmware/") else args.updates
            path = os.path.join(folder or "", os.path.basename(url.path))
            if folder and os.path.isfile(path):
                self.answer(200, open(path, "rb").read(), "application/octet-stream")
            else:
                self.answer(404, "not found", "text/plain")
        elif url.path == "/social/signin":
            self.page("Sign in", '<form method="post" action="/social/signin?service=%s">'
                      '<input name="name"><input name="password" type="password"><input type="submit"></form>'
                      % urllib.parse.quote(query.get("service", "")))
        elif url.path == "/social/done":
            self.page("Signed in")
        else:
            self.page(url.path.strip("/") or "EvraVex")

    def do_POST(self):
        url = urllib.parse.urlparse(self.path)
        data = self.body()
        if url.path in ("/ultima/aaa/login", "/api/account/validate"):
            try:
                request = json.loads(data or b"{}")
            except ValueError:
                request = {}
            status, account = self.check(request.get("name"), request.get("password"))
            if status != 200:
                self.answer(status, json.dumps({"error": status}))
            elif url.path == "/api/account/validate":
                self.answer(200, json.dumps({"valid": True}), headers=[self.session(request["name"].strip().lower())])
            else:
                self.profile(request["name"].strip().lower(), account)
        elif url.path == "/social/signin":
            form = dict(urllib.parse.parse_qsl(data.decode("utf-8")))
            status, account = self.check(form.get("name"), form.get("password"))
            if status != 200:
                self.answer(status, "sign-in refused", "text/plain")
                return
            token = hashlib.sha1(os.urandom(16)).hexdigest()
            with self.server.lock:
                self.server.tokens[token] = form["name"].strip().lower()
            uid = "%s-%d" % (dict(urllib.parse.parse_qsl(url.query)).get("service", ""), account[1])
            self.answer(302, "", "text/plain", [("Location", "/social/done?uid=%s&token=%s" % (uid, token))])
        elif url.path == "/v20141007/aaa/loginViaSocialNetwork":
            try:
                request = json.loads(data or b"{}")
            except ValueError:
                request = {}
            if not request.get("serviceToken") or not request.get("serviceUid"):
                self.answer(400, json.dumps({"error": 400}))
                return
            name = self.server.tokens.get(request["serviceToken"])
            account = self.server.accounts().get(name) if name else None
            if account is None or not request["serviceUid"].endswith("-%d" % account[1]):
                self.answer(401, json.dumps({"error": 401}))
            else:
                self.profile(name, account)
        elif url.path == "/activity/uploadFile/":
            self.upload(data)
        else:
            self.answer(404, "not found", "text/plain")

    def upload(self, data):
        cookie = re.search(r"session=(\w+)", self.headers.get("Cookie", ""))
        if not cookie or cookie.group(1) not in self.server.sessions:
            self.answer(401, json.dumps({"error": 401}))
            return
        # The parts lie between the delimiters (CRLF, "--", boundary); the last one is followed by
        # "--". The file is the part named files[] whose Content-Type is a header line of its own.
        boundary = re.search(r"boundary=([^;\s]+)", self.headers.get("Content-Type", ""))
        parts = (b"\r\n" + data).split(b"\r\n--" + boundary.group(1).encode()) if boundary else [b""]
        memory = None
        for part in parts[1:-1] if parts[-1].startswith(b"--") else []:
            head, _, body = part.partition(b"\r\n\r\n")
            lines = head.split(b"\r\n")
            if any(line.startswith(b"Content-Disposition:") and b'name="files[]"' in line for line in lines) \
                    and b"Content-Type: application/dl.bin.gz" in lines:
                memory = body
        try:
            memory = gzip.decompress(memory)
        except (OSError, EOFError, TypeError):
            self.answer(400, json.dumps({"error": "no dl.bin.gz"}))
            return
        found, inserted = [], []
        with self.server.lock:
            for record in records_of(memory):
                digest = hashlib.sha1(record).hexdigest()
                if digest in self.server.activities:
                    found.append({"id": self.server.activities[digest]})
                else:
                    self.server.activities[digest] = len(self.server.activities) + 1
                    inserted.append({"id": self.server.activities[digest],
                                     "actionUrl": self.base() + "/activity/%d" % self.server.activities[digest]})
            with open(self.server.args.log, "a") as log:
                log.write("upload %d bytes found %d inserted %d\n" % (len(memory), len(found), len(inserted)))
        self.answer(200, json.dumps({"found": found, "inserted": inserted}))

    def log_message(self, format, *args):
        sys.stderr.write("server: %s\n" % (format % args))


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("port", type=int)
    parser.add_argument("--accounts", required=True, help="lines of: name password gid full name")
    parser.add_argument("--app", default="16.11.001", help="latest program version")
    parser.add_argument("--fw", default="1.00.20", help="latest watch firmware version")
    parser.add_argument("--fwdir", help="folder of firmware files")
    parser.add_argument("--updates", help="folder of program update zips")
    parser.add_argument("--log", default="uploads.log")
    args = parser.parse_args()
    Server(args.port, args).serve_forever()


if __name__ == "__main__":
    main()
