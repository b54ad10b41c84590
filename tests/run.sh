#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests under Mono with a HOME of their own:
# the registry, the certificate store and the app data of Mono live under HOME, so the real one is never touched.
set -eu
cd "$(dirname "$0")/.."
dotnet build tests
real_home="$HOME"
test_home=$(mktemp -d)
trap 'rm -rf "$test_home"' EXIT
HOME="$test_home" DOTNET_CLI_HOME="$real_home" dotnet test tests --no-build
