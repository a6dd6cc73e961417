#!/bin/sh
# Starts the service "PBSinStockFWService" under Debian's mono-service against a local data folder
# (default ./data beside this script). The folder gets its own Settings.xml (relative paths, random AES pair)
# on first start. Stop it with: kill $(cat DATA/IStockService.lock)   (SIGTERM runs OnStop).
# Usage: start.sh [DATA] [--no-daemon]
set -e
here=$(cd "$(dirname "$0")" && pwd)
data=${1:-$here/data}
mkdir -p "$data" && data=$(cd "$data" && pwd)
[ $# -gt 0 ] && shift
if [ ! -f "$data/Settings.xml" ]; then
  key=$(od -An -tx1 -N32 /dev/urandom | tr -d ' \n')
  iv=$(od -An -tx1 -N16 /dev/urandom | tr -d ' \n')
  sed -e "s/\"AesKey\" value=\"\"/\"AesKey\" value=\"$key\"/" -e "s/\"AesIV\" value=\"\"/\"AesIV\" value=\"$iv\"/" \
    "$here/Settings.xml" > "$data/Settings.xml"
fi
export MONO_IOMAP=all
exec mono-service -d:"$data" -l:"$data/IStockService.lock" "$@" "$here/bin/Debug/net48/IStockService.exe"
