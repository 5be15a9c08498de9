#!/usr/bin/env bash
# Startet die Testhosts für die Tests und zum Ausprobieren (README):
#   Lizenz- und Update-Server (stubs/lizenzserver.py) auf 127.0.0.1:47810, Ordner $H/lizenz;
#   dieser Rechner als Mailserver: Debians openssh-server auf 127.0.0.1:47822 (root, Schlüssel in
#   $H/ssh/authorized_keys), Postfix "local only", python3, Postfächer unter /var/qmail/mailnames;
#   Debians dovecot-imapd auf 127.0.0.1:47843 (ohne TLS), Benutzer pruefer@kunde.test / geheim123,
#   Maildir unter $H/imap/pruefer@kunde.test mit Papierkorb (Trash);
#   Nextcloud mit dem Mail Guard (stubs/mailguard.py) auf 127.0.0.1:47850, Zustand $H/mailguard/zustand.json;
#   DNS der Testdomains: Debians dnsmasq-base auf 127.0.0.1:47853 (nur TXT), dig fragt es über /root/.digrc.
# Installiert, was fehlt (apt-get), und setzt den Stand des Mailservers für die Tests zurück.
# H ist TORVATRA_TEST_HOST oder /tmp/torvatra-host.
set -euo pipefail
cd "$(dirname "$0")/.."
H="${TORVATRA_TEST_HOST:-/tmp/torvatra-host}"
mkdir -p "$H/lizenz" "$H/ssh" /run/sshd

warten() { for _ in $(seq 50); do (echo >"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.2; done; echo "Port $1 antwortet nicht" >&2; return 1; }

fehlt=()
[ -x /usr/sbin/sshd ] || fehlt+=(openssh-server)
command -v postmap >/dev/null || fehlt+=(postfix)
command -v python3 >/dev/null || fehlt+=(python3)
[ -x /usr/sbin/dovecot ] || fehlt+=(dovecot-imapd)
command -v dnsmasq >/dev/null || fehlt+=(dnsmasq-base)
command -v dig >/dev/null || fehlt+=(bind9-dnsutils)
if [ ${#fehlt[@]} -gt 0 ]; then
  echo "postfix postfix/main_mailer_type select Local only" | debconf-set-selections
  echo "postfix postfix/mailname string mail.torvatra.test" | debconf-set-selections
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${fehlt[@]}" >/dev/null
fi

# Der Mailserver: frische Listen, kein Skript, Postfächer der Testdomains.
rm -rf /var/qmail/mailnames /usr/local/bin/spam-blacklist* /usr/local/share/lanvedor-spamguard
rm -f /etc/postfix/*_lanvedor* /var/log/spam-blacklist.log*
: > /var/log/maillog
for pf in kunde.test/info kunde.test/chef shop.kunde.test/verkauf; do
  mkdir -p "/var/qmail/mailnames/$pf/Maildir/cur" "/var/qmail/mailnames/$pf/Maildir/new" "/var/qmail/mailnames/$pf/Maildir/tmp"
done
postconf -e maillog_file=/var/log/maillog
{ postfix status && postfix reload || postfix start; } </dev/null >/dev/null 2>&1

[ -f "$H/ssh/host_ed25519" ] || ssh-keygen -q -t ed25519 -N "" -f "$H/ssh/host_ed25519"
: > "$H/ssh/authorized_keys"
cat > "$H/ssh/sshd_config" <<EOF
Port 47822
ListenAddress 127.0.0.1
HostKey $H/ssh/host_ed25519
PidFile $H/ssh/sshd.pid
PermitRootLogin prohibit-password
PasswordAuthentication no
KbdInteractiveAuthentication no
AuthorizedKeysFile $H/ssh/authorized_keys
StrictModes no
UsePAM no
EOF
if [ -f "$H/ssh/sshd.pid" ]; then kill "$(cat "$H/ssh/sshd.pid")" 2>/dev/null || true; sleep 0.5; fi
/usr/sbin/sshd -f "$H/ssh/sshd_config" </dev/null >/dev/null 2>&1
warten 47822

# IMAP: eine eigene Dovecot-Instanz mit eigener Konfiguration.
mkdir -p "$H/imap"
echo "pruefer@kunde.test:{PLAIN}geheim123" > "$H/imap/passwd"
cat > "$H/imap/dovecot.conf" <<EOF
protocols = imap
listen = 127.0.0.1
base_dir = $H/imap/run
state_dir = $H/imap/state
log_path = $H/imap/dovecot.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
first_valid_uid = 1
mail_location = maildir:~/Maildir
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $H/imap/passwd
}
userdb {
  driver = static
  args = uid=mail gid=mail home=$H/imap/%u
}
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = 47843
  }
  inet_listener imaps {
    port = 0
  }
}
namespace inbox {
  inbox = yes
  separator = /
  mailbox Trash {
    special_use = \Trash
    auto = subscribe
  }
}
EOF
rm -rf "$H/imap/pruefer@kunde.test"
mkdir -p "$H/imap/pruefer@kunde.test/Maildir/cur" "$H/imap/pruefer@kunde.test/Maildir/new" "$H/imap/pruefer@kunde.test/Maildir/tmp" "$H/imap/run" "$H/imap/state"
chown -R mail:mail "$H/imap/pruefer@kunde.test"
dovecot -c "$H/imap/dovecot.conf" stop 2>/dev/null || true
for _ in $(seq 50); do [ -f "$H/imap/run/master.pid" ] || break; sleep 0.1; done
dovecot -c "$H/imap/dovecot.conf" </dev/null >/dev/null 2>&1
warten 47843

pkill -f "stubs/mailguard.py 47850" 2>/dev/null || true
mkdir -p "$H/mailguard"
echo '{"benutzer": "tester", "app": true, "passwoerter": [], "sperrliste": []}' > "$H/mailguard/zustand.json"
nohup python3 stubs/mailguard.py 47850 "$H/mailguard/zustand.json" </dev/null >"$H/mailguard.log" 2>&1 &
warten 47850

# DNS: TXT-Einträge der Testdomains, ohne Upstream und hosts-Datei; resolv.conf bleibt.
[ -f "$H/dns.pid" ] && kill "$(cat "$H/dns.pid")" 2>/dev/null || true
dnsmasq --port=47853 --listen-address=127.0.0.1 --bind-interfaces --no-resolv --no-hosts --pid-file="$H/dns.pid" \
  --txt-record=kunde.test,"v=spf1 mx -all" --txt-record=_dmarc.kunde.test,"v=DMARC1; p=quarantine" \
  --txt-record=default._domainkey.kunde.test,"v=DKIM1; k=rsa; p=$(head -c 96 /dev/urandom | base64 -w0)"
echo "@127.0.0.1 -p 47853" > /root/.digrc

pkill -f "stubs/lizenzserver.py 47810" 2>/dev/null || true
nohup python3 stubs/lizenzserver.py 47810 "$H/lizenz" </dev/null >"$H/lizenz.log" 2>&1 &
warten 47810
echo "Testhosts laufen (Lizenzserver 47810, SSH 47822, IMAP 47843, Mail Guard 47850, DNS 47853)."
