#!/bin/sh
# Stand-in for the serial line and the device at its other end: a pseudo-terminal
# pair made by socat, the program's end linked as $OBEX_PORT (/dev/ttyUSB0 unless
# set), the other end joined to the OBEX device (ObexDevice.cs), which saves what
# it receives in $OBEX_RECEIVED (/tmp/obex-received unless set). Runs the command
# given with the modem-line library (ptyioctl.c) preloaded, then stops the device.
# Usage: stubs/serial-line.sh COMMAND [ARGUMENT...]
set -e
here=$(cd "$(dirname "$0")" && pwd)
export OBEX_PORT="${OBEX_PORT:-/dev/ttyUSB0}"
export OBEX_RECEIVED="${OBEX_RECEIVED:-/tmp/obex-received}"
mkdir -p "$here/bin" "$OBEX_RECEIVED"
gcc -shared -fPIC -o "$here/bin/libptyioctl.so" "$here/ptyioctl.c" -ldl
mcs -nologo -out:"$here/bin/ObexDevice.exe" "$here/ObexDevice.cs"
socat PTY,link="$OBEX_PORT",raw,echo=0 EXEC:"mono $here/bin/ObexDevice.exe $OBEX_RECEIVED" &
device=$!
trap 'kill $device' EXIT
while [ ! -e "$OBEX_PORT" ]; do sleep 0.1; done
LD_PRELOAD="$here/bin/libptyioctl.so" "$@"
