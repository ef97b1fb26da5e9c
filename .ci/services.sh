#!/usr/bin/env bash
# Starts MariaDB (with an empty test database brilelin_test for user brilelin, no password) and
# Redis on 127.0.0.1, for the back end's tests. Run by .ci/run (bash .ci/services.sh); safe to run again.
set -euo pipefail
if ! mysqladmin ping --silent 2>/dev/null; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (mysqld_safe --bind-address=127.0.0.1 > /dev/null 2>&1 &)
  for _ in $(seq 1 60); do mysqladmin ping --silent 2>/dev/null && break; sleep 1; done
fi
mysql -e "DROP DATABASE IF EXISTS brilelin_test; CREATE DATABASE brilelin_test CHARACTER SET utf8mb4;
  CREATE USER IF NOT EXISTS 'brilelin'@'127.0.0.1'; CREATE USER IF NOT EXISTS 'brilelin'@'localhost';
  GRANT ALL ON brilelin_test.* TO 'brilelin'@'127.0.0.1'; GRANT ALL ON brilelin_test.* TO 'brilelin'@'localhost';"
if ! redis-cli -h 127.0.0.1 ping > /dev/null 2>&1; then
  redis-server --bind 127.0.0.1 --port 6379 --daemonize yes --save '' > /dev/null
  for _ in $(seq 1 30); do redis-cli -h 127.0.0.1 ping > /dev/null 2>&1 && break; sleep 1; done
fi
