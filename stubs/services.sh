#!/usr/bin/env bash
# Installs and starts what the project needs at run time; run as root, safe to run twice:
# Mono, libgdiplus, unixODBC with odbc-postgresql, PostgreSQL (the database behind the stand-ins),
# the SQL Server stand-in (stubs/SqlServer), the GP company database with its attachment table,
# its ODBC DSN ZalvoGP, and the Dynamics GP v18 key in Mono's machine registry.
set -euo pipefail
cd "$(dirname "$0")/.."

missing=""
for p in mono-devel libgdiplus unixodbc odbc-postgresql postgresql; do
    dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
done
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

# PostgreSQL, its role zalvo and the databases: zalvo behind the SQL Server stand-in, zalvogp for GP
version=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q . || pg_createcluster "$version" main
pg_lsclusters -h | grep -q online || pg_ctlcluster "$version" main start
sql() { runuser -u postgres -- psql -tAc "$1"; }
[ "$(sql "SELECT 1 FROM pg_roles WHERE rolname='zalvo'")" = 1 ] || sql "CREATE ROLE zalvo LOGIN PASSWORD 'zalvo'"
for db in zalvo zalvogp; do
    [ "$(sql "SELECT 1 FROM pg_database WHERE datname='$db'")" = 1 ] || sql "CREATE DATABASE $db OWNER zalvo"
done
PGPASSWORD=zalvo PGOPTIONS=--client-min-messages=warning psql -q -h localhost -U zalvo -d zalvogp -f src/Zalvario/ME240494.sql

# GP's company database as an ODBC DSN
grep -q '^\[ZalvoGP\]' /etc/odbc.ini 2>/dev/null || cat >> /etc/odbc.ini <<'INI'
[ZalvoGP]
Description=Dynamics GP company database zalvogp (PostgreSQL)
Driver=PostgreSQL Unicode
Servername=localhost
Port=5432
Database=zalvogp
Username=zalvo
Password=zalvo
INI

# the installed GP version, as GPConnNet() looks it up (Mono keeps key names in lower case)
mkdir -p "/etc/mono/registry/LocalMachine/software/microsoft/business solutions/great plains/v18"

# the SQL Server stand-in on 127.0.0.1:1433
if ! (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; then
    dotnet build stubs/SqlServer -o stubs/SqlServer/bin/out -v q -nologo
    nohup mono stubs/SqlServer/bin/out/SqlServerStandIn.exe 1433 >/tmp/sqlserver-standin.log 2>&1 &
    for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 0.2; done
fi
