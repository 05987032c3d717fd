#!/usr/bin/env python3
"""Stand-in for the console's CGI server, another host that can't be had here.

Serves on http://127.0.0.1:8090/ (appSettings UrlScheme/UrlAuthority/UrlDirectory of src/Web.config) the calls
the console makes (inventory/actions.md section 4.2):
  POST /cgi/clntmngr.cgi?req=installpatch&random=R  form body xml=<patchinstall><GUIDs><ClientGUID scantype='n'>guid
       </ClientGUID>...</GUIDs></patchinstall>: records the clients and scan types, answers <Response>count</Response>
  GET  /cgi/clntmngr.cgi?req=installrequests        the install requests recorded so far, as JSON
       [{"random": R, "clients": [{"guid": ..., "scantype": n}]}]
"""
import json
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

INSTALL_REQUESTS = []


def install_patch(query, form):
    root = ET.fromstring(form['xml'][0])
    clients = [{'guid': c.text, 'scantype': int(c.get('scantype'))} for c in root.iter('ClientGUID')]
    INSTALL_REQUESTS.append({'random': query.get('random', [''])[0], 'clients': clients})
    return 'text/xml', '<Response>%d</Response>' % len(clients)


def install_requests(query, form):
    return 'application/json', json.dumps(INSTALL_REQUESTS)


CALLS = {
    ('POST', '/cgi/clntmngr.cgi', 'installpatch'): install_patch,
    ('GET', '/cgi/clntmngr.cgi', 'installrequests'): install_requests,
}


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, content_type, text):
        data = text.encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', content_type + '; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def serve(self, method):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        call = CALLS.get((method, url.path, query.get('req', [''])[0]))
        if call is None:
            return self.answer(404, 'text/plain', 'not found')
        length = int(self.headers.get('Content-Length') or 0)
        # The console sends the form value unescaped, so '+' stays as it is.
        form = parse_qs(self.rfile.read(length).decode('utf-8').replace('+', '%2B')) if length else {}
        try:
            self.answer(200, *call(query, form))
        except (KeyError, ValueError, TypeError, ET.ParseError) as error:
            self.answer(400, 'text/plain', 'bad request: %r' % error)

    def do_GET(self):
        self.serve('GET')

    def do_POST(self):
        self.serve('POST')


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', 8090), Handler).serve_forever()
