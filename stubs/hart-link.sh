#!/usr/bin/env bash
# Stand-in link for development and tests (not part of the program): a socat pty pair plays the
# serial line, one end linked as /dev/ttyUSB_HART for the program, the other end answered by the
# device stand-in (DeviceStandIn). Builds the LD_PRELOAD shim and the stand-in.
#
#   stubs/hart-link.sh start --device UltraFlex1300|URM|UltraBuoy [--poll N] [stand-in options...]
#   stubs/hart-link.sh stop
#   stubs/hart-link.sh build
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
link=${HART_LINK:-/dev/ttyUSB_HART}
device_end=/tmp/hart-standin-device
state=/tmp/hart-standin
shim="$here/ptyserial/libptyserial.so"
standin="$here/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe"

build() {
  gcc -shared -fPIC -O2 -o "$shim" "$here/ptyserial/ptyserial.c" -ldl
  dotnet build "$here/DeviceStandIn/DeviceStandIn.csproj" -nologo -v q >/dev/null
}

stop() {
  for name in standin holder socat; do
    if [ -f "$state/$name.pid" ]; then
      kill "$(cat "$state/$name.pid")" 2>/dev/null || true
      rm -f "$state/$name.pid"
    fi
  done
  rm -f "$link" "$device_end"
}

start() {
  [ -f "$standin" ] || build
  stop
  mkdir -p "$state"
  socat "pty,raw,echo=0,link=$link" "pty,raw,echo=0,link=$device_end" >/dev/null 2>"$state/socat.log" &
  echo $! >"$state/socat.pid"
  for _ in $(seq 50); do [ -e "$link" ] && [ -e "$device_end" ] && break; sleep 0.1; done
  # Holds the program's end open, so that socat outlives each close of the port by the program.
  sleep infinity <>"$link" >/dev/null 2>&1 &
  echo $! >"$state/holder.pid"
  mono "$standin" --port "$device_end" "$@" >"$state/standin.log" 2>&1 &
  echo $! >"$state/standin.pid"
  for _ in $(seq 100); do grep -q "^stand-in:" "$state/standin.log" 2>/dev/null && break; sleep 0.1; done
}

case "${1:-}" in
  start) shift; start "$@" ;;
  stop) stop ;;
  build) build ;;
  *) echo "usage: $0 start|stop|build" >&2; exit 2 ;;
esac
