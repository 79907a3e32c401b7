#!/usr/bin/env bash
# Starts Framework Manager on this machine: PostgreSQL, the database (schema and seed when new),
# the build when missing, fastcgi-mono-server4 and nginx on 127.0.0.1.
#   ./start.sh          start; settings: FM_PORT (8080), FM_DATABASE (framework_manager)
#   ./start.sh stop     stop the instance of the same FM_PORT
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
port=${FM_PORT:-8080}
database=${FM_DATABASE:-framework_manager}
fastcgi_port=$((port + 1000))
run=${FM_RUN_DIR:-/tmp/framework-manager-$port}

stop() {
    for p in nginx fastcgi; do
        if [ -f "$run/$p.pid" ]; then kill "$(cat "$run/$p.pid")" 2>/dev/null || true; rm -f "$run/$p.pid"; fi
    done
}
if [ "${1:-}" = stop ]; then stop; exit 0; fi
stop
mkdir -p "$run"

pg_ctlcluster 15 main start 2>/dev/null || true
until su postgres -c "pg_isready -q"; do sleep 1; done
psql_admin() { su postgres -c "psql -v ON_ERROR_STOP=1 -qtAX $*"; }
if [ -z "$(psql_admin "-c \"SELECT 1 FROM pg_roles WHERE rolname = 'framework_manager'\"")" ]; then
    psql_admin "-c \"CREATE ROLE framework_manager LOGIN PASSWORD 'framework_manager'\""
fi
if [ -z "$(psql_admin "-c \"SELECT 1 FROM pg_database WHERE datname = '$database'\"")" ]; then
    psql_admin "-c \"CREATE DATABASE \\\"$database\\\" OWNER framework_manager\""
    PGPASSWORD=framework_manager psql -h 127.0.0.1 -U framework_manager -d "$database" -v ON_ERROR_STOP=1 -q \
        -f "$root/src/App_Data/schema.sql" -f "$root/src/App_Data/seed.sql"
fi

[ -f "$root/src/bin/FrameworkManager.dll" ] || dotnet build "$root/src/FrameworkManager.csproj" -nologo -v q

mkdir -p "$run/home" "$run/tmp"
cd "$root/src"
FM_DATABASE="$database" HOME="$run/home" TMPDIR="$run/tmp" MONO_IOMAP=all \
    setsid fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:$fastcgi_port \
    </dev/null >"$run/fastcgi.log" 2>&1 &
echo $! >"$run/fastcgi.pid"
cat >"$run/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events { worker_connections 64; }
http {
    access_log off;
    client_body_temp_path $run/tmp/body; fastcgi_temp_path $run/tmp/fastcgi; proxy_temp_path $run/tmp/proxy;
    uwsgi_temp_path $run/tmp/uwsgi; scgi_temp_path $run/tmp/scgi;
    server {
        listen 127.0.0.1:$port;
        root $root/src;
        location / {
            fastcgi_pass 127.0.0.1:$fastcgi_port;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF
nginx -c "$run/nginx.conf" </dev/null >"$run/nginx.log" 2>&1
echo "Framework Manager: http://127.0.0.1:$port/ (database $database; stop with: FM_PORT=$port $0 stop)"
