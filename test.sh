#!/usr/bin/env bash
# Builds the whole tree and runs every test under Mono, inside a virtual display.
set -e
cd "$(dirname "$0")"
dotnet build Zarya.slnx -nologo -v q
RUNNER=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe)
RESULT=$(mktemp)
set +e
timeout 900 xvfb-run -a mono "$RUNNER" tests/Zarya.Tests/bin/Debug/net48/Zarya.Tests.dll -noshadow -xml "$RESULT"
CODE=$?
set -e
TOTAL=$(grep -o 'total="[0-9]*"' "$RESULT" | head -1 | tr -dc 0-9)
FAILED=$(grep -o 'failed="[0-9]*"' "$RESULT" | head -1 | tr -dc 0-9)
echo "$((${TOTAL:-0} - ${FAILED:-0})) passed, ${FAILED:-0} failed"
[ "$CODE" = 0 ] && [ "${TOTAL:-0}" -gt 0 ]
