#!/usr/bin/env bash
# Builds Core, Drivers, the stand-ins and the tests, and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
bash stubs/hart-link.sh build
export LD_PRELOAD="$PWD/stubs/ptyserial/libptyserial.so"
dotnet test tests/HartLevelMonitor.Tests/HartLevelMonitor.Tests.csproj
