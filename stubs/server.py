#!/usr/bin/env python3
"""Stand-in for CetsBoot's application server and its news feed (Python standard library only).

http://127.0.0.1:8080 (or the port given as the first argument) serves the folder stubs/site.
Every request needs HTTP Basic credentials that match a "user:password" line of stubs/users,
otherwise 401.
- POST to a folder of the site that holds config.xml (the base URL, e.g. /app/): the body, gzipped
  or plain, must be a Logon document; the answer is a Response with that Config and a LoadList of
  the files under <base>/cets_bin45/ (.exe then .dll files as Program, the rest as Data, each with
  Url, Time and Size). Any other request document gets a Response/Err.
- GET: the file with Content-Length and Last-Modified; 304 when If-Modified-Since is not older
  than the file; 404 when there is no such file.
https://127.0.0.1:443, reached as loginnews.example with the certificate that stubs/start makes in
stubs/certs, serves /feeds/posts/default: the Atom feed of stubs/news.xml, newest post first, from
start-index (counted from 1) for max-results posts.
"""
import base64
import gzip
import os
import ssl
import sys
import threading
import urllib.parse
import xml.etree.ElementTree as ET
from datetime import datetime, timezone
from email.utils import formatdate, parsedate_to_datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
SITE = os.path.join(HERE, "site")
ATOM = "http://www.w3.org/2005/Atom"
ET.register_namespace("", ATOM)


def error(text):
    resp = ET.Element("Response")
    err = ET.SubElement(resp, "Err")
    ET.SubElement(err, "ErrorNr").text = "1"
    ET.SubElement(err, "ErrorText").text = text
    return resp


def load_list(folder, url):
    """The files under folder, .exe files first, then .dll files, then the rest, as a LoadList."""
    def rank(name):
        return {".exe": 0, ".dll": 1}.get(os.path.splitext(name)[1].lower(), 2)
    names = sorted(os.path.relpath(os.path.join(d, n), folder) for d, _, ns in os.walk(folder) for n in ns)
    loadlist = ET.Element("LoadList")
    for name in sorted(names, key=rank):
        st = os.stat(os.path.join(folder, name))
        ET.SubElement(loadlist, "Program" if rank(name) < 2 else "Data",
                      Url=url + urllib.parse.quote(name.replace(os.sep, "/")),
                      Time=datetime.fromtimestamp(int(st.st_mtime), timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ"),
                      Size=str(st.st_size))
    return loadlist


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body=b"", headers=()):
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


class NewsHandler(Handler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path != "/feeds/posts/default":
            return self.send(404)
        query = urllib.parse.parse_qs(url.query)
        start = int(query.get("start-index", ["1"])[0]) - 1
        count = int(query.get("max-results", ["25"])[0])
        feed = ET.parse(os.path.join(HERE, "news.xml")).getroot()
        entries = feed.findall("{%s}entry" % ATOM)
        for entry in entries:
            feed.remove(entry)
        entries.sort(key=lambda entry: entry.findtext("{%s}published" % ATOM), reverse=True)
        feed.extend(entries[start:start + count])
        self.send(200, ET.tostring(feed, encoding="utf-8", xml_declaration=True), [("Content-Type", "application/atom+xml")])


class AppHandler(Handler):
    def local_path(self):
        return os.path.join(SITE, urllib.parse.unquote(urllib.parse.urlsplit(self.path).path).lstrip("/"))

    def authorized(self):
        auth = self.headers.get("Authorization", "")
        with open(os.path.join(HERE, "users"), encoding="utf-8") as f:
            users = {line.strip() for line in f if line.strip()}
        try:
            if auth.startswith("Basic ") and base64.b64decode(auth[6:]).decode("utf-8") in users:
                return True
        except ValueError:
            pass
        self.send(401, headers=[("WWW-Authenticate", 'Basic realm="CetsBoot"')])
        return False

    def do_POST(self):
        if not self.authorized():
            return
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if body[:2] == b"\x1f\x8b":
            body = gzip.decompress(body)
        base = self.local_path()
        try:
            request = ET.fromstring(body)
            if request.tag != "Logon":
                resp = error("Unknown request: " + request.tag)
            elif not os.path.isfile(os.path.join(base, "config.xml")):
                resp = error("No application at " + self.path)
            else:
                resp = ET.Element("Response")
                resp.append(ET.parse(os.path.join(base, "config.xml")).getroot())
                url = "http://%s%s" % (self.headers["Host"], self.path.rstrip("/") + "/cets_bin45/")
                resp.append(load_list(os.path.join(base, "cets_bin45"), url))
        except ET.ParseError as ex:
            resp = error("Bad request: %s" % ex)
        self.send(200, ET.tostring(resp, encoding="utf-8", xml_declaration=True), [("Content-Type", "text/xml")])

    def do_GET(self):
        if not self.authorized():
            return
        path = self.local_path()
        if not os.path.isfile(path):
            return self.send(404)
        mtime = int(os.stat(path).st_mtime)
        modified = [("Last-Modified", formatdate(mtime, usegmt=True))]
        try:
            since = parsedate_to_datetime(self.headers["If-Modified-Since"]).timestamp()
        except (TypeError, ValueError):
            since = None
        if since is not None and since >= mtime:
            return self.send(304, headers=modified)
        with open(path, "rb") as f:
            self.send(200, f.read(), modified + [("Content-Type", "application/octet-stream")])


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
    news = ThreadingHTTPServer(("127.0.0.1", 443), NewsHandler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(HERE, "certs", "loginnews.pem"), os.path.join(HERE, "certs", "loginnews.key"))
    news.socket = context.wrap_socket(news.socket, server_side=True)
    threading.Thread(target=news.serve_forever, daemon=True).start()
    ThreadingHTTPServer(("127.0.0.1", port), AppHandler).serve_forever()
