#!/usr/bin/env bash
# Makes the WorkgroupShare contact database on this machine's MariaDB: starts the server when it
# is not running, (re)creates the database from schema.sql and installs the ODBC DSN.
set -euo pipefail
cd "$(dirname "$0")"
if ! mysqladmin ping --silent 2>/dev/null; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    (mysqld_safe >/dev/null 2>&1 &)
    for _ in $(seq 60); do mysqladmin ping --silent 2>/dev/null && break; sleep 1; done
fi
mysql <<SQL
DROP DATABASE IF EXISTS WorkgroupShare;
CREATE DATABASE WorkgroupShare CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'wgs'@'localhost' IDENTIFIED BY 'wgs';
GRANT ALL ON WorkgroupShare.* TO 'wgs'@'localhost';
SQL
mysql WorkgroupShare < schema.sql
odbcinst -i -s -l -f odbc.ini
