#!/usr/bin/env bash
# Brings up what the service and the tests need, and is safe to run again: MariaDB with the
# schema, the pty shim, the virtual serial line (socat) and the PLC stand-in on its far end.
# PLC_PRESETS="100=1234 110=5" bash stubs/up.sh (re)starts the stand-in with these registers preset.
set -e
cd "$(dirname "$0")/.."
line=/tmp/rybferma
mkdir -p $line
running() { [ -e "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }
stop() { if running "$1"; then kill "$(cat "$1")"; while running "$1"; do sleep 0.1; done; fi; }

pgrep -x mariadbd >/dev/null || service mariadb start >/dev/null
mysql -uroot < src/schema.sql
[ stubs/ptyshim.so -nt stubs/ptyshim.c ] || gcc -shared -fPIC -o stubs/ptyshim.so stubs/ptyshim.c -ldl
dotnet build -nologo -v q stubs/PlcStandIn >/dev/null

if ! running $line/socat.pid; then
  stop $line/standin.pid
  rm -f $line/ttyPLC $line/ttyStandIn
  socat pty,raw,echo=0,link=$line/ttyPLC pty,raw,echo=0,link=$line/ttyStandIn 2>$line/socat.log &
  echo $! > $line/socat.pid
  for _ in $(seq 50); do [ -e $line/ttyStandIn ] && break; sleep 0.1; done
fi
[ -z "${PLC_PRESETS:-}" ] || stop $line/standin.pid
if ! running $line/standin.pid; then
  # shellcheck disable=SC2086
  LD_PRELOAD=$PWD/stubs/ptyshim.so mono stubs/PlcStandIn/bin/Debug/net48/PlcStandIn.exe $line/ttyStandIn 1 ${PLC_PRESETS:-} >$line/standin.log 2>&1 &
  echo $! > $line/standin.pid
fi
