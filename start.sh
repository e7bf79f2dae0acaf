#!/usr/bin/env bash
# Builds the pack, starts the database server stand-in, installs the pack through the platform's
# console and serves the pages with fastcgi-mono-server4 behind nginx, until stopped.
# NO_BUILD=1 skips the build.
set -eu
cd "$(dirname "$0")"
root=$(pwd)
run=$root/.run
web=$root/Brareza.ITAnalyticsServiceDesk.Web/src
port=8080
[ -n "${NO_BUILD:-}" ] || dotnet build Brareza.slnx -nologo -v q
rm -rf "$run"
mkdir -p "$run/www/Brareza"
ln -s "$web" "$run/www/Brareza/ITAnalyticsServiceDesk"
trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
trap 'exit 0' TERM INT

db_port=$(grep -o 'DbServer" value="[^"]*' "$web/web.config" | sed 's/.*,//')
mono stubs/SqlServer/bin/SqlServer.exe "$db_port" > "$run/sqlserver.log" 2>&1 &
until grep -q listening "$run/sqlserver.log"; do sleep 0.2; done
(cd stubs/Console/bin && mono Brareza.NS.Console.exe install "$root/Brareza.ITAnalyticsServiceDesk/src/Install/Installation.xml")

fastcgi-mono-server4 /socket=tcp:127.0.0.1:9000 /applications=/Brareza/ITAnalyticsServiceDesk:"$web" > "$run/fastcgi.log" 2>&1 &
cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/nginx.log;
events {}
http {
	access_log off;
	client_body_temp_path $run/tmp;
	server {
		listen 127.0.0.1:$port;
		root $run/www;
		index Default.aspx;
		location / {
			include /etc/nginx/fastcgi_params;
			fastcgi_pass 127.0.0.1:9000;
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_param PATH_INFO "";
		}
	}
}
CONF
nginx -c "$run/nginx.conf" &
for p in 9000 $port; do until (exec 3<>/dev/tcp/127.0.0.1/$p) 2>/dev/null; do sleep 0.2; done; done
echo "http://127.0.0.1:$port/Brareza/ITAnalyticsServiceDesk/"
wait
