#!/usr/bin/env python3
"""Stand-in for the load-balancing service that hb's lb action asks, which is another program: it
listens on 127.0.0.1 at the given port and answers each GET /loadbalancing/chooseserver with the
next server of the given list, in turn.

Usage: loadbalancer.py PORT SERVER [SERVER ...]
"""
import itertools
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

servers = itertools.cycle(sys.argv[2:])


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if not self.path.startswith("/loadbalancing/chooseserver"):
            self.send_error(404)
            return
        body = next(servers).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
