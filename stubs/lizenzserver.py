#!/usr/bin/env python3
"""STAND-IN for the vendor's licence and update server (TorvaTra's Lizenz and Aktualisierung).

    python3 stubs/lizenzserver.py PORT ORDNER

Listens on 127.0.0.1:PORT. Every licence request (POST /pruefen) is refused with a readable
reason, whatever the token. GET /version answers with ORDNER/version.json
({"version", "hinweis", "hinweisEn", "setup"}; empty when the file is missing), and every other
GET serves that file from ORDNER, so a tester offers a newer version by putting it there.
Point the program at it with TORVATRA_LIZENZSERVER=http://127.0.0.1:PORT.
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, unquote

ORDNER = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else ".")


class Anfrage(BaseHTTPRequestHandler):
    def antworten(self, code, daten, typ="application/json"):
        inhalt = json.dumps(daten).encode() if typ == "application/json" else daten
        self.send_response(code)
        self.send_header("Content-Type", typ)
        self.send_header("Content-Length", str(len(inhalt)))
        self.end_headers()
        self.wfile.write(inhalt)

    def do_POST(self):
        laenge = int(self.headers.get("Content-Length") or 0)
        self.rfile.read(laenge)
        if urlparse(self.path).path != "/pruefen":
            return self.antworten(404, {"fehler": "unbekannt"})
        self.antworten(200, {"gueltig": False,
                             "hinweis": "Dieser Lizenzschlüssel ist nicht gültig oder nicht für dieses Produkt."})

    def do_GET(self):
        pfad = unquote(urlparse(self.path).path)
        if pfad == "/version":
            try:
                with open(os.path.join(ORDNER, "version.json"), encoding="utf-8") as f:
                    return self.antworten(200, json.load(f))
            except (OSError, ValueError):
                return self.antworten(200, {"version": "", "hinweis": "", "hinweisEn": "", "setup": ""})
        datei = os.path.abspath(os.path.join(ORDNER, pfad.lstrip("/")))
        if not datei.startswith(ORDNER + os.sep) or not os.path.isfile(datei):
            return self.antworten(404, {"fehler": "nicht gefunden"})
        with open(datei, "rb") as f:
            self.antworten(200, f.read(), "application/octet-stream")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Anfrage).serve_forever()
