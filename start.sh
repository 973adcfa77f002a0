#!/usr/bin/env bash
# Starts what the tests and the example need, each on 127.0.0.1: Redis (6379), MariaDB (3306),
# the SQL Server stand-in (14330) and the licence server stand-in (18080). Installs Debian's
# redis-server and mariadb-server when they are missing. Running it again does no harm.
# Logs of the stand-ins: .run/sqlserver.log and .run/licence.log.
set -eu
cd "$(dirname "$0")"
mkdir -p .run

listening() { (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() {
  for _ in $(seq 1 120); do listening "$1" && return 0; sleep 1; done
  echo "nothing listens on port $1; see .run/" >&2
  exit 1
}

if ! command -v redis-server >/dev/null || ! command -v mariadbd >/dev/null; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q redis-server mariadb-server
fi

listening 6379 || redis-server --bind 127.0.0.1 --port 6379 --daemonize yes --logfile "$PWD/.run/redis.log"
wait_for 6379

listening 3306 || service mariadb start
wait_for 3306
mariadb -e "CREATE DATABASE IF NOT EXISTS medicalmanage;
  CREATE USER IF NOT EXISTS 'medical'@'127.0.0.1' IDENTIFIED BY 'medical';
  GRANT ALL ON medicalmanage.* TO 'medical'@'127.0.0.1';"

dotnet build stubs/SqlServer -v q -nologo
dotnet build stubs/LicenceServer -v q -nologo
if ! listening 14330; then
  nohup dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 \
    "Server=127.0.0.1;Port=3306;User ID=medical;Password=medical;Database=medicalmanage" src/Schema.sql \
    > .run/sqlserver.log 2>&1 &
fi
if ! listening 18080; then
  nohup dotnet stubs/LicenceServer/bin/Debug/net10.0/LicenceServer.dll http://127.0.0.1:18080/ > .run/licence.log 2>&1 &
fi
wait_for 14330
wait_for 18080
