#!/usr/bin/env bash
# Serves the example ASP.NET app with Debian's fastcgi-mono-server4 behind nginx on 127.0.0.1.
#   serve.sh start PORT [APPDIR]   starts both in the background (APPDIR defaults to this folder)
#   serve.sh stop [APPDIR]         stops them
# Build first (dotnet build FensaVo.sln) so that APPDIR/bin holds the handlers and the library.
set -euo pipefail
if [ "$1" = start ]; then port="$2"; app="${3:-$(dirname "$0")}"; else app="${2:-$(dirname "$0")}"; fi
app="$(cd "$app" && pwd)"
run="$app/.run"
case "$1" in
start)
    mkdir -p "$run"
    cat > "$run/nginx.conf" <<CONF
daemon on;
# as root, the workers keep root so that they can reach the FastCGI socket
user root;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events { worker_connections 64; }
http {
    client_body_temp_path $run;
    fastcgi_temp_path $run;
    proxy_temp_path $run;
    access_log off;
    client_max_body_size 50m;
    server {
        listen 127.0.0.1:$port;
        root $app;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass unix:$run/fastcgi.sock;
        }
    }
}
CONF
    rm -f "$run/fastcgi.sock"
    fastcgi-mono-server4 --applications=/:"$app" --socket=unix:"$run/fastcgi.sock" > "$run/fastcgi.log" 2>&1 &
    echo $! > "$run/fastcgi.pid"
    for _ in $(seq 100); do [ -S "$run/fastcgi.sock" ] && break; sleep 0.1; done
    nginx -c "$run/nginx.conf" -p "$run"
    echo "serving $app on http://127.0.0.1:$port/"
    ;;
stop)
    [ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" 2>/dev/null || true
    [ -f "$run/fastcgi.pid" ] && kill "$(cat "$run/fastcgi.pid")" 2>/dev/null || true
    rm -rf "$run"
    ;;
esac
