#!/bin/bash
# Builds the program and starts it: MariaDB (data under .run/), the database from db/ when it does
# not exist yet, the stand-ins from stubs/, fastcgi-mono-server4 and nginx on http://127.0.0.1:8080/.
# Run again, it restarts. scripts/stop.sh stops what it started.
set -e
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$ROOT/.run"
SOCK="$RUN/mysqld.sock"
bash "$ROOT/scripts/stop.sh" >/dev/null 2>&1 || true
mkdir -p "$RUN"

if [ -z "$EPS_SKIP_BUILD" ]; then
    dotnet build "$ROOT/src/epswebapp.csproj" -nologo -v q
fi

# MariaDB, as a plain process with its own data folder.
if [ ! -d "$RUN/mysql" ]; then
    mariadb-install-db --no-defaults --user=root --datadir="$RUN/mysql" --lower-case-table-names=1 >"$RUN/mariadb-install.log" 2>&1
fi
mariadbd --no-defaults --user=root --datadir="$RUN/mysql" --socket="$SOCK" --port=3306 \
    --bind-address=127.0.0.1 --lower-case-table-names=1 --log-error="$RUN/mariadb.log" \
    --pid-file="$RUN/mariadbd.pid" >>"$RUN/mariadb.log" 2>&1 &
echo $! >"$RUN/mariadb.pid"
for i in $(seq 1 60); do
    mariadb --no-defaults -S "$SOCK" -u root -e "SELECT 1" >/dev/null 2>&1 && break
    sleep 1
done

# The database, loaded from db/ in file order when it does not exist yet.
if ! mariadb --no-defaults -S "$SOCK" -u root -e "USE epsdb" >/dev/null 2>&1; then
    mariadb --no-defaults -S "$SOCK" -u root <<'SQL'
CREATE DATABASE epsdb CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'epsweb'@'127.0.0.1' IDENTIFIED BY 'epsweb';
CREATE USER IF NOT EXISTS 'epsweb'@'localhost' IDENTIFIED BY 'epsweb';
GRANT ALL ON epsdb.* TO 'epsweb'@'127.0.0.1';
GRANT ALL ON epsdb.* TO 'epsweb'@'localhost';
GRANT SELECT ON mysql.proc TO 'epsweb'@'127.0.0.1';
GRANT SELECT ON mysql.proc TO 'epsweb'@'localhost';
SQL
    for f in "$ROOT"/db/*.sql; do
        mariadb --no-defaults -S "$SOCK" -u root epsdb <"$f"
    done
fi

# The stand-ins of stubs/ (each file says what it stands in for).
for stub in "$ROOT"/stubs/*.py; do
    [ -e "$stub" ] || continue
    name="$(basename "$stub" .py)"
    python3 "$stub" >"$RUN/$name.log" 2>&1 &
    echo $! >"$RUN/stub-$name.pid"
done

# The application under fastcgi-mono-server4, behind nginx.
fastcgi-mono-server4 /applications=/:"$ROOT/src" /socket=tcp:127.0.0.1:9000 >"$RUN/fastcgi.log" 2>&1 &
echo $! >"$RUN/fastcgi.pid"

mkdir -p "$RUN/nginx-tmp"
cat >"$RUN/nginx.conf" <<CONF
$( [ "$(id -u)" = 0 ] && echo "user root;" )
worker_processes 1;
pid $RUN/nginx-master.pid;
error_log $RUN/nginx-error.log;
daemon off;
events { worker_connections 256; }
http {
    access_log $RUN/nginx-access.log;
    client_body_temp_path $RUN/nginx-tmp/body;
    fastcgi_temp_path $RUN/nginx-tmp/fastcgi;
    proxy_temp_path $RUN/nginx-tmp/proxy;
    fastcgi_read_timeout 600s;
    server {
        listen 127.0.0.1:8080;
        location / {
            root $ROOT/src;
            fastcgi_pass 127.0.0.1:9000;
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
        }
    }
}
CONF
nginx -c "$RUN/nginx.conf" -p "$RUN" >"$RUN/nginx.log" 2>&1 &
echo $! >"$RUN/nginx.pid"

# Returns once the program answers.
for i in $(seq 1 180); do
    code="$(curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:8080/api/NotifyPatchSyncApi.aspx || true)"
    if [ "$code" = 200 ]; then
        echo "epswebapp answers at http://127.0.0.1:8080/"
        exit 0
    fi
    sleep 1
done
echo "epswebapp did not answer; see $RUN/fastcgi.log" >&2
exit 1
