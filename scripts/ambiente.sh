#!/usr/bin/env bash
# Sourced by testar.sh and iniciar.sh: installs what a new machine lacks, starts PostgreSQL and
# creates the calsalor role (allowed to create the test databases) and database when missing.

if ! command -v pg_ctlcluster >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi

versao_pg=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
pg_lsclusters -h | grep -q "^$versao_pg main " || pg_createcluster "$versao_pg" main >/dev/null
pg_ctlcluster "$versao_pg" main status >/dev/null 2>&1 || pg_ctlcluster "$versao_pg" main start

sql_postgres() { runuser -u postgres -- psql -qtAc "$1"; }
until sql_postgres "SELECT 1" >/dev/null 2>&1; do sleep 1; done

[ "$(sql_postgres "SELECT 1 FROM pg_roles WHERE rolname = 'calsalor'")" = 1 ] ||
    sql_postgres "CREATE ROLE calsalor LOGIN CREATEDB PASSWORD 'calsalor'"
[ "$(sql_postgres "SELECT 1 FROM pg_database WHERE datname = 'calsalor'")" = 1 ] ||
    sql_postgres "CREATE DATABASE calsalor OWNER calsalor"

echo "PostgreSQL $versao_pg em localhost:5432 (banco calsalor, usuário calsalor)"
