#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests under Xvfb with Mono, in a home of their
# own (Mono keeps the registry there; its iexplore.exe, which
# EvraVexAPI.gotoUrl falls back on under Mono, writes down the urls the program opens) and a
# fresh working folder.
set -eo pipefail
cd "$(dirname "$0")"
dotnet build tests -nologo -v q
runner=~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
cd tests/bin/Debug/net48
export HOME=$(mktemp -d)
export RUNWATCH_OPENED=$HOME/opened.txt
mkdir "$HOME/bin"
printf '#!/bin/sh\necho "$1" >> "%s"\n' "$RUNWATCH_OPENED" > "$HOME/bin/iexplore.exe"
chmod +x "$HOME/bin/iexplore.exe"
export PATH="$HOME/bin:$PATH"
xvfb-run -a mono "$runner" Tests.dll -noshadow -appdomains denied -noclass RunWatch.Tests.UpdateTests | tee /tmp/runwatch-tests.log
xvfb-run -a mono "$runner" Tests.dll -noshadow -appdomains denied -class RunWatch.Tests.UpdateTests | tee -a /tmp/runwatch-tests.log
awk '/Total:/ { gsub(",", ""); p += $3 - $7 - $5; f += $7 + $5 } END { print p " passed, " f " failed" }' /tmp/runwatch-tests.log
