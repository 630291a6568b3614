#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests under Mono (on a new Xvfb when there is no
# DISPLAY). Saved settings and logs go to a fresh folder, not the user's.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build tests/TpvClient.Tests/TpvClient.Tests.csproj -nologo -v quiet -clp:NoSummary
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"

export XDG_DATA_HOME=$(mktemp -d)
export STANDIN_OUTPUT_DIR=$(mktemp -d)
run=(mono "$runner" tests/TpvClient.Tests/bin/Debug/net48/TpvClient.Tests.dll -noshadow -noappdomain -nocolor "$@")
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a -s "-screen 0 1280x800x24" "${run[@]}")

status=0
"${run[@]}" | tee "$XDG_DATA_HOME/xunit.out" || status=$?
summary=$(grep -E 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$XDG_DATA_HOME/xunit.out" | tail -n 1 || true)
if [ -z "$summary" ]; then
    echo "0 passed, 1 failed"
    exit 1
fi
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
echo "$((total - failed - skipped - errors)) passed, $((failed + errors)) failed"
[ "$status" -eq 0 ] && [ "$((failed + errors))" -eq 0 ]
