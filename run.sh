#!/usr/bin/env bash
# Builds the till client and starts it with Mono, on $DISPLAY or on a new Xvfb when none is set.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build src/TpvClient.csproj -nologo -v quiet
run=(mono src/bin/Debug/net48/TpvClient.exe)
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a -s "-screen 0 1280x800x24" "${run[@]}")
exec "${run[@]}"
