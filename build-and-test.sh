#!/usr/bin/env bash
# Builds every project and runs the tests under Mono, in an Xvfb display of its own.
# Ends with a line "N passed, N failed"; exits non-zero on a build or test failure.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build Sidebar.sln -nologo -v q || exit 1

# Xvfb picks a free display number and writes it to the file once it accepts connections (its
# first start on a new machine can take a while); -noreset keeps it up between clients.
displayfile=$(mktemp)
Xvfb -displayfd 3 -noreset -screen 0 1280x1024x24 -nolisten tcp 3>"$displayfile" >/dev/null 2>&1 &
xvfb=$!
trap 'kill $xvfb 2>/dev/null' EXIT
for i in $(seq 300); do [ -s "$displayfile" ] && break; kill -0 $xvfb 2>/dev/null || break; sleep 0.2; done
[ -s "$displayfile" ] || { echo "Xvfb did not start"; echo "0 passed, 1 failed"; exit 1; }
display=:$(head -1 "$displayfile")

mkdir -p tests/results
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
DISPLAY=$display MONO_IOMAP=all HOME=$(mktemp -d) \
  timeout 1200 mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow -xml tests/results/results.xml
status=$?

total=$(grep -o 'total="[0-9]*"' tests/results/results.xml 2>/dev/null | head -1 | grep -o '[0-9]*')
failed=$(grep -o 'failed="[0-9]*"' tests/results/results.xml 2>/dev/null | head -1 | grep -o '[0-9]*')
passed=$(grep -o 'passed="[0-9]*"' tests/results/results.xml 2>/dev/null | head -1 | grep -o '[0-9]*')
[ -n "$total" ] || { echo "0 passed, 1 failed"; exit 1; }
echo "${passed:-0} passed, ${failed:-0} failed"
[ "$status" -eq 0 ] && [ "${failed:-0}" -eq 0 ] && [ "${total}" -gt 0 ]
