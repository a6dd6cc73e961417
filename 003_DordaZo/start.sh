#!/bin/sh
# Starts the admin console under Mono against a local data folder (default ./data beside this script); it is the
# console's working folder and MainPath. The folder gets its own Settings.xml (relative paths, random AES pair)
# on first start. Without a display, run it as: xvfb-run -a sh start.sh [DATA]
# Usage: start.sh [DATA]
set -e
here=$(cd "$(dirname "$0")" && pwd)
data=${1:-$here/data}
mkdir -p "$data" && data=$(cd "$data" && pwd)
if [ ! -f "$data/Settings.xml" ]; then
  key=$(od -An -tx1 -N32 /dev/urandom | tr -d ' \n')
  iv=$(od -An -tx1 -N16 /dev/urandom | tr -d ' \n')
  sed -e "s/\"AesKey\" value=\"\"/\"AesKey\" value=\"$key\"/" -e "s/\"AesIV\" value=\"\"/\"AesIV\" value=\"$iv\"/" \
    "$here/src/DordaZo/Resources/Settings.xml" > "$data/Settings.xml"
fi
cd "$data"
exec mono "$here/bin/Debug/net48/DordaZo.exe"
