#!/usr/bin/env python3
"""Stand-in for the update API: answers the updater's GET /available-update from a folder of
NAME-VERSION.msi files (the highest version is the latest) and serves those files."""
import argparse, hashlib, json, os, re
from http.server import BaseHTTPRequestHandler, HTTPServer

parser = argparse.ArgumentParser()
parser.add_argument('folder')
parser.add_argument('--port', type=int, default=8085)
parser.add_argument('--agent-key', required=True)
parser.add_argument('--agent-secret', required=True)
parser.add_argument('--auto-update', default='on')
parser.add_argument('--current-version')
args = parser.parse_args()


def version(name):
    match = re.fullmatch(r'.+-(\d+(?:\.\d+)*)\.msi', name)
    return match and tuple(int(part) for part in match.group(1).split('.'))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        files = [name for name in os.listdir(args.folder) if version(name)]
        name = self.path.lstrip('/')
        if name in files:
            with open(os.path.join(args.folder, name), 'rb') as f:
                return self.answer(f.read(), 'application/octet-stream')
        if name != 'available-update' or not files:
            return self.send_error(404)
        if (self.headers['X-Agent-Key'], self.headers['X-Agent-Secret']) != (args.agent_key, args.agent_secret):
            return self.send_error(401)
        latest = max(files, key=version)
        with open(os.path.join(args.folder, latest), 'rb') as f:
            checksum = hashlib.sha256(f.read()).hexdigest()
        body = {'CurrentVersion': args.current_version, 'LatestVersion': latest[:-4].rsplit('-', 1)[1],
                'AutoUpdate': args.auto_update, 'Checksum': checksum,
                'MSILocation': f'http://127.0.0.1:{args.port}/{latest}'}
        self.answer(json.dumps(body).encode(), 'application/json')

    def answer(self, body, content_type):
        self.send_response(200)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(('127.0.0.1', args.port), Handler).serve_forever()
