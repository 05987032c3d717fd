#!/bin/bash
# Starts the program on a fresh database, runs the tests against it, stops it, and exits with the
# tests' code.
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
bash "$ROOT/scripts/stop.sh"
rm -rf "$ROOT/.run/mysql"
bash "$ROOT/scripts/start.sh" || { bash "$ROOT/scripts/stop.sh"; exit 1; }
dotnet test "$ROOT/tests/epswebapp.Tests.csproj" -nologo
code=$?
bash "$ROOT/scripts/stop.sh"
exit $code
