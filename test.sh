#!/usr/bin/env bash
# Builds the whole solution and runs all its tests: the net10.0 test projects with `dotnet test`, the net48 ones
# (the launcher's) under Mono with xunit's console runner. Last line: "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
log=$(mktemp)
dotnet build Submersion.sln -nologo -v q > "$log" 2>&1 || { cat "$log"; echo "0 passed, 1 failed"; exit 1; }
: > "$log"
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
status=0
for proj in tests/*/*.csproj; do
  if grep -q "<TargetFramework>net48<" "$proj"; then
    dll=$(dirname "$proj")/bin/Debug/net48/$(basename "$proj" .csproj).dll
    mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" "$dll" 2>&1 | tee -a "$log" || status=1
  else
    dotnet test "$proj" --no-build -nologo 2>&1 | tee -a "$log" || status=1
  fi
done
# dotnet test: "Failed:     0, Passed:    12, Skipped: ..."
passed=$(grep -oE "Passed: +[0-9]+" "$log" | awk '{n+=$2} END {print n+0}')
failed=$(grep -oE "Failed: +[0-9]+, Passed" "$log" | awk '{n+=$2} END {print n+0}')
# xunit.console: "Total: N, Errors: E, Failed: F, Skipped: S"
xtotal=$(grep -oE "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+" "$log" | awk -F'[:,] *' '{t+=$2; e+=$4; f+=$6; s+=$8} END {print t-f-s-e, f+e}')
set -- ${xtotal:-0 0}
passed=$(( ${passed:-0} + $1 )); failed=$(( ${failed:-0} + $2 ))
rm -f "$log"
[ "$failed" -gt 0 ] && status=1
echo "$passed passed, $failed failed"
exit $status
