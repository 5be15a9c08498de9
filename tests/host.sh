#!/usr/bin/env bash
# Startet die Testhosts für die Tests und zum Ausprobieren (README):
#   Lizenz- und Update-Server (stubs/lizenzserver.py) auf 127.0.0.1:47810, Ordner $H/lizenz.
# H ist TORVATRA_TEST_HOST oder /tmp/torvatra-host.
set -euo pipefail
cd "$(dirname "$0")/.."
H="${TORVATRA_TEST_HOST:-/tmp/torvatra-host}"
mkdir -p "$H/lizenz"

warten() { for _ in $(seq 50); do (echo >"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.2; done; echo "Port $1 antwortet nicht" >&2; return 1; }

pkill -f "stubs/lizenzserver.py 47810" 2>/dev/null || true
nohup python3 stubs/lizenzserver.py 47810 "$H/lizenz" >"$H/lizenz.log" 2>&1 &
warten 47810
echo "Testhosts laufen (Lizenzserver 47810)."
