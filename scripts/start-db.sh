#!/usr/bin/env bash
# Starts a throwaway MariaDB on 127.0.0.1 (port CAR_DB_PORT, default 3307; data in CAR_DB_DIR,
# default /tmp/car-mariadb), with the database CreateAReport, the table of src/CAR_SavedReport.sql
# and two logins: car_read may only SELECT; car_write may SELECT, INSERT, UPDATE and DELETE on
# CAR_SavedReport. Installs mariadb-server from Debian's packages when it is missing; runs as root.
# A server already running there is reused. With a command, runs it with the two connection
# strings exported; without one, prints them as export lines for eval.
set -euo pipefail
port=${CAR_DB_PORT:-3307}
dir=${CAR_DB_DIR:-/tmp/car-mariadb}
schema=$(cd "$(dirname "$0")/.." && pwd)/src/CAR_SavedReport.sql
sock=$dir/mysqld.sock

if ! command -v mariadbd >/dev/null; then
    export DEBIAN_FRONTEND=noninteractive
    { apt-get update -qq && apt-get install -y -qq mariadb-server; } >&2
fi

if ! mariadb-admin --no-defaults --socket="$sock" -uroot ping >/dev/null 2>&1; then
    rm -rf "$dir" && mkdir -p "$dir"
    mariadb-install-db --no-defaults --user=root --datadir="$dir/data" >"$dir/install.log" 2>&1
    nohup mariadbd --no-defaults --user=root --datadir="$dir/data" --socket="$sock" \
        --pid-file="$dir/mysqld.pid" --bind-address=127.0.0.1 --port="$port" --skip-name-resolve \
        >"$dir/mysqld.log" 2>&1 &
    for _ in $(seq 60); do
        mariadb-admin --no-defaults --socket="$sock" -uroot ping >/dev/null 2>&1 && break
        sleep 1
    done
    mariadb --no-defaults --socket="$sock" -uroot <<SQL
CREATE DATABASE CreateAReport CHARACTER SET utf8mb4;
USE CreateAReport;
SOURCE $schema;
CREATE USER 'car_read'@'127.0.0.1' IDENTIFIED BY 'car_read';
GRANT SELECT ON CreateAReport.* TO 'car_read'@'127.0.0.1';
CREATE USER 'car_write'@'127.0.0.1' IDENTIFIED BY 'car_write';
GRANT SELECT, INSERT, UPDATE, DELETE ON CreateAReport.CAR_SavedReport TO 'car_write'@'127.0.0.1';
SQL
fi

login="Server=127.0.0.1;Port=$port;Database=CreateAReport"
export ConnectionStrings__CreateAReportRead="$login;User ID=car_read;Password=car_read"
export ConnectionStrings__CreateAReportWrite="$login;User ID=car_write;Password=car_write"
if [ $# -gt 0 ]; then
    exec "$@"
fi
echo "export ConnectionStrings__CreateAReportRead='$ConnectionStrings__CreateAReportRead'"
echo "export ConnectionStrings__CreateAReportWrite='$ConnectionStrings__CreateAReportWrite'"
