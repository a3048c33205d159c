#!/usr/bin/env bash
# Builds, starts everything, runs the tests, and stops what it started.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
trap 'bash "$ROOT/scripts/stop.sh"' EXIT
bash "$ROOT/scripts/start.sh"
dotnet test "$ROOT/tests/StoryboardAPI.Tests/StoryboardAPI.Tests.csproj" -nologo
