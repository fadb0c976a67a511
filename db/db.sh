#!/usr/bin/env bash
# Starts and stops the stand-in for the product's SQL Server: PostgreSQL 15 (data in <repo>/.db/pgdata, listening on
# 127.0.0.1:54329 only, trust authentication, database akte with db/schema.sql loaded) and the TDS front end
# stubs/TdsServer on 127.0.0.1:14330 in front of it. Safe to run twice.
#   db/db.sh start    start both (initdb, create database, load schema, build the front end as needed)
#   db/db.sh stop     stop both
#   db/db.sh status   exit 0 when both run
# Clients connect with: Data Source=127.0.0.1,14330;Initial Catalog=akte;User ID=akte;Password=akte;Encrypt=false;Pooling=true
set -euo pipefail

ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
STATE="$ROOT/.db"
PGDATA="$STATE/pgdata"
PGBIN=/usr/lib/postgresql/15/bin
PGPORT="${AKTE_PG_PORT:-54329}"
TDSPORT="${AKTE_TDS_PORT:-14330}"
PGCONN="Host=127.0.0.1;Port=$PGPORT;Database=akte;Username=postgres"
TDS_PROJECT="$ROOT/stubs/TdsServer"
TDS_DLL="$TDS_PROJECT/bin/Release/net10.0/Akte.Stubs.TdsServer.dll"
TDS_PID="$STATE/tds.pid"
TDS_LOG="$STATE/tds.log"

mkdir -p "$STATE"
# PostgreSQL runs as user postgres: if it cannot reach the repository (a parent folder closed to other users),
# the data folder goes under /var/tmp instead, one per repository.
if [ "$(id -u)" = 0 ] && ! runuser -u postgres -- test -x "$STATE"; then
    PGDATA="/var/tmp/akte-db-$(printf %s "$ROOT" | md5sum | cut -c1-12)/pgdata"
fi

# initdb, pg_ctl and postgres refuse to run as root.
as_postgres() { if [ "$(id -u)" = 0 ]; then (cd / && runuser -u postgres -- "$@"); else "$@"; fi; }
psql_() { PGOPTIONS='-c client_min_messages=warning' psql -X -q -h 127.0.0.1 -p "$PGPORT" -U postgres -v ON_ERROR_STOP=1 "$@"; }
pg_running() { [ -f "$PGDATA/PG_VERSION" ] && as_postgres "$PGBIN/pg_ctl" -D "$PGDATA" status >/dev/null 2>&1; }
tds_running() { [ -f "$TDS_PID" ] && kill -0 "$(cat "$TDS_PID")" 2>/dev/null; }
port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

start_postgres() {
    if [ ! -f "$PGDATA/PG_VERSION" ]; then
        mkdir -p "$PGDATA"
        [ "$(id -u)" = 0 ] && chown postgres:postgres "$PGDATA"
        chmod 700 "$PGDATA"
        as_postgres "$PGBIN/initdb" -D "$PGDATA" -U postgres -E UTF8 --locale=C.UTF-8 --auth=trust >/dev/null
        cat >>"$PGDATA/postgresql.conf" <<EOF
# db/db.sh
listen_addresses = '127.0.0.1'
port = $PGPORT
unix_socket_directories = '$PGDATA'
max_connections = 200
synchronous_commit = off
EOF
    fi
    if ! pg_running; then
        as_postgres "$PGBIN/pg_ctl" -D "$PGDATA" -l "$PGDATA/server.log" -w -t 60 start >/dev/null
    fi
    for _ in $(seq 60); do psql_ -d postgres -c 'SELECT 1' >/dev/null 2>&1 && break; sleep 1; done
    # akte is the installation's database; akte_template, which nobody connects to, is what the tests copy theirs from.
    for db in akte akte_template; do
        if [ -z "$(psql_ -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = '$db'")" ]; then
            psql_ -d postgres -c "CREATE DATABASE $db"
        fi
        for f in "$ROOT"/db/schema.sql "$ROOT"/db/schema-*.sql; do psql_ -d "$db" -f "$f"; done
    done
}

start_tds() {
    if tds_running; then return; fi
    if [ ! -f "$TDS_DLL" ] || [ -n "$(find "$TDS_PROJECT" \( -name bin -o -name obj \) -prune -o \( -name '*.cs' -o -name '*.csproj' \) -newer "$TDS_DLL" -print)" ]; then
        dotnet build -c Release -nologo -v q "$TDS_PROJECT/TdsServer.csproj" >"$STATE/tds-build.log" 2>&1 \
            || { cat "$STATE/tds-build.log" >&2; exit 1; }
    fi
    if port_open "$TDSPORT"; then
        echo "db.sh: port $TDSPORT is already taken by another process" >&2
        exit 1
    fi
    setsid nohup dotnet "$TDS_DLL" --port "$TDSPORT" --pg "$PGCONN" >>"$TDS_LOG" 2>&1 </dev/null &
    echo $! >"$TDS_PID"
    for _ in $(seq 120); do
        port_open "$TDSPORT" && return
        tds_running || { echo "db.sh: the TDS front end stopped; see $TDS_LOG" >&2; tail -n 20 "$TDS_LOG" >&2; exit 1; }
        sleep 0.5
    done
    echo "db.sh: the TDS front end does not answer on port $TDSPORT; see $TDS_LOG" >&2
    exit 1
}

stop_tds() {
    if tds_running; then
        local pid
        pid="$(cat "$TDS_PID")"
        kill "$pid"
        for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
        kill -0 "$pid" 2>/dev/null && kill -9 "$pid"
    fi
    rm -f "$TDS_PID"
}

case "${1:-}" in
    start)
        start_postgres
        start_tds
        echo "PostgreSQL on 127.0.0.1:$PGPORT, TDS front end on 127.0.0.1:$TDSPORT (log $TDS_LOG)"
        ;;
    stop)
        stop_tds
        if pg_running; then as_postgres "$PGBIN/pg_ctl" -D "$PGDATA" -m fast -w stop >/dev/null; fi
        echo "stopped"
        ;;
    status)
        rc=0
        if pg_running; then echo "PostgreSQL: running on 127.0.0.1:$PGPORT"; else echo "PostgreSQL: stopped"; rc=3; fi
        if tds_running; then echo "TDS front end: running on 127.0.0.1:$TDSPORT (pid $(cat "$TDS_PID"))"; else echo "TDS front end: stopped"; rc=3; fi
        exit $rc
        ;;
    *)
        echo "usage: $0 start|stop|status" >&2
        exit 2
        ;;
esac
