#!/usr/bin/env bash
# Sourced by testar.sh and iniciar.sh: installs what a new machine lacks, starts PostgreSQL and
# creates the calsalor role (allowed to create the test databases) and database when missing, then
# starts the SMTP server and the stand-ins of PagBank, Asaas and Google Maps (stubs/) and points
# the API at them through environment variables. What it starts is stopped when the caller exits.

precisa=()
command -v pg_ctlcluster >/dev/null || precisa+=(postgresql)
/usr/bin/python3 -c "import aiosmtpd" 2>/dev/null || precisa+=(python3-aiosmtpd)
if [ ${#precisa[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${precisa[@]}" >/dev/null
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

registros=${CALSALOR_REGISTROS:-/tmp/calsalor}
mkdir -p "$registros"
iniciados=()
trap '[ ${#iniciados[@]} -eq 0 ] || kill "${iniciados[@]}" 2>/dev/null' EXIT
trap 'exit 130' INT TERM
porta_aberta() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

if ! porta_aberta 2525; then
    PYTHONUNBUFFERED=1 /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 >"$registros/smtp.log" 2>&1 &
    iniciados+=($!)
fi

if ! porta_aberta 5090; then
    dotnet build stubs -nologo -v q >/dev/null
    dotnet stubs/bin/Debug/net10.0/CalsaLor.Stubs.dll --urls http://127.0.0.1:5090 >"$registros/stubs.log" 2>&1 &
    iniciados+=($!)
fi

for _ in $(seq 60); do porta_aberta 2525 && porta_aberta 5090 && break; sleep 1; done

stubs=http://127.0.0.1:5090
export CALSALOR_STUBS_URL=$stubs
export PagBank__BaseUrl=$stubs/pagbank/ PagBank__CheckoutSdkBaseUrl=$stubs/pagbank-sdk/
export PagBank__Token=token-local PagBank__PrimaryAccountId=ACCO_PRINCIPAL_LOCAL
export Asaas__BaseUrl=$stubs/asaas/v3/ Asaas__ApiKey=chave-local
export GoogleMaps__ApiKey=chave-local GoogleMaps__GeocodingUrl=$stubs/maps/api/geocode/json
export GoogleMaps__RoutesUrl=$stubs/directions/v2:computeRoutes
export Email__Host=127.0.0.1 Email__Porta=2525 CALSALOR_SMTP_LOG=$registros/smtp.log

echo "PostgreSQL $versao_pg em localhost:5432 (banco calsalor, usuário calsalor)"
echo "SMTP em 127.0.0.1:2525, mensagens em $registros/smtp.log"
echo "PagBank, Asaas e Google Maps (stubs/) em $stubs, registro em $registros/stubs.log"
