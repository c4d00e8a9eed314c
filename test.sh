#!/usr/bin/env bash
# Builds and runs the tests under Mono. The SQL Server stand-in and the site must be running
# (./start.sh starts both).
set -uo pipefail
cd "$(dirname "$0")"
dotnet build -nologo -v q tests/ePlanner.Tests.csproj || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
mkdir -p .run
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/ePlanner.Tests.dll | tee .run/tests.log
status=${PIPESTATUS[0]}
# The runner's summary as one plain line: "N passed, N failed".
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' .run/tests.log |
    awk '{ print $1 - $2 - $3 - $4 " passed, " $2 + $3 " failed" }'
exit "$status"
