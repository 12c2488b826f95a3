#!/usr/bin/env python3
"""Plain stand-in for the vendor's licence and version services, served over HTTPS for both of the
host names the program calls. The licence part always refuses: activate and refresh answer 403
"inactive", deactivate never answers "released". The version part answers the latest version
written in the file given with --latest-file (read on every request). No key or licence is made.

Usage: vendor.py --cert CERT --key KEY --latest-file FILE [--port 443]"""
import argparse
from http.server import BaseHTTPRequestHandler
from https_server import serve

class Handler(BaseHTTPRequestHandler):
    def answer(self, status, text):
        body = text.encode()
        self.send_response(status)
        self.send_header('Content-Type', 'text/plain')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        self.rfile.read(int(self.headers.get('Content-Length') or 0))
        if self.path in ('/v1/activate', '/v1/refresh'):
            return self.answer(403, 'inactive')
        if self.path == '/v1/deactivate':
            return self.answer(200, 'unknown key')
        self.answer(404, 'not found')

    def do_GET(self):
        if self.path == '/v1/version':
            with open(self.server.latest_file) as f:
                return self.answer(200, f.read().strip())
        self.answer(404, 'not found')

    def log_message(self, *args):
        pass

def main():
    a = argparse.ArgumentParser()
    for name in ('cert', 'key', 'latest-file'):
        a.add_argument('--' + name, required=True)
    a.add_argument('--port', type=int, default=443)
    o = a.parse_args()
    serve(Handler, o.port, o.cert, o.key, latest_file=o.latest_file)

if __name__ == '__main__':
    main()
