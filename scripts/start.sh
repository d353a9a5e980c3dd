#!/usr/bin/env bash
# Starts what the program needs, then the program itself on http://127.0.0.1:5080.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/services.sh
exec dotnet run --project src/obnora.csproj --urls "${OBNORA_URLS:-http://127.0.0.1:5080}"
