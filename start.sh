#!/usr/bin/env bash
# Builds the program, starts the stand-ins in stubs/ (queue server, web server, and the rating
# terminal's pty pair), runs the program, and stops the stand-ins when it exits.
set -euo pipefail
cd "$(dirname "$0")"
run=stubs/run
mkdir -p "$run"
gcc -shared -fPIC -o "$run/libptyioctl.so" stubs/ptyioctl.c -ldl
dotnet build src -c Release -nologo -v q >"$run/build.log" || { cat "$run/build.log"; exit 1; }
trap 'kill $(jobs -p) 2>/dev/null' EXIT
# The program's end of the terminal's pty pair is ttyEval. What arrives at the other end,
# ttyTerminal, is shown in terminal.log as text; a person can write replies to ttyTerminal.
socat pty,raw,echo=0,link="$run/ttyEval" pty,raw,echo=0,link="$run/ttyTerminal" &
sleep 1
python3 -u -c 'import os, sys
fd = os.open(sys.argv[1], os.O_RDONLY)
while True: print(os.read(fd, 65536).decode("gb2312", "replace"))' "$run/ttyTerminal" >"$run/terminal.log" &
python3 stubs/queue_server.py >"$run/queue.log" 2>&1 &
python3 stubs/web_server.py >"$run/web.log" 2>&1 &
sleep 1
MONO_IOMAP=all LD_PRELOAD="$PWD/$run/libptyioctl.so" mono src/bin/Release/net48/TelsaVex.exe
