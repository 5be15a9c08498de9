# Spam-Check der Postfächer direkt auf dem Mailserver (TorvaTra, LANVEDOR Spam Guard).
# Davor steht EINSTELLUNGEN = {adressen, domains, eigene, postfaecher: ["domain/postfach"], verschieben}.
# Sucht in /var/qmail/mailnames/<domain>/<postfach>/Maildir und seinen Ordnern (ohne Papierkorb,
# Gesendet, Entwürfe, Spam) die Mails gesperrter Absender und verschiebt sie auf Wunsch in den
# Papierkorb (.Trash). Gibt eine Zeile "LANVEDOR-POSTFAECHER <json>" aus.
import json
import os
from email import policy
from email.parser import BytesHeaderParser
from email.utils import getaddresses

WURZEL = "/var/qmail/mailnames"
NIE = {"trash", "papierkorb", "gelöschte elemente", "geloeschte elemente", "deleted items", "deleted messages",
       "gelöscht", "bin", "sent", "gesendet", "gesendete elemente", "sent items", "sent messages", "drafts",
       "entwürfe", "entwuerfe", "junk", "spam", "junk-e-mail", "junk e-mail", "spamverdacht"}

adressen = {a.lower() for a in EINSTELLUNGEN.get("adressen", [])}
domains = {d.lower().lstrip("@") for d in EINSTELLUNGEN.get("domains", [])}
eigene = {d.lower().lstrip("@") for d in EINSTELLUNGEN.get("eigene", [])}
verschieben = bool(EINSTELLUNGEN.get("verschieben"))
leser = BytesHeaderParser(policy=policy.default)


def oberdomains(d):
    """a.b.spam.de, b.spam.de, spam.de, de"""
    teile = d.split(".")
    return [".".join(teile[i:]) for i in range(len(teile))]


def passt(absender):
    """Der passende Eintrag der Liste für einen Absender, sonst None; eigene Domains nie."""
    for _, adresse in getaddresses([absender]):
        adresse = adresse.strip().lower()
        if "@" not in adresse:
            continue
        domain = adresse.rsplit("@", 1)[1].rstrip(".")
        if any(o in eigene for o in oberdomains(domain)):
            continue
        if adresse in adressen:
            return adresse
        for o in oberdomains(domain):
            if o in domains:
                return "@" + o
    return None


def ordner_von(maildir):
    """(Anzeigename, Pfad) für den Posteingang und jeden Unterordner (Maildir++: .Name)."""
    yield "INBOX", maildir
    for name in sorted(os.listdir(maildir)):
        pfad = os.path.join(maildir, name)
        if name.startswith(".") and name not in (".", "..") and os.path.isdir(os.path.join(pfad, "cur")):
            yield name[1:], pfad


def korb(maildir):
    for name in sorted(os.listdir(maildir)):
        if name.startswith(".") and name[1:].lower() in ("trash", "papierkorb", "deleted items", "deleted messages", "gelöscht", "bin"):
            return os.path.join(maildir, name)
    pfad = os.path.join(maildir, ".Trash")
    for teil in ("cur", "new", "tmp"):
        os.makedirs(os.path.join(pfad, teil), exist_ok=True)
    return pfad


def pruefen(eintrag):
    domain, postfach = eintrag.split("/", 1)
    ergebnis = {"konto": postfach + "@" + domain, "ordner": [], "treffer": []}
    maildir = os.path.join(WURZEL, domain, postfach, "Maildir")
    if not os.path.isdir(maildir):
        ergebnis["fehler"] = "Postfach nicht gefunden: " + maildir
        return ergebnis
    ziel = None
    for name, pfad in ordner_von(maildir):
        if name.split(".")[-1].lower() in NIE:
            continue
        mails = treffer = 0
        for teil in ("cur", "new"):
            verzeichnis = os.path.join(pfad, teil)
            if not os.path.isdir(verzeichnis):
                continue
            for datei in sorted(os.listdir(verzeichnis)):
                voll = os.path.join(verzeichnis, datei)
                try:
                    with open(voll, "rb") as f:
                        kopf = leser.parse(f)
                    absender, betreff = str(kopf.get("From", "")), str(kopf.get("Subject", ""))
                except Exception:
                    continue
                mails += 1
                e = passt(absender)
                if e is None:
                    continue
                treffer += 1
                verschoben = False
                if verschieben:
                    try:
                        ziel = ziel or korb(maildir)
                        os.rename(voll, os.path.join(ziel, teil, datei))
                        verschoben = True
                    except OSError:
                        pass
                ergebnis["treffer"].append({"ordner": name, "absender": absender, "betreff": betreff,
                                            "eintrag": e, "verschoben": verschoben})
        ergebnis["ordner"].append({"name": name, "mails": mails, "treffer": treffer})
    return ergebnis


ausgabe = []
for eintrag in EINSTELLUNGEN.get("postfaecher", []):
    try:
        ausgabe.append(pruefen(eintrag))
    except Exception as fehler:
        ausgabe.append({"konto": eintrag, "fehler": str(fehler), "ordner": [], "treffer": []})
print("LANVEDOR-POSTFAECHER " + json.dumps({"postfaecher": ausgabe}, ensure_ascii=False))
