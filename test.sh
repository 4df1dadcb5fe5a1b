#!/usr/bin/env bash
# Builds Core, Drivers and the tests, and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet test tests/HartLevelMonitor.Tests/HartLevelMonitor.Tests.csproj
