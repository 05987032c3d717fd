#!/bin/bash
# Stops what scripts/start.sh started, by the process ids it recorded in .run/.
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$ROOT/.run"
[ -d "$RUN" ] || exit 0
for f in "$RUN"/nginx.pid "$RUN"/fastcgi.pid "$RUN"/stub-*.pid "$RUN"/mariadb.pid; do
    [ -e "$f" ] || continue
    pid="$(cat "$f")"
    if kill -0 "$pid" 2>/dev/null; then
        kill "$pid" 2>/dev/null
        for i in $(seq 1 30); do
            kill -0 "$pid" 2>/dev/null || break
            sleep 0.5
        done
        kill -9 "$pid" 2>/dev/null
    fi
    rm -f "$f"
done
exit 0
