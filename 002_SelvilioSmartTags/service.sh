#!/usr/bin/env bash
# Starts or stops the web service (002 + 006): fastcgi-mono-server4 serving the site folder,
# behind nginx, both on 127.0.0.1.
#   bash 002_SelvilioSmartTags/service.sh start|stop
# Settings: SERVICE_PORT (default 8080), SITE_DIR (default out/site),
#           FASTCGI_PORT (default SERVICE_PORT + 1), RUN_DIR (default SITE_DIR/../run-SERVICE_PORT).
set -u
HERE=$(cd "$(dirname "$0")" && pwd)
SERVICE_PORT=${SERVICE_PORT:-8080}
SITE_DIR=$(cd "${SITE_DIR:-$HERE/../out/site}" && pwd) || exit 1
FASTCGI_PORT=${FASTCGI_PORT:-$((SERVICE_PORT + 1))}
RUN_DIR=${RUN_DIR:-$SITE_DIR/../run-$SERVICE_PORT}
export MONO_IOMAP=all

stop() {
	[ -f "$RUN_DIR/nginx.pid" ] && kill "$(cat "$RUN_DIR/nginx.pid")" 2>/dev/null
	[ -f "$RUN_DIR/fastcgi.pid" ] && kill "$(cat "$RUN_DIR/fastcgi.pid")" 2>/dev/null
	rm -f "$RUN_DIR/nginx.pid" "$RUN_DIR/fastcgi.pid"
	return 0
}

start() {
	stop
	mkdir -p "$RUN_DIR"
	RUN_DIR=$(cd "$RUN_DIR" && pwd)
	sed -e "s#@RUN@#$RUN_DIR#g" -e "s#@SITE@#$SITE_DIR#g" -e "s#@PORT@#$SERVICE_PORT#g" \
		-e "s#@FASTCGI_PORT@#$FASTCGI_PORT#g" "$HERE/nginx.conf" > "$RUN_DIR/nginx.conf"
	nohup fastcgi-mono-server4 /applications=/:"$SITE_DIR" /socket=tcp:127.0.0.1:$FASTCGI_PORT \
		> "$RUN_DIR/fastcgi.log" 2>&1 &
	echo $! > "$RUN_DIR/fastcgi.pid"
	nginx -c "$RUN_DIR/nginx.conf" -p "$RUN_DIR" || { stop; return 1; }
	# the first request starts the application (Application_Start) and compiles the markup
	for i in $(seq 1 120); do
		if curl -sf "http://127.0.0.1:$SERVICE_PORT/WebService.asmx?WSDL" > /dev/null; then
			echo "Service started: http://127.0.0.1:$SERVICE_PORT/WebService.asmx"
			return 0
		fi
		sleep 1
	done
	echo "The service did not answer; see $RUN_DIR" >&2
	stop
	return 1
}

case "${1:-}" in
	start) start ;;
	stop) stop ;;
	*) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
