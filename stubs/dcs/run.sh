#!/bin/sh
# Stand-in for DCS (the host program): runs dcs.lua under a process named DCS, since the app looks
# DCS up by process name. Needs the Debian packages lua5.1 and lua-socket.
#
# Usage: run.sh <Saved Games DCS folder> [scenario.lua] [seconds]
#   scenario defaults to scenario.lua beside this script, seconds to 60.
set -e
here=$(cd "$(dirname "$0")" && pwd)
if [ -z "$1" ]; then
  echo "usage: $0 <Saved Games DCS folder> [scenario.lua] [seconds]" >&2
  exit 2
fi
lua=$(command -v lua5.1) || { echo "lua5.1 missing: apt-get install -y lua5.1 lua-socket" >&2; exit 1; }
bindir="${TMPDIR:-/tmp}/dcs-standin"
mkdir -p "$bindir"
# A copy, not a symlink: Mono names a process after /proc/PID/exe, which resolves symlinks.
if ! cmp -s "$lua" "$bindir/DCS"; then
  cp "$lua" "$bindir/DCS.$$"
  mv -f "$bindir/DCS.$$" "$bindir/DCS"
fi
exec "$bindir/DCS" "$here/dcs.lua" "$1" "${2:-$here/scenario.lua}" "${3:-60}"
