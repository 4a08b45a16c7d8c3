#!/usr/bin/env bash
# Gets a local PostgreSQL ready for the database tests: installs Debian's postgresql when absent,
# starts its cluster, makes the test role and database, and prints the connection string on its
# last stdout line (everything else goes to stderr). Run as root, e.g.
#   export CROSS_PLATFORM_TEST_DB=$(bash scripts/test-db.sh | tail -n 1)
set -euo pipefail

if ! command -v pg_ctlcluster >/dev/null || ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update >&2
  DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql >&2
fi

# The newest installed version, not a fixed one.
ver=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
if ! pg_lsclusters -h | awk -v v="$ver" '$1 == v && $2 == "main" { found = 1 } END { exit !found }'; then
  pg_createcluster "$ver" main >&2
fi
if ! pg_lsclusters -h | awk -v v="$ver" '$1 == v && $2 == "main" && $4 ~ /online/ { up = 1 } END { exit !up }'; then
  pg_ctlcluster "$ver" main start >&2
fi
port=$(pg_lsclusters -h | awk -v v="$ver" '$1 == v && $2 == "main" { print $3 }')

# psql as the postgres OS user; /tmp so it can read its working directory.
as_pg() { (cd /tmp && runuser -u postgres -- psql -p "$port" -v ON_ERROR_STOP=1 -qtA "$@"); }
[ "$(as_pg -c "SELECT 1 FROM pg_roles WHERE rolname = 'cp_test'")" = 1 ] ||
  as_pg -c "CREATE ROLE cp_test LOGIN PASSWORD 'cp_test'" >&2
[ "$(as_pg -c "SELECT 1 FROM pg_database WHERE datname = 'cp_test'")" = 1 ] ||
  as_pg -c "CREATE DATABASE cp_test OWNER cp_test" >&2

echo "Host=localhost;Port=$port;Username=cp_test;Password=cp_test;Database=cp_test"
