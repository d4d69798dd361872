#!/usr/bin/env bash
# Builds the program, its Mina.NET stand-in and the tests, then runs the tests under Mono with the
# LD_PRELOAD library that lets SerialPort open a pty.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p stubs/run
gcc -shared -fPIC -o stubs/run/libptyioctl.so stubs/ptyioctl.c -ldl
dotnet build tests -c Release -nologo -v q
cd tests/bin/Release/net48
MONO_IOMAP=all LD_PRELOAD="$OLDPWD/stubs/run/libptyioctl.so" mono xunit.console.exe TelsaVex.Tests.dll
