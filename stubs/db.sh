#!/usr/bin/env bash
# Installs MariaDB from Debian's packages where missing, starts it, and creates the school server's
# database (user school, password school) from stubs/schema.sql.
set -e
here=$(cd "$(dirname "$0")" && pwd)
if [ ! -x /usr/sbin/mariadbd ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
if ! mariadb-admin ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (cd / && nohup /usr/sbin/mariadbd --user=mysql --bind-address=127.0.0.1 >/tmp/mariadbd.log 2>&1 &)
  for i in $(seq 1 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb <<SQL
CREATE DATABASE IF NOT EXISTS school CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
CREATE USER IF NOT EXISTS 'school'@'localhost' IDENTIFIED BY 'school';
CREATE USER IF NOT EXISTS 'school'@'127.0.0.1' IDENTIFIED BY 'school';
GRANT ALL ON school.* TO 'school'@'localhost';
GRANT ALL ON school.* TO 'school'@'127.0.0.1';
SQL
mariadb school < "$here/schema.sql"
