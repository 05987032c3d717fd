#!/usr/bin/env python3
"""Stand-in for the console's CGI server, another host that can't be had here.

Serves on http://127.0.0.1:8090/ (appSettings UrlScheme/UrlAuthority/UrlDirectory of src/Web.config) the calls
the console makes:
  POST /cgi/clntmngr.cgi?req=installpatch&random=R  form body xml=<patchinstall><GUIDs><ClientGUID scantype='n'>guid
       </ClientGUID>...</GUIDs></patchinstall>: records the clients and scan types, answers <Response>count</Response>
  GET  /cgi/clntmngr.cgi?req=installrequests        the install requests recorded so far, as JSON
       [{"random": R, "clients": [{"guid": ..., "scantype": n}]}]
  POST /cgi/rptmng.cgi?req=Settings&type=save&random=R&session=S  form body xml=<ManageRpt><Settings><Chk_Del_Rpt>n
       </Chk_Del_Rpt>...</Settings></ManageRpt>, URL-encoded: keeps the report settings it is sent, answers
       <Response>OK</Response>
  GET  /cgi/rptmng.cgi?req=Settings&type=show&random=R&session=S  the settings last saved (the defaults below before
       any save), as <ManageSettings><ChkDelRpt>n</ChkDelRpt>...</ManageSettings>
"""
import json
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

INSTALL_REQUESTS = []

# The name of each report setting in a save request, and in the show reply; with the value kept before any save.
SETTINGS = [('Chk_Del_Rpt', 'ChkDelRpt', '0'), ('Cmb_DelRpt_Days', 'CmbDelRptDays', '60'),
            ('Chk_RptEmails', 'ChkRptMails', '0'), ('Cmb_RptEmail_Days', 'CmbRptEmailsDays', '1'),
            ('Txt_EmailID', 'TxtEmailIds', ''), ('Cmb_Days', 'CmbFreqDays', '0'), ('Cmb_Hours', 'CmbFreqTime', '0'),
            ('Chk_ServerRpt', 'ChkServer', '0'), ('Chk_ClientRpt', 'ChkClient', '0'),
            ('Chk_VirusScanRpt', 'ChkVirus', '0'), ('Chk_AntimalwareRpt', 'ChkAntimalware', '0'),
            ('Chk_WebSecRpt', 'ChkWebsec', '0'), ('Chk_TuneupRpt', 'ChkTuneup', '0'), ('Chk_DeviceRpt', 'ChkDevice', '0'),
            ('Chk_AppRpt', 'ChkAppCtrl', '0'), ('Chk_IDSRpt', 'ChkIdsIps', '0'), ('Chk_FirewallRpt', 'ChkFirewall', '0'),
            ('Chk_VulnScanRpt', 'ChkVulnScan', '0'), ('Chk_DLPRpt', 'ChkDataLeakPrev', '0'),
            ('Chk_FileActMntrRpt', 'ChkFileActMntr', '0'), ('Chk_AssetRpt', 'ChkAsset', '0'),
            ('Chk_DLPRptOnDmnd', 'ChkDataLeakPrevOnDmnd', '0'), ('Chk_PatchScanRpt', 'ChkPatchManagement', '0')]
REPORT_SETTINGS = {shown: value for _, shown, value in SETTINGS}


def install_patch(query, form):
    root = ET.fromstring(form['xml'][0])
    clients = [{'guid': c.text, 'scantype': int(c.get('scantype'))} for c in root.iter('ClientGUID')]
    INSTALL_REQUESTS.append({'random': query.get('random', [''])[0], 'clients': clients})
    return 'text/xml', '<Response>%d</Response>' % len(clients)


def install_requests(query, form):
    return 'application/json', json.dumps(INSTALL_REQUESTS)


def save_settings(query, form):
    if query['type'] != ['save']:
        raise ValueError(query['type'])
    settings = ET.fromstring(form['xml'][0]).find('Settings')
    REPORT_SETTINGS.update({shown: settings.find(sent).text or '' for sent, shown, _ in SETTINGS})
    return 'text/xml', '<Response>OK</Response>'


def show_settings(query, form):
    if query['type'] != ['show']:
        raise ValueError(query['type'])
    root = ET.Element('ManageSettings')
    for _, shown, _ in SETTINGS:
        ET.SubElement(root, shown).text = REPORT_SETTINGS[shown]
    return 'text/xml', ET.tostring(root, encoding='unicode')


CALLS = {
    ('POST', '/cgi/clntmngr.cgi', 'installpatch'): install_patch,
    ('GET', '/cgi/clntmngr.cgi', 'installrequests'): install_requests,
    ('POST', '/cgi/rptmng.cgi', 'Settings'): save_settings,
    ('GET', '/cgi/rptmng.cgi', 'Settings'): show_settings,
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
        form = parse_qs(self.rfile.read(length).decode('utf-8')) if length else {}
        try:
            self.answer(200, *call(query, form))
        except (KeyError, ValueError, TypeError, AttributeError, ET.ParseError) as error:
            self.answer(400, 'text/plain', 'bad request: %r' % error)

    def do_GET(self):
        self.serve('GET')

    def do_POST(self):
        self.serve('POST')


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', 8090), Handler).serve_forever()
