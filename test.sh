#!/usr/bin/env bash
# The test command: installs (when missing) and starts MariaDB and PostgreSQL from Debian's
# packages, makes the database and user the tests use on each, trusts the SQL Server stand-in's
# certificate, then builds and runs every test of the solution.
set -euo pipefail
cd "$(dirname "$0")"

missing=()
[ -x /usr/sbin/mariadbd ] || missing+=(mariadb-server)
ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1 || missing+=(postgresql)
command -v update-ca-certificates >/dev/null || missing+=(ca-certificates)
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

service mariadb start >/dev/null || service mariadb status >/dev/null
service postgresql start >/dev/null
until mariadb -e 'SELECT 1' >/dev/null 2>&1; do sleep 1; done
until su postgres -c "psql -qc 'SELECT 1'" >/dev/null 2>&1; do sleep 1; done

mariadb -e "CREATE DATABASE IF NOT EXISTS cyrodex_test;
    CREATE USER IF NOT EXISTS 'cyrodex'@'localhost' IDENTIFIED BY 'cyrodex';
    CREATE USER IF NOT EXISTS 'cyrodex'@'127.0.0.1' IDENTIFIED BY 'cyrodex';
    GRANT ALL ON cyrodex_test.* TO 'cyrodex'@'localhost';
    GRANT ALL ON cyrodex_test.* TO 'cyrodex'@'127.0.0.1';"
su postgres -c "psql -q" <<'SQL'
SELECT 'CREATE ROLE cyrodex LOGIN PASSWORD ''cyrodex''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'cyrodex')\gexec
SELECT 'CREATE DATABASE cyrodex_test OWNER cyrodex' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'cyrodex_test')\gexec
SQL

if [ -f stubs/SqlServerStandIn/standin.crt ]; then
    cp stubs/SqlServerStandIn/standin.crt /usr/local/share/ca-certificates/cyrodex-sqlserver-standin.crt
    update-ca-certificates >/dev/null
fi

dotnet test CyroDex.slnx
