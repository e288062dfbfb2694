#!/usr/bin/env bash
# Builds the program and starts it in run/, its working folder (where the c:\Temp\MelreZo\...
# files of the code land, see README), with the stand-ins from stubs/ that it needs: the vendor's
# server on 127.0.0.1:$PORT (accounts in run/accounts.txt, firmware files in run/firmware/,
# update zips in run/updates/), pointed at by run/MelreZo/engineer.ini (run/ is the program's
# XDG_DATA_HOME, where Mono puts the user's LocalApplicationData folder), and the outside
# updater run/AutoUpdate.exe, and a watch on $WATCH (/dev/ttyUSB0 unless set; empty for none)
# whose memory is run/watch.bin (made with $RECORDS records, 5 unless set, when missing), its
# options in WATCH_ARGS, and a Care device on $CARE when set (such as /dev/ttyUSB1; CARE_ARGS="--boot"
# starts it in its boot loader) that saves the image it receives to run/care-image.bin. Extra lines for engineer.ini (such as "[setting]" and
# "loginCheck=false") can be given in ENGINEER_INI.
set -e
cd "$(dirname "$0")"
PORT=${PORT:-8080}
dotnet build src -c Release -o build -nologo -v q
mkdir -p run/firmware run/updates run/MelreZo
cd run
mcs -nologo -out:AutoUpdate.exe ../stubs/AutoUpdate.cs
[ -f accounts.txt ] || echo "runner@example.com secret 1001 Example Runner" > accounts.txt
printf '[server]\r\nevraVexServer=http://127.0.0.1:%s\r\nrunServer=http://127.0.0.1:%s\r\nwsfmsServer=http://127.0.0.1:%s\r\n%s\r\n' \
    "$PORT" "$PORT" "$PORT" "$ENGINEER_INI" > MelreZo/engineer.ini
python3 ../stubs/server.py "$PORT" --accounts accounts.txt --fwdir firmware --updates updates ${SERVER_ARGS} &
server=$!
WATCH=${WATCH-/dev/ttyUSB0}
if [ -n "$WATCH" ]; then
    [ -f watch.bin ] || WATCH_ARGS="--records ${RECORDS:-5} $WATCH_ARGS"
    python3 ../stubs/watch.py "$WATCH" --memory watch.bin ${WATCH_ARGS} &
    watch=$!
fi
if [ -n "$CARE" ]; then
    python3 ../stubs/care.py "$CARE" --image care-image.bin ${CARE_ARGS} &
    care=$!
fi
trap 'kill $server $watch $care' EXIT
XDG_DATA_HOME=$PWD LD_PRELOAD=$PWD/../build/libptyshim.so mono ../build/MelreZo.exe
# An update the program hands to AutoUpdate.exe as it ends is downloaded from the server stand-in.
while pgrep -f AutoUpdate.exe > /dev/null; do sleep 1; done
