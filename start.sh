#!/usr/bin/env bash
# Builds ePlanner and starts it: the SQL Server stand-in, fastcgi-mono-server4 and nginx.
# ./start.sh        starts everything and prints the address (PORT, default 8080)
# ./start.sh stop   ends what it started
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$(pwd)
RUN="$ROOT/.run"
PORT=${PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9123}
SQL_PORT=14330   # the port that Web.config's "ePlanner" connection string names

stop() {
    for name in nginx fastcgi sqlserver; do
        if [ -f "$RUN/$name.pid" ]; then
            kill "$(cat "$RUN/$name.pid")" 2>/dev/null || true
            rm -f "$RUN/$name.pid"
        fi
    done
}

wait_for() { # port, what, pid file
    for _ in $(seq 1 120); do
        kill -0 "$(cat "$RUN/$3.pid")" 2>/dev/null || break
        if (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; then return 0; fi
        sleep 0.5
    done
    echo "$2 did not start; see $RUN" >&2
    exit 1
}

if [ "${1:-}" = "stop" ]; then stop; exit 0; fi
stop
mkdir -p "$RUN"
dotnet build -nologo -v q ePlanner/src/ePlanner.csproj
dotnet build -nologo -v q stubs/SqlServer/SqlServer.csproj

dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll "$SQL_PORT" "$RUN/ePlanner.db" ePlanner/src/App_Data/ePlanner.sql > "$RUN/sqlserver.log" 2>&1 &
echo $! > "$RUN/sqlserver.pid"
wait_for "$SQL_PORT" "SQL Server stand-in" sqlserver

fastcgi-mono-server4 /applications=/:"$ROOT/ePlanner/src" /socket=tcp:127.0.0.1:"$FASTCGI_PORT" > "$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
wait_for "$FASTCGI_PORT" "fastcgi-mono-server4" fastcgi

sed -e "s/SITE_PORT/$PORT/" -e "s/FASTCGI_PORT/$FASTCGI_PORT/" nginx.conf > "$RUN/nginx.conf"
nginx -p "$ROOT/" -c "$RUN/nginx.conf"
wait_for "$PORT" "nginx" nginx
echo "ePlanner: http://127.0.0.1:$PORT/ePlanner/Menu_items/Data/Data.aspx"
