#!/bin/bash
# Creates the SOExec (soexec) and Logs (logs) databases in the local PostgreSQL 15 cluster,
# owned by login role elridor / elridor, and loads schema, procedures and configuration.
# Run as root. Drops existing databases. Exits non-zero on any failure.
set -euo pipefail
cd "$(dirname "$0")"

if ! pg_lsclusters -h | awk '$1 == "15" && $2 == "main" { print $4 }' | grep -q online; then
  pg_ctlcluster 15 main start
fi
for _ in $(seq 30); do pg_isready -q && break; sleep 1; done
pg_isready -q

pg() { PGOPTIONS="-c client_min_messages=warning" runuser -u postgres -- psql -X -q -v ON_ERROR_STOP=1 "$@"; }

pg -d postgres <<'SQL'
do $$ begin
  if not exists (select 1 from pg_roles where rolname = 'elridor') then
    create role elridor login password 'elridor';
  else
    alter role elridor login password 'elridor';
  end if;
end $$;
SQL

for db in soexec logs; do
  pg -d postgres -c "drop database if exists $db with (force)" -c "create database $db owner elridor"
done

# objects are created as elridor, so the owner of the databases owns them too
pg -d soexec -c 'set role elridor' -f soexec.sql -f procedures.sql -f config.sql
pg -d logs -c 'set role elridor' -f logs.sql
echo "databases soexec and logs ready"
