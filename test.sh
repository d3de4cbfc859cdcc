#!/usr/bin/env bash
# Builds and runs every test. Starts the local PostgreSQL 15 (installing Debian's postgresql-15
# where it is absent) and gives the tests a fresh database of their own.
set -euo pipefail
cd "$(dirname "$0")"

if [ ! -x /usr/lib/postgresql/15/bin/postgres ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql-15
fi
pg_lsclusters -h | grep -q '^15 *main ' || pg_createcluster 15 main
pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
port=$(pg_lsclusters -h | awk '$1 == "15" && $2 == "main" { print $3 }')
for _ in $(seq 30); do pg_isready -q -h 127.0.0.1 -p "$port" && break; sleep 1; done

db=velte_dor_test
runuser -u postgres -- psql -p "$port" -qv ON_ERROR_STOP=1 <<SQL
DROP DATABASE IF EXISTS $db;
DO \$\$ BEGIN
    IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '$db') THEN CREATE ROLE $db LOGIN PASSWORD '$db'; END IF;
END \$\$;
CREATE DATABASE $db OWNER $db;
SQL

export DB_CONNECTION_STRING="Host=127.0.0.1;Port=$port;Database=$db;Username=$db;Password=$db"
dotnet test tests/VelteDor.Gateway.Tests.csproj
