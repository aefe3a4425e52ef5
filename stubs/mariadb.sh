#!/usr/bin/env bash
# Stand-in for the Oracle server: no Oracle server runs on these machines, so this script installs
# Debian's MariaDB when it is missing, starts it on 127.0.0.1 in its Oracle mode (sql_mode=ORACLE)
# with a data folder of its own, and loads db/schema.sql. Run twice, it finds the server up and
# leaves it running; the schema is loaded again each time (it only creates what is missing).
set -euo pipefail
cd "$(dirname "$0")/.."
PORT=13306
DATA="$PWD/stubs/.mariadb"
SOCK="$DATA/mariadb.sock"

if ! command -v mariadbd >/dev/null && [ ! -x /usr/sbin/mariadbd ]; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
PATH="$PATH:/usr/sbin"
client() { mariadb --protocol=socket --socket="$SOCK" -uroot "$@"; }

if ! client -e "SELECT 1" >/dev/null 2>&1; then
	if [ ! -d "$DATA/db/mysql" ]; then
		mkdir -p "$DATA/db"
		mariadb-install-db --user=root --datadir="$DATA/db" --auth-root-authentication-method=socket >"$DATA/install.log" 2>&1
	fi
	mariadbd --no-defaults --user=root --datadir="$DATA/db" --socket="$SOCK" --pid-file="$DATA/mariadb.pid" \
		--bind-address=127.0.0.1 --port="$PORT" --sql-mode=ORACLE --lower-case-table-names=1 \
		--log-error="$DATA/mariadb.log" </dev/null >/dev/null 2>&1 &
	for _ in $(seq 1 60); do
		client -e "SELECT 1" >/dev/null 2>&1 && break
		sleep 1
	done
	client -e "SELECT 1" >/dev/null || { cat "$DATA/mariadb.log" >&2; exit 1; }
fi

client <<'SQL'
CREATE DATABASE IF NOT EXISTS oracle10g;
CREATE USER IF NOT EXISTS 'oracle10g'@'127.0.0.1' IDENTIFIED BY 'oracle10g';
GRANT ALL ON oracle10g.* TO 'oracle10g'@'127.0.0.1';
CREATE OR REPLACE VIEW sys.ALL_TAB_COLUMNS AS
	SELECT UPPER(TABLE_NAME) AS TABLE_NAME, UPPER(COLUMN_NAME) AS COLUMN_NAME
	FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = 'oracle10g';
GRANT SELECT ON sys.ALL_TAB_COLUMNS TO 'oracle10g'@'127.0.0.1';
SQL
client oracle10g < db/schema.sql
echo "MariaDB (Oracle mode) listening on 127.0.0.1:$PORT, database oracle10g"
