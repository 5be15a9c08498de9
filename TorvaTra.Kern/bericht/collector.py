# Sammelt die Zahlen des Mail-Security-Berichts auf dem Mailserver (TorvaTra, LANVEDOR Spam Guard).
# Davor steht EINSTELLUNGEN = {domains, dmarc_postfach, dkim_selektor, stunden}.
# Gibt eine Zeile "LANVEDOR-BERICHT <json>" (schema 1) aus. Was der Server nicht hat, bleibt
# leer, 0, false oder -1 (unbekannt), nie erfunden.
import glob
import gzip
import io
import json
import os
import re
import shutil
import socket
import subprocess
import time
import zipfile
import xml.etree.ElementTree as ET
from collections import Counter
from datetime import datetime, timedelta
from email import policy
from email.parser import BytesParser

JETZT = datetime.now()
STUNDEN = int(EINSTELLUNGEN.get("stunden") or 24)
AB = JETZT - timedelta(hours=STUNDEN)
MONATE = {m: i + 1 for i, m in enumerate("Jan Feb Mar Apr May Jun Jul Aug Sep Oct Nov Dec".split())}
TEXT = "Abgewiesen: Absender steht auf der Sperrliste"
hinweise = []


def befehl(*args, zeit=20):
    """Ausgabe eines Befehls, oder None, wenn es ihn nicht gibt oder er scheitert."""
    if not shutil.which(args[0]):
        return None
    try:
        return subprocess.run(args, capture_output=True, text=True, timeout=zeit).stdout
    except (OSError, subprocess.SubprocessError):
        return None


def zeitpunkt(zeile):
    m = re.match(r"(\d{4}-\d\d-\d\d)T(\d\d:\d\d:\d\d)", zeile)
    if m:
        return datetime.strptime(m.group(1) + " " + m.group(2), "%Y-%m-%d %H:%M:%S")
    m = re.match(r"([A-Z][a-z]{2})\s+(\d{1,2}) (\d\d):(\d\d):(\d\d)", zeile)
    if not m or m.group(1) not in MONATE:
        return None
    t = datetime(JETZT.year, MONATE[m.group(1)], int(m.group(2)), int(m.group(3)), int(m.group(4)), int(m.group(5)))
    # Syslog nennt kein Jahr: was mehr als einen Tag in der Zukunft läge, ist vom Vorjahr.
    return t.replace(year=t.year - 1) if t > JETZT + timedelta(days=1) else t


def maillog():
    """(Zeitpunkt, Zeile) aus dem Mail-Log der letzten STUNDEN Stunden."""
    dateien = sorted(glob.glob("/var/log/maillog*") + glob.glob("/var/log/mail.log*"), key=os.path.getmtime)
    if not dateien:
        hinweise.append("maillog")
        return [], "/var/log/maillog, /var/log/mail.log"
    zeilen, fehlt = [], []
    for d in dateien:
        if os.path.getmtime(d) < AB.timestamp():
            continue
        try:
            with (gzip.open(d, "rt", errors="replace") if d.endswith(".gz") else open(d, errors="replace")) as f:
                for z in f:
                    t = zeitpunkt(z)
                    if t and AB <= t <= JETZT + timedelta(minutes=5):
                        zeilen.append((t, z.rstrip("\n")))
        except OSError:
            fehlt.append(d)
    if fehlt:
        hinweise.append("maillog")
    return zeilen, ", ".join(fehlt)


def konfig():
    werte = {"LANVEDOR_MAP_FILE": "/etc/postfix/sender_access_lanvedor"}
    try:
        with open("/usr/local/share/lanvedor-spamguard/config") as f:
            for z in f:
                k, _, v = z.strip().partition("=")
                if k in werte and v.strip().strip("'\""):
                    werte[k] = v.strip().strip("'\"")
    except OSError:
        pass
    return werte


LOG, LOGFEHLER = maillog()
ABWEISUNGEN = [(t, z) for t, z in LOG if re.search(r"\breject(ed)?\b", z, re.I) and "postfix/" in z]


def sa():
    ergebnisse = [z for _, z in LOG if "spamd: result:" in z]
    spam = sum(1 for z in ergebnisse if re.search(r"spamd: result: Y\b", z))
    magic = befehl("sa-learn", "--dump", "magic") or ""
    zahl = lambda name: int((re.search(r"(\d+)\s+\d+\s+non-token data: " + name, magic) or [0, 0])[1])
    return {"gescannt": len(ergebnisse), "spam": spam,
            "quote": round(spam * 100.0 / len(ergebnisse), 1) if ergebnisse else 0,
            "bayes_spam": zahl("nspam"), "bayes_ham": zahl("nham"), "bayes_tokens": zahl("ntokens")}


def art(z):
    if TEXT in z or "Rejected: sender is on the block list" in z:
        return "blacklist"
    if "milter-reject" in z:
        return "milter"
    if "spamhaus" in z.lower():
        return "spamhaus"
    if "Relay access denied" in z:
        return "relay"
    if "User unknown" in z or "Recipient address rejected: " in z and "unknown" in z.lower():
        return "unbekannt"
    return "sonstige"


def postfix():
    zahl = Counter(art(z) for _, z in ABWEISUNGEN)
    werte = {k: zahl.get(k, 0) for k in ("milter", "unbekannt", "relay", "blacklist", "spamhaus", "sonstige")}
    werte["gesamt"] = len(ABWEISUNGEN)
    return werte


def blacklist():
    eintraege = []
    try:
        with open(konfig()["LANVEDOR_MAP_FILE"]) as f:
            eintraege = [z.split()[0] for z in f if z.strip() and not z.startswith("#")]
    except OSError:
        pass
    gruende = {}
    for d in sorted(glob.glob("/var/log/spam-blacklist.log*"), key=os.path.getmtime):
        try:
            with (gzip.open(d, "rt", errors="replace") if d.endswith(".gz") else open(d, errors="replace")) as f:
                for z in f:
                    m = re.search(r"\| ADD: (\S+)(?: \(reason: (.*)\))?$", z.rstrip("\n"))
                    if m:
                        gruende[m.group(1).lstrip("@")] = m.group(2) or ""
        except OSError:
            pass
    auto = sum(1 for e in eintraege if re.search(r"auto|LANVEDOR-Mail", gruende.get(e, ""), re.I))
    treffer = []
    for t, z in ABWEISUNGEN:
        m = re.search(r"from=<[^>]*@([^>]+)>", z)
        if art(z) == "blacklist" and m:
            treffer.append((t, m.group(1).lower()))
    return {"domains_gesamt": len(eintraege), "auto_check": auto, "treffer": len(treffer),
            "top": [[d, n] for d, n in Counter(d for _, d in treffer).most_common(5)],
            "letzte": [[t.strftime("%Y-%m-%d %H:%M:%S"), d] for t, d in treffer[-5:]]}


def txt(name):
    aus = befehl("dig", "+short", "+time=3", "+tries=1", "TXT", name)
    if aus is None:
        return None
    return [z.replace('" "', "").strip('"') for z in aus.splitlines() if z.strip()]


def dns():
    zeilen = []
    selektor = EINSTELLUNGEN.get("dkim_selektor") or "default"
    for domain in EINSTELLUNGEN.get("domains", []):
        spf, dkim, dmarc = txt(domain), txt(selektor + "._domainkey." + domain), txt("_dmarc." + domain)
        if spf is None:
            hinweise.append("dns")
            spf = dkim = dmarc = []
        politik = next((m.group(1) for r in dmarc for m in [re.search(r"\bp=(\w+)", r)] if m), "")
        zeilen.append({"domain": domain, "spf": any(r.startswith("v=spf1") for r in spf),
                       "dkim": any("p=" in r for r in dkim), "dmarc": any(r.startswith("v=DMARC1") for r in dmarc),
                       "policy": ("p=" + politik) if politik else ""})
    return zeilen


def aggregat(daten):
    """Die Zeilen eines DMARC-Aggregat-Reports: (Melder, [(Anzahl, bestanden)])."""
    if daten[:2] == b"\x1f\x8b":
        daten = gzip.decompress(daten)
    elif daten[:2] == b"PK":
        with zipfile.ZipFile(io.BytesIO(daten)) as z:
            daten = z.read(z.namelist()[0])
    wurzel = ET.fromstring(daten)
    melder = wurzel.findtext("report_metadata/org_name") or ""
    zeilen = []
    for r in wurzel.iter("record"):
        zeilen.append((int(r.findtext("row/count") or 0),
                       "pass" in (r.findtext("row/policy_evaluated/dkim"), r.findtext("row/policy_evaluated/spf"))))
    return melder, zeilen


def dmarc():
    adresse = (EINSTELLUNGEN.get("dmarc_postfach") or "").strip().lower()
    leer = {"eingerichtet": False, "heute": 0, "gesamt": 0}
    xml = {"reports": 0, "mails": 0, "ok": 0, "fail": 0, "reporter": []}
    if "@" not in adresse:
        return leer, xml
    name, domain = adresse.split("@", 1)
    maildir = os.path.join("/var/qmail/mailnames", domain, name, "Maildir")
    if not os.path.isdir(maildir):
        return leer, xml
    mails = [p for p in glob.glob(os.path.join(maildir, "*", "*")) + glob.glob(os.path.join(maildir, ".*", "*", "*"))
             if os.path.basename(os.path.dirname(p)) in ("cur", "new") and os.path.isfile(p)]
    heute = [p for p in mails if os.path.getmtime(p) >= AB.timestamp()]
    for p in heute:
        try:
            with open(p, "rb") as f:
                nachricht = BytesParser(policy=policy.default).parse(f)
            for teil in nachricht.walk():
                datei = (teil.get_filename() or "").lower()
                if not re.search(r"\.(xml|xml\.gz|gz|zip)$", datei):
                    continue
                melder, zeilen = aggregat(teil.get_payload(decode=True))
                xml["reports"] += 1
                xml["mails"] += sum(n for n, _ in zeilen)
                xml["ok"] += sum(n for n, gut in zeilen if gut)
                xml["fail"] += sum(n for n, gut in zeilen if not gut)
                if melder and melder not in xml["reporter"]:
                    xml["reporter"].append(melder)
        except Exception:
            continue
    return {"eingerichtet": True, "heute": len(heute), "gesamt": len(mails)}, xml


def laeuft(einheit, prozess):
    if os.path.isdir("/run/systemd/system"):
        aus = befehl("systemctl", "is-active", einheit)
        if aus is not None:
            return aus.strip() == "active", aus.strip() or "unknown"
    if einheit == "postfix" and shutil.which("postfix"):
        ok = subprocess.run(["postfix", "status"], capture_output=True).returncode == 0
        return ok, "active" if ok else "inactive"
    if not shutil.which("pgrep"):
        return False, "unknown"
    ok = subprocess.run(["pgrep", "-x", prozess], capture_output=True).returncode == 0
    return ok, "active" if ok else "inactive"


def clamav():
    ok, _ = laeuft("clamav-daemon", "clamd")
    version = (befehl("clamscan", "--version") or befehl("clamd", "--version") or "").strip()
    teile = version.split("/")
    seit = ""
    if ok:
        start = befehl("ps", "-o", "lstart=", "-C", "clamd")
        if start and start.strip():
            try:
                seit = datetime.strptime(" ".join(start.split()[:5]), "%a %b %d %H:%M:%S %Y").strftime("%Y-%m-%d %H:%M:%S")
            except ValueError:
                pass
    quarantaene = [p for d in ("/var/lib/amavis/virusmails", "/var/spool/amavisd/quarantine") for p in glob.glob(d + "/*")]
    return {"aktiv": ok, "seit": seit, "db_version": teile[1] if len(teile) > 1 else "",
            "db_datum": teile[2] if len(teile) > 2 else "",
            "gefunden": sum(1 for _, z in LOG if re.search(r"Blocked INFECTED|: .* FOUND$", z)),
            "quarantaene": len(quarantaene), "zuletzt": "", "zuletzt_anzahl": 0}


def dienste():
    liste = []
    for key, einheit, prozess in (("postfix", "postfix", "master"), ("amavis", "amavis", "amavisd"),
                                  ("spamassassin", "spamassassin", "spamd"), ("clamav", "clamav-daemon", "clamd"),
                                  ("fail2ban", "fail2ban", "fail2ban-server")):
        ok, status = laeuft(einheit, prozess)
        liste.append({"key": key, "unit": einheit, "ok": ok, "status": status})
    signaturen = glob.glob("/var/lib/clamav/*.cvd") + glob.glob("/var/lib/clamav/*.cld")
    tage = int((time.time() - max(os.path.getmtime(p) for p in signaturen)) // 86400) if signaturen else -1
    aus = befehl("postqueue", "-p")
    if aus is None:
        queue = -1
    elif "is empty" in aus:
        queue = 0
    else:
        m = re.search(r"in (\d+) Requests?", aus)
        queue = int(m.group(1)) if m else -1
    return {"dienste": liste, "signatur_tage": tage, "queue": queue}


dm, dmx = dmarc()
bericht = {"schema": 1, "zeit": int(time.time()), "server": socket.getfqdn() or socket.gethostname(),
           "sa": sa(), "postfix": postfix(), "blacklist": blacklist(), "dns": dns(), "dmarc": dm, "dmarc_xml": dmx,
           "clamav": clamav(), "dienste": dienste(), "hinweise": sorted(set(hinweise)), "maillog": LOGFEHLER}
print("LANVEDOR-BERICHT " + json.dumps(bericht, ensure_ascii=False))
