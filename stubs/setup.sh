#!/usr/bin/env bash
# Shared setup for the start command, the tests and CI on Linux: installs Mono, Xvfb and the
# servers the stand-ins need from Debian's packages, starts what is not running, then runs the
# command given as arguments in that environment. Usage: bash stubs/setup.sh COMMAND [ARGS...]
set -e
here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
packages="mono-complete mono-4.0-service xvfb xauth"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
export MONO_IOMAP=all
# Windows' hosts: sc.exe and the desktop's opener on PATH, and the machine identity.
export PATH="$here/bin:$PATH"
python3 -c "import sys; sys.path.insert(0, '$here'); import registry; registry.machine_guid()"
if [ -z "$DISPLAY" ]; then
  export DISPLAY=:77
  if ! xdpyinfo -display :77 >/dev/null 2>&1 && [ ! -e /tmp/.X11-unix/X77 ]; then
    (Xvfb :77 -screen 0 1400x900x24 >/dev/null 2>&1 &)
    sleep 1
  fi
  echo "Display: Xvfb on $DISPLAY"
fi
[ $# -gt 0 ] && exec "$@"
