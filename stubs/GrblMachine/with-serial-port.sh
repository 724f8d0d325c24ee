#!/bin/sh
# Stands in for the USB bus when the stand-in machine's serial port is a pseudo-terminal:
# runs a command (the app) so that .NET's SerialPort.GetPortNames() lists the port and can set
# its DTR/RTS lines. GetPortNames reads /sys/class/tty, where a pseudo-terminal has no entry,
# so the command gets its own mount namespace with a /sys/class/tty that holds one entry
# (NAME/device/tty, as a USB adapter's). modemlines.c is preloaded for the DTR/RTS ioctls.
# Needs root (unshare, mount) and gcc.
# Usage: with-serial-port.sh [NAME] -- COMMAND...   (NAME defaults to ttyUSB0, the stand-in's
# default --serial /dev/ttyUSB0)
set -e
name=ttyUSB0
if [ "$1" != "--" ]; then name=$1; shift; fi
[ "$1" = "--" ] && shift
dir=$(cd "$(dirname "$0")" && pwd)
lib=${TMPDIR:-/tmp}/grblmachine-modemlines.so
[ "$lib" -nt "$dir/modemlines.c" ] || gcc -shared -fPIC -O2 -o "$lib" "$dir/modemlines.c" -ldl
export GRBL_PORT_NAME="$name" GRBL_MODEMLINES="$lib"
exec unshare -m sh -c '
  mount -t tmpfs grblmachine /sys/class/tty
  mkdir -p "/sys/class/tty/$GRBL_PORT_NAME/device/tty"
  LD_PRELOAD="$GRBL_MODEMLINES" exec "$@"' with-serial-port "$@"
