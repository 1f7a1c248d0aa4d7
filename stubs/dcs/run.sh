#!/bin/sh
# Stand-in for DCS (the host program): runs dcs.lua under a process named DCS, since the app looks
# DCS up by process name. Needs the Debian packages lua5.1 and lua-socket.
#
# Usage: run.sh <Saved Games DCS folder> [scenario.lua] [seconds]
#   scenario defaults to scenario.lua beside this script, seconds to 60.
set -e
here=$(cd "$(dirname "$0")" && pwd)
bindir="${TMPDIR:-/tmp}/dcs-standin"
mkdir -p "$bindir"
# A copy, not a symlink: Mono names a process after /proc/PID/exe, which resolves symlinks.
cmp -s /usr/bin/lua5.1 "$bindir/DCS" || cp /usr/bin/lua5.1 "$bindir/DCS"
exec "$bindir/DCS" "$here/dcs.lua" "${1:?usage: run.sh <Saved Games DCS folder> [scenario.lua] [seconds]}" \
  "${2:-$here/scenario.lua}" "${3:-60}"
