#!/usr/bin/env python3
"""Stand-in for the network devices the unit drives: PTZ cameras (CGI and ONVIF), the video
switcher, I/O devices and the unit's own web page. Not the real devices: one small HTTP server
per port on 127.0.0.1 that prints every request and answers the way the programs read it.

usage: devices.py PORT[:option...] ...
  options:  body=TEXT     answer every request with TEXT (e.g. EXCLUSION_CONTROL_ERROR, status=1);
                          it comes last and may hold colons
            status=CODE   answer every request with this HTTP status
            auth=PASSWORD ONVIF requests must carry a WS-Security digest made with PASSWORD,
                          other requests HTTP Basic credentials with PASSWORD (else 401)
"""
import base64
import datetime
import hashlib
import json
import sys
import threading
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SOAP = "http://www.w3.org/2003/05/soap-envelope"


def local(tag):
    return tag.rsplit("}", 1)[-1]


def soap(inner):
    return ('<?xml version="1.0" encoding="utf-8"?><s:Envelope xmlns:s="%s"><s:Body>%s</s:Body>'
            '</s:Envelope>' % (SOAP, inner))


class Onvif:
    """What an ONVIF camera answers: its clock, services, one profile and its presets."""

    def __init__(self, port, password):
        self.port = port
        self.password = password
        self.presets = {}          # token -> name
        self.next_token = 1
        self.lock = threading.Lock()

    def authorised(self, envelope):
        if self.password is None:
            return True
        token = next((e for e in envelope.iter() if local(e.tag) == "UsernameToken"), None)
        if token is None:
            return False
        fields = {local(e.tag): (e.text or "") for e in token}
        nonce = base64.b64decode(fields.get("Nonce", ""))
        digest = hashlib.sha1(nonce + fields.get("Created", "").encode() + self.password.encode()).digest()
        return base64.b64encode(digest).decode() == fields.get("Password", "")

    def answer(self, body):
        envelope = ET.fromstring(body)
        request = next(e for e in envelope.iter() if local(e.tag) == "Body")[0]
        op = local(request.tag)
        args = {local(e.tag): (e.text or "").strip() for e in request.iter()}
        if op != "GetSystemDateAndTime" and not self.authorised(envelope):
            return 400, soap("<s:Fault><s:Reason><s:Text>Sender not authorized</s:Text></s:Reason></s:Fault>")
        base = "http://127.0.0.1:%d/onvif/" % self.port
        if op == "GetSystemDateAndTime":
            now = datetime.datetime.utcnow()
            inner = ("<GetSystemDateAndTimeResponse><SystemDateAndTime><UTCDateTime><Date><Year>%d</Year>"
                     "<Month>%d</Month><Day>%d</Day></Date><Time><Hour>%d</Hour><Minute>%d</Minute>"
                     "<Second>%d</Second></Time></UTCDateTime></SystemDateAndTime>"
                     "</GetSystemDateAndTimeResponse>" % (now.year, now.month, now.day, now.hour, now.minute, now.second))
        elif op == "GetCapabilities":
            inner = ("<GetCapabilitiesResponse><Capabilities><Imaging><XAddr>%simaging_service</XAddr></Imaging>"
                     "<Media><XAddr>%smedia_service</XAddr></Media><PTZ><XAddr>%sptz_service</XAddr></PTZ>"
                     "</Capabilities></GetCapabilitiesResponse>" % (base, base, base))
        elif op == "GetDeviceInformation":
            inner = ("<GetDeviceInformationResponse><Manufacturer>Stand-in</Manufacturer><Model>devices.py</Model>"
                     "<FirmwareVersion>1.0</FirmwareVersion></GetDeviceInformationResponse>")
        elif op == "GetProfiles":
            inner = ('<GetProfilesResponse><Profiles token="Profile_1"><VideoSourceConfiguration>'
                     '<SourceToken>VideoSource_1</SourceToken></VideoSourceConfiguration><PTZConfiguration>'
                     '<NodeToken>PTZNode_1</NodeToken></PTZConfiguration></Profiles></GetProfilesResponse>')
        elif op == "GetNode":
            inner = '<GetNodeResponse><PTZNode token="%s"/></GetNodeResponse>' % args.get("NodeToken", "")
        elif op == "GetMoveOptions":
            inner = ("<GetMoveOptionsResponse><MoveOptions><Relative><Distance><Min>-1</Min><Max>1</Max>"
                     "</Distance></Relative></MoveOptions></GetMoveOptionsResponse>")
        elif op == "GetPresets":
            with self.lock:
                items = "".join('<Preset token="%s"><Name>%s</Name></Preset>' % p for p in self.presets.items())
            inner = "<GetPresetsResponse>%s</GetPresetsResponse>" % items
        elif op == "SetPreset":
            with self.lock:
                token = "Preset_%d" % self.next_token
                self.next_token += 1
                self.presets[token] = args.get("PresetName", "")
            inner = "<SetPresetResponse><PresetToken>%s</PresetToken></SetPresetResponse>" % token
        elif op == "RemovePreset":
            with self.lock:
                self.presets.pop(args.get("PresetToken"), None)
            inner = "<RemovePresetResponse/>"
        elif op == "GotoPreset":
            with self.lock:
                known = args.get("PresetToken") in self.presets
            if not known:
                return 400, soap("<s:Fault><s:Reason><s:Text>No such preset</s:Text></s:Reason></s:Fault>")
            inner = "<GotoPresetResponse/>"
        else:
            inner = "<%sResponse/>" % op
        return 200, soap(inner)


def make_handler(port, options):
    onvif = Onvif(port, options.get("auth"))

    class Handler(BaseHTTPRequestHandler):
        def log_message(self, *args):
            pass

        def answer(self, method):
            length = int(self.headers.get("Content-Length") or 0)
            body = self.rfile.read(length).decode("utf-8", "replace") if length else ""
            user = ""
            if self.headers.get("Authorization", "").startswith("Basic "):
                user, _, password = base64.b64decode(self.headers["Authorization"][6:]).decode().partition(":")
                user = " (user %s)" % user if password == options.get("auth") else " (wrong password)"
            print("%d %s %s %s%s" % (port, method, self.path, body, user), flush=True)
            status, kind = 200, "text/plain"
            if "auth" in options and not self.path.startswith("/onvif/") and not user.startswith(" (user"):
                self.send_response(401)
                self.send_header("WWW-Authenticate", 'Basic realm="unit"')
                self.send_header("Content-Length", "0")
                self.end_headers()
                return
            if "body" in options:
                text = options["body"]
            elif self.path.startswith("/cgi-bin/aileun_home/"):
                text = "status=0"
            elif self.path.startswith("/onvif/") and method == "POST":
                status, text = onvif.answer(body)
                kind = "application/soap+xml"
            elif self.path.startswith("/cgi-bin/setNetworkInfo.php"):
                text = json.dumps({"message": "network setting saved", "status": "0"})
                kind = "application/json"
            else:
                text = "OK"
            status = int(options.get("status", status))
            data = text.encode()
            self.send_response(status)
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def do_GET(self):
            self.answer("GET")

        def do_POST(self):
            self.answer("POST")

    return Handler


def main(args):
    if not args:
        print(__doc__)
        return 2
    servers = []
    for arg in args:
        port, *rest = arg.split(":")
        options = {}
        for i, item in enumerate(rest):
            key, _, value = item.partition("=")
            if key == "body":           # the body takes the rest, colons included
                options[key] = ":".join([value] + rest[i + 1:])
                break
            options[key] = value
        server = ThreadingHTTPServer(("127.0.0.1", int(port)), make_handler(int(port), options))
        servers.append(server)
        threading.Thread(target=server.serve_forever, daemon=True).start()
    print("listening on " + " ".join(a.split(":")[0] for a in args), flush=True)
    try:
        threading.Event().wait()
    except KeyboardInterrupt:
        pass
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
