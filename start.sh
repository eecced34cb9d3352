#!/usr/bin/env bash
# Starts MariaDB when it is not running, creates the database, its user and the schema when they
# are missing, builds the service and serves it at http://127.0.0.1:8080/WebService.asmx until it
# is stopped; then stops what it started.
set -euo pipefail
cd "$(dirname "$0")"

pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait' EXIT

if ! mysqladmin ping --silent >/dev/null 2>&1; then
    mkdir -p /run/mysqld
    chown mysql:mysql /run/mysqld
    mariadbd --user=mysql &
    pids+=($!)
    until mysqladmin ping --silent >/dev/null 2>&1; do sleep 1; done
fi

mysql <<'SQL'
CREATE DATABASE IF NOT EXISTS focomobile CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'focomobile'@'localhost' IDENTIFIED BY 'focomobile';
GRANT ALL ON focomobile.* TO 'focomobile'@'localhost';
SQL
mysql focomobile < db/schema.sql

dotnet build src

mkdir -p .run
fastcgi-mono-server4 /applications=/:src /socket=tcp:127.0.0.1:9000 &
pids+=($!)
nginx -p "$PWD" -c deploy/nginx.conf -g 'daemon off;' &
pids+=($!)
echo "Serving http://127.0.0.1:8080/WebService.asmx"
wait -n
