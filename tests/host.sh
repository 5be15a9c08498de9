#!/usr/bin/env bash
# Startet die Testhosts für die Tests und zum Ausprobieren (README):
#   Lizenz- und Update-Server (stubs/lizenzserver.py) auf 127.0.0.1:47810, Ordner $H/lizenz;
#   dieser Rechner als Mailserver: Debians openssh-server auf 127.0.0.1:47822 (root, Schlüssel in
#   $H/ssh/authorized_keys), Postfix "local only", python3, Postfächer unter /var/qmail/mailnames.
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
postfix status >/dev/null 2>&1 || postfix start >/dev/null 2>&1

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
/usr/sbin/sshd -f "$H/ssh/sshd_config"
warten 47822

pkill -f "stubs/lizenzserver.py 47810" 2>/dev/null || true
nohup python3 stubs/lizenzserver.py 47810 "$H/lizenz" >"$H/lizenz.log" 2>&1 &
warten 47810
echo "Testhosts laufen (Lizenzserver 47810, SSH 47822)."
