#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests under Xvfb with Mono, each run in a home of
# its own (Mono keeps the registry there) and a fresh working folder. The iexplore.exe that
# EvraVexAPI.gotoUrl falls back on under Mono writes down the urls the program opens.
set -eo pipefail
cd "$(dirname "$0")"
dotnet build tests -nologo -v q
runner=~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
cd tests/bin/Debug/net48
bin=$(mktemp -d)
printf '#!/bin/sh\necho "$1" >> "$RUNWATCH_OPENED"\n' > "$bin/iexplore.exe"
chmod +x "$bin/iexplore.exe"
export PATH="$bin:$PATH"
# The pty shim lets Mono's SerialPort open the watch stand-in's port.
export LD_PRELOAD=$PWD/libptyshim.so
# Each run's summary line counts, not its exit code: Mono may still fail while the process ends
# after its tests (a GDI+ error from a finalizer), or hang there on a thread the code left
# waiting (ended after 15 minutes), and a run that printed no summary counts as failed below.
# A run's process that dies leaves the stand-ins it started holding the output: they end with it.
stubs=$(cd ../../../../stubs && pwd -P)
runs=0
run() {
    runs=$((runs + 1))
    # A home of its own each, as a first start on its machine: no account stays in Mono's registry.
    export HOME=$(mktemp -d)
    export RUNWATCH_OPENED=$HOME/opened.txt
    { xvfb-run -a timeout 900 mono "$runner" Tests.dll -noshadow -appdomains denied "$@"; pkill -f "$stubs/"; } | tee -a /tmp/runwatch-tests.log || true
}
: > /tmp/runwatch-tests.log
run -class RunWatch.Tests.RulesTests -class RunWatch.Tests.CareRulesTests -class RunWatch.Tests.StartTests -class RunWatch.Tests.AccountTests
# The device, sync and update tests each run in a process of their own, as a start of the program
# would: its device search, login and forms are one per process, and taking an update ends it.
for test in $(grep -h -A1 '\[Fact\]' ../../../WatchTests.cs ../../../SyncTests.cs ../../../UpdateTests.cs ../../../PreferenceTests.cs ../../../CareTests.cs | grep -o 'public void [A-Za-z]*' | cut -d' ' -f3); do
    run -method "*.$test"
done
awk -v runs=$runs '/Total:/ { gsub(",", ""); n++; p += $3 - $7 - $5; f += $7 + $5 }
    END { f += runs - n; print p " passed, " f " failed"; exit f > 0 }' /tmp/runwatch-tests.log
