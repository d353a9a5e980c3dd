#!/usr/bin/env bash
# Starts what the tests need, then builds and runs them.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/services.sh
dotnet test tests/obnora.Tests/obnora.Tests.csproj --logger "console;verbosity=normal" "$@"
