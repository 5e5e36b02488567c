#!/usr/bin/env python3
"""Stand-in for the update servers upgrade.example and backup-upgrade.example, on 127.0.0.1.

    python3 stubs/update_server.py DATA_DIR PORT [--down HOST]...

The program reaches it with http_proxy=http://127.0.0.1:PORT; the host is taken from the absolute
URL (from the Host header when the path is plain).
- .../CheckUpdate.php or .../CheckUpdate.ashx?skey=NAME serves the folder DATA_DIR/NAME: with
  isFull=True the JSON file list, else its version alone as text; a missing folder answers 404.
- /files/HASH.file serves the file under DATA_DIR whose MD5 is HASH.
- --down HOST: every request for that host answers 503.
"""
import hashlib
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


def md5(path):
    with open(path, 'rb') as f:
        return hashlib.md5(f.read()).hexdigest()


def walk(folder):
    """(relative path with backslashes, full path) of every file below folder, and its subfolders."""
    files, dirs = [], []
    for root, subdirs, names in os.walk(folder):
        dirs += [os.path.relpath(os.path.join(root, d), folder).replace(os.sep, '\\') for d in subdirs]
        files += [(os.path.relpath(os.path.join(root, n), folder).replace(os.sep, '\\'), os.path.join(root, n))
                  for n in names]
    return sorted(files), sorted(dirs)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        host = url.netloc or self.headers.get('Host', '')
        query = parse_qs(url.query)
        if host.split(':')[0] in DOWN:
            return self.answer(503, 'text/plain', b'down')
        if url.path.endswith(('CheckUpdate.php', 'CheckUpdate.ashx')):
            name = query.get('skey', [''])[0]
            folder = os.path.join(DATA, name)
            if not name or not os.path.isdir(folder):
                return self.answer(404, 'text/plain', b'unknown product')
            paths, dirs = walk(folder)
            files = [{'filename': rel, 'hash': md5(full), 'size': os.path.getsize(full)} for rel, full in paths]
            version = hashlib.md5(''.join(f['filename'] + f['hash'] for f in files).encode()).hexdigest()
            if query.get('isFull') != ['True']:
                return self.answer(200, 'text/plain', version.encode())
            body = {'version': version, 'baseurl': 'http://%s/files/' % host, 'dirs': dirs, 'files': files}
            return self.answer(200, 'application/json', json.dumps(body).encode())
        if url.path.startswith('/files/') and url.path.endswith('.file'):
            for _, full in walk(DATA)[0]:
                if md5(full) == url.path[len('/files/'):-len('.file')]:
                    with open(full, 'rb') as f:
                        return self.answer(200, 'application/octet-stream', f.read())
        self.answer(404, 'text/plain', b'not found')

    def answer(self, status, content_type, body):
        self.send_response(status)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


if __name__ == '__main__':
    DATA, port = sys.argv[1], int(sys.argv[2])
    DOWN = [sys.argv[i + 1] for i, a in enumerate(sys.argv) if a == '--down']
    ThreadingHTTPServer(('127.0.0.1', port), Handler).serve_forever()
