#!/usr/bin/env python3
"""Stands in for the web server that takes ratings, at WebUrl of the program's App.config (or the
file given as the first argument). A rating (responderid=EvaluateResponder&action=evaluate) with an
account, a ticket and a score is printed, one line each, and answered 200; one without them 400."""
import os, sys
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
CONFIG = sys.argv[1] if len(sys.argv) > 1 else os.path.join(HERE, '..', 'src', 'App.config')
SETTINGS = {add.get('key'): add.get('value') for add in ET.parse(CONFIG).iter('add')}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        query = {key: values[0] for key, values in parse_qs(urlsplit(self.path).query).items()}
        if query.get('responderid') != 'EvaluateResponder' or query.get('action') != 'evaluate':
            self.answer(404, 'unknown request')
        elif not all(query.get(key) for key in ('account', 'ticket', 'score')):
            self.answer(400, 'a rating needs account, ticket and score')
        else:
            print('rating: ' + ' '.join('%s=%s' % item for item in sorted(query.items())), flush=True)
            self.answer(200, 'ok')

    def answer(self, status, text):
        body = text.encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == '__main__':
    url = urlsplit(SETTINGS['WebUrl'])
    print('web server stand-in on %s:%d' % (url.hostname, url.port), flush=True)
    HTTPServer((url.hostname, url.port), Handler).serve_forever()
