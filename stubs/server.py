#!/usr/bin/env python3
"""Stand-in for the device server, on 127.0.0.1:PORT. POST /receive/internetMessage stores a JSON message
shaped like DeviceStateDto (as a device sends it); GET /api/getDeviceHistory?deviceId=N lists that
device's messages, oldest first. Usage: server.py PORT"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

messages = []


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != '/receive/internetMessage':
            return self.send_error(404)
        messages.append(json.loads(self.rfile.read(int(self.headers['Content-Length']))))
        self.reply(b'')

    def do_GET(self):
        url = urlparse(self.path)
        if url.path != '/api/getDeviceHistory':
            return self.send_error(404)
        device_id = int(parse_qs(url.query)['deviceId'][0])
        self.reply(json.dumps([m for m in messages if m.get('deviceId') == device_id]).encode())

    def reply(self, body):
        self.send_response(200)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
