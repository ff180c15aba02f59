#!/usr/bin/env bash
# Builds ERA and runs its tests against RabbitMQ, MariaDB and PostgreSQL on loopback: installs
# (as root, from Debian's packages) and starts what is missing, then loads the stand-in schema.
set -euo pipefail
cd "$(dirname "$0")/.."

missing=()
for p in mono-complete rabbitmq-server mariadb-server postgresql; do
	dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

grep -qs '^NODE_IP_ADDRESS' /etc/rabbitmq/rabbitmq-env.conf || cat >> /etc/rabbitmq/rabbitmq-env.conf <<'CONF'
NODE_IP_ADDRESS=127.0.0.1
SERVER_ADDITIONAL_ERL_ARGS="-kernel inet_dist_use_interface {127,0,0,1}"
export ERL_EPMD_ADDRESS=127.0.0.1
CONF
# A server that is down may have been killed without its stop: its lock and pid files are stale and,
# while the old process waits to be reaped, they make the start fail, so they go first.
pg_lsclusters -h | grep -q online || { rm -f /var/run/postgresql/.s.PGSQL.*.lock; service postgresql start; }
mysqladmin ping >/dev/null 2>&1 || { rm -f /run/mysqld/mysqld.pid; service mariadb start; }
rabbitmqctl -q status >/dev/null 2>&1 || { rm -f /var/run/rabbitmq/pid; service rabbitmq-server start; }
rabbitmqctl -q await_startup

mysql -e "CREATE DATABASE IF NOT EXISTS era; CREATE USER IF NOT EXISTS 'era'@'localhost' IDENTIFIED BY 'era'; GRANT ALL ON era.* TO 'era'@'localhost';"
mysql era -e "DROP TABLE IF EXISTS t_object, t_objectproperties"
mysql era < stubs/repository.sql
su postgres -c "psql -q" <<'SQL'
SELECT 'CREATE ROLE era LOGIN PASSWORD ''era''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'era')\gexec
SELECT 'CREATE DATABASE era OWNER era' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'era')\gexec
SQL
export PGPASSWORD=era
psql -q -h localhost -U era era -c "DROP TABLE IF EXISTS t_object, t_objectproperties"
psql -q -h localhost -U era era < stubs/repository.sql

MONO_IOMAP=all dotnet test tests/ERA.Tests.csproj
