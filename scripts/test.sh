#!/usr/bin/env bash
# Builds, starts everything, runs the tests, and stops what it started.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
trap 'bash "$ROOT/scripts/stop.sh"' EXIT
bash "$ROOT/scripts/start.sh"
set +e
dotnet test "$ROOT/tests/StoryboardAPI.Tests/StoryboardAPI.Tests.csproj" -nologo | tee "$ROOT/.run/test.log"
status=${PIPESTATUS[0]}
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+), Skipped: +([0-9]+).*/tests: \2 passed, \1 failed, \3 skipped/p' "$ROOT/.run/test.log"
exit "$status"
