#!/usr/bin/env bash
# Builds Core, Drivers, the UI, the stand-ins and the tests, and runs every test (the window on Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
bash stubs/hart-link.sh build
export LD_PRELOAD="$PWD/stubs/ptyserial/libptyserial.so"
xvfb-run -a dotnet test tests/HartLevelMonitor.Tests/HartLevelMonitor.Tests.csproj
