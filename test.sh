#!/usr/bin/env bash
# Builds the service (build/), the stand-ins and the tests, then runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/gts_service.Tests.csproj -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
set +e
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/build/gts_service.Tests.dll -noappdomain | tee tests/build/results.txt
rc=${PIPESTATUS[0]}
set -e
summary=$(grep -E 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+' tests/build/results.txt | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<< "$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<< "$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<< "$summary")
echo "tests: $((total - failed)) passed, $((failed + errors)) failed"
exit "$rc"
