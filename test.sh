#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests under Xvfb with Mono, in a home of their
# own (Mono keeps the registry there) and a fresh working folder.
set -eo pipefail
cd "$(dirname "$0")"
dotnet build tests -nologo -v q
runner=~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
cd tests/bin/Debug/net48
HOME=$(mktemp -d) xvfb-run -a mono "$runner" Tests.dll -noshadow -appdomains denied | tee /tmp/runwatch-tests.log
awk '/Total:/ { gsub(",", ""); print $3 - $7 - $5 " passed, " $7 + $5 " failed" }' /tmp/runwatch-tests.log
