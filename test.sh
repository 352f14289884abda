#!/bin/sh
# Restores and builds the whole solution, then runs the tests under Mono with xunit's net48 console runner.
set -e
cd "$(dirname "$0")"
dotnet build RalmeNex.sln -c Debug -nologo -v q
export MONO_IOMAP=all
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/RalmeNex.Tests/bin/Debug/RalmeNex.Tests.dll -parallel none -noshadow "$@"
