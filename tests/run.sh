#!/usr/bin/env bash
# Baut Updater und Stand-in SEBTUpdaterUpdate.exe und führt die Tests aus; ohne Anzeige unter Xvfb mit openbox.
set -euo pipefail
cd "$(dirname "$0")/.."
if [ -z "${DISPLAY:-}" ]; then
  xvfb-run -a -s "-ac -screen 0 800x600x24" bash -c 'openbox >/dev/null 2>&1 & bash "$0"' "$0"
  exit
fi
dotnet build -c Release src/UniversalAutoUpdate
dotnet build -c Release stubs/SEBTUpdaterUpdate
dotnet test tests/UniversalAutoUpdate.Tests
