#!/usr/bin/env bash
# Startet UniversalAutoUpdate wie auf diesen Maschinen (Mono, Xvfb mit openbox, MONO_IOMAP, kein Administrator):
# baut Updater und Stand-in, bereitet den Datenordner vor, wie es der erste Lauf eines Administrators unter Windows tut,
# stellt stubs/update mit dem Stand-in SEBTUpdaterUpdate.exe auf 127.0.0.1:8471 bereit und startet den Updater als nobody.
# Mit SERVER=aus läuft kein Updateserver.
set -euo pipefail
cd "$(dirname "$0")"
if [ -z "${DISPLAY:-}" ]; then
  xvfb-run -a -s "-ac -screen 0 800x600x24" bash -c 'openbox >/dev/null 2>&1 & bash "$0"' "$0"
  exit
fi
dotnet build -c Release -v q -nologo src/UniversalAutoUpdate >&2
dotnet build -c Release -v q -nologo stubs/SEBTUpdaterUpdate >&2
daten=/usr/share/SEBedienterminal
mkdir -p $daten/temp && chmod 777 $daten $daten/temp
if [ "${SERVER:-an}" != aus ]; then
  www=$(mktemp -d) && chmod 755 "$www"
  cp stubs/update/* stubs/SEBTUpdaterUpdate/bin/Release/net48/SEBTUpdaterUpdate.exe "$www"
  python3 -m http.server 8471 --bind 127.0.0.1 --directory "$www" &
  trap 'kill $!; rm -rf "$www"' EXIT
  sleep 1
fi
cd src/UniversalAutoUpdate/bin/Release/net48
# "| cat" wartet auch auf die Ausgabe des gestarteten Folgeprogramms
runuser -u nobody -- env MONO_IOMAP=all DISPLAY="$DISPLAY" mono UniversalAutoUpdate.exe | cat
