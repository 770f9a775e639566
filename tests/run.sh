#!/usr/bin/env bash
# The test command: installs and starts MariaDB when absent, loads src/testerdata.sql, creates the
# test user, then builds everything and runs all tests. Everything stays on 127.0.0.1.
set -euo pipefail
cd "$(dirname "$0")/.."
export PATH="$PATH:/usr/sbin:/sbin"

if ! command -v mariadbd >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
if ! mariadb-admin ping --silent >/dev/null 2>&1; then
    service mariadb start
fi
mariadb < src/testerdata.sql
mariadb -e "create user if not exists 'tester'@'127.0.0.1' identified by 'tester';
            create user if not exists 'tester'@'localhost' identified by 'tester';
            grant all on testerdata.* to 'tester'@'127.0.0.1';
            grant all on testerdata.* to 'tester'@'localhost';"

dotnet build example
dotnet test tests/PelteTor.Service.Tests
