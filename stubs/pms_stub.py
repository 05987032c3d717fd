#!/usr/bin/env python3
"""Stand-in for the patch management server (PMS), which can't be had here.

Serves on http://127.0.0.1:8091/ the calls the console makes, answered
from the catalogue pms_catalogue.json beside this file:
  GET  /pmsvc/PMInterface.svc/GetPatchSyncSettings?anchor=A  categories, products and languages changed after A
  POST /pmsvc/PMInterface.svc/GetPatchIdList {"Anchor":A}    ids of the patches changed after A
  POST /pmsvc/PMInterface.svc/GetPatchMetadata {"UpdateIDs":[...]}  metadata of exactly those ids
  POST //pmsvc/PMInterface.svc/DownloadPatches {"UpdateIdsToDownload":[...]}  Status 0 if every id is known, else 1
  GET  /eula/<file>                                          the EULA text of that path
Anchors are catalogue revisions: every entry says in "Changed" the revision it last changed in, and the
anchor answered is the highest revision of its kind. The console URL-decodes every reply, so '%' and '+'
are sent percent-encoded.
"""
import json
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'pms_catalogue.json'), encoding='utf-8') as f:
    CATALOGUE = json.load(f)
FILTERS = ('Categories', 'Products', 'Languages')


def revision(anchor):
    try:
        return int(anchor)
    except (TypeError, ValueError):
        return 0


def changed_after(items, anchor):
    return [{k: v for k, v in item.items() if k != 'Changed'} for item in items if item['Changed'] > anchor]


def latest(items):
    return max([item['Changed'] for item in items] or [0])


def key(update_id):
    return (str(update_id.get('updateID', '')).lower(), update_id.get('revisionNumber'))


PATCHES = {key(p['UpdateId']): p for p in CATALOGUE['Patches']}


def sync_settings(query, body):
    anchor = revision(parse_qs(query).get('anchor', ['0'])[0])
    answer = {name: changed_after(CATALOGUE[name], anchor) for name in FILTERS}
    answer['Anchor'] = str(max(latest(CATALOGUE[name]) for name in FILTERS))
    return answer


def patch_id_list(query, body):
    anchor = revision(body.get('Anchor'))
    return {'UpdateIds': [p['UpdateId'] for p in CATALOGUE['Patches'] if p['Changed'] > anchor],
            'NewAnchor': str(latest(CATALOGUE['Patches'])),
            'MaxUpdatesPerRequest': CATALOGUE['MaxUpdatesPerRequest']}


def patch_metadata(query, body):
    asked = [key(u) for u in body.get('UpdateIDs') or []]
    return changed_after([PATCHES[k] for k in asked if k in PATCHES], -1)


def download_patches(query, body):
    ids = body.get('UpdateIdsToDownload') or []
    return {'Status': 0 if all(key(u) in PATCHES for u in ids) else 1}


CALLS = {
    ('GET', '/pmsvc/PMInterface.svc/GetPatchSyncSettings'): sync_settings,
    ('POST', '/pmsvc/PMInterface.svc/GetPatchIdList'): patch_id_list,
    ('POST', '/pmsvc/PMInterface.svc/GetPatchMetadata'): patch_metadata,
    ('POST', '/pmsvc/PMInterface.svc/DownloadPatches'): download_patches,
}


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, text, content_type):
        data = text.replace('%', '%25').replace('+', '%2B').encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', content_type + '; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def serve(self, method):
        url = urlsplit(self.path)
        path = '/' + url.path.lstrip('/')
        if method == 'GET' and path in CATALOGUE['Eulas']:
            return self.answer(200, CATALOGUE['Eulas'][path], 'text/plain')
        call = CALLS.get((method, path))
        if call is None:
            return self.answer(404, 'not found', 'text/plain')
        try:
            length = int(self.headers.get('Content-Length') or 0)
            body = json.loads(self.rfile.read(length).decode('utf-8')) if length else {}
        except ValueError:
            body = None
        if not isinstance(body, dict):
            return self.answer(400, 'bad JSON', 'text/plain')
        self.answer(200, json.dumps(call(url.query, body)), 'application/json')

    def do_GET(self):
        self.serve('GET')

    def do_POST(self):
        self.serve('POST')


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', 8091), Handler).serve_forever()
