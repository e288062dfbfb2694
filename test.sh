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
# The pty shim lets Mono's SerialPort open the watch stand-in's port.
export LD_PRELOAD=$PWD/libptyshim.so
# Each run's summary line counts, not its exit code: Mono may still fail while the process ends
# after its tests (a GDI+ error from a finalizer), and a run that printed no summary counts as
# failed below.
runs=0
run() {
    runs=$((runs + 1))
    xvfb-run -a mono "$runner" Tests.dll -noshadow -appdomains denied "$@" | tee -a /tmp/runwatch-tests.log || true
}
: > /tmp/runwatch-tests.log
run -class RunWatch.Tests.RulesTests -class RunWatch.Tests.StartTests -class RunWatch.Tests.AccountTests
# The device, sync and update tests each run in a process of their own, as a start of the program
# would: its device search, login and forms are one per process, and taking an update ends it.
for test in $(grep -h -A1 '\[Fact\]' ../../../WatchTests.cs ../../../SyncTests.cs ../../../UpdateTests.cs | grep -o 'public void [A-Za-z]*' | cut -d' ' -f3); do
    run -method "*.$test"
done
awk -v runs=$runs '/Total:/ { gsub(",", ""); n++; p += $3 - $7 - $5; f += $7 + $5 }
    END { f += runs - n; print p " passed, " f " failed"; exit f > 0 }' /tmp/runwatch-tests.log
