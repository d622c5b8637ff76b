#!/usr/bin/env bash
# Installs PostgreSQL when missing, starts it, gives the postgres user the password "postgres",
# and creates the database (SOLRANEX_DB_NAME, default solranex) with src/SOLRANEX.DBHelper/schema.sql.
# An existing database is kept; with RESET=1 it is dropped and made anew.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
db=${SOLRANEX_DB_NAME:-solranex}

if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | awk '{print $1, $2}' | grep -q "^$version main$" || pg_createcluster "$version" main >/dev/null
pg_lsclusters -h | grep "^$version main" | grep -q online || pg_ctlcluster "$version" main start

as_postgres() { runuser -u postgres -- "$@"; }
for _ in $(seq 1 30); do as_postgres pg_isready -q && break; sleep 1; done
as_postgres psql -qc "ALTER USER postgres PASSWORD 'postgres'" >/dev/null

if [ "${RESET:-0}" = 1 ]; then
    as_postgres dropdb --if-exists "$db"
fi
if ! as_postgres psql -lqt | cut -d'|' -f1 | grep -qw "$db"; then
    as_postgres createdb "$db"
    as_postgres psql -q -v ON_ERROR_STOP=1 -d "$db" < "$top/src/SOLRANEX.DBHelper/schema.sql"
    echo "database $db created"
fi
