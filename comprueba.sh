#!/usr/bin/env bash
# Builds the launcher, its stand-ins and the tests, and runs the tests under mono with a fresh HOME
# (Mono's registry, the DPAPI keys and the game's Option.ini live there).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build -nologo -v q tests/Tests.csproj
paquetes=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
export HOME=$(mktemp -d) MONO_IOMAP=all RALNERA_SERVIDOR=http://127.0.0.1:9
trap 'rm -rf "$HOME"' EXIT
mono "$paquetes/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/net48/Tests.dll | tee "$HOME/salida"
# The summary as a plain "N passed, N failed" line.
awk -F'[:,]' '/Total:/ { print $2-$4-$6-$8 " passed, " $4+$6 " failed, " $8+0 " skipped" }' "$HOME/salida"
