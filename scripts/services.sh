#!/usr/bin/env bash
# Installs (when missing) and starts what obnora needs on this machine: PostgreSQL on loopback.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
PGPASS="${OBNORA_DB_PASSWORD:-obnora}"

if ! command -v pg_ctlcluster >/dev/null || ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update -qq && apt-get install -y -qq postgresql >/dev/null
fi
if ! command -v dotnet >/dev/null; then
  echo "the .NET SDK is needed on PATH" >&2; exit 1
fi

PGVER=$(ls /usr/lib/postgresql | sort -n | tail -1)
if ! pg_lsclusters -h | grep -q "^$PGVER main"; then
  pg_createcluster "$PGVER" main >/dev/null
fi
pg_ctlcluster "$PGVER" main start 2>/dev/null || true
for i in $(seq 1 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD '$PGPASS';\"" >/dev/null
