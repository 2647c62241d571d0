#!/bin/bash
# Makes PostgreSQL ready on 127.0.0.1 for the back end: starts the machine's cluster (installing
# Debian's postgresql first where it is absent), gives the login of src/appsettings.json its
# password, and creates database OPMS2 and loads SoldierData/schema.sql when they are missing.
# It can run again and again; it runs as root.
set -e
cd "$(dirname "$0")/.."
conn=$(grep -o '"EnterprizeV4": *"[^"]*"' src/appsettings.json)
user=$(echo "$conn" | sed 's/.*Username=\([^;"]*\).*/\1/')
pass=$(echo "$conn" | sed 's/.*Password=\([^;"]*\).*/\1/')

if [ -z "$(ls /usr/lib/postgresql 2>/dev/null)" ]; then
	apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql
fi
ver=$(ls /usr/lib/postgresql | sort -n | tail -1)
[ -d "/etc/postgresql/$ver/main" ] || pg_createcluster "$ver" main
pg_ctlcluster "$ver" main status >/dev/null || pg_ctlcluster "$ver" main start

pg() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qtA "$@"; }
[ -n "$(pg -c "SELECT 1 FROM pg_roles WHERE rolname = '$user'")" ] || pg -c "CREATE ROLE \"$user\" LOGIN"
pg -c "ALTER ROLE \"$user\" PASSWORD '$pass'"
[ -n "$(pg -c "SELECT 1 FROM pg_database WHERE datname = 'OPMS2'")" ] || pg -c "CREATE DATABASE \"OPMS2\" OWNER \"$user\""

export PGPASSWORD="$pass"
if [ -z "$(psql -h 127.0.0.1 -U "$user" -d OPMS2 -qtA -c "SELECT 1 FROM pg_namespace WHERE nspname = 'dbo'")" ]; then
	psql -h 127.0.0.1 -U "$user" -d OPMS2 -v ON_ERROR_STOP=1 -q -f SoldierData/schema.sql
fi
