#!/usr/bin/env bash
# Stand-in for the Azure Blob storage server that UpdateService reads: runs azurite-blob (npm package
# azurite) on 127.0.0.1:10000 with its data in stubs/azurite/data/, then seeds the public "dalnevel"
# container (seed.js). appsettings.json AzureStorage:SasUrl = http://127.0.0.1:10000/devstoreaccount1/dalnevel
#   start.sh            start in the background (pid in data/azurite.pid, log in data/azurite.log) and seed
#   start.sh --no-seed  start in the background without seeding
#   start.sh --fg       run in the foreground (seed from another shell with: node seed.js)
#   start.sh --stop     stop the background server
set -e
cd "$(dirname "$0")"
PIDFILE=data/azurite.pid
PORT=10000

if [ "$1" = "--stop" ]; then
  if [ -f "$PIDFILE" ]; then
    PID=$(cat "$PIDFILE")
    kill "$PID" 2>/dev/null || true
    # wait until it has exited and let go of the port, so that a start right after finds it closed
    for _ in $(seq 1 50); do kill -0 "$PID" 2>/dev/null || break; sleep 0.2; done
    rm -f "$PIDFILE"
  fi
  exit 0
fi

[ -d node_modules ] || npm ci --no-audit --no-fund
mkdir -p data
ARGS=(--blobHost 127.0.0.1 --blobPort $PORT --location data --loose --skipApiVersionCheck --disableTelemetry)

if [ "$1" = "--fg" ]; then
  exec node_modules/.bin/azurite-blob "${ARGS[@]}"
fi

if [ -f "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null; then
  echo "azurite already running (pid $(cat "$PIDFILE"))"
else
  node_modules/.bin/azurite-blob "${ARGS[@]}" --silent > data/azurite.log 2>&1 &
  echo $! > "$PIDFILE"
  for _ in $(seq 1 150); do
    (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null && break
    sleep 0.2
  done
  (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null || { echo "azurite did not start, see data/azurite.log"; exit 1; }
  echo "azurite listening on 127.0.0.1:$PORT (pid $(cat "$PIDFILE"))"
fi

[ "$1" = "--no-seed" ] || node seed.js
