#!/usr/bin/env bash
# Builds the whole solution, then runs every test project under tests/:
# net48 test projects under Mono with xunit.console (under Xvfb without a display), net10.0 ones with `dotnet test`.
# Ends with one line "N passed, N failed".
set -u
cd "$(dirname "$0")"
# Mono's WinForms needs an X display: without one, the whole run goes under one Xvfb.
if [ -z "${DISPLAY:-}" ] && command -v xvfb-run >/dev/null; then exec xvfb-run -a "$0" "$@"; fi
results=$(mktemp -d)
failed_runs=0
if ! dotnet build InStock.slnx -v q -nologo; then
  echo "0 passed, 1 failed"; exit 1
fi
packages=$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: *//')
xunit_console="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
for proj in tests/*/*.csproj; do
  name=$(basename "$proj" .csproj)
  dir=$(dirname "$proj")
  if grep -q '<TargetFramework>net48</TargetFramework>' "$proj"; then
    # Only the 003 console needs Mono's path mapping (it builds local paths with '\'); it slows Mono, and now and then
    # Mono crashes at exit under it, so a run that wrote its results counts by them.
    if [[ $name == DordaZo* ]]; then export MONO_IOMAP=all; else unset MONO_IOMAP; fi
    mono "$xunit_console" "$dir/bin/Debug/net48/$name.dll" -noshadow -parallel none -xml "$results/$name.xml" || [ -s "$results/$name.xml" ] || failed_runs=$((failed_runs+1))
  else
    dotnet test "$proj" --no-build -nologo --logger "trx;LogFileName=$results/$name.trx" || failed_runs=$((failed_runs+1))
  fi
done
# Count from the result files: xunit's <assembly passed= failed=> and trx's <Counters passed= failed=>.
count() { cat "$results"/*.xml "$results"/*.trx 2>/dev/null | grep -oE "<(assembly|Counters) [^>]*" | grep -oE " $1=\"[0-9]+\"" | grep -oE '[0-9]+' | awk '{s+=$1} END {print s+0}'; }
passed=$(count passed)
failed=$(count failed)
if [ "$failed" -eq 0 ] && [ "$failed_runs" -gt 0 ]; then failed=$failed_runs; fi
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
