#!/usr/bin/env bash
# Starts the relay stand-in (a plain stand-in for the protection relay) behind a socat pseudo-terminal.
#   start.sh [--background] [relay options]   relay options: --registers FILE --company XXX --model NAME
#                                             --hardware NN --firmware NN
#   start.sh --stop
# The pty is linked at $RELAY_TTY (default /tmp/dalnevel-relay/tty); 9600 8N1, unit id 100.
set -e
DIR=$(cd "$(dirname "$0")" && pwd)
TTY=${RELAY_TTY:-/tmp/dalnevel-relay/tty}
RUN=$(dirname "$TTY")
PIDFILE="$TTY.pid"

if [ "$1" = "--stop" ]; then
    [ -f "$PIDFILE" ] && kill "$(cat "$PIDFILE")" 2>/dev/null || true
    rm -f "$PIDFILE"
    exit 0
fi
BACKGROUND=; [ "$1" = "--background" ] && { BACKGROUND=1; shift; }

command -v socat >/dev/null || { echo "socat is missing (apt-get install -y socat)" >&2; exit 1; }
OUT=$(dotnet build "$DIR/Relay.csproj" -nologo 2>&1) || { echo "$OUT" >&2; exit 1; }
mkdir -p "$RUN"
# socat runs the relay through this small script, so relay options need no socat quoting.
printf 'exec dotnet %q' "$DIR/bin/Debug/net10.0/Relay.dll" > "$TTY.run"
printf ' %q' "$@" >> "$TTY.run"
chmod +x "$TTY.run"
SOCAT=(socat PTY,link="$TTY",raw,echo=0 EXEC:"$TTY.run")

if [ -z "$BACKGROUND" ]; then
    exec "${SOCAT[@]}"
fi
"${SOCAT[@]}" >/dev/null 2>"$TTY.log" &
echo $! > "$PIDFILE"
for _ in $(seq 50); do [ -e "$TTY" ] && break; sleep 0.1; done
echo "$TTY"
