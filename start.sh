#!/usr/bin/env bash
# Builds the program and starts it in run/, its working folder (where the c:\Temp\MelreZo\...
# files of the code land, see README), with the stand-ins from stubs/ that it needs.
set -e
cd "$(dirname "$0")"
dotnet build src -c Release -o build -nologo -v q
mkdir -p run
cd run
exec mono ../build/MelreZo.exe
