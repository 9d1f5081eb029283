#!/usr/bin/env bash
# Database stand-in: a private MariaDB server in Oracle mode on 127.0.0.1, its folder and port from settings.
# Sourced by test.sh and example.sh. Settings (environment, with defaults):
#   DEMAT_DB_PORT   port of the server                          (3407)
#   DEMAT_DB_DIR    its private data folder, not tracked         (<project>/.dbdata)
#   DEMAT_UPLOAD_DIR folder the server reads uploaded files from (<DEMAT_DB_DIR>/upload)
#   DEMAT_FIRM      firm number of the example and tests         (001)
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export DEMAT_DB_PORT=${DEMAT_DB_PORT:-3407}
export DEMAT_DB_DIR=${DEMAT_DB_DIR:-$ROOT/.dbdata}
export DEMAT_UPLOAD_DIR=${DEMAT_UPLOAD_DIR:-$DEMAT_DB_DIR/upload}
export DEMAT_FIRM=${DEMAT_FIRM:-001}
export DEMAT_CONNECTION="Server=127.0.0.1;Port=$DEMAT_DB_PORT;User ID=demat;Database=demat;AllowUserVariables=true"
export MONO_IOMAP=all
SOCKET=$DEMAT_DB_DIR/mariadb.sock

install_packages() {
    local missing=()
    command -v mono >/dev/null || missing+=(mono-devel)
    command -v mariadbd >/dev/null || missing+=(mariadb-server)
    if [ ${#missing[@]} -gt 0 ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
    fi
}

sql() { mariadb --socket="$SOCKET" -uroot "$@"; }

start_db() {
    if sql -e "select 1" >/dev/null 2>&1; then return; fi
    mkdir -p "$DEMAT_DB_DIR" "$DEMAT_UPLOAD_DIR"
    cat > "$DEMAT_DB_DIR/my.cnf" <<CNF
[mariadbd]
datadir=$DEMAT_DB_DIR/data
socket=$SOCKET
port=$DEMAT_DB_PORT
bind-address=127.0.0.1
pid-file=$DEMAT_DB_DIR/mariadb.pid
log-error=$DEMAT_DB_DIR/error.log
lower-case-table-names=1
secure-file-priv=$DEMAT_UPLOAD_DIR
user=root
CNF
    if [ ! -d "$DEMAT_DB_DIR/data/mysql" ]; then
        mariadb-install-db --defaults-file="$DEMAT_DB_DIR/my.cnf" >"$DEMAT_DB_DIR/install.log" 2>&1
    fi
    mariadbd --defaults-file="$DEMAT_DB_DIR/my.cnf" --sql-mode=ORACLE,EMPTY_STRING_IS_NULL &
    for _ in $(seq 60); do
        sql -e "select 1" >/dev/null 2>&1 && return
        sleep 1
    done
    echo "the database stand-in did not start: see $DEMAT_DB_DIR/error.log" >&2
    return 1
}

load_sql() {
    sql -e "create database if not exists demat; create user if not exists demat@'127.0.0.1'; grant all on *.* to demat@'127.0.0.1'"
    sql demat < "$ROOT/stubs/oracle_builtins.sql"
    sql demat < "$ROOT/stubs/ldlibraries.sql"
    { echo "set @firm = '$DEMAT_FIRM';"; cat "$ROOT/db/schema.sql"; } | sql demat
}

stop_db() { [ -f "$DEMAT_DB_DIR/mariadb.pid" ] && kill "$(cat "$DEMAT_DB_DIR/mariadb.pid")" 2>/dev/null; wait 2>/dev/null || true; }
