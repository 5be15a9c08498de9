#!/usr/bin/env python3
"""STAND-IN for a Nextcloud with the LANVEDOR Mail Guard app (what MailGuardNc calls).

    python3 stubs/mailguard.py PORT ZUSTAND.json

Listens on 127.0.0.1:PORT. Its state lives in ZUSTAND.json and is read on every request, so a
tester can put entries into the Nextcloud side as its user would:
  {"benutzer": "tester", "app": true, "passwoerter": [...],
   "sperrliste": [{"eintrag": "spam.example", "art": "domain", "quelle": "hand"}]}
Login flow v2: POST /index.php/login/v2 gives {login, poll}; opening the login address confirms
the sign-in (a plain stand-in for the browser sign-in); the poll endpoint answers 404 until then
and afterwards, once, {server, loginName, appPassword} with a new app password.
OCS under /ocs/v2.php/apps/glxmailguard/api/v1 with Basic auth (401 otherwise; 404 while "app"
is false): GET /hallo, GET /sperrliste, POST /sperrliste/aendern {dazu, weg}.
"""
import base64
import json
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

PORT, DATEI = int(sys.argv[1]), sys.argv[2]
OCS = "/ocs/v2.php/apps/glxmailguard/api/v1"
anmeldungen = {}  # token -> bestätigt?


def laden():
    try:
        with open(DATEI, encoding="utf-8") as f:
            z = json.load(f)
    except (OSError, ValueError):
        z = {}
    z.setdefault("benutzer", "tester")
    z.setdefault("app", True)
    z.setdefault("passwoerter", [])
    z.setdefault("sperrliste", [])
    return z


def speichern(z):
    with open(DATEI, "w", encoding="utf-8") as f:
        json.dump(z, f, ensure_ascii=False, indent=1)


class Anfrage(BaseHTTPRequestHandler):
    def antworten(self, code, daten=None, typ="application/json"):
        inhalt = (json.dumps(daten) if typ == "application/json" else daten).encode()
        self.send_response(code)
        self.send_header("Content-Type", typ)
        self.send_header("Content-Length", str(len(inhalt)))
        self.end_headers()
        self.wfile.write(inhalt)

    def ocs(self, daten):
        self.antworten(200, {"ocs": {"meta": {"status": "ok", "statuscode": 200, "message": "OK"}, "data": daten}})

    def koerper(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode()

    def angemeldet(self, z):
        kopf = self.headers.get("Authorization", "")
        if not kopf.startswith("Basic "):
            return False
        benutzer, _, kennwort = base64.b64decode(kopf[6:]).decode().partition(":")
        return benutzer == z["benutzer"] and kennwort in z["passwoerter"]

    def do_GET(self):
        pfad = urlparse(self.path).path
        z = laden()
        if pfad.startswith("/login/v2/flow/"):
            token = pfad.rsplit("/", 1)[1]
            if token not in anmeldungen:
                return self.antworten(404, "Unbekannte Anmeldung", "text/plain")
            anmeldungen[token] = True
            return self.antworten(200, "<p>Zugriff erlaubt. Dieses Fenster kann geschlossen werden.</p>", "text/html")
        if not pfad.startswith(OCS):
            return self.antworten(404, {"fehler": "nicht gefunden"})
        if not self.angemeldet(z):
            return self.antworten(401, {"ocs": {"meta": {"status": "failure", "statuscode": 997, "message": "Current user is not logged in"}}})
        if not z["app"]:
            return self.antworten(404, {"ocs": {"meta": {"status": "failure", "statuscode": 998, "message": "Invalid query"}}})
        teil = pfad[len(OCS):]
        if teil == "/hallo":
            return self.ocs({"version": "1.2.0", "app": "glxmailguard"})
        if teil == "/sperrliste":
            return self.ocs(z["sperrliste"])
        self.antworten(404, {"fehler": "nicht gefunden"})

    def do_POST(self):
        pfad = urlparse(self.path).path
        z = laden()
        basis = "http://127.0.0.1:%d" % PORT
        if pfad == "/index.php/login/v2":
            self.koerper()
            token = secrets.token_hex(16)
            anmeldungen[token] = False
            print("Anmeldung wartet: " + basis + "/login/v2/flow/" + token, flush=True)
            return self.antworten(200, {"login": basis + "/login/v2/flow/" + token,
                                        "poll": {"endpoint": basis + "/login/v2/poll", "token": token}})
        if pfad == "/login/v2/poll":
            token = (parse_qs(self.koerper()).get("token") or [""])[0]
            if not anmeldungen.get(token):
                return self.antworten(404, [])
            del anmeldungen[token]
            kennwort = secrets.token_urlsafe(24)
            z["passwoerter"].append(kennwort)
            speichern(z)
            return self.antworten(200, {"server": basis, "loginName": z["benutzer"], "appPassword": kennwort})
        if pfad != OCS + "/sperrliste/aendern":
            return self.antworten(404, {"fehler": "nicht gefunden"})
        if not self.angemeldet(z):
            return self.antworten(401, {"ocs": {"meta": {"status": "failure", "statuscode": 997, "message": "Current user is not logged in"}}})
        if not z["app"]:
            return self.antworten(404, {"ocs": {"meta": {"status": "failure", "statuscode": 998, "message": "Invalid query"}}})
        auftrag = json.loads(self.koerper() or "{}")
        weg = {e.lower().lstrip("@") for e in auftrag.get("weg", [])}
        liste = [x for x in z["sperrliste"] if x["eintrag"].lower() not in weg]
        da = {x["eintrag"].lower() for x in liste}
        for e in auftrag.get("dazu", []):
            e = e.lower().lstrip("@") if e.startswith("@") else e.lower()
            if e not in da:
                liste.append({"eintrag": e, "art": "adresse" if "@" in e else "domain", "quelle": "spamguard"})
                da.add(e)
        z["sperrliste"] = liste
        speichern(z)
        self.ocs({"anzahl": len(liste)})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Anfrage).serve_forever()
