#!/usr/bin/env python3
"""Stand-in for ThingSpeak's update API, on 127.0.0.1 at the port given as the first argument
(0 takes a free one). Its first line is its address. A POST to /update with an api_key adds an
entry to that key's channel, answers the entry's id and prints the entry; a missing or empty key
answers 0. It runs until it is killed.
"""
import http.server
import sys
import urllib.parse

channels = {}


class Update(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path != "/update":
            self.send_error(404)
            return
        query = urllib.parse.parse_qs(url.query, keep_blank_values=True)
        key = query.get("api_key", [""])[0]
        body = "0"
        if key:
            channels[key] = channels.get(key, 0) + 1
            body = str(channels[key])
            fields = " ".join("field%d=%s" % (n, query.get("field%d" % n, [""])[0]) for n in range(1, 9))
            print("entry %s api_key=%s %s" % (body, key, fields), flush=True)
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body.encode())

    def log_message(self, format, *args):
        pass


server = http.server.HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Update)
print("http://127.0.0.1:%d/" % server.server_port, flush=True)
server.serve_forever()
