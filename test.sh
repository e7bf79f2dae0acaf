#!/usr/bin/env bash
# Builds everything and runs the tests with xunit's console runner under Mono; the tests start
# the database server stand-in and the served pages themselves (start.sh). Exits non-zero when a
# test fails.
set -eu
cd "$(dirname "$0")"
dotnet build Brareza.slnx -nologo -v q
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -path '*net48*' -name xunit.console.exe | head -n 1)
mono "$runner" tests/bin/Tests.dll "$@"
