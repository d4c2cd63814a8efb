#!/usr/bin/env bash
# build.sh [test]: builds the Windows stand-ins and the projects; with "test", runs every test project under Mono.
set -uo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
BUILD="${BUILD:-Telmeria.sln}"
mkdir -p stubs/winapi/bin && gcc -shared -fPIC -O2 -o stubs/winapi/bin/libwinapi.so stubs/winapi/winapi.c || exit 1
dotnet build $BUILD -v q -nologo || exit 1
[ "${1:-}" = test ] || exit 0
out=$(mktemp); rc=0
for t in tests/*/*.csproj; do
  dotnet test "$t" --no-build -nologo -- RunConfiguration.TreatNoTestsAsError=true 2>&1 | tee -a "$out"
  [ "${PIPESTATUS[0]}" = 0 ] || rc=1
done
passed=$(grep -oE 'Passed: +[0-9]+' "$out" | grep -oE '[0-9]+' | awk '{s+=$1} END {print s+0}')
failed=$(grep -oE 'Failed: +[0-9]+' "$out" | grep -oE '[0-9]+' | awk '{s+=$1} END {print s+0}')
echo "${passed:-0} passed, ${failed:-0} failed"
rm -f "$out"
exit $rc
