#!/usr/bin/env bash
# Baut TorvaTra und startet es unter Mono, mit den Ersatzteilen aus stubs/ (Windows-API und
# WebView2-Brücke). Aufruf: bash starten.sh [--tray]; TORVATRA_DATEN, TORVATRA_LIZENZSERVER und
# TORVATRA_BRUECKE_PORT werden durchgereicht. Ohne Anzeige läuft es unter Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
fehlt=()
command -v mono >/dev/null || fehlt+=(mono-devel)
command -v gcc >/dev/null || fehlt+=(gcc)
if [ -z "${DISPLAY:-}" ] && ! command -v Xvfb >/dev/null; then fehlt+=(xvfb); fi
if [ ${#fehlt[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${fehlt[@]}" >/dev/null
fi
dotnet build TorvaTra/TorvaTra.csproj -v q -nologo >/dev/null
aus=TorvaTra/bin/Debug/net48
mkdir -p "$aus/fenster"
gcc -shared -fPIC -o "$aus/fenster/libuser32.so" stubs/fenster/fenster.c
cp "$aus/fenster/libuser32.so" "$aus/fenster/libdwmapi.so"
export LD_LIBRARY_PATH="$PWD/$aus/fenster${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_IOMAP=all
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:${TORVATRA_XVFB:-77}
  pgrep -f "Xvfb $DISPLAY" >/dev/null || { Xvfb "$DISPLAY" -screen 0 1600x1000x24 >/dev/null 2>&1 & sleep 1; }
fi
echo "TorvaTra: Anzeige im Browser unter http://127.0.0.1:${TORVATRA_BRUECKE_PORT:-47800}/"
exec mono "$aus/TorvaTra.exe" "$@"
