#!/usr/bin/env bash
# Starts DalneVel here: builds the app, starts the relay stand-in and Azurite in the background, then
# runs the app on the Windows host stand-in's text screen, in its own mount namespace where /sys/class
# is empty and the relay's pty stands at /dev/ttyS0, so SerialPort.GetPortNames() lists it.
#   start.sh [relay options]   e.g. --company ABC, --model DVM-5000-MOTOR0 (stubs/relay/start.sh)
set -euo pipefail
cd "$(dirname "$0")"
dotnet build DalneVel/DalneVel.csproj -nologo -v q
bash stubs/relay/start.sh --stop
tty=$(bash stubs/relay/start.sh --background "$@")
bash stubs/azurite/start.sh >/dev/null
export PATH="$PWD/stubs/WindowsAppSdk:$PATH"
unshare -m sh -c 'mount -t tmpfs none /sys/class && mount --bind "$1" /dev/ttyS0 && exec dotnet DalneVel/bin/Debug/net10.0/DalneVel.dll' sh "$(readlink -f "$tty")"
