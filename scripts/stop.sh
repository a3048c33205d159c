#!/usr/bin/env bash
# Stops what start.sh started.
ROOT=$(cd "$(dirname "$0")/.." && pwd)
RUN="$ROOT/.run"
[ -f "$RUN/nginx.pid" ] && nginx -c "$RUN/nginx.conf" -p "$RUN" -s stop 2>/dev/null
for name in fastcgi outside maildev azurite mariadb; do
  if [ -f "$RUN/$name.pid" ]; then
    pid=$(cat "$RUN/$name.pid")
    kill "$pid" 2>/dev/null
    for _ in $(seq 1 30); do kill -0 "$pid" 2>/dev/null || break; sleep 1; done
    kill -9 "$pid" 2>/dev/null  # Azurite can stay after closing its service
    rm -f "$RUN/$name.pid"
  fi
done
true
